// Stand-in for the game's characters: health, level, faction and death with drops (Character), the
// inventory-carrying Humanoid that puts items on, the Player with its build tool, hits and damage types, status effects, the creature AI
// (BaseAI/MonsterAI: targets, following, alert, attacks), attacks and projectiles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    /// <summary>Base health of level 1.</summary>
    public float m_health = 10f;
    public float m_speed = 2f, m_walkSpeed = 2f, m_runSpeed = 5f, m_crouchSpeed = 2f, m_swimSpeed = 2f, m_flySlowSpeed = 5f, m_flyFastSpeed = 12f;
    public HitData.DamageModifiers m_damageModifiers;
    public Transform m_eye;
    public float m_radius = 0.5f, m_height = 1.8f;
    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    private int m_level = 1;
    private Vector3 m_moveDir;
    private bool m_dead;
    /// <summary>Last hits taken (for the host's print-out).</summary>
    public readonly List<string> m_hitLog = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        if (m_eye == null) m_eye = transform;
        if (m_nview != null && m_nview.IsValid())
        {
            m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            SetupMaxHealth();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    /// <summary>
    /// Movement here shifts the transform by m_moveDir each frame and snaps its height to the
    /// ground. In the game, characters move through a Rigidbody under physics, so collisions and
    /// slopes are not modelled in this stub.
    /// </summary>
    protected virtual void Update()
    {
        if (IsDead()) return;
        m_seman.Update(Time.deltaTime);
        if (m_moveDir.sqrMagnitude > 0f)
        {
            Vector3 next = transform.position + m_moveDir * Time.deltaTime;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(next, out float ground)) next.y = ground;
            transform.position = next;
        }
    }

    /// <summary>The live characters (entries of objects gone without OnDestroy, e.g. after an engine reset, are dropped).</summary>
    public static List<Character> GetAllCharacters() { s_characters.RemoveAll(c => c == null); return s_characters; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupMaxHealth()
    {
        float max = m_health * (m_level <= 1 ? 1f : m_level);
        SetMaxHealth(max);
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // Health not stored yet means full health, so a new maximum also fills an unhurt character.
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
        if (GetHealth() <= 0f) OnDeath();
    }
    public float GetHealthPercentage() => GetMaxHealth() <= 0f ? 0f : GetHealth() / GetMaxHealth();
    public bool IsDead() => m_dead;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public bool IsBoss() => m_boss;
    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1 || m_nview == null || !m_nview.IsValid()) return;
        m_level = level;
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        m_nview.GetZDO().m_floats.Remove(ZDOVars.s_health);
        SetupMaxHealth();
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f * transform.localScale.y);
    public float GetRadius() => m_radius * transform.localScale.x;
    public float GetHeight() => m_height * transform.localScale.y;
    public virtual bool IsTeleporting() => false;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void StopMovement() => m_moveDir = Vector3.zero;

    /// <summary>A hit goes to the owner through the RPC, as in a networked game.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null || !IsOwner()) return;
        float damage = hit.m_damage.ApplyModifiers(m_damageModifiers).GetTotalDamage();
        Character attacker = hit.GetAttacker();
        m_hitLog.Add((attacker == null ? "?" : attacker.m_name) + " " + damage.ToString("0.#"));
        if (m_hitLog.Count > 10) m_hitLog.RemoveAt(0);
        if (damage <= 0f) return;
        if (m_baseAI != null && attacker != null) m_baseAI.OnDamaged(attacker);
        SetHealth(GetHealth() - damage);
    }

    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (!(this is Player) && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;
    public Attack m_attack = new Attack();
    protected Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        m_attack = m_attack == null ? new Attack() : m_attack.Clone();
        m_attack.Owner = this;
        base.Awake();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_inventory.ContainsItem(item);

    /// <summary>Puts the item on; what was worn in its slot comes off.</summary>
    public virtual void EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return;
        foreach (ItemDrop.ItemData worn in m_inventory.GetAllItems().Where(i => i.m_equipped && i != item && Slot(i) == Slot(item)).ToList()) UnequipItem(worn);
        item.m_equipped = true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item) { if (item != null) item.m_equipped = false; }

    /// <summary>Weapons, tools and torches go in the hand; every other kind has a slot of its own.</summary>
    private static ItemDrop.ItemData.ItemType Slot(ItemDrop.ItemData item) => item.m_shared.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Tool
            or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Attach_Atgeir => ItemDrop.ItemData.ItemType.OneHandedWeapon,
        var type => type
    };

    /// <summary>Swings the default attack at a target within reach.</summary>
    public bool StartAttack(Character target)
    {
        if (target == null || IsDead() || m_attack == null) return false;
        return m_attack.Hit(target);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public bool m_autoRun;
    public string m_playerName = "Player";
    private long m_playerID = 1L;
    public bool m_debugFly, m_ghostMode, m_teleporting, m_attached, m_inCutscene;
    public string m_hair = "Hair1", m_beard = "Beard1";
    public int m_modelIndex;
    public Vector3 m_hairColor = new Vector3(1f, 1f, 1f);
    /// <summary>The equipped build tool (a hammer) while in place mode, else null; m_buildPieces are what it builds.</summary>
    public ItemDrop.ItemData m_buildTool;
    public List<GameObject> m_buildPieces = new List<GameObject>();
    public int m_selectedPiece;
    public float m_maxPlaceDistance = 8f;
    public readonly List<string> m_messages = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public static List<Player> GetAllPlayers() { s_players.RemoveAll(p => p == null); return s_players; }
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
    public string GetPlayerName() => m_playerName;
    public override bool IsTeleporting() => m_teleporting;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InGhostMode() => m_ghostMode;
    public bool InCutscene() => m_inCutscene;
    public bool IsAttached() => m_attached;
    public bool InPlaceMode() => m_buildTool != null;

    /// <summary>A tool with a piece table becomes the build tool, with its pieces, the first chosen.</summary>
    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        if (item == null || !item.m_equipped || item.m_shared.m_buildPieces == null) return;
        m_buildTool = item;
        m_buildPieces = item.m_shared.m_buildPieces.m_pieces;
        m_selectedPiece = 0;
    }

    public override void UnequipItem(ItemDrop.ItemData item)
    {
        base.UnequipItem(item);
        if (item != m_buildTool) return;
        m_buildTool = null;
        m_buildPieces = new List<GameObject>();
    }
    public ItemDrop.ItemData GetBuildTool() => m_buildTool;
    public string GetHair() => m_hair;
    public string GetBeard() => m_beard;
    public int GetPlayerModel() => m_modelIndex;
    public Vector3 GetHairColor() => m_hairColor;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        m_messages.Add(msg);
        if (m_messages.Count > 20) m_messages.RemoveAt(0);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// In the game, a dying player also leaves a tombstone holding the inventory and loses skill
    /// levels. This stub only posts the death message, after base.OnDeath runs the drops and leaves
    /// the Player object in place.
    /// </summary>
    protected override void OnDeath()
    {
        base.OnDeath();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    protected override void Update()
    {
        base.Update();
        // The game takes mouse input only while it holds the cursor (menus free it).
        if (this != m_localPlayer || IsDead() || !InPlaceMode() || GameCamera.instance == null || Cursor.lockState != CursorLockMode.Locked) return;
        // Build mode: left mouse places the selected piece where the camera's centre ray meets
        // the ground or a piece, middle mouse removes the piece under it.
        if (Input.GetMouseButtonDown(0) && m_selectedPiece >= 0 && m_selectedPiece < m_buildPieces.Count && FindBuildPoint(out RaycastHit hit))
            PlacePiece(m_buildPieces[m_selectedPiece].GetComponent<Piece>(), hit.point, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
        else if (Input.GetMouseButtonDown(2)) RemovePiece();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindBuildPoint(out RaycastHit hit)
    {
        Camera camera = GameCamera.instance.GetCamera();
        Ray ray = camera != null ? camera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f))
            : new Ray(m_eye.position, transform.forward);
        return Physics.Raycast(ray, out hit, 50f) && (hit.point - transform.position).magnitude <= m_maxPlaceDistance;
    }

    /// <summary>Places a copy of the piece prefab, charging its resources.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null || !HaveRequirements(piece)) return false;
        if (!PrivateArea.CheckAccess(pos, 0f, true, false)) return false;
        ConsumeResources(piece.m_resources);
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        placed.SetCreator(GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        return true;
    }

    public bool HaveRequirements(Piece piece) =>
        piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null && r.m_amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }

    /// <summary>Removes the player-built piece under the camera's centre ray (hammer removal).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        Camera camera = GameCamera.instance.GetCamera();
        if (camera == null || !Physics.Raycast(camera.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f)), out RaycastHit hit, 50f)) return false;
        Piece piece = hit.collider == null ? null : hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.IsPlacedByPlayer() || !PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear != null) wear.Remove(false);
        else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>Damage that hurts creatures (chop and pickaxe only hurt trees and rocks).</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        private static float Apply(float value, DamageModifier mod) => mod switch
        {
            DamageModifier.Resistant => value * 0.5f, DamageModifier.VeryResistant => value * 0.25f, DamageModifier.SlightlyResistant => value * 0.75f,
            DamageModifier.Weak => value * 1.5f, DamageModifier.VeryWeak => value * 2f, DamageModifier.SlightlyWeak => value * 1.25f,
            DamageModifier.Immune => 0f, DamageModifier.Ignore => 0f, _ => value
        };

        public DamageTypes ApplyModifiers(DamageModifiers m) => new DamageTypes
        {
            m_damage = m_damage, m_blunt = Apply(m_blunt, m.m_blunt), m_slash = Apply(m_slash, m.m_slash), m_pierce = Apply(m_pierce, m.m_pierce),
            m_chop = Apply(m_chop, m.m_chop), m_pickaxe = Apply(m_pickaxe, m.m_pickaxe), m_fire = Apply(m_fire, m.m_fire), m_frost = Apply(m_frost, m.m_frost),
            m_lightning = Apply(m_lightning, m.m_lightning), m_poison = Apply(m_poison, m.m_poison), m_spirit = Apply(m_spirit, m.m_spirit)
        };
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public bool m_dodgeable, m_blockable;
    public ZDOID m_attacker = ZDOID.None;
    private Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        ZNetView view = attacker == null ? null : attacker.GetComponent<ZNetView>();
        m_attacker = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go == null ? null : go.GetComponent<Character>();
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();
}

