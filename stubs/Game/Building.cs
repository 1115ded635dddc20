// Stand-in for the game's building: placed pieces with creator and build cost, their health and
// support (WearNTear), doors, fuel devices (fire, smelter, oven, shield generator), wards
// (PrivateArea) and boss altars.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : StaticTarget
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    /// <summary>Platform user ids of creators; a piece keeps the index into this list.</summary>
    private static readonly List<Splatform.PlatformUserID> s_creatorUsers = new List<Splatform.PlatformUserID>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public GameObject m_destroyedLootPrefab;
    private ZNetView m_nview;
    private long m_creator;
    private int m_creatorPlatformUserIdIndex = -1;

    private void Awake()
    {
        s_allPieces.RemoveAll(p => p == null);
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
            m_creatorPlatformUserIdIndex = m_nview.GetZDO().GetInt(ZDOVars.s_creatorIndex, -1);
        }
    }

    private void OnDestroy() { s_allPieces.Remove(this); }

    public static List<Piece> GetAllPieces() => s_allPieces;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && piece.gameObject.activeInHierarchy && (piece.transform.position - p).magnitude < radius) pieces.Add(piece);
    }

    public long GetCreator() => m_creator;
    public int GetCreatorPlatformUserIdIndex() => m_creatorPlatformUserIdIndex;
    public bool IsPlacedByPlayer() => m_creator != 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid, Splatform.PlatformUserID platformUser)
    {
        int index = s_creatorUsers.FindIndex(u => u.m_userID == platformUser.m_userID);
        if (index < 0) { s_creatorUsers.Add(platformUser); index = s_creatorUsers.Count - 1; }
        m_creator = uid;
        m_creatorPlatformUserIdIndex = index;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
            m_nview.GetZDO().Set(ZDOVars.s_creatorIndex, index, false);
        }
    }

    /// <summary>Snap points are the child transforms named "_snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        // This stub picks snap points by their name prefix. The game selects child transforms by
        // the "snappoint" tag instead.
        foreach (Transform child in transform) if (child.name.StartsWith("_snappoint", StringComparison.Ordinal)) points.Add(child);
    }

    /// <summary>Drops the recoverable build cost where the piece stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        Vector3 pos = transform.position + Vector3.up * 0.5f;
        foreach (Requirement r in m_resources)
        {
            if (r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
            ItemDrop.ItemData item = r.m_resItem.m_itemData.Clone();
            item.m_dropPrefab = r.m_resItem.gameObject;
            int left = r.m_amount, max = Mathf.Max(1, item.m_shared.m_maxStackSize);
            while (left > 0) { int n = Mathf.Min(left, max); ItemDrop.DropItem(item, n, pos, Quaternion.identity); left -= n; }
        }
    }
}

