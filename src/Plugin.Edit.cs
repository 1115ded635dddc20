using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;

public partial class Plugin : BaseUnityPlugin
{
    // Private game members that refresh a moved piece: its colliders, support cache, biome and
    // the terrain it rests on, and the creator fields a recreated piece takes over.
    private static readonly MethodInfo EditSetupColliders = AccessTools.Method(typeof(WearNTear), "SetupColliders");
    private static readonly MethodInfo EditClearSupport = AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");
    private static readonly MethodInfo EditUpdateBiome = AccessTools.Method(typeof(WearNTear), "UpdateBiome");
    private static readonly FieldInfo EditHeightmap = AccessTools.Field(typeof(WearNTear), "m_heightmap");
    private static readonly FieldInfo EditConnectedHeightmap = AccessTools.Field(typeof(WearNTear), "m_connectedHeightMap");
    private static readonly FieldInfo EditCreator = AccessTools.Field(typeof(Piece), "m_creator");
    private static readonly FieldInfo EditCreatorIndex = AccessTools.Field(typeof(Piece), "m_creatorPlatformUserIdIndex");
    /// <summary>Set on a piece's network object whose pose this tool changed, so other clients follow it.</summary>
    private static readonly int EditPoseKey = "ValheimCheatMenu.EditPose".GetStableHashCode();

    private string _editX = "0", _editY = "0", _editZ = "0", _editYaw = "0", _editStatus = "", _editTargetSearch = "";
    private float _editMoveStep = 1f, _editRotateStep = 15f;
    private readonly List<GameObject> _editPrefabs = new();
    private readonly List<Piece> _editNetworkPieces = new();
    private readonly HashSet<Piece> _editRefreshSupport = new();
    private readonly List<Bounds> _editGhostBounds = new();

    private List<BuildingBlueprint> _blueprints = new();
    private string _blueprintName = "Новый чертёж", _blueprintStatus = "", _blueprintSaveStatus = "";
    private string _blueprintX = "0", _blueprintY = "0", _blueprintZ = "0", _blueprintYaw = "0";

    private readonly string[] _generatorShapes = { "Пол", "Стена", "Лестница", "Мост", "Башня" };
    /// <summary>The piece of each generator shape, wood and stone; bridge and tower list their floor.</summary>
    private static readonly string[,] GeneratorPrefabs =
    {
        { "wood_floor", "stone_floor_2x2" }, { "woodwall", "stone_wall_2x1" }, { "wood_stair", "stone_stair" },
        { "wood_floor", "stone_floor_2x2" }, { "wood_floor", "stone_floor_2x2" }
    };
    private int _generatorAcross = 3, _generatorAlong = 2;
    private string _generatorStatus = "";
    private bool _bridgeRails = true, _bridgeSupports = true;
    private int _bridgeLayers = 2, _bridgeInterval = 3;
    private readonly Dictionary<GameObject, GeneratorModule> _bridgeModules = new();
    private int _towerFloors = 2, _towerAcross = 3, _towerAlong = 2;
    private bool _towerSlabs = true, _towerStairs = true, _towerEntrance = true;

    /// <summary>The captured pose, health, creator and network data of one building piece.</summary>
    internal sealed class EditState
    {
        internal GameObject Prefab;
        internal Vector3 Position, Scale;
        internal Quaternion Rotation;
        internal float Health, Maximum;
        internal long Creator;
        internal int CreatorIndex;
        internal int? DoorState;
        internal List<KeyValuePair<int, float>> Floats = new();
        internal List<KeyValuePair<int, Vector3>> Vectors = new();
        internal List<KeyValuePair<int, Quaternion>> Quaternions = new();
        internal List<KeyValuePair<int, int>> Ints = new();
        internal List<KeyValuePair<int, long>> Longs = new();
        internal List<KeyValuePair<int, string>> Strings = new();
        internal List<KeyValuePair<int, byte[]>> Bytes = new();
    }

    /// <summary>One previewed or applied change: a move, a replacement or a new placement.</summary>
    internal sealed class EditChange
    {
        internal Piece Current;
        internal ZDO LiveZdo;
        internal EditState Before, After;
        internal bool Replacement, Placement;
    }

    private void DrawTowerOptions(float w, ref float y)
    {
        GeneratorNumber("Этажей", ref _towerFloors, w, ref y, 5);
        bool slabs = BuildingToggle(new Rect(0, y, w, 42), "Перекрытия и крыша", _towerSlabs); y += 52;
        bool stairs = BuildingToggle(new Rect(0, y, w, 42), "Лестницы между этажами", _towerStairs); y += 52;
        bool entrance = BuildingToggle(new Rect(0, y, w, 42), "Вход", _towerEntrance); y += 52;
        if (slabs != _towerSlabs || stairs != _towerStairs || entrance != _towerEntrance)
        {
            _towerSlabs = slabs; _towerStairs = stairs; _towerEntrance = entrance;
            GeneratorChanged();
        }
    }

    /// <summary>Parts of the current tower; 0 while its pieces cannot be measured (the page shows why).</summary>
    private int TowerPartCount()
    {
        try { return TowerGeneratorRules.Count(CurrentTowerPlan()); }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// A tower's base is a whole number of wall modules (stone walls span two floor modules) and,
    /// with stairs, large enough for a flight and a landing. Sizes move in whole steps toward the
    /// slider's change.
    /// </summary>
    private void NormalizeTowerSize()
    {
        if (_generatorShape != 4) return;
        int step = _generatorMaterial == 0 ? 1 : 2, minAcross = 1, minAlong = 1;
        try
        {
            GeneratorModule floor = MeasureGeneratorModule(GeneratorPrefab());
            TowerPlan plan = new TowerPlan { Wall = BridgeModule(TowerPrefab(false)) };
            step = Math.Max(1, Mathf.RoundToInt(plan.Wall.Width / floor.Width));
            if (_towerStairs && _towerFloors > 1)
            {
                plan.Stair = TowerStairModule();
                minAcross = Mathf.CeilToInt((plan.Stair.Width + floor.Width) / floor.Width - .001f);
                minAlong = Mathf.CeilToInt((TowerGeneratorRules.Sections(plan) * Mathf.Abs(plan.Stair.Depth) + floor.Depth) / floor.Depth - .001f);
            }
        }
        // A part that cannot be measured keeps the material's step; the page shows why it fails.
        catch (Exception) { }
        _generatorAcross = _towerAcross = TowerSize(_generatorAcross, _towerAcross, step, minAcross);
        _generatorAlong = _towerAlong = TowerSize(_generatorAlong, _towerAlong, step, minAlong);
    }

    private static int TowerSize(int value, int last, int step, int min)
    {
        int size = value < last ? value / step * step : (value + step - 1) / step * step;
        size = Math.Max(size, (min + step - 1) / step * step);
        return Math.Min(size, 20 / step * step);
    }
}