/// <summary>The status effects running on one character.</summary>
public class SEMan
{
    private readonly Character m_character;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public StatusEffect AddStatusEffect(StatusEffect effect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (effect == null) return null;
        StatusEffect running = GetStatusEffect(effect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect copy = effect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(e => e.NameHash() == nameHash);

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }
}

/// <summary>A timed effect; one with damage hurts its character once per damage interval.</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public Sprite m_icon;
    public HitData.DamageTypes m_damage;
    public float m_damageInterval = 1f;
    private float m_damageTimer;
    protected Character m_character;
    private Character m_attacker;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() { StatusEffect copy = Instantiate(this); copy.name = name; return copy; }
    public void Setup(Character character) { m_character = character; m_time = 0f; m_damageTimer = 0f; }
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public void ResetTime() { m_time = 0f; }
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
        if (m_damage.GetTotalDamage() <= 0f || m_character == null || m_damageInterval <= 0f) return;
        m_damageTimer += dt;
        while (m_damageTimer >= m_damageInterval && !m_character.IsDead())
        {
            m_damageTimer -= m_damageInterval;
            var hit = new HitData { m_damage = m_damage, m_point = m_character.GetCenterPoint() };
            hit.SetAttacker(m_attacker);
            m_character.Damage(hit);
        }
    }
}

