using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimCheatMenu;

/// <summary>
/// The in-world modes on the free camera: two-point selection, blueprint placement, the terrain brush and the flying hammer.
/// While one runs, the mode owns the keys; Esc or the menu shortcut leaves it for the page that started it.
/// </summary>
public partial class Plugin : BaseUnityPlugin
{
    internal enum WorldBuildMode { None, SelectFirstCorner, SelectSecondCorner, SelectReview, PlaceAim, PlaceAdjust, TerrainBrush, FlyingHammer }

    private int _worldReturnTab, _worldFound;

    private static readonly HudKeyRow[] WorldSelectionKeys =
    {
        new HudKeyRow("ЛКМ", "Угол рамки на земле или детали", "Box corner on ground or piece"),
        new HudKeyRow("F", "Угол рамки в положении камеры", "Box corner at the camera"),
        new HudKeyRow("Enter", "Принять выделение", "Accept the selection"),
    };
    private static readonly HudKeyRow[] WorldPlacementKeys =
    {
        new HudKeyRow("ЛКМ", "Зафиксировать место", "Fix the spot"),
        new HudKeyRow("Q / E", "Поворот", "Rotate"),
        new HudKeyRow("Стрелки", "Сдвиг после фиксации", "Move once fixed"),
        new HudKeyRow("PgUp / PgDn", "Высота", "Height"),
        new HudKeyRow("Shift", "Точная подгонка", "Fine steps"),
        new HudKeyRow("Enter", "Разместить", "Place"),
    };

    private bool WorldBuildInputBlocked => _worldBuildMode != WorldBuildMode.None;
    private bool WorldSelecting => _worldBuildMode == WorldBuildMode.SelectFirstCorner || _worldBuildMode == WorldBuildMode.SelectSecondCorner || _worldBuildMode == WorldBuildMode.SelectReview;
    private bool WorldPlacing => _worldBuildMode == WorldBuildMode.PlaceAim || _worldBuildMode == WorldBuildMode.PlaceAdjust;

    /// <summary>The camera the world modes aim with, or null outside them.</summary>
    private Camera WorldBuildCamera() => WorldBuildInputBlocked && _controlledCamera != null ? _mainPhotoCamera : null;

