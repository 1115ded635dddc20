// Stand-in for the game's network layer: stable string hashes, network objects (ZDO) with their
// values, the ZDO manager, network views, the network scene with prefabs and instances, the session
// (ZNet) and zones. One process plays every part: the local peer owns what it creates.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (FNV-1a, 32 bit).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str ?? "") { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2i o && Equals(o);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>A zone index (zones are 64 m squares).</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Hashes of the value keys that the game itself stores in ZDOs.</summary>
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_overrideHoverName = "hoverName".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_terrainData = "TCData".GetStableHashCode();
}

/// <summary>A link from one network object to another (the stand-in world makes none itself).</summary>
public class ZDOConnection
{
    public ZDOID m_target;
    public ZDOConnection(ZDOID target) { m_target = target; }
}

/// <summary>A network object: prefab, pose, owner and typed values keyed by stable hashes.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal long m_owner;
    internal bool m_valid = true;
    internal ZDOConnection m_connection;
    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();
    public ZDOConnection GetConnection() => m_connection;
    public void SetConnection(ZDOConnection connection) => m_connection = connection;

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(int hash, Quaternion value) => m_quats[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, byte[] value) => m_bytes[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;

    public override string ToString() => "ZDO " + m_uid;
}

/// <summary>Reads every stored value of a ZDO at once, by kind.</summary>
public static class ZDOExtraData
{
    public static void GetData(ZDOID id, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vecs,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> bytes, out ZDOConnection connection)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        floats = zdo == null ? new List<KeyValuePair<int, float>>() : zdo.m_floats.ToList();
        vecs = zdo == null ? new List<KeyValuePair<int, Vector3>>() : zdo.m_vec3.ToList();
        quats = zdo == null ? new List<KeyValuePair<int, Quaternion>>() : zdo.m_quats.ToList();
        ints = zdo == null ? new List<KeyValuePair<int, int>>() : zdo.m_ints.ToList();
        longs = zdo == null ? new List<KeyValuePair<int, long>>() : zdo.m_longs.ToList();
        strings = zdo == null ? new List<KeyValuePair<int, string>>() : zdo.m_strings.ToList();
        bytes = zdo == null ? new List<KeyValuePair<int, byte[]>>() : zdo.m_bytes.ToList();
        connection = zdo?.m_connection;
    }
}

/// <summary>Holds every ZDO of the session by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public long GetSessionID() => m_sessionID;
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public IEnumerable<ZDO> GetAllZDOs() => m_objectsByID.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_position = position, m_prefab = prefabHash, m_owner = m_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

/// <summary>Links a game object to its ZDO and carries named RPCs between its components.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        // Prefab assets get no Awake, so only live objects get a ZDO.
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    /// <summary>Removes this object and its ZDO from the world.</summary>
    public void Destroy() { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }
    public void ClaimOwnership() { if (IsValid() && ZDOMan.instance != null) m_zdo.SetOwner(ZDOMan.instance.GetSessionID()); }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>Runs the named RPC at once (this process is every peer); unknown names do nothing.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method, out Delegate f)) return;
        var args = new object[1 + (parameters?.Length ?? 0)];
        args[0] = ZDOMan.instance.GetSessionID();
        parameters?.CopyTo(args, 1);
        try { f.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
}

/// <summary>The network scene: the named prefabs and the live instances of ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    /// <summary>Objects farther than this from the local player are outside the active area.</summary>
    public float m_activeArea = 128f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    internal static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    private void RefreshNames()
    {
        if (m_namedPrefabs.Count == m_prefabs.Count + m_nonNetViewPrefabs.Count) return;
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab((name ?? "").GetStableHashCode());
    public GameObject GetPrefab(int hash) { RefreshNames(); return m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null; }
    public List<string> GetPrefabNames() => m_prefabs.Concat(m_nonNetViewPrefabs).Where(p => p != null).Select(p => p.name).ToList();

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    public IEnumerable<ZNetView> GetAllInstances() => m_instances.Values.Where(v => v != null);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            RemoveInstance(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Measures a square of m_activeArea metres around the local player on x and z. The game's
    /// scene measures its active area in zones around a reference zone instead. With no local
    /// player, every point counts as outside.
    /// </summary>
    public bool OutsideActiveArea(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return true;
        Vector3 d = point - player.transform.position;
        return Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.z)) > m_activeArea;
    }
}

public class World
{
    public string m_name = "World";
    public long m_uid;
    public World(string name, long uid) { m_name = name; m_uid = uid; }
}

/// <summary>The session: the world, the network time and the list of connected players.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public World m_world;
    public DateTime m_startTime = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private static bool s_passwordDialog;
    /// <summary>Entries for the other players of the session (the local player is added by GetPlayerList).</summary>
    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world == null ? 0L : m_world.m_uid;
    /// <summary>Network time: the session start plus the engine's game time.</summary>
    public DateTime GetTime() => m_startTime + TimeSpan.FromSeconds(Time.time);
    public static bool IsPasswordDialogShowing() => s_passwordDialog;

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>(m_players);
        Player local = Player.m_localPlayer;
        if (local != null)
        {
            ZNetView view = local.GetComponent<ZNetView>();
            list.Insert(0, new PlayerInfo { m_name = local.GetPlayerName(), m_publicPosition = true, m_position = local.transform.position,
                m_characterID = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None });
        }
        return list;
    }
}

/// <summary>Zones of 64 m and ground height queries over the loaded heightmaps.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float m_zoneSize = 64f;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * m_zoneSize, 0f, zone.y * m_zoneSize);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap map = Heightmap.FindHeightmap(p);
        if (map != null && map.GetWorldHeight(p, out height)) return true;
        height = 0f;
        return false;
    }

    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out float h) ? h : p.y;
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public PlatformUserID(string id) { m_userID = id; }
        public override string ToString() => m_userID ?? "";
    }

    public interface IUser { PlatformUserID PlatformUserID { get; } }
    public interface IDistributionPlatform { IUser LocalUser { get; } }

    /// <summary>
    /// Always the same fixed user ID, not the signed-in platform user the game reports.
    /// </summary>
    public class LocalUser : IUser { public PlatformUserID PlatformUserID { get; set; } = new PlatformUserID("Steam_1"); }
    public class LocalPlatform : IDistributionPlatform { public IUser LocalUser { get; set; } = new LocalUser(); }

    public static class PlatformManager
    {
        public static IDistributionPlatform DistributionPlatform { get; set; } = new LocalPlatform();
    }
}