/// <summary>Damage over time: a dose added to the effect is spread over its ticks.</summary>
public class SE_Burning : StatusEffect
{
    public void AddFireDamage(float damage) => m_damage.m_fire += damage / Ticks;
    protected float Ticks => Mathf.Max(1f, Mathf.Floor(m_ttl / Mathf.Max(0.01f, m_damageInterval)));
}

public class SE_Poison : SE_Burning
{
    public void AddDamage(float damage) => m_damage.m_poison += damage / Ticks;
}

public class SE_Frost : SE_Burning
{
    public float m_speedFactor = 0.5f;
    public void AddDamage(float damage) => m_damage.m_frost += damage / Ticks;
}

/// <summary>What a character drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.up * 0.5f;
    private Character m_character;

    private void Awake() { m_character = GetComponent<Character>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character == null ? 1 : Mathf.Max(1, m_character.GetLevel());
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1) * (drop.m_levelMultiplier ? level : 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath()
    {
        if (m_character != null && !m_character.IsOwner()) return;
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            ItemDrop item = drop.Key.GetComponent<ItemDrop>();
            int left = drop.Value;
            while (left > 0)
            {
                Vector3 pos = centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0f, UnityEngine.Random.Range(-dropArea, dropArea));
                GameObject go = Instantiate(drop.Key, pos, Quaternion.identity);
                ItemDrop spawned = go.GetComponent<ItemDrop>();
                int stack = item == null ? 1 : Mathf.Min(left, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize));
                if (spawned != null) spawned.SetStack(stack);
                left -= stack;
            }
        }
    }
}

