using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace ValheimCheatMenu;

/// <summary>
/// Shared state of the building tools: the undo history, jobs, fuel devices, the selection store and base snapshots.
/// </summary>
public partial class Plugin : BaseUnityPlugin
{
    /// <summary>One undo step. Exactly one of Restore, Terrain, Deleted, Edits, Selection or Repairs carries the change.</summary>
    internal sealed class BuildingUndo
    {
        internal string Name;
        internal List<EditChange> Edits;
        internal List<BuildingRepairRecord> Repairs;
        internal List<Piece> Selection;
        internal List<ZDOID> SelectionIds;
        internal HammerPlacedPiece HammerPlacement;
        internal Func<bool> Restore;
        internal List<TerrainUndo> Terrain;
        internal BuildingDeletion Deleted;
    }

    internal sealed class BuildingRepairRecord
    {
        internal Piece Piece;
        internal ZDO Zdo;
        internal float Before, After;
    }

    /// <summary>A repair or refuel run, processed a few pieces per frame.</summary>
    internal sealed class BuildingJob
    {
        internal bool Fuel;
        internal List<Piece> Pieces = new List<Piece>();
        internal Vector3 Center;
        internal float Radius;
        internal int Index, Skipped, Full, Changed, NoFuel, Spent;
        internal Dictionary<string, int> Materials = new Dictionary<string, int>();
        internal List<BuildingRepairRecord> Repairs = new List<BuildingRepairRecord>();
    }

    internal sealed class BuildingFuel
    {
        internal Component Device;
        internal float Maximum;
        internal ItemDrop[] Fuels;
        internal string Kind;
        internal Piece Piece;
        internal MethodInfo Setter;
    }

    /// <summary>
    /// The selected pieces as network ids of one world and character. Enter reports a change of either and then forgets the ids.
    /// </summary>
    internal sealed class BuildingSelectionStore
    {
        internal readonly HashSet<ZDOID> Keys = new HashSet<ZDOID>();
        private long _world, _player;
        private bool _active;
        internal void Set(IEnumerable<ZDOID> ids) { Keys.Clear(); Keys.UnionWith(ids); }
        internal bool Enter(long world, long player)
        {
            if (_active && _world == world && _player == player) return false;
            _active = true; _world = world; _player = player; Keys.Clear();
            return true;
        }
        internal void End() { _active = false; Keys.Clear(); }
    }

    private static readonly Dictionary<Type, MethodInfo> BuildingFuelSetters = new Dictionary<Type, MethodInfo>();
    private static readonly int BuildingTint = Shader.PropertyToID("_Color");
    private static readonly int BuildingEmission = Shader.PropertyToID("_EmissionColor");
    private readonly BuildingSelectionStore _buildingSelection = new BuildingSelectionStore();
    private readonly HashSet<Piece> _buildingSelected = new HashSet<Piece>(), _buildingHighlighted = new HashSet<Piece>(), _worldBuildCandidates = new HashSet<Piece>();
    private readonly List<Piece> _buildingNearby = new List<Piece>(), _buildingHighlightRemoved = new List<Piece>();
    private readonly List<BuildingUndo> _buildingHistory = new List<BuildingUndo>(20);
    private readonly List<Bounds> _buildingSelectionBounds = new List<Bounds>();
    private string _buildingStatus = "", _buildingSearch = "";
    private int _buildingRadius = 20;
    private bool _buildingPlayerOnly = true, _buildingShowSelection = true;
    private bool _fuelLights = true, _fuelSmelters = true, _fuelOvens = true;
    private List<BaseSnapshot> _baseSnapshots = new List<BaseSnapshot>();
    private string _baseName = "", _baseStatus = "";

    /// <summary>
    /// Takes count units of this fuel from the local player's inventory, only from stacks that count as fuel. Takes nothing
    /// and returns false when the inventory holds fewer.
    /// </summary>
    private bool UseBuildingFuel(ItemDrop fuel, int count)
    {
        Player player = Player.m_localPlayer;
        if (player == null || count < 1) return false;
        Inventory inventory = player.GetInventory();
        List<ItemDrop.ItemData> stacks = inventory.GetAllItems().Where(item => BuildingFuelMatches(item, fuel)).ToList();
        if (stacks.Sum(item => item.m_stack) < count) return false;
        foreach (ItemDrop.ItemData item in stacks)
        {
            int take = Math.Min(count, item.m_stack);
            inventory.RemoveItem(item, take);
            count -= take;
            if (count == 0) break;
        }
        return true;
    }

    /// <summary>Writes the device's fuel level through its own SetFuel, so the game updates the device as it does itself.</summary>
    private void SetBuildingFuel(BuildingFuel target, ItemDrop fuel, float value)
    {
        if (!target.Fuels.Contains(fuel) || !BuildingRules.Finite(value) || value < 0f || value > target.Maximum)
            throw new InvalidOperationException("Некорректный уровень топлива.");
        target.Setter.Invoke(target.Device, new object[] { value });
    }
}

internal sealed class BaseRestoreSlot
{
    internal int Index;
    internal Plugin.EditState State;
}

/// <summary>The result of a check: present slots with their live ids, the missing slots to rebuild, and a count of blocked ones.</summary>
internal sealed class BaseRestorePlan
{
    internal BaseSnapshot Snapshot;
    internal ZNetScene Scene;
    internal long Player;
    internal int Present, Blocked;
    internal List<BaseRestoreSlot> Missing = new List<BaseRestoreSlot>();
    internal Dictionary<int, ZDOID> Existing = new Dictionary<int, ZDOID>();
}