/// <summary>Health and support of a placed piece. Health lives in the ZDO ("health").</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    /// <summary>Support falls off by this factor per piece away from the ground; below 0.05 the piece breaks.</summary>
    public float m_supportFactor = 0.8f;
    private ZNetView m_nview;
    private Piece m_piece;
    private Heightmap m_heightmap;
    private Heightmap m_connectedHeightMap;
    private Heightmap.Biome m_biome;
    private float? m_cachedSupport;
    private float m_supportTimer;
    private bool m_colliderSetup;
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.RemoveAll(w => w == null);
        s_allInstances.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
        m_nview.Register("RPC_Repair", sender => RPC_Repair(sender));
        m_nview.Register<bool>("RPC_Remove", (sender, blockDrop) => RPC_Remove(sender, blockDrop));
        if (!m_nview.GetZDO().m_floats.ContainsKey(ZDOVars.s_health)) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        SetupColliders();
        UpdateBiome();
    }

    private void OnDestroy() { s_allInstances.Remove(this); }

    private void SetupColliders() { m_colliderSetup = true; }
    private void ClearCachedSupport() { m_cachedSupport = null; m_supportTimer = 0f; }

    private void UpdateBiome()
    {
        m_heightmap = Heightmap.FindHeightmap(transform.position);
        m_connectedHeightMap = m_heightmap;
        m_biome = m_heightmap == null ? Heightmap.Biome.None : m_heightmap.GetBiome(transform.position);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01(GetHealth() / m_health);

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_supportTimer -= Time.deltaTime;
        if (m_supportTimer > 0f) return;
        m_supportTimer = 1f;
        m_cachedSupport = ComputeSupport(new HashSet<WearNTear>());
        m_nview.GetZDO().Set(ZDOVars.s_support, m_cachedSupport.Value);
        if (m_cachedSupport.Value < 0.05f) Destroy();
    }

    /// <summary>1 on the ground; otherwise the best touching neighbour's support times the factor.</summary>
    private float ComputeSupport(HashSet<WearNTear> visited)
    {
        visited.Add(this);
        if (m_heightmap == null) UpdateBiome();
        if (m_heightmap == null) return 1f;
        if (m_heightmap.GetWorldHeight(transform.position, out float ground) && transform.position.y - ground < 0.6f) return 1f;
        float best = 0f;
        foreach (WearNTear other in s_allInstances)
        {
            if (other == null || visited.Contains(other) || !Touches(other)) continue;
            float s = other.m_cachedSupport ?? other.ComputeSupport(visited);
            best = Mathf.Max(best, s * m_supportFactor);
        }
        return best;
    }

    /// <summary>Pieces hold each other where their colliders touch; one without a collider reaches 2.2 m.</summary>
    private bool Touches(WearNTear other)
    {
        Collider a = GetComponentInChildren<Collider>(), b = other.GetComponentInChildren<Collider>();
        if (a == null || b == null) return (other.transform.position - transform.position).magnitude <= 2.2f;
        Bounds box = a.bounds;
        box.size += Vector3.one * 0.1f;
        return box.Intersects(b.bounds);
    }

    public void Damage(HitData hit) { if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f) return;
        float damage = hit.m_damage.ApplyModifiers(m_damages).GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (damage <= 0f || !PrivateArea.CheckAccess(transform.position, 0f, false, false) && hit.GetAttacker() is Player) return;
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
        if (health <= 0f) Destroy();
    }

    private void RPC_HealthChanged(long sender, float health) { /* visual wear would update here */ }

    /// <summary>Restores full health; false when the piece was already whole.</summary>
    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        m_nview.InvokeRPC("RPC_Repair");
        return true;
    }

    private void RPC_Repair(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", m_health);
    }

    /// <summary>Deconstruction with the hammer: returns the build cost unless drops are blocked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Remove", blockDrop);
    }

    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (!m_nview.IsOwner()) return;
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Breaks the piece: loot prefab or build cost drops, then it is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_piece != null)
        {
            if (m_piece.m_destroyedLootPrefab != null) Instantiate(m_piece.m_destroyedLootPrefab, transform.position, transform.rotation);
            else m_piece.DropResources();
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A door; its state (0 closed, 1 open) is in the ZDO ("state").</summary>
public class Door : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state) : 0;
}

/// <summary>Fuel kept in the ZDO ("fuel") with a private SetFuel, shared by the fuel devices.</summary>
public abstract class FuelDevice : MonoBehaviour
{
    protected ZNetView m_nview;
    protected virtual float StartFuel => 0f;
    protected virtual float MaxFuel => 0f;
    /// <summary>Fuel burned per second while the device runs (0: no burning).</summary>
    public float m_fuelPerSecond;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().m_floats.ContainsKey(ZDOVars.s_fuel)) m_nview.GetZDO().Set(ZDOVars.s_fuel, StartFuel);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, StartFuel) : 0f;
    protected void StoreFuel(float fuel) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, MaxFuel)); }

    protected virtual void Update()
    {
        // This stub burns fuel only by the frame time while the object updates. The game's
        // fireplace burns by the time since a stamp it keeps in the ZDO, so time spent unloaded
        // also counts.
        if (m_fuelPerSecond <= 0f || m_nview == null || !m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel > 0f) StoreFuel(fuel - m_fuelPerSecond * Time.deltaTime);
    }
}