/// <summary>A humanoid's melee attack.</summary>
[Serializable]
public class Attack
{
    public HitData.DamageTypes m_damage = new HitData.DamageTypes { m_blunt = 10f };
    public float m_attackRange = 2f;
    public float m_attackInterval = 2f;
    private Humanoid m_character;
    private float m_lastAttack = -999f;

    internal Humanoid Owner { set => m_character = value; }
    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>
    /// The game's attack plays an animation and deals its hits when the animation triggers, over an
    /// arc. This stub hits the one given target at once, as soon as the interval and range checks
    /// pass.
    /// </summary>
    public bool Hit(Character target)
    {
        if (Time.time - m_lastAttack < m_attackInterval) return false;
        if ((target.transform.position - m_character.transform.position).magnitude > m_attackRange + target.GetRadius() + m_character.GetRadius()) return false;
        m_lastAttack = Time.time;
        var hit = new HitData { m_damage = m_damage, m_point = target.GetCenterPoint(), m_dir = (target.transform.position - m_character.transform.position).normalized };
        hit.SetAttacker(m_character);
        ModifyDamage(hit);
        target.Damage(hit);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        if (damageFactor != 1f) hitData.m_damage.Modify(damageFactor);
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>A flying shot: moves by its velocity and gravity and hits the first character in reach.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public bool m_spawnOnTtl, m_respawnItemOnHit, m_onlySpawnedProjectilesDealDamage, m_projectileReturn;
    public float m_aoe;
    public bool m_hitOwner, m_hitFriendly, m_noDamageFriendly = true, m_hitMidFlight, m_onlyStopOnTerrain, m_staticHitOnly, m_groundHitOnly, m_canChangeVisuals, m_dodgeable, m_blockable;
    public float m_gravity, m_drag, m_ttl = 4f, m_rayRadius = 0.3f;
    public HitData.DamageTypes m_damage;
    private Vector3 m_vel;
    private Character m_owner;
    private HitData m_originalHitData;
    private bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        if (hitData == null) { m_originalHitData = new HitData { m_damage = m_damage }; m_originalHitData.SetAttacker(owner); }
    }

    private void Update()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_ttl -= dt;
        m_vel += Vector3.down * m_gravity * dt;
        m_vel -= m_vel * Mathf.Clamp01(m_drag * dt);
        Vector3 next = transform.position + m_vel * dt;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c.IsDead() || (c == m_owner && !m_hitOwner)) continue;
            if (!m_hitFriendly && m_owner != null && !BaseAI.IsEnemy(m_owner, c) && c != m_owner) continue;
            if (DistanceToSegment(c.GetCenterPoint(), transform.position, next) > c.GetRadius() + m_rayRadius + c.GetHeight() * 0.5f) continue;
            HitData hit = m_originalHitData.Clone();
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = m_vel.normalized;
            c.Damage(hit);
            OnHit();
            return;
        }
        transform.position = next;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(next, out float ground) && next.y <= ground) { OnHit(); return; }
        if (m_ttl <= 0f) OnHit();
    }

    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
        return (p - (a + ab * t)).magnitude;
    }

    private void OnHit()
    {
        m_didHit = true;
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, transform.position, Quaternion.identity);
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>A fixed thing that creatures may attack (pieces are static targets).</summary>
public class StaticTarget : MonoBehaviour { }

