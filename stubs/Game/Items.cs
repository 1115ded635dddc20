// Stand-in for the game's items: item prefabs on the ground (ItemDrop) with their item data, the
// grid inventory with stacking, the object database of item prefabs and status effects, chests
// (Container), build tools' piece tables and the localisation table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_maxDurability = 100f;
            public float m_food, m_foodStamina, m_foodEitr;
            public HitData.DamageTypes m_damages;
            public string m_ammoType = "";
            /// <summary>A build tool's pieces (the hammer's); null for other items.</summary>
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons == null || m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        public override string ToString() => m_shared.m_name + " x" + m_stack + (m_quality > 1 ? " q" + m_quality : "");
    }

    private void Awake()
    {
        // Each copy gets its own item data; the drop prefab is the prefab this object was made from.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetScene.GetPrefabName(gameObject));
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            if (zdo.m_ints.ContainsKey(s_stackKey)) LoadFromZDO(zdo); else SaveToZDO(zdo);
        }
        s_instances.RemoveAll(d => d == null);
        s_instances.Add(this);
    }

    private void OnDestroy() { s_instances.Remove(this); }

    private static readonly int s_stackKey = "stack".GetStableHashCode(), s_qualityKey = "quality".GetStableHashCode(),
        s_variantKey = "variant".GetStableHashCode(), s_crafterIDKey = "crafterID".GetStableHashCode(), s_crafterNameKey = "crafterName".GetStableHashCode();

    private void SaveToZDO(ZDO zdo)
    {
        zdo.Set(s_stackKey, m_itemData.m_stack);
        zdo.Set(s_qualityKey, m_itemData.m_quality);
        zdo.Set(s_variantKey, m_itemData.m_variant);
        zdo.Set(s_crafterIDKey, m_itemData.m_crafterID);
        zdo.Set(s_crafterNameKey, m_itemData.m_crafterName);
    }

    private void LoadFromZDO(ZDO zdo)
    {
        m_itemData.m_stack = zdo.GetInt(s_stackKey, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(s_qualityKey, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(s_variantKey, m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong(s_crafterIDKey, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(s_crafterNameKey, m_itemData.m_crafterName);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        if (m_nview != null && m_nview.IsValid()) SaveToZDO(m_nview.GetZDO());
    }

    public static List<ItemDrop> GetInstances() => s_instances;

    /// <summary>Puts a stack of the item into the world as a new object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.SetStack(amount > 0 ? amount : item.m_stack);
        return drop;
    }

}

/// <summary>A width×height grid of item stacks.</summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool HaveEmptySlot() => FindEmptySlot(out _);
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public void Changed() => m_onChanged?.Invoke();
    /// <summary>Change notice after slots were written directly; with a weight change the owner would recompute it.</summary>
    private void OnChanged(bool weightChanged, bool slotsChanged) => Changed();

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel
        && a.m_stack < a.m_shared.m_maxStackSize && !a.m_equipped && (a.m_customData?.Count ?? 0) == 0 && (b.m_customData?.Count ?? 0) == 0;

    /// <summary>Adds as much of the item as fits: first onto matching stacks, then into free slots. Returns how many went in.</summary>
    internal int AddItemCount(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (left <= 0) break;
            if (!Stackable(stack, item)) continue;
            int move = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += move;
            left -= move;
        }
        while (left > 0 && FindEmptySlot(out Vector2i pos))
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            copy.m_gridPos = pos;
            copy.m_equipped = false;
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        if (left != item.m_stack) Changed();
        return item.m_stack - left;
    }

    /// <summary>Adds the whole stack or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        return AddItemCount(item) == item.m_stack;
    }

    /// <summary>Puts the item into the given cell, merging with a matching stack there.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        else if (Stackable(there, item) && there.m_stack + amount <= there.m_shared.m_maxStackSize) there.m_stack += amount;
        else return false;
        Changed();
        return true;
    }

    /// <summary>Makes a new stack from the named item prefab; null when the prefab is unknown or there is no room.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = worldLevel;
        item.m_durability = item.m_shared.m_maxDurability;
        if (!CanAddItem(item)) return null;
        AddItemCount(item);
        return m_inventory.LastOrDefault(i => i.m_shared.m_name == item.m_shared.m_name);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int need = stack < 0 ? item.m_stack : stack;
        int room = m_inventory.Where(i => Stackable(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        room += GetEmptySlots() * Mathf.Max(1, item.m_shared.m_maxStackSize);
        return room >= need;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes the amount by display-name token, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>Moves the stack from the other inventory into this one, as far as it fits.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item)) return false;
        int moved = AddItemCount(item.Clone());
        if (moved <= 0) return false;
        fromInventory.RemoveItem(item, moved);
        return true;
    }

    /// <summary>Contents as text, one stack a line: prefab,stack,quality,variant,x,y,crafterID,crafterName,worldLevel,customData.</summary>
    public string Save()
    {
        var text = new StringBuilder();
        foreach (ItemDrop.ItemData i in m_inventory)
            text.Append(string.Join(",", i.m_dropPrefab == null ? "" : i.m_dropPrefab.name, i.m_stack, i.m_quality, i.m_variant, i.m_gridPos.x,
                i.m_gridPos.y, i.m_crafterID, Uri.EscapeDataString(i.m_crafterName ?? ""), i.m_worldLevel,
                Uri.EscapeDataString(string.Join("\n", (i.m_customData ?? new Dictionary<string, string>()).Select(p => p.Key + "=" + p.Value))))).Append('\n');
        return text.ToString();
    }

    public void Load(string text)
    {
        m_inventory.Clear();
        foreach (string line in (text ?? "").Split('\n'))
        {
            string[] p = line.Split(',');
            if (p.Length != 10) continue;
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(p[0]);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            int I(int n) => int.Parse(p[n], CultureInfo.InvariantCulture);
            item.m_dropPrefab = prefab;
            item.m_stack = I(1); item.m_quality = I(2); item.m_variant = I(3);
            item.m_gridPos = new Vector2i(I(4), I(5));
            item.m_crafterID = long.Parse(p[6], CultureInfo.InvariantCulture);
            item.m_crafterName = Uri.UnescapeDataString(p[7]);
            item.m_worldLevel = I(8);
            item.m_customData = Uri.UnescapeDataString(p[9]).Split('\n').Where(e => e.Contains('='))
                .ToDictionary(e => e.Substring(0, e.IndexOf('=')), e => e.Substring(e.IndexOf('=') + 1));
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>The object database: item prefabs by name and the status effects.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);
}

/// <summary>A chest: an inventory kept in its ZDO, opened by one player at a time.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public bool m_checkGuardStone = true;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private string m_loadedText;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = Save;
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
    public void SetInUse(bool inUse) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0); }
    public bool CheckAccess(long playerID) => !m_checkGuardStone || PrivateArea.CheckAccess(transform.position, 0f, false, false);

    /// <summary>Reads the contents from the ZDO when they changed since the last read.</summary>
    private bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        string text = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (text == m_loadedText) return false;
        m_loadedText = text;
        Action changed = m_inventory.m_onChanged;
        m_inventory.m_onChanged = null;
        m_inventory.Load(text);
        m_inventory.m_onChanged = changed;
        return true;
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_loadedText = m_inventory.Save();
        // The text format from Inventory.Save goes into the items string, unlike the game's
        // container, which stores its packed binary inventory there.
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loadedText);
    }
}

/// <summary>The localisation table: "$token" words become text.</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { result.Append(text[i++]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            result.Append(m_translations.TryGetValue(key, out string word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return result.ToString();
    }
}

/// <summary>The pieces a build tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