    /// <summary>
    /// Hands the camera to a world mode: free flight, the menu closed, the cursor free. A running mode is ended first.
    /// Fails without a live player, a camera or while a building job runs.
    /// </summary>
    private bool BeginWorldBuildCamera(WorldBuildMode mode)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || ZNetScene.instance == null || GameCamera.instance == null || _buildingJob != null) return false;
        if (WorldBuildInputBlocked) EndWorldBuildCamera(false);
        _worldHadFreeCamera = _freeCamera;
        BeginCameraTools(true);
        if (!_freeCamera || _controlledCamera == null) return false;
        _worldReturnTab = _activeTab;
        SetMenuVisible(false);
        _worldOldCursorLock = Cursor.lockState; _worldOldCursorVisible = Cursor.visible;
        _worldBuildMode = mode; _worldBuildPlayer = player; _worldBuildScene = ZNetScene.instance;
        _worldScanAt = _worldRepeatAt = 0f;
        return true;
    }

    /// <summary>Leaves the world mode; with reopen the menu shows the page that started it.</summary>
    private void EndWorldBuildCamera(bool reopen)
    {
        WorldBuildMode mode = _worldBuildMode;
        if (mode == WorldBuildMode.None) return;
        _worldBuildMode = WorldBuildMode.None;
        _worldBuildCandidates.Clear();
        DestroyWorldVolume();
        if (mode == WorldBuildMode.TerrainBrush) DestroyTerrainBrush();
        // A placement preview that stays open gets fresh ghosts at its final pose.
        if ((mode == WorldBuildMode.PlaceAim || mode == WorldBuildMode.PlaceAdjust) && _editPreview != null) RebuildWorldGhosts();
        Cursor.lockState = _worldOldCursorLock; Cursor.visible = _worldOldCursorVisible;
        if (!_worldHadFreeCamera) StopCameraTools();
        _worldBuildPlayer = null; _worldBuildScene = null; _worldBasePositions = null; _worldBaseRotations = null;
        if (!reopen) return;
        EnsureShellPages();
        int page = _shellPages.FindIndex(p => p.LegacyTab == _worldReturnTab);
        if (page >= 0) SelectShellPage(page);
        if (!_showWindow) SetMenuVisible(true);
    }

    /// <summary>Each frame: ends a mode whose player, scene or camera is gone, handles Esc and the menu, then runs the mode.</summary>
    private void UpdateWorldBuild()
    {
        if (_worldBuildMode == WorldBuildMode.None) return;
        Player player = Player.m_localPlayer;
        if (player == null || player != _worldBuildPlayer || player.IsDead() || ZNetScene.instance != _worldBuildScene || !_freeCamera || WorldBuildCamera() == null
            || (_worldBuildMode == WorldBuildMode.FlyingHammer && !HasFlyingBuildTool(player)))
        {
            if (WorldPlacing) CancelEditPreview();
            EndWorldBuildCamera(false);
            return;
        }
        // The menu shortcut leaves the mode for its page; a placement preview stays for the page.
        if (_showWindow) { EndWorldBuildCamera(true); return; }
        if (Input.GetKeyDown(KeyCode.Escape) && EscapeCloseFrame != Time.frameCount && !UtilityGameTextActive())
        {
            EscapeCloseFrame = Time.frameCount;
            if (WorldPlacing) { CancelEditPreview(); _blueprintStatus = "Размещение отменено. Мир не изменён."; }
            if (WorldSelecting) _buildingStatus = "Выделение в мире отменено.";
            EndWorldBuildCamera(true);
            return;
        }
        bool look = _worldBuildMode == WorldBuildMode.FlyingHammer || Input.GetMouseButton(1);
        Cursor.lockState = look ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !look;
        Camera camera = WorldBuildCamera();
        if (WorldSelecting) UpdateWorldSelection(camera);
        else if (WorldPlacing) UpdateWorldPlacement(camera);
        else if (_worldBuildMode == WorldBuildMode.TerrainBrush) UpdateTerrainBrush(WorldHudRect().Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)), Input.GetMouseButton(1));
    }

    /// <summary>
    /// Flies the camera for a world mode: WASD, Space / Ctrl up and down, Shift ×3, looking with the right mouse button (always
    /// for the flying hammer). The camera stays within 95 m of the character, so what it works on stays loaded.
    /// </summary>
    private bool DriveWorldBuildCamera(GameCamera camera, float delta)
    {
        Player player = _worldBuildPlayer;
        bool hammer = _worldBuildMode == WorldBuildMode.FlyingHammer;
        if (player != null && (hammer ? FlyingHammerInputReady(player) : CameraInputAvailable()))
        {
            if (hammer || Input.GetMouseButton(1))
            {
                Vector2 mouse = ZInput.GetMouseDelta(); _cameraYaw += mouse.x;
                _cameraPitch = Mathf.Clamp(_cameraPitch - mouse.y, -89f, 89f);
            }
            camera.transform.rotation = Quaternion.Euler(_cameraPitch, _cameraYaw, 0f);
            Vector3 direction = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) direction += camera.transform.forward;
            if (Input.GetKey(KeyCode.S)) direction -= camera.transform.forward;
            if (Input.GetKey(KeyCode.D)) direction += camera.transform.right;
            if (Input.GetKey(KeyCode.A)) direction -= camera.transform.right;
            if (Input.GetKey(KeyCode.Space)) direction += Vector3.up;
            if (Input.GetKey(KeyCode.LeftControl)) direction -= Vector3.up;
            float speed = _cameraSpeed * (Input.GetKey(KeyCode.LeftShift) ? 3f : 1f);
            Vector3 next = camera.transform.position + Vector3.ClampMagnitude(direction, 1f) * speed * Mathf.Min(delta, 0.1f);
            camera.transform.position = player.transform.position + Vector3.ClampMagnitude(next - player.transform.position, 95f);
        }
        ApplyToolFov(camera);
        return true;
    }

    /// <summary>The nearest solid point under the mouse within 200 m, not on the character.</summary>
    private bool WorldPointer(Camera camera, out Vector3 point)
    {
        point = Vector3.zero;
        Player player = Player.m_localPlayer;
        foreach (RaycastHit hit in Physics.RaycastAll(camera.ScreenPointToRay(Input.mousePosition), 200f, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (hit.collider == null || (player != null && hit.collider.transform.IsChildOf(player.transform))) continue;
            point = hit.point;
            return true;
        }
        return false;
    }

    /// <summary>Two-point selection: the page's pieces inside the box between two corners become the selection.</summary>
    private void BeginWorldBuildingSelection(int returnTab)
    {
        if (!BeginWorldBuildCamera(WorldBuildMode.SelectFirstCorner)) { _buildingStatus = "Свободная камера недоступна."; return; }
        CancelEditPreview();
        _worldReturnTab = returnTab; _worldFound = 0;
    }

    private void UpdateWorldSelection(Camera camera)
    {
        bool atCamera = Input.GetKeyDown(KeyCode.F);
        bool click = Input.GetMouseButtonDown(0) && !Input.GetMouseButton(1);
        Vector3 point = camera.transform.position;
        bool found = atCamera || WorldPointer(camera, out point);
        // Until the second corner is set, it follows the pointer.
        if (_worldBuildMode == WorldBuildMode.SelectSecondCorner && found) _worldCornerB = point;
        if (found && (click || atCamera))
        {
            if (_worldBuildMode == WorldBuildMode.SelectSecondCorner) _worldBuildMode = WorldBuildMode.SelectReview;
            else { _worldCornerA = _worldCornerB = point; _worldBuildCandidates.Clear(); _worldFound = 0; _worldBuildMode = WorldBuildMode.SelectSecondCorner; }
            _worldScanAt = 0f;
        }
        if (_worldBuildMode == WorldBuildMode.SelectFirstCorner) return;
        UpdateWorldVolume();
        if (Time.unscaledTime >= _worldScanAt) { _worldScanAt = Time.unscaledTime + 0.25f; ScanWorldCandidates(); }
        if (_worldBuildMode == WorldBuildMode.SelectReview && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
        {
            ScanWorldCandidates();
            SetBuildingSelection(_worldBuildCandidates.ToList(), "Выделение двумя точками");
            string text = "Выделено в рамке: " + BuildingSelectionCount + (_worldFound > BuildingSelectionLimit ? ". Взяты 200 ближайших к центру из " + _worldFound + "." : ".");
            _buildingStatus = text;
            if (_worldReturnTab == 21) _blueprintStatus = text;
            if (_worldReturnTab == 25) _baseStatus = text;
            EndWorldBuildCamera(true);
        }
    }

    /// <summary>Accessible pieces whose centre lies in the box, nearest to its centre first, up to the selection limit.</summary>
    private void ScanWorldCandidates()
    {
        _worldBuildCandidates.Clear();
        Vector3 a = _worldCornerA, b = _worldCornerB, center = (a + b) * 0.5f;
        float radius = (a - b).magnitude * 0.5f + 0.01f;
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(center, radius, pieces);
        List<Piece> inside = pieces.Where(p => BuildingCandidate(p, center, radius) && BuildingAccess(p, false) &&
            WorldBuildRules.Contains(p.transform.position.x, p.transform.position.y, p.transform.position.z, a.x, a.y, a.z, b.x, b.y, b.z))
            .Distinct().OrderBy(p => (p.transform.position - center).sqrMagnitude).ToList();
        _worldFound = inside.Count;
        _worldBuildCandidates.UnionWith(inside.Take(BuildingSelectionLimit));
    }

    /// <summary>
    /// Puts the selected blueprint (or the given draft) into the world as a preview that follows the mouse. A preview of the
    /// same blueprint that is already open is taken over as it stands.
    /// </summary>
    private void BeginWorldBlueprintPlacement(BuildingBlueprint blueprint)
    {
        blueprint = blueprint ?? SelectedBlueprint();
        if (blueprint == null || Player.m_localPlayer == null || _buildingJob != null) { _blueprintStatus = "Выбери сохранённый чертёж."; return; }
        bool resume = _editPreview != null && _editPreview.All(c => c.Placement) && _blueprintPreviewId == blueprint.Id;
        if (!resume)
        {
            if (!_blueprintHasAnchor) SetBlueprintAnchor();
            PreviewBlueprint(blueprint);
            if (_editPreview == null || _blueprintPreviewId != blueprint.Id) return;
        }
        if (!EditParse(_blueprintX, out float x) | !EditParse(_blueprintY, out float y) | !EditParse(_blueprintZ, out float z) | !EditParse(_blueprintYaw, out float yaw))
        { _blueprintStatus = "Смещение: от −50 до 50 м; угол: от −180° до 180°."; return; }
        if (!BeginWorldBuildCamera(resume ? WorldBuildMode.PlaceAdjust : WorldBuildMode.PlaceAim)) { _blueprintStatus = "Свободная камера недоступна."; return; }
        RebuildWorldGhosts();
        _worldBasePivot = _worldPlacePivot = _blueprintAnchor + new Vector3(x, y, z);
        _worldBaseYaw = _worldPlaceYaw = yaw;
        _worldBasePositions = _editPreview.Select(c => c.After.Position).ToArray();
        _worldBaseRotations = _editPreview.Select(c => c.After.Rotation).ToArray();
        MoveWorldPlacement();
        _blueprintStatus = "Размещение «" + blueprint.Name + "» в мире: " + _editPreview.Count + " деталей.";
    }

    private void UpdateWorldPlacement(Camera camera)
    {
        if (_editPreview == null || _worldBasePositions == null || _editPreview.Count != _worldBasePositions.Length)
        { _blueprintStatus = "Предпросмотр закрыт."; EndWorldBuildCamera(true); return; }
        bool fine = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift), changed = false;
        float move = fine ? 0.1f : _editMoveStep, turn = fine ? 1f : _editRotateStep;
        if (_worldBuildMode == WorldBuildMode.PlaceAim && WorldPointer(camera, out Vector3 point) && point != _worldPlacePivot) { _worldPlacePivot = point; changed = true; }
        if (Input.GetMouseButtonDown(0) && !Input.GetMouseButton(1))
            _worldBuildMode = _worldBuildMode == WorldBuildMode.PlaceAim ? WorldBuildMode.PlaceAdjust : WorldBuildMode.PlaceAim;
        if (WorldRepeat(KeyCode.Q)) { _worldPlaceYaw -= turn; changed = true; }
        if (WorldRepeat(KeyCode.E)) { _worldPlaceYaw += turn; changed = true; }
        if (_worldBuildMode == WorldBuildMode.PlaceAdjust)
        {
            // Arrows move along the camera's heading, flattened to the ground.
            Vector3 forward = camera.transform.forward, right = camera.transform.right;
            forward.y = right.y = 0f;
            forward = forward.sqrMagnitude < 1e-4f ? Vector3.forward : forward.normalized;
            right = right.sqrMagnitude < 1e-4f ? Vector3.right : right.normalized;
            Vector3 step = Vector3.zero;
            if (WorldRepeat(KeyCode.UpArrow)) step += forward;
            if (WorldRepeat(KeyCode.DownArrow)) step -= forward;
            if (WorldRepeat(KeyCode.RightArrow)) step += right;
            if (WorldRepeat(KeyCode.LeftArrow)) step -= right;
            if (WorldRepeat(KeyCode.PageUp)) step += Vector3.up;
            if (WorldRepeat(KeyCode.PageDown)) step -= Vector3.up;
            if (step != Vector3.zero) { _worldPlacePivot += step * move; changed = true; }
        }
        if (changed) MoveWorldPlacement();
        if (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter)) return;
        if (!_worldPlaceValid) { _blueprintStatus = "Часть чертежа вне загруженной зоны, дальше 100 м или закрыта оберегом."; return; }
        bool generated = _generatorDraft != null && _blueprintPreviewId == _generatorDraft.Id;
        ApplyBlueprint();
        if (generated) _generatorStatus = _blueprintStatus;
        EndWorldBuildCamera(true);
    }

    /// <summary>A key press acts at once; held, it repeats after 0.35 s every 0.08 s.</summary>
    private bool WorldRepeat(KeyCode key)
    {
        if (Input.GetKeyDown(key)) { _worldRepeatAt = Time.unscaledTime + 0.35f; return true; }
        if (!Input.GetKey(key) || Time.unscaledTime < _worldRepeatAt) return false;
        _worldRepeatAt = Time.unscaledTime + 0.08f;
        return true;
    }

    /// <summary>
    /// Turns and moves the preview from its starting pose to the current pivot and yaw, keeps the page's anchor and angle in
    /// step, and checks every part's destination.
    /// </summary>
    private void MoveWorldPlacement()
    {
        Quaternion turn = Quaternion.Euler(0f, _worldPlaceYaw - _worldBaseYaw, 0f);
        bool valid = true;
        for (int i = 0; i < _worldBasePositions.Length; i++)
        {
            EditState after = _editPreview[i].After;
            after.Position = _worldPlacePivot + turn * (_worldBasePositions[i] - _worldBasePivot);
            after.Rotation = turn * _worldBaseRotations[i];
            valid &= EditDestination(after.Position);
        }
        _worldPlaceValid = valid;
        if (_editGhostRoot != null) _editGhostRoot.transform.SetPositionAndRotation(_worldPlacePivot - turn * _worldBasePivot, turn);
        _blueprintAnchor = _worldPlacePivot; _blueprintHasAnchor = true;
        _blueprintX = _blueprintY = _blueprintZ = "0";
        _blueprintYaw = Mathf.DeltaAngle(0f, _worldPlaceYaw).ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>Ghosts built again from the preview as it stands, with the root back at rest.</summary>
    private void RebuildWorldGhosts()
    {
        if (_editGhostRoot != null) { _editGhostRoot.SetActive(false); Destroy(_editGhostRoot); _editGhostRoot = null; }
        if (_editGhostMaterial != null) { Destroy(_editGhostMaterial); _editGhostMaterial = null; }
        _editGhostBounds.Clear();
        BuildEditGhosts();
    }

    /// <summary>
    /// A transparent unlit colour. An overlay one draws over the world, for edges that should show through walls. Null when
    /// the engine has no suitable shader.
    /// </summary>
    private Material WorldVolumeMaterial(Color color, bool overlay)
    {
        Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
        if (shader == null) return null;
        var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, renderQueue = overlay ? 3100 : 3000, color = color };
        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        material.SetInt("_Cull", (int)CullMode.Off);
        material.SetInt("_ZWrite", 0);
        material.SetInt("_ZTest", (int)(overlay ? CompareFunction.Always : CompareFunction.LessEqual));
        return material;
    }

    /// <summary>The selection box between the two corners: faces and edges as two parts of one mesh.</summary>
    private void UpdateWorldVolume()
    {
        if (_worldVolume == null)
        {
            _worldVolumeFaceMaterial = WorldVolumeMaterial(new Color(1f, 0.8f, 0.2f, 0.12f), false);
            _worldVolumeEdgeMaterial = WorldVolumeMaterial(new Color(1f, 0.85f, 0.3f, 0.9f), true);
            if (_worldVolumeFaceMaterial == null || _worldVolumeEdgeMaterial == null) return;
            _worldVolume = new GameObject("ValheimCheatMenu_SelectionBox") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
            _worldVolumeMesh = new Mesh { hideFlags = HideFlags.HideAndDontSave };
            _worldVolume.AddComponent<MeshFilter>().sharedMesh = _worldVolumeMesh;
            MeshRenderer renderer = _worldVolume.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new[] { _worldVolumeFaceMaterial, _worldVolumeEdgeMaterial };
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        Vector3 min = Vector3.Min(_worldCornerA, _worldCornerB), max = Vector3.Max(_worldCornerA, _worldCornerB);
        // Corner i takes x, y and z from max where bits 0, 1 and 2 of i are set.
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        _worldVolumeMesh.Clear();
        _worldVolumeMesh.vertices = corners;
        _worldVolumeMesh.subMeshCount = 2;
        _worldVolumeMesh.SetIndices(new[] { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 }, MeshTopology.Triangles, 0);
        _worldVolumeMesh.SetIndices(new[] { 0, 1, 1, 3, 3, 2, 2, 0, 4, 5, 5, 7, 7, 6, 6, 4, 0, 4, 1, 5, 2, 6, 3, 7 }, MeshTopology.Lines, 1);
        _worldVolumeMesh.RecalculateBounds();
    }

    private void DestroyWorldVolume()
    {
        if (_worldVolume != null) Destroy(_worldVolume);
        if (_worldVolumeMesh != null) Destroy(_worldVolumeMesh);
        if (_worldVolumeFaceMaterial != null) Destroy(_worldVolumeFaceMaterial);
        if (_worldVolumeEdgeMaterial != null) Destroy(_worldVolumeEdgeMaterial);
        _worldVolume = null; _worldVolumeMesh = null; _worldVolumeFaceMaterial = _worldVolumeEdgeMaterial = null;
    }

    /// <summary>The HUD panel of the running mode; the terrain brush gets a tall one for its controls.</summary>
    private Rect WorldHudRect()
    {
        float width = Mathf.Min(430f, Screen.width - 32f);
        return _worldBuildMode == WorldBuildMode.TerrainBrush ? new Rect(16f, 100f, width, Mathf.Max(200f, Screen.height - 120f))
            : new Rect(16f, 100f, width, Mathf.Min(WorldPlacing ? 470f : 370f, Screen.height - 112f));
    }

    /// <summary>OnGUI: the help and state panel of the running world mode.</summary>
    private void DrawWorldBuildHud()
    {
        if (_worldBuildMode == WorldBuildMode.None || _showWindow) return;
        GUISkin skin = GUI.skin;
        try
        {
            UseThemedHudSkin(); EnsureWorkshopTheme();
            if (_worldBuildMode == WorldBuildMode.FlyingHammer) { DrawFlyingHammerHud(); return; }
            Rect panel = WorldHudRect();
            if (_worldBuildMode == WorldBuildMode.TerrainBrush) { DrawTerrainHud(panel); return; }
            if (Event.current.type != EventType.Repaint) return;
            bool placing = WorldPlacing;
            Rect inner = DrawHudPanel(panel, placing ? "РАЗМЕЩЕНИЕ ЧЕРТЕЖА" : "ВЫДЕЛЕНИЕ ДВУМЯ ТОЧКАМИ", 1f);
            Rect keys = new Rect(inner.x, inner.y, inner.width, inner.height - 76f);
            float bottom = DrawHudKeys(keys, WorldFlightKeys, placing ? WorldPlacementKeys : WorldSelectionKeys, true);
            string state = placing
                ? (_worldBuildMode == WorldBuildMode.PlaceAim ? "Место следует за курсором." : "Место зафиксировано.") + " Поворот: " + _blueprintYaw + "°" + (_worldPlaceValid ? "" : "\nМесто недоступно.")
                : _worldBuildMode == WorldBuildMode.SelectFirstCorner ? "Задай первый угол рамки." : _worldBuildMode == WorldBuildMode.SelectSecondCorner
                ? "Задай второй угол. В рамке: " + _worldFound : "В рамке: " + _worldFound + (_worldFound > BuildingSelectionLimit ? " (возьмутся 200)" : "") + ". Enter — принять.";
            DrawHudText(new Rect(inner.x, bottom + 4f, inner.width, 70f), state);
        }
        finally { GUI.skin = skin; }
    }
}