/// <summary>Creature AI: senses targets, stays alerted, follows and attacks. UpdateAI runs every frame.</summary>
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f, m_hearRange = 20f;
    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_alerted;
    private static readonly int s_alert = "alert".GetStableHashCode();

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt) => m_nview != null && m_nview.IsOwner();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.m_faction, fb = b.m_faction;
        if (fa == fb) return false;
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg) return false;
        bool aPlayerSide = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        bool bPlayerSide = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        if (aPlayerSide || bPlayerSide) return aPlayerSide != bPlayerSide;
        return fa == Character.Faction.Boss || fb == Character.Faction.Boss;
    }

    protected virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_alert, alert);
    }

    public bool IsAlerted() => m_alerted;
    public virtual void OnDamaged(Character attacker) => SetAlerted(true);

    public bool CanSeeTarget(Character target) =>
        target != null && !target.IsDead() && (target.transform.position - transform.position).magnitude <= m_viewRange;
    public bool CanHearTarget(Character target) =>
        target != null && !target.IsDead() && (target.transform.position - transform.position).magnitude <= m_hearRange;

    public void StopMoving() { if (m_character != null) m_character.StopMovement(); }

    protected void MoveTowards(Vector3 point, float speed, float stopDistance)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.magnitude <= stopDistance) { StopMoving(); return; }
        m_character.SetMoveDir(d.normalized * speed);
        transform.rotation = Quaternion.LookRotation(d.normalized);
    }

    /// <summary>Walks after the object, stopping 3 m away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Follow(GameObject go, float dt)
    {
        if (go == null) { StopMoving(); return; }
        MoveTowards(go.transform.position, m_character.m_walkSpeed, 3f);
    }
}

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private GameObject m_follow;
    private float m_updateTargetTimer;

    public Character GetTargetCreature() => m_targetCreature;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetTarget(Character attacker)
    {
        if (attacker == null || attacker == m_character) return;
        m_targetCreature = attacker;
        m_lastKnownTargetPos = attacker.transform.position;
        m_beenAtLastPos = false;
        m_targetStatic = null;
    }

    public override void OnDamaged(Character attacker)
    {
        base.OnDamaged(attacker);
        if (m_targetCreature == null && IsEnemy(m_character, attacker)) SetTarget(attacker);
    }

    /// <summary>Looks for the nearest enemy in view or hearing; keeps the last position it sensed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 1f;
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
                float d = (c.transform.position - transform.position).magnitude;
                if (d <= m_viewRange && d < bestDistance) { best = c; bestDistance = d; }
            }
            if (best != null && (m_targetCreature == null || IsAlerted() == false)) SetTarget(best);
            if (m_targetCreature == null && m_attackPlayerObjects && IsAlerted())
                m_targetStatic = FindObjectsOfType<StaticTarget>().Where(s => s != null && (s.transform.position - transform.position).magnitude <= m_viewRange)
                    .OrderBy(s => (s.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
        }
        canHearTarget = CanHearTarget(m_targetCreature);
        canSeeTarget = CanSeeTarget(m_targetCreature);
        if (canHearTarget || canSeeTarget) { m_lastKnownTargetPos = m_targetCreature.transform.position; m_beenAtLastPos = false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHear, out bool canSee);
        if (m_targetCreature != null)
        {
            if (canHear || canSee) SetAlerted(true);
            Vector3 goal = canHear || canSee ? m_targetCreature.transform.position : m_lastKnownTargetPos;
            float reach = humanoid != null && humanoid.m_attack != null ? humanoid.m_attack.m_attackRange : 1.5f;
            MoveTowards(goal, m_character.m_runSpeed, reach * 0.8f + m_targetCreature.GetRadius());
            if ((canHear || canSee) && humanoid != null) humanoid.StartAttack(m_targetCreature);
            if (!canHear && !canSee && (transform.position - m_lastKnownTargetPos).magnitude < 1f)
            {
                if (m_beenAtLastPos) { m_targetCreature = null; SetAlerted(false); }
                m_beenAtLastPos = true;
            }
            return true;
        }
        if (m_targetStatic != null)
        {
            MoveTowards(m_targetStatic.transform.position, m_character.m_walkSpeed, 1.5f);
            return true;
        }
        if (m_follow != null) { Follow(m_follow, dt); return true; }
        StopMoving();
        return true;
    }
}

/// <summary>Area damage spawned by attacks and effects: hurts characters within its radius once.</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    private Character m_owner;
    private bool m_done;
    public void Setup(Character owner) => m_owner = owner;

    private void Update()
    {
        if (m_done) return;
        m_done = true;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == null || c.IsDead() || c == m_owner || (c.transform.position - transform.position).magnitude > m_radius) continue;
            var hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint() };
            hit.SetAttacker(m_owner);
            c.Damage(hit);
        }
    }
}

/// <summary>A character's skills (the plug-in only keeps a reference to the owner's).</summary>
public class Skills : MonoBehaviour { }

/// <summary>A character's visible equipment (the plug-in only keeps a reference).</summary>
public class VisEquipment : MonoBehaviour { }