public class Fireplace : FuelDevice
{
    public float m_startFuel = 1f, m_maxFuel = 10f, m_secPerFuel = 3f;
    public ItemDrop m_fuelItem;
    public bool m_canRefill = true, m_infiniteFuel;
    protected override float StartFuel => m_startFuel;
    protected override float MaxFuel => m_maxFuel;
    protected override void Awake() { base.Awake(); m_fuelPerSecond = m_infiniteFuel || m_secPerFuel <= 0f ? 0f : 1f / m_secPerFuel; }
    private void SetFuel(float fuel) => StoreFuel(fuel);
}

/// <summary>
/// Fuel never burns here, because m_fuelPerSecond stays 0. The game's smelter uses a set amount of
/// fuel for each item it processes.
/// </summary>
public class Smelter : FuelDevice
{
    public int m_maxFuel = 20;
    public ItemDrop m_fuelItem;
    protected override float MaxFuel => m_maxFuel;
    private void SetFuel(float fuel) => StoreFuel(fuel);
}

public class CookingStation : FuelDevice
{
    public bool m_useFuel;
    public int m_maxFuel = 10;
    public ItemDrop m_fuelItem;
    protected override float MaxFuel => m_maxFuel;
    private void SetFuel(float fuel) => StoreFuel(fuel);
}

public class ShieldGenerator : FuelDevice
{
    public int m_maxFuel = 10, m_defaultFuel;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    protected override float StartFuel => m_defaultFuel;
    protected override float MaxFuel => m_maxFuel;
    private void SetFuel(float fuel) => StoreFuel(fuel);
}

/// <summary>A ward: inside its radius only its creator and permitted players may build or change things.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public string m_name = "Ward";
    private ZNetView m_nview;
    private Piece m_piece;
    /// <summary>Times the ward flashed because someone was refused (for the host's print-out).</summary>
    public int m_flashes;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allAreas.RemoveAll(a => a == null);
        s_allAreas.Add(this);
        if (m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().m_ints.ContainsKey(ZDOVars.s_enabled)) m_nview.GetZDO().Set(ZDOVars.s_enabled, true);
    }

    private void OnDestroy() { s_allAreas.Remove(this); }

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public void SetEnabled(bool enabled) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled); }

    public bool IsPermitted(long playerID)
    {
        if (m_piece != null && m_piece.GetCreator() == playerID) return true;
        string list = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_permitted, "") : "";
        return list.Split(',').Contains(playerID.ToString());
    }

    public void AddPermitted(long playerID)
    {
        if (IsPermitted(playerID) || m_nview == null || !m_nview.IsValid()) return;
        string list = m_nview.GetZDO().GetString(ZDOVars.s_permitted, "");
        m_nview.GetZDO().Set(ZDOVars.s_permitted, list.Length == 0 ? playerID.ToString() : list + "," + playerID);
    }

    /// <summary>False when an enabled ward that the local player is not permitted in covers the circle.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player player = Player.m_localPlayer;
        long id = player == null ? 0L : player.GetPlayerID();
        bool ok = true;
        foreach (PrivateArea area in s_allAreas)
        {
            if (area == null || !area.IsEnabled()) continue;
            Vector3 d = area.transform.position - point;
            d.y = 0f;
            if (d.magnitude > area.m_radius + radius) continue;
            if (wardCheck || !area.IsPermitted(id)) { ok = false; if (flash) area.m_flashes++; }
        }
        return ok;
    }
}

/// <summary>A boss altar: the boss prefab and the effects of its summoning.</summary>
public class OfferingBowl : MonoBehaviour
{
    public GameObject m_bossPrefab;
    public EffectList m_spawnBossStartEffects = new EffectList();
    public EffectList m_spawnBossDoneffects = new EffectList();
    public float m_spawnBossDelay = 5f;
}
