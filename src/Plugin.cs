/*
 * Declares the BepInEx plugin's shared state and implements saving and checking base snapshots,
 * which are records of player-built pieces. SaveBaseSnapshot takes the current building selection
 * and filters it. It stores each piece's prefab, pose, scale and health ratio relative to the
 * pieces' average position, plus the piece's network ID and packed extra state, then writes the
 * whole library to one config string. RedirectBaseSnapshotIds rewrites stored IDs when objects
 * change identity and marks the library dirty. FlushBaseSnapshotLinks then saves that change at
 * most once every two seconds. BaseSlotState rebuilds a slot's world state and ClassifyBaseSlot
 * checks what currently occupies that slot.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValheimCheatMenu
{
    [BepInPlugin("com.valheimcheatmenu.local", "Valheim Ultimate DevTool", "0.3.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each of these entries holds a whole library serialized into a single string setting;
        /// InitializeBaseRecovery binds the base snapshot one.
        /// </summary>
        private ConfigEntry<string> _baseSnapshotConfig, _blueprintConfig, _equipmentSetsConfig, _favoriteItemsConfig, _savedTeleportsConfig, _waveConfig;
        private string _baseSelectedId;
        private Vector2 _baseLibraryScroll, _baseSettingsScroll;
        private BaseRestorePlan _baseRestorePreview;
        /// <summary>
        /// Set when stored network IDs have been rewritten but not yet written to config; cleared
        /// only by a successful SaveBaseLibrary.
        /// </summary>
        private bool _baseLinksDirty;
        /// <summary>
        /// Unscaled time before which FlushBaseSnapshotLinks will not try to save again, so
        /// repeated ID changes lead to at most one write every two seconds.
        /// </summary>
        private float _baseLinksSaveAt;
        private string _blueprintSelectedId, _blueprintPreviewId;
        private Vector3 _blueprintAnchor;
        private bool _blueprintHasAnchor;
        private Vector2 _blueprintListScroll, _blueprintSettingsScroll, _blueprintDetailScroll;
        private BuildingDeletion _deletePreview;
        private List<EditChange> _editPreview;
        private int _editMode;
        private string _editSource;
        private float _editNetworkAt, _editSupportAt;
        private GameObject _editTarget;
        private ZNetScene _editCatalogScene;
        private List<string> _editPrefabNames;
        private int _editPrefabIndex;
        private bool _editCatalogStarted;
        private int _editNetworkIndex;
        private Vector2 _editSelectedScroll, _editSettingsScroll, _editCatalogScroll;
        private ZNetScene _buildingAuditScene;
        private GameObject _editGhostRoot;
        private Material _editGhostMaterial;
        private int _generatorShape, _generatorMaterial;
        private bool _generatorDoorway;
        private BuildingBlueprint _generatorDraft;
        private Vector2 _generatorControlsScroll, _generatorDetailsScroll;
        private GameObject _generatorMeasuredPrefab;
        private int _generatorMeasuredShape;
        private GeneratorModule _generatorMeasuredModule;
        private float _buildingResolveAt;
        private BuildingJob _buildingJob;
        private Player _buildingPlayer;
        private ZNetScene _buildingScene;
        private float _buildingScanAt, _buildingHighlightAt;
        private Vector2 _buildingListScroll, _buildingActionScroll, _fuelListScroll, _fuelActionScroll;
        private bool _fuelShields;
        private const int BuildingLimit = 500;
        private const int BuildingSelectionLimit = 200;
        internal static Plugin CameraTools;
        private bool _freeCamera, _photoMode, _oldFreeFly, _oldHudVisible;
        private GameCamera _controlledCamera;
        private Hud _photoHud;
        private Camera _mainPhotoCamera, _skyPhotoCamera;
        private float _oldMainFov, _oldSkyFov, _cameraYaw, _cameraPitch;
        private Player _cameraPlayer;
        private bool _espEnabled, _espPlayers;
        private float _espNextScan;
        private GUIStyle _espLabel;
        private Vector2 _cameraPageScroll;
        private const int MaxCatalogCreationQuality = 10000;
        private GameObject _appearanceRoot, _appearanceModel;
        private VisEquipment _appearanceVis;
        private Camera _appearanceCamera;
        private RenderTexture _appearanceTexture;
        private Player _appearanceOwner, _sizeOwner;
        private Vector3 _sizeOriginal;
        private string _appearanceHair, _appearanceBeard;
        private Vector3 _appearanceColor;
        private int _appearanceSex;
        private bool _appearanceArmor, _appearanceDirty, _appearanceFailed, _appearanceDragging;
        private float _appearanceYaw;
        private Vector2 _appearanceScroll;
        internal static bool InfiniteAmmoEnabled, InstantBowEnabled, InstantCrossbowEnabled;
        private Vector2 _combatPageScroll;
        private bool _combatFocusEsp;
        internal static Plugin AiTools;
        private Character _aiSelected, _aiAttackTarget;
        private Player _aiSessionPlayer;
        private Vector2 _aiListScroll, _aiActionScroll;
        private float _aiScanAt;
        private bool _aiBulk;
        internal static Plugin WaveTools;
        private WavePlan _waveRun;
        private ConfigEntry<bool> _waveHudConfig;
        private float _waveHudUntil;
        private List<WaveEntry> _waveQueue;
        private int _waveSpawnIndex;
        private Player _wavePlayer;
        private ZNetScene _waveScene;
        private Vector3 _waveAnchor;
        private bool _waveHasAnchor;
        private float _waveSpawnAt;
        private Vector2 _waveCatalogScroll, _waveSetupScroll, _waveControlScroll;
        private ZNetScene _bossProjectileScene;
        private Vector2 _bossProjectileScroll, _bossHelperScroll;
        private ConfigEntry<string> _bossConfig;
        private SpawnCreatureEntry _bossBase;
        private string _bossSelectedId;
        private Vector2 _bossListScroll, _bossTemplateScroll, _bossSettingsScroll;
        private GameObject _bossPreviewInstance;
        private Vector3 _bossPreviewBaseScale;
        private float _bossPreviewSize;
        private int _bossSettingsPage;
        private bool _bossSummoning;
        private Vector2 _bossRewardCatalogScroll;
        private ObjectDB _effectCatalogOwner;
        private EffectEntry _selectedEffect;
        private bool _onlyActiveEffects, _showHiddenEffects;
        private Vector2 _effectsGridScroll, _effectsInfoScroll, _effectsPageScroll;
        private const string EquipmentIdentityKey = "ValheimCheatMenu.EquipmentId";
        private string _equipmentSetId;
        private Vector2 _equipmentSetScroll, _equipmentDetailScroll;
        private bool _flyingHammerCatalogWasOpen;
        private Vector2 _flyingHammerScroll;
        private int _lootFoundStacks;
        private long _lootFoundItems;
        private float _lootScanAt, _lootCleanupAt;
        private GUISkin _hudStyleSkin;
        private GUIStyle _hudHeadingStyle, _hudBodyStyle, _hudKeyStyle;
        private bool _onlyFavoriteItems, _favoriteResultsDirty;
        private Vector2 _catalogInfoScroll, _catalogEditorPageScroll;
        private ItemSearchEntry _catalogLastInfo;
        private GUIStyle _catalogText;
        private GUISkin _menuSkin;
        private GUIStyle _menuFrame, _menuTitle, _menuTab, _menuTabSelected, _menuFooter;
        private bool _menuWasCompact;
        private int _menuScreenWidth, _menuScreenHeight, _menuFontSize;
        private InventoryGui _menuNativeSource;
        private Texture2D _menuWood, _menuButtonTexture, _menuInsetTexture, _menuHighlightTexture, _menuNativePanel, _menuNativeButton;
        private object _menuNativeFont;
        private float _menuBodyHeight;
        private ConfigEntry<string> _interfaceLanguage;
        private const float MenuOpenDuration = 0.18f;
        private Texture2D _favoriteStarFilled, _favoriteStarOutline;
        private GUIStyle _pageSmall, _pageHeading, _pageBadge;
        private Vector2 _creatureDetailsScroll;
        private ConfigEntry<KeyboardShortcut> _menuShortcut;
        private string _captureBinding, _helpCandidate, _helpCurrent, _helpText, _highlightFeature;
        private float _helpSince, _highlightUntil;
        private bool _searchOpen;
        private Vector2 _functionSearchScroll, _bindingScroll;
        private int _searchSelection;
        private Rect _searchRect;
        private MenuFeature _queuedFeature;
        private int _shellPage;
        private Vector2 _shellSubpageScroll, _shellPlayerScroll, _shellSkillsScroll;
        private Texture2D[] _shellIcons, _playerHeaderIcons;
        private Texture2D _playerOffTexture, _playerOnTexture, _playerHandleTexture;
        private GUIStyle _playerOffStyle, _playerOnStyle, _playerLabelStyle, _playerHeadingStyle, _playerTrackStyle, _playerThumbStyle, _playerInputStyle;
        private GUISkin _playerStyleSkin;
        private int _playerGroup;
        private Vector2 _playerSkillScroll, _playerSmallScroll;
        private GUIStyle _itemTooltipStyle, _worldMapMarkerTooltipStyle;
        private ItemSearchEntry _hoveredItem, _selectedItem;
        private int _catalogIconsFound, _catalogIconsMissing, _catalogDuplicatesSkipped;
        private Harmony _harmony;
        private IEnumerator _worldMapLocationEnumerator;
        private bool _worldMapLocationScanPending, _worldMapLocationsScanned, _showWorldMapBosses, _showWorldMapTraders, _showWorldMapPlayers;
        private Texture2D _worldMapDisplayTexture;
        private float _worldMapWorldHalfSize;
        private bool _worldMapDragging;
        private float _worldMapNextPlayerRefresh;
        private SpawnCreatureEntry _selectedSpawnCreature;
        private int _spawnStars;
        private const int MaxCreaturesPerSpawn = 20;
        private GameObject _spawnPreviewRoot, _spawnPreviewObject;
        private Character _spawnPreviewCharacter;
        private Camera _spawnPreviewCamera;
        private Light _spawnPreviewKeyLight;
        private RenderTexture _spawnPreviewTexture;
        private float _spawnPreviewPitch;
        private bool _spawnPreviewDragging;
        private Vector3 _spawnPreviewCenter;
        private float _spawnPreviewFramedDistance;
        private bool _spawnCatalogLoaded, _spawnCatalogLoading;
        private List<string> _spawnPrefabNames;
        private int _spawnCatalogBuildIndex;
        private const int SpawnCatalogBatchSize = 30;
        private bool _showWindow;
        private int _activeTab;
        private Vector2 _scrollPosition;
        private CursorLockMode _previousCursorLockState;
        private bool _previousCursorVisible;
        private bool _itemCatalogLoaded;
        private string _lastAppliedItemSearch;
        private int _itemCategoryIndex;
        private bool _itemCatalogLoading;
        private int _itemCatalogBuildIndex;
        private List<GameObject> _itemCatalogSource;
        private const int ItemCatalogBatchSize = 25;
        /// <summary>
        /// These four are static, so one reflection lookup result is shared by every Plugin
        /// instance; the done flag records that the lookup ran.
        /// </summary>
        private static bool _localizationLookupDone;
        private static Type _localizationTypeCache;
        private static MethodInfo _localizeMethodCache;
        private static object _localizationInstanceCache;
        private int _selectedSkillIndex;
        private bool _showSkillDropdown;
        private Vector2 _skillDropdownScroll;
        private bool _freeCraftSnapshotTaken, _noCraftCostWasActive, _alwaysDaySnapshotTaken, _previousDebugTimeOfDay;
        private float _previousDebugTime;
        private ConfigEntry<bool> _savedPinsVisible;
        private string _savedPointId;
        private int _savedPointIcon;
        private Vector2 _savedPointScroll;
        private Skills _skillDraftOwner;
        private Vector2 _skillsListScroll;
        private const float SpawnCleanupRadius = 30f;
        private float _spawnCleanupNextAllowedTime;
        private Texture2D[] _spawnThemeIcons;
        private GUIStyle _spawnDangerStyle;
        private Vector2 _spawnSmallPageScroll;
        private int _storageCategory;
        private bool _storageProtectHotbar;
        private Vector2 _storageResultsScroll, _storageContentsScroll, _storageSortScroll;
        private Container _storageSelected;
        private float _storageNextScan, _storageActionAt;
        internal static bool OwnTerrainOperation;
        private int _terrainMode;
        private const int MinTerrainRadius = 1;
        private const int MaxTerrainRadius = 20;
        private const int TerrainOutlineSegments = 64;
        private const int TerrainControlsHeight = 720;
        private float _terrainLevel;
        private bool _terrainHasLevel, _terrainSquare, _terrainPainting;
        private float _terrainStampAt;
        private LineRenderer _terrainRing;
        private Material _terrainRingMaterial;
        private float _terrainRingAt;
        private Vector2 _terrainScroll, _terrainHudScroll;
        private const int TerrainPaintMode = 4;
        private const int CultivatedSurface = 8;
        private const int PavedSurface = 9;
        private const int NativeSurface = 10;
        private Texture2D[] _terrainSwatchIcons;
        private int _terrainSurface;
        private ThemeSurface _panelSurface, _offSurface, _onSurface;
        private GUIStyle _playerOffTextStyle, _playerOnTextStyle;
        private Texture2D _playerTrackTexture;
        private GameObject _towerStairPrefab;
        private GeneratorModule _towerStairModule;
        private const int SearchUtilityWindowId = 734202;
        private const int BindingUtilityWindowId = 734203;
        private bool _searchNeedsFocus;
        private int _bindingCaptureFrame;
        private const int MaxWorkshopQuality = 100;
        private bool _compactItems;
        private ItemSearchEntry _catalogDrag;
        private bool _catalogDragMoved;
        private Vector2 _catalogDragStart;
        private int _catalogDragAmount;
        private ItemDrop.ItemData _workshopItem;
        private Inventory _workshopOwner;
        private GUIStyle _workshopBadgeStyle, _workshopTooltipStyle, _transferMessageStyle;
        private Texture2D[] _workshopThemeIcons;
        private Vector2 _workshopSmallPageScroll;
        private WorldBuildMode _worldBuildMode;
        private Vector3 _worldCornerA, _worldCornerB, _worldPlacePivot, _worldBasePivot;
        private Vector3[] _worldBasePositions;
        private Quaternion[] _worldBaseRotations;
        private float _worldBaseYaw, _worldPlaceYaw, _worldScanAt, _worldRepeatAt;
        private bool _worldHadFreeCamera, _worldPlaceValid;
        private Player _worldBuildPlayer;
        private ZNetScene _worldBuildScene;
        private CursorLockMode _worldOldCursorLock;
        private bool _worldOldCursorVisible;
        private GameObject _worldVolume;
        private Mesh _worldVolumeMesh;
        private Material _worldVolumeFaceMaterial, _worldVolumeEdgeMaterial;
        private bool _worldBossListOpen;
        private Vector2 _worldBossListScroll;
        private Minimap _nativeMapIconOwner;
        private Texture2D[] _worldHeadingIcons;
        private GUIStyle _worldTooltipSkin;
        private Vector2 _worldSmallPageScroll;
        /// <summary>
        /// Returns null when no snapshot's shape Id matches the selected Id, including when nothing
        /// is selected.
        /// </summary>
        private BaseSnapshot SelectedBaseSnapshot() => _baseSnapshots.FirstOrDefault(s => s.Shape.Id == _baseSelectedId);
        /// <summary>
        /// Binds the setting with an empty default and decodes the stored text into the in-memory
        /// list. It must run before any save or flush, which write back through
        /// _baseSnapshotConfig.
        /// </summary>
        private void InitializeBaseRecovery() { _baseSnapshotConfig = Config.Bind("Building", "BaseSnapshots", "", "До 10 снимков баз: исходный мир, координаты и свойства до 200 строительных деталей."); _baseSnapshots = BaseSnapshotCodec.Read(_baseSnapshotConfig.Value); }
        /// <summary>
        /// BepInEx writes the file itself on assignment only when SaveOnConfigSet is true, so an
        /// explicit Save is needed otherwise. The dirty flag is cleared only after both steps
        /// succeed, so a failed write leaves it set.
        /// </summary>
        private void SaveBaseLibrary() { _baseSnapshotConfig.Value = BaseSnapshotCodec.Write(_baseSnapshots); if (!Config.SaveOnConfigSet) Config.Save(); _baseLinksDirty = false; }
        /// <summary>
        /// Called with an object's old and new network ID so that stored part references keep
        /// pointing at the same live piece.
        /// </summary>
        private void RedirectBaseSnapshotIds(ZDOID before, ZDOID after)
        {
            // Without a running world there is no world UID to match against, so nothing is
            // changed.
            if (ZNet.instance == null) return;
            // Only snapshots from the current world are searched, because network IDs from other
            // worlds refer to unrelated objects.
            foreach (BaseSnapshot snapshot in _baseSnapshots.Where(s => s.World == ZNet.instance.GetWorldUID()))
                foreach (BasePartData part in snapshot.Data)
                    if (part.User == before.UserID && part.Id == before.ID) { part.User = after.UserID; part.Id = after.ID; _baseLinksDirty = true; }
        }
        /// <summary>
        /// If the save throws, the warning is logged and the dirty flag stays set, so the next call
        /// two or more seconds later tries again.
        /// </summary>
        private void FlushBaseSnapshotLinks() { if (!_baseLinksDirty || _baseSnapshotConfig == null || Time.unscaledTime < _baseLinksSaveAt) return; _baseLinksSaveAt = Time.unscaledTime + 2f; try { SaveBaseLibrary(); } catch (Exception error) { Logger.LogWarning("[Base snapshot links] " + error.Message); } }
        /// <summary>
        /// With update true the selected snapshot is replaced in place and keeps its Id; otherwise
        /// a new snapshot is appended. All failures end up in _baseStatus rather than escaping.
        /// </summary>
        private void SaveBaseSnapshot(bool update)
        {
            Player player = Player.m_localPlayer;
            // Returns silently with no status message when there is no living local player, no
            // network instance, or a building job in progress. The edit preview is cancelled and
            // the selection is synced before _buildingSelected is read below.
            if (player == null || player.IsDead() || ZNet.instance == null || _buildingJob != null) return; CancelEditPreview(); SyncBuildingSelection(true);
            try
            {
                BaseSnapshot current = update ? SelectedBaseSnapshot() : null;
                // An update may only overwrite a snapshot recorded in the world that is loaded
                // now.
                if (update && (current == null || current.World != ZNet.instance.GetWorldUID())) throw new InvalidOperationException("Выбери снимок текущего мира");
                // Only new snapshots count against the limit, so a full library can still be
                // updated.
                if (!update && _baseSnapshots.Count >= BaseSnapshotCodec.MaxSnapshots) throw new InvalidOperationException("Уже сохранено 10 баз. Выбери снимок для обновления");
                // A mismatch between the reported selection count and the loaded list aborts the
                // save rather than storing a partial base.
                if (BuildingSelectionCount != _buildingSelected.Count) throw new InvalidOperationException("Часть выделения не загружена. Подойди к базе и повтори выделение");
                // Keeps pieces that were placed by a player, pass the access and destination
                // checks, and whose live object and prefab both pass StaticBuilding. Anything
                // filtered out is reported as skipped in the final status.
                List<Piece> pieces = _buildingSelected.Where(p => p != null && p.IsPlacedByPlayer() && BuildingAccess(p, false) && EditDestination(p.transform.position) && StaticBuilding(p.gameObject, true) && StaticBuilding(BuildingPrefab(p), true)).ToList();
                if (pieces.Count == 0) throw new InvalidOperationException("Нет доступных строительных деталей. Выдели базу двумя точками");
                // Origin is the plain average of the piece positions. For example, pieces at x=0
                // and x=4 give origin x=2 and stored local offsets of -2 and +2.
                Vector3 origin = Vector3.zero; foreach (Piece piece in pieces) origin += piece.transform.position; origin /= pieces.Count;
                // An update reuses the old shape Id so the selection still finds it; a new
                // snapshot gets a fresh dash-less GUID. A null name becomes empty before Trim.
                BaseSnapshot snapshot = new BaseSnapshot { World = ZNet.instance.GetWorldUID(), Origin = new[] { origin.x, origin.y, origin.z }, Shape = new BuildingBlueprint { Id = current == null ? System.Guid.NewGuid().ToString("N") : current.Shape.Id, Name = (_baseName ?? "").Trim() } };
                List<EditState> captured = new List<EditState>(); foreach (Piece piece in pieces)
                {
                    // The rotation is normalized before storage so that BaseSlotState can rebuild
                    // it from the four raw components.
                    EditState state = CaptureEditState(piece); Vector3 local = state.Position - origin; Quaternion r = state.Rotation.normalized;
                    // Two captured pieces in the same slot, meaning the same prefab and a matching
                    // pose by SameBasePose, reject the whole snapshot. Comparing each piece
                    // against all earlier ones makes this quadratic in the selection size.
                    if (captured.Any(old => SameBasePose(piece, old))) throw new InvalidOperationException("В выделении есть наложенные одинаковые детали"); captured.Add(state);
                    // Stores 11 floats: 0–2 local position, 3–6 rotation x,y,z,w, 7–9 scale, 10
                    // health as a fraction of maximum clamped to 0–1. BaseSlotState and
                    // ExpectedBaseNeighbor read exactly this layout.
                    snapshot.Shape.Pieces.Add(new BlueprintPiece { Prefab = state.Prefab.name, Values = new[] { local.x, local.y, local.z, r.x, r.y, r.z, r.w, state.Scale.x, state.Scale.y, state.Scale.z, Mathf.Clamp01(state.Health / state.Maximum) } });
                    // Data is filled in the same loop as Shape.Pieces, so index i of one always
                    // describes piece i of the other. The network ID kept here lets
                    // ClassifyBaseSlot find the exact original object.
                    ZDOID z = BuildingView(piece).GetZDO().m_uid; snapshot.Data.Add(new BasePartData { User = z.UserID, Id = z.ID, State = PackBaseState(state) });
                }
                // Validity is checked only after every part is added; the error text cites the
                // name length and part count limits.
                if (!snapshot.Valid()) throw new InvalidOperationException("Проверь имя (1–48 символов) и выделение до 200 деталей");
                // A copy of the list is taken first so the in-memory library can be rolled back if
                // writing to config fails.
                List<BaseSnapshot> before = _baseSnapshots.ToList(); if (current == null) _baseSnapshots.Add(snapshot); else _baseSnapshots[_baseSnapshots.IndexOf(current)] = snapshot;
                // On failure the old list is restored and the exception is rethrown to the outer
                // catch, which reports it in the status.
                try { SaveBaseLibrary(); } catch { _baseSnapshots = before; throw; }
                // The skipped count is the number of selected pieces that failed the filter.
                _baseSelectedId = snapshot.Shape.Id; _baseStatus = "Снимок «" + snapshot.Shape.Name + "» сохранён: " + pieces.Count + " деталей. Пропущено: " + (_buildingSelected.Count - pieces.Count) + ".";
            }
            catch (Exception error) { _baseStatus = "Снимок не сохранён: " + error.Message; Logger.LogWarning("[Base snapshot] " + error); }
        }
        /// <summary>
        /// A null piece never matches. SameSlot receives whether the prefabs are equal, the squared
        /// position distance, the rotation difference in degrees and the squared scale difference.
        /// </summary>
        private bool SameBasePose(Piece piece, EditState state) => piece != null && BaseRecoveryRules.SameSlot(BuildingPrefab(piece) == state.Prefab, (piece.transform.position - state.Position).sqrMagnitude, Quaternion.Angle(piece.transform.rotation, state.Rotation), (piece.transform.localScale - state.Scale).sqrMagnitude);
        /// <summary>
        /// Rebuilds slot index of a snapshot into world space by adding the stored offset to the
        /// snapshot origin. It throws instead of returning a partial state.
        /// </summary>
        private EditState BaseSlotState(BaseSnapshot site, int index)
        {
            // ZNetScene.instance is used without a null check, so this must only run while a scene
            // is loaded.
            BlueprintPiece part = site.Shape.Pieces[index]; float[] v = part.Values; GameObject prefab = ZNetScene.instance.GetPrefab(part.Prefab);
            if (!StaticBuilding(prefab, true)) throw new InvalidOperationException("Недоступная деталь: " + part.Prefab);
            // Maximum health comes from the prefab's WearNTear component, not from any live piece.
            EditState state = new EditState { Prefab = prefab, Position = new Vector3(site.Origin[0] + v[0], site.Origin[1] + v[1], site.Origin[2] + v[2]), Rotation = new Quaternion(v[3], v[4], v[5], v[6]).normalized, Scale = new Vector3(v[7], v[8], v[9]), Maximum = prefab.GetComponent<WearNTear>().m_health };
            // Health is rebuilt from the stored ratio. For example, a maximum of 400 with a ratio
            // of 0.25 gives 100. A stored ratio of 0 yields 0, which is rejected here along with
            // non-finite values.
            state.Health = state.Maximum * v[10]; if (!BuildingRules.Finite(state.Health) || state.Health <= 0f) throw new InvalidOperationException("Некорректная прочность детали"); UnpackBaseState(state, site.Data[index].State); return state;
        }
        /// <summary>
        /// Returns 0 when a matching, accessible, undamaged piece already sits in the slot, and
        /// hands it back in present. Returns 1 when the slot is free. Returns 2 when the slot is
        /// blocked or cannot be judged.
        /// </summary>
        private int ClassifyBaseSlot(BaseSnapshot site, int index, EditState state, out Piece present)
        {
            // A destination that fails EditDestination, or a missing ZDOMan, counts as blocked.
            present = null; if (!EditDestination(state.Position) || ZDOMan.instance == null) return 2; BasePartData source = site.Data[index]; ZDOID uid = new ZDOID(source.User, source.Id); GameObject instance = ZNetScene.instance.FindInstance(uid);
            // If the stored ID resolves to a loaded object, that object alone decides the result.
            // It is present only if it is an accessible piece with the same pose and health above
            // zero; otherwise the slot is blocked.
            if (instance != null) { Piece exact = instance.GetComponent<Piece>(); if (exact != null && BuildingAccess(exact, false) && SameBasePose(exact, state) && BuildingHealth(exact, exact.GetComponent<WearNTear>()) > 0f) { present = exact; return 0; } return 2; }
            // The ID still exists as network data but has no loaded instance, so the slot's state
            // cannot be checked and it is treated as blocked.
            if (ZDOMan.instance.GetZDO(uid) != null) return 2;
            // The original object is gone, so nearby pieces within 0.2 units of the slot position
            // are searched for an equivalent replacement.
            List<Piece> pieces = new List<Piece>(); Piece.GetAllPiecesInRadius(state.Position, 0.2f, pieces);
            // Any accessible piece with the same pose and positive health counts as present, even
            // though its network ID differs from the stored one.
            foreach (Piece piece in pieces) if (BuildingAccess(piece, false) && SameBasePose(piece, state) && piece.GetComponent<WearNTear>() != null && BuildingHealth(piece, piece.GetComponent<WearNTear>()) > 0f) { present = piece; return 0; }
            // A piece closer than 0.05 units (0.0025 squared) blocks the slot unless it matches
            // another slot of the same snapshot. Otherwise the slot is reported free.
            return pieces.Any(p => p != null && (p.transform.position - state.Position).sqrMagnitude <= 0.0025f && !ExpectedBaseNeighbor(site, index, p)) ? 2 : 1;
        }
        /// <summary>
        /// True when the piece matches some slot of the snapshot other than the excluded index.
        /// That lets a correctly placed neighbour sit near this slot without blocking it.
        /// </summary>
        private bool ExpectedBaseNeighbor(BaseSnapshot site, int except, Piece piece)
        {
            GameObject prefab = BuildingPrefab(piece); if (prefab == null) return false;
            // Only slots with the same prefab name are compared, using the same 11-float layout
            // and origin offset as BaseSlotState.
            for (int i = 0; i < site.Shape.Pieces.Count; i++) if (i != except && site.Shape.Pieces[i].Prefab == prefab.name) { float[] v = site.Shape.Pieces[i].Values; if (BaseRecoveryRules.SameSlot(true, (piece.transform.position - new Vector3(site.Origin[0] + v[0], site.Origin[1] + v[1], site.Origin[2] + v[2])).sqrMagnitude, Quaternion.Angle(piece.transform.rotation, new Quaternion(v[3], v[4], v[5], v[6]).normalized), (piece.transform.localScale - new Vector3(v[7], v[8], v[9])).sqrMagnitude)) return true; }
            return false;
        }
    }
}
