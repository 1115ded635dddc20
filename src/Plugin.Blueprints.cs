/*
 * Shows the blueprint library screen and turns a world selection of building pieces into stored,
 * named blueprints; it also supplies the bridge parts for the generator. DrawBlueprints is
 * immediate-mode GUI code that lays out three panels each time it is called: the library list, the
 * placement workspace and the save and detail panel. Its buttons hand off to
 * SaveSelectedBlueprint, SetBlueprintAnchor, BeginWorldBlueprintPlacement, ApplyBlueprint and the
 * undo and preview helpers. The library is the _blueprints list. InitializeBlueprints loads it
 * from one BepInEx config entry, and SaveBlueprintLibrary rewrites that entry in full after every
 * rename, delete or save. The bridge helpers choose rail and support prefabs by
 * _generatorMaterial, measure their snap-point bounds into a small cache, and pass everything to
 * BridgeGeneratorRules.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Splits the area into a left column of 29% of its width and a center column of 37%, with
        /// 12-unit gaps; the right column takes what is left. For a width of 1000, left spans
        /// 0–290, center spans 302–672 and right spans 684–1000.
        /// </summary>
        private void DrawBlueprints(Rect area)
        {
            EnsureWorkshopTheme();
            SyncBuildingSelection(false);
            const float gap = 12f;
            float leftWidth = area.width * .29f;
            float centerWidth = area.width * .37f;
            Rect left = new Rect(0, 0, leftWidth, area.height);
            Rect center = new Rect(leftWidth + gap, 0, centerWidth, area.height);
            Rect right = new Rect(center.xMax + gap, 0,
                area.width - center.xMax - gap, area.height);
            WorkshopPanel(left, "БИБЛИОТЕКА ЧЕРТЕЖЕЙ", 0);
            WorkshopPanel(center, "РАЗМЕЩЕНИЕ КОПИИ", 1);
            WorkshopPanel(right, "СОСТАВ И СОХРАНЕНИЕ", 2);

            // Keeps the enabled state the caller passed in. Each control group then ANDs its own
            // conditions onto it and sets GUI.enabled back to it afterwards, so one group's
            // disabling does not leak into the next.
            bool interactive = GUI.enabled;
            // Resolved once at the start. The local is reassigned when a row is clicked or the
            // blueprint is deleted, so the later panels in the same call already show the new
            // state.
            BuildingBlueprint selected = SelectedBlueprint();
            {
                BuildingText(new Rect(16, 74, left.width - 32, 36),
                    "Выделено: " + BuildingSelectionCount + " · Чертежей: " + _blueprints.Count + " / " + BlueprintCodec.MaxBlueprints);
                // World selection needs a local player and no running building job.
                GUI.enabled = interactive && _buildingJob == null &&
                    Player.m_localPlayer != null;
                if (WorldButton(new Rect(16, 114, left.width - 32, 44),
                    "ВЫДЕЛИТЬ ПОСТРОЙКУ В МИРЕ", true))
                    BeginWorldBuildingSelection(21);
                GUI.enabled = interactive;
                Rect blueprintList = new Rect(14, 168, left.width - 28,
                    Mathf.Max(20, left.height - 184));
                // Each row takes 92 units of content height, so five blueprints need 460. The
                // content is never shorter than the view, so a short list gets no scrolling.
                _blueprintListScroll = GUI.BeginScrollView(blueprintList,
                    _blueprintListScroll, new Rect(0, 0, blueprintList.width - 20,
                        Mathf.Max(blueprintList.height, _blueprints.Count * 92)));
                GUI.enabled = interactive && _buildingJob == null;
                for (int i = 0; i < _blueprints.Count; i++)
                {
                    BuildingBlueprint blueprint = _blueprints[i];
                    Rect row = new Rect(0, i * 92, blueprintList.width - 22, 82);
                    // The row is an unlabeled button with text drawn over it. Clicking the row
                    // that is already selected does nothing, so a running preview is not cancelled
                    // by a repeated click.
                    if (WorldButton(row, "", blueprint.Id == _blueprintSelectedId) &&
                        blueprint.Id != _blueprintSelectedId)
                    {
                        // Cancels the preview before switching, so a preview built for the old
                        // blueprint is not carried over to the new one. The name is copied into
                        // _blueprintName so that the rename field starts with it.
                        CancelEditPreview();
                        _blueprintSelectedId = blueprint.Id;
                        _blueprintName = blueprint.Name;
                        selected = blueprint;
                        _blueprintStatus = "Выбран чертёж «" + blueprint.Name + "». " +
                            "Задай точку размещения и создай предпросмотр.";
                    }
                    BuildingText(new Rect(row.x + 8, row.y + 8, row.width - 16, 38), blueprint.Name);
                    BuildingText(new Rect(row.x + 8, row.y + 47, row.width - 16, 28),
                        "Деталей: " + blueprint.Pieces.Count);
                }
                GUI.enabled = interactive;
                GUI.EndScrollView();
            }
            {
                // The workspace scroll content is at least 1120 units tall, because the controls
                // below are stacked at fixed heights with no measured total.
                Rect workspace = new Rect(center.x + 16, 74, center.width - 32,
                    center.height - 90);
                _blueprintSettingsScroll = GUI.BeginScrollView(workspace,
                    _blueprintSettingsScroll, new Rect(0, 0, workspace.width - 20,
                        Mathf.Max(workspace.height, 1120)));
                float width = workspace.width - 22;
                float y = 0;
                BuildingText(new Rect(0, y, width, 52),
                    selected == null ? "Выбери чертёж слева"
                        : selected.Name + " · " + selected.Pieces.Count + " деталей");
                y += 62;
                GUI.enabled = interactive && _buildingJob == null &&
                    Player.m_localPlayer != null;
                if (WorldButton(new Rect(0, y, width, 44),
                    "ТОЧКА НА ЗЕМЛЕ ПЕРЕД ПЕРСОНАЖЕМ", false))
                    SetBlueprintAnchor();
                y += 52;
                BuildingText(new Rect(0, y, width, 52), _blueprintHasAnchor
                    ? "Точка: " + _blueprintAnchor.x.ToString("0.#") + " / " +
                      _blueprintAnchor.y.ToString("0.#") + " / " +
                      _blueprintAnchor.z.ToString("0.#")
                    : "Точка не задана");
                y += 62;
                // Offsets are limited to ±50 m on each axis and yaw to ±180°. Each field moves by
                // the current step and advances y for the next control.
                DrawBlueprintNumber("Смещение X, м", ref _blueprintX, _editMoveStep,
                    -50, 50, width, ref y);
                DrawBlueprintNumber("Смещение Y — высота, м", ref _blueprintY,
                    _editMoveStep, -50, 50, width, ref y);
                DrawBlueprintNumber("Смещение Z, м", ref _blueprintZ, _editMoveStep,
                    -50, 50, width, ref y);
                DrawBlueprintNumber("Поворот, °", ref _blueprintYaw, _editRotateStep,
                    -180, 180, width, ref y);
                if (WorldButton(new Rect(0, y, width * .49f, 36),
                    "ШАГ: " + _editMoveStep.ToString("0.#") + " М", false))
                {
                    float[] steps = { .1f, .5f, 1, 2, 5 };
                    // Moves to the next step and wraps around, so 2 becomes 5 and 5 becomes .1. If
                    // the current value is not in the list, IndexOf returns −1 and the step resets
                    // to the first entry.
                    int index = Array.IndexOf(steps, _editMoveStep);
                    _editMoveStep = steps[(index + 1) % steps.Length];
                }
                if (WorldButton(new Rect(width * .51f, y, width * .49f, 36),
                    "ПОВОРОТ: " + _editRotateStep.ToString("0.#") + "°", false))
                {
                    // Same cycling as the move step: 45 becomes 90, 90 wraps to 1, and an unlisted
                    // value resets to 1.
                    float[] steps = { 1, 5, 15, 22.5f, 45, 90 };
                    int index = Array.IndexOf(steps, _editRotateStep);
                    _editRotateStep = steps[(index + 1) % steps.Length];
                }
                y += 48;
                GUI.enabled = interactive && _buildingJob == null &&
                    selected != null && Player.m_localPlayer != null;
                if (WorldButton(new Rect(0, y, width, 46),
                    "ПРЕДПРОСМОТР И РАЗМЕЩЕНИЕ В МИРЕ", false))
                    BeginWorldBlueprintPlacement(null);
                y += 54;
                // Continuing only makes sense when the open preview consists of placement entries
                // and belongs to the blueprint selected now. A preview left over from another
                // blueprint disables the button.
                bool canContinuePreview = _editPreview != null &&
                    _editPreview.All(c => c.Placement) &&
                    _blueprintPreviewId == _blueprintSelectedId;
                // This enabled state also covers the place-copy and cancel-preview buttons below
                // it, because GUI.enabled is not changed again until the undo button.
                GUI.enabled = interactive && _buildingJob == null && canContinuePreview;
                if (WorldButton(new Rect(0, y, width, 42),
                    "ПРОДОЛЖИТЬ ПОДГОНКУ В МИРЕ", false))
                    BeginWorldBlueprintPlacement(null);
                y += 50;
                if (WorldButton(new Rect(0, y, width, 48), "РАЗМЕСТИТЬ КОПИЮ", true))
                    ApplyBlueprint();
                y += 56;
                if (WorldButton(new Rect(0, y, width, 40), "ОТМЕНИТЬ ПРЕДПРОСМОТР", false))
                {
                    CancelEditPreview();
                    _blueprintStatus = "Предпросмотр отменён. Мир не изменён.";
                }
                y += 48;
                GUI.enabled = interactive && _buildingJob == null &&
                    _buildingHistory.Count > 0;
                // Undo is offered only while the building history has entries. Its result message
                // comes from _buildingStatus and is copied here so it shows in this panel.
                if (WorldButton(new Rect(0, y, width, 44), "ОТМЕНИТЬ ДЕЙСТВИЕ · CTRL+Z", false))
                {
                    UndoBuildingAction();
                    _blueprintStatus = _buildingStatus;
                }
                y += 54;
                GUI.enabled = interactive;
                BuildingText(new Rect(0, y, width, 150), _blueprintStatus);
                y += 160;
                BuildingText(new Rect(0, y, width, 100),
                    "Голубой — будущая копия. Проверь положение и опоры. " +
                    "Размещение без расхода ресурсов; устойчивость остаётся игровой.");
                GUI.EndScrollView();
            }
            {
                // The save card is pinned to the bottom and is at most 160 units tall or 27% of
                // the panel height. A 500-unit panel gives 135. The content area above it ends 12
                // units above the card and is at least 60 units tall.
                float saveHeight = Mathf.Min(160, right.height * .27f);
                Rect save = new Rect(right.x + 16, right.height - saveHeight - 16,
                    right.width - 32, saveHeight);
                WaveCard(save);
                BuildingText(new Rect(save.x + 10, save.y + 8, save.width - 20,
                    save.height - 16), _blueprintSaveStatus);
                Rect content = new Rect(right.x + 16, 74, right.width - 32,
                    Mathf.Max(60, save.y - 86));
                // The number of distinct prefabs sets the scroll height: 650 plus 76 per group,
                // which matches the 76-unit step of each composition card below.
                int partTypes = selected == null ? 0 :
                    selected.Pieces.Select(p => p.Prefab).Distinct().Count();
                _blueprintDetailScroll = GUI.BeginScrollView(content, _blueprintDetailScroll,
                    new Rect(0, 0, content.width - 20, Mathf.Max(content.height, 650 + partTypes * 76)));
                float width = content.width - 22;
                float y = 0;
                BuildingText(new Rect(0, y, width, 42),
                    "Выделено в мире: " + BuildingSelectionCount + " / " +
                    BuildingSelectionLimit + " · Загружено: " + _buildingSelected.Count);
                y += 52;
                GUI.enabled = interactive && _buildingJob == null;
                // The text field is capped at 48 characters, which is the same upper bound
                // SaveSelectedBlueprint checks.
                _blueprintName = GUI.TextField(new Rect(0, y, width, 38),
                    _blueprintName, 48, _playerInputStyle);
                y += 48;
                GUI.enabled = interactive && _buildingJob == null;
                if (WorldButton(new Rect(0, y, width, 44),
                    "СОХРАНИТЬ КАК НОВЫЙ ЧЕРТЁЖ", false))
                    SaveSelectedBlueprint(false);
                y += 52;
                // Updating needs a loaded world selection and a blueprint to replace.
                GUI.enabled = interactive && _buildingJob == null &&
                    _buildingSelected.Count > 0 && selected != null;
                if (WorldButton(new Rect(0, y, width, 44),
                    "ОБНОВИТЬ ЧЕРТЁЖ ИЗ ВЫДЕЛЕНИЯ", false))
                    SaveSelectedBlueprint(true);
                y += 52;
                GUI.enabled = interactive && _buildingJob == null && selected != null;
                if (WorldButton(new Rect(0, y, width, 40),
                    "ПЕРЕИМЕНОВАТЬ ВЫБРАННЫЙ", false))
                {
                    // Rename rules: the name is trimmed, must not be empty, must contain no
                    // control characters, and must be unique among the other blueprints, ignoring
                    // case.
                    string newName = _blueprintName.Trim();
                    if (newName.Length == 0 ||
                        newName.Any(char.IsControl) ||
                        _blueprints.Any(b => b != selected && string.Equals(
                            b.Name, newName, StringComparison.OrdinalIgnoreCase)))
                    {
                        _blueprintStatus = "Название пустое или уже занято.";
                    }
                    else
                    {
                        // Renames in place. The Id does not change, so the selection stays on this
                        // blueprint.
                        selected.Name = newName;
                        SaveBlueprintLibrary();
                        _blueprintStatus = "Чертёж переименован.";
                    }
                }
                y += 48;
                // Delete shares the enabled state set for rename, so it needs a selected blueprint
                // and no running job. Only the library entry and the saved config change.
                if (WorldButton(new Rect(0, y, width, 40),
                    "УДАЛИТЬ ЧЕРТЁЖ ИЗ БИБЛИОТЕКИ", false))
                {
                    CancelEditPreview();
                    _blueprints.Remove(selected);
                    SaveBlueprintLibrary();
                    _blueprintSelectedId = null;
                    selected = null;
                    _blueprintStatus = "Чертёж удалён из библиотеки. Постройки в мире не изменены.";
                }
                y += 52;
                GUI.enabled = interactive;
                if (WorldButton(new Rect(0, y, width, 40), "ПЕРЕЙТИ К ВЫДЕЛЕНИЮ", false))
                {
                    EnsureShellPages();
                    // Looks up the shell page whose LegacyTab is 18. If no page matches, nothing
                    // happens.
                    int page = _shellPages.FindIndex(p => p.LegacyTab == 18);
                    if (page >= 0)
                        SelectShellPage(page);
                }
                y += 52;
                BuildingText(new Rect(0, y, width, 105),
                    "Копируются строительные детали, двери и ворота. " +
                    "Новые двери закрыты. Сундуки, устройства, топливо и сетевые " +
                    "связи не копируются.");
                y += 116;
                WaveSectionHeading(new Rect(0, y, width, 36), "СОСТАВ ЧЕРТЕЖА");
                y += 46;
                // Groups the pieces by prefab name. When ZNetScene.instance is missing or the
                // prefab cannot be found, the group is listed with its raw name and an unavailable
                // mark instead of an icon.
                if (selected != null)
                    foreach (var group in selected.Pieces.GroupBy(p => p.Prefab))
                    {
                        GameObject prefab = ZNetScene.instance == null ? null :
                            ZNetScene.instance.GetPrefab(group.Key);
                        Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
                        WaveCard(new Rect(0, y, width, 66));
                        if (piece != null && piece.m_icon != null)
                            DrawItemIcon(new ItemSearchEntry { Icon = piece.m_icon },
                                new Rect(8, y + 9, 46, 46));
                        string name = piece == null ? group.Key + " (недоступно)" :
                            ResolveItemDisplayName(piece.m_name);
                        BuildingText(new Rect(62, y + 6, width - 70, 54),
                            name + " × " + group.Count());
                        y += 76;
                    }
                GUI.EndScrollView();
            }
        }

        /// <summary>
        /// A _generatorMaterial of 0 selects wood parts and any other value selects stone. rail
        /// picks the half wall; otherwise the pole or pillar is used. A prefab that fails
        /// StaticBuilding throws, and the caller's exception handling receives it.
        /// </summary>
        private GameObject BridgePrefab(bool rail)
        {
            string name = rail
                ? (_generatorMaterial == 0 ? "wood_wall_half" : "stone_wall_2x1")
                : (_generatorMaterial == 0 ? "wood_pole" : "stone_pillar");
            GameObject prefab = ZNetScene.instance == null ? null :
                ZNetScene.instance.GetPrefab(name);
            if (!StaticBuilding(prefab, false))
                throw new InvalidOperationException("Недоступна деталь моста: " + name);
            return prefab;
        }

        /// <summary>
        /// Measures the bounding box of the prefab's snap points in its local space. For example,
        /// points spanning x −1..1 and y 0..2 give Width 2, Height 2, CenterX 0 and BottomY 0. At
        /// least two snap points are required. Results are cached per prefab, and the whole cache
        /// is cleared once it holds 8 entries.
        /// </summary>
        private GeneratorModule BridgeModule(GameObject prefab)
        {
            if (_bridgeModules.TryGetValue(prefab, out GeneratorModule cached))
                return cached;
            List<Transform> snaps = new List<Transform>();
            prefab.GetComponent<Piece>().GetSnapPoints(snaps);
            Vector3[] points = snaps.Select(p => prefab.transform.InverseTransformPoint(p.position)).ToArray();
            if (points.Length < 2)
                throw new InvalidOperationException("Нет точек стыковки у " + prefab.name);
            Vector3 min = points.Aggregate(Vector3.Min);
            Vector3 max = points.Aggregate(Vector3.Max);
            cached = new GeneratorModule
            {
                Width = max.x - min.x,
                Depth = max.z - min.z,
                Height = max.y - min.y,
                CenterX = (max.x + min.x) * .5f,
                CenterZ = (max.z + min.z) * .5f,
                BottomY = min.y
            };
            if (_bridgeModules.Count >= 8) _bridgeModules.Clear();
            _bridgeModules[prefab] = cached;
            return cached;
        }

        /// <summary>
        /// Shape 4 counts tower parts and shape 3 counts bridge parts through the bridge rules. Any
        /// other shape is a flat grid, so 3 across by 4 along gives 12 parts.
        /// </summary>
        private int GeneratorPartCount()
        {
            return _generatorShape == 4 ? TowerPartCount() :
                _generatorShape == 3 ? BridgeGeneratorRules.Count(_generatorAcross,
                    _generatorAlong, _bridgeRails, _bridgeSupports,
                    _bridgeLayers, _bridgeInterval) :
                _generatorAcross * _generatorAlong;
        }

        /// <summary>
        /// The floor is measured with MeasureGeneratorModule; rails and supports go through the
        /// cached BridgeModule. A disabled feature is passed as a null name with a default module.
        /// Prefab lookup failures are thrown to the caller.
        /// </summary>
        private List<BlueprintPiece> GenerateBridge(GameObject floor)
        {
            GeneratorModule floorModule = MeasureGeneratorModule(floor);
            GameObject railPrefab = _bridgeRails ? BridgePrefab(true) : null;
            GameObject supportPrefab = _bridgeSupports ? BridgePrefab(false) : null;
            return BridgeGeneratorRules.Generate(_generatorAcross, _generatorAlong,
                _bridgeRails, _bridgeSupports, _bridgeLayers, _bridgeInterval,
                floor.name, floorModule, railPrefab == null ? null : railPrefab.name,
                railPrefab == null ? new GeneratorModule() : BridgeModule(railPrefab),
                supportPrefab == null ? null : supportPrefab.name,
                supportPrefab == null ? new GeneratorModule() : BridgeModule(supportPrefab));
        }

        /// <summary>
        /// GeneratorChanged runs only when a toggle actually changes, not every time the options
        /// are drawn. The height and interval fields appear only while supports are enabled.
        /// </summary>
        private void DrawBridgeOptions(float w, ref float y)
        {
            bool rails = BuildingToggle(new Rect(0, y, w, 42),
                "Боковые перила", _bridgeRails);
            y += 52;
            bool supports = BuildingToggle(new Rect(0, y, w, 42),
                "Опоры под мостом", _bridgeSupports);
            y += 52;
            if (rails != _bridgeRails || supports != _bridgeSupports)
            {
                _bridgeRails = rails;
                _bridgeSupports = supports;
                GeneratorChanged();
            }
            if (_bridgeSupports)
            {
                GeneratorNumber("Высота опор, секций", ref _bridgeLayers, w, ref y, 5);
                GeneratorNumber("Опоры каждые N модулей", ref _bridgeInterval, w, ref y, 5);
            }
        }

        /// <summary>
        /// Writes the message to both the save card and the workspace status. Successes are logged
        /// as info and everything else as a warning.
        /// </summary>
        private void BlueprintSaveResult(string message, bool success = false)
        {
            _blueprintSaveStatus = _blueprintStatus = message;
            if (success)
                Logger.LogInfo("[Blueprint save] " + message);
            else
                Logger.LogWarning("[Blueprint save] " + message);
        }

        private void InitializeBlueprints()
        {
            // The default is an empty string, which BlueprintCodec.Read receives when no library
            // has been stored yet.
            _blueprintConfig = Config.Bind("Building", "Blueprints", "",
                "Именованные чертежи статических построек. " +
                "До 30 чертежей, по 200 деталей.");
            _blueprints = BlueprintCodec.Read(_blueprintConfig.Value);
        }

        /// <summary>
        /// Returns null when no blueprint has the selected Id, including after a delete has cleared
        /// the selection.
        /// </summary>
        private BuildingBlueprint SelectedBlueprint()
        {
            return _blueprints.FirstOrDefault(b => b.Id == _blueprintSelectedId);
        }

        /// <summary>
        /// Always serializes the whole library. An explicit Config.Save is needed only when BepInEx
        /// is not set to write on every value change.
        /// </summary>
        private void SaveBlueprintLibrary()
        {
            _blueprintConfig.Value = BlueprintCodec.Write(_blueprints);
            if (!Config.SaveOnConfigSet) Config.Save();
        }

        /// <summary>
        /// Runs its checks in order and stops at the first failure with a status message. It then
        /// captures the pieces, builds the blueprint and stores it, either as a new entry or over
        /// the selected one while keeping that blueprint's Id. Any exception is reported through
        /// the outer catch.
        /// </summary>
        private void SaveSelectedBlueprint(bool update)
        {
            if (_buildingJob != null)
            {
                BlueprintSaveResult("Дождись завершения текущей операции с постройками.");
                return;
            }
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                BlueprintSaveResult("Для сохранения нужен живой персонаж в мире.");
                return;
            }
            try
            {
                // Compares the selection count with the pieces actually loaded. If 50 are selected
                // but only 42 are loaded, the save is refused, so a partial copy is never stored.
                SyncBuildingSelection(true);
                if (BuildingSelectionCount != _buildingSelected.Count)
                {
                    BlueprintSaveResult("Часть выделения выгружена или удалена. " +
                        "Подойди к постройке либо обнови выделение: загружено " +
                        _buildingSelected.Count + " из " + BuildingSelectionCount + ".");
                    return;
                }
                BuildingBlueprint previous = update ? SelectedBlueprint() : null;
                if (update && previous == null)
                {
                    BlueprintSaveResult("Сначала выбери чертёж для обновления.");
                    return;
                }
                string name = (_blueprintName ?? "").Trim();
                if (name.Length == 0 || name.Length > 48 || name.Any(char.IsControl))
                {
                    BlueprintSaveResult("Название должно содержать 1–48 символов.");
                    return;
                }
                // The blueprint being replaced is left out of the uniqueness check, so an update
                // can keep its own name.
                if (_blueprints.Any(b => b != previous && string.Equals(
                    b.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    BlueprintSaveResult("Название уже занято. Измени имя или обнови выбранный чертёж.");
                    return;
                }
                // The library limit applies only to new blueprints; an update replaces an existing
                // slot.
                if (!update && _blueprints.Count >= BlueprintCodec.MaxBlueprints)
                {
                    BlueprintSaveResult("В библиотеке уже 30 чертежей.");
                    return;
                }
                // The Unity object truth test drops pieces that were destroyed after they were
                // selected.
                List<Piece> pieces = _buildingSelected.Where(p => p).ToList();
                if (pieces.Count == 0 || pieces.Count > BuildingSelectionLimit)
                {
                    BlueprintSaveResult("Выделение пустое. Выдели от 1 до 200 деталей во вкладке «Объекты и ремонт».");
                    return;
                }
                Vector3 playerPosition = Player.m_localPlayer.transform.position;
                // Every piece must pass BuildingAccess and lie within 100 m of the player. One
                // piece that fails rejects the whole save.
                if (pieces.Any(p => !BuildingAccess(p, false) || Vector3.Distance(p.transform.position,
                    playerPosition) > 100))
                {
                    BlueprintSaveResult("В выделении есть недоступные детали или детали дальше 100 м. " +
                        "Подойди ближе и проверь доступ.");
                    return;
                }
                // A piece is skipped when either its instance or its prefab fails StaticBuilding.
                // The skipped pieces are grouped as "name × count" for the log and the status
                // text.
                var devices = pieces.Where(p => !StaticBuilding(p.gameObject, true) ||
                    !StaticBuilding(BuildingPrefab(p), true)).ToList();
                string skipped = string.Join(", ", devices.GroupBy(BuildingName)
                    .Select(g => g.Key + " × " + g.Count()));
                if (devices.Count > 0)
                    Logger.LogWarning("[Blueprint save] Пропущены неподдерживаемые объекты: " + skipped);
                pieces = pieces.Except(devices).ToList();
                if (pieces.Count == 0)
                {
                    BlueprintSaveResult("Нет поддерживаемых строительных деталей. Пропущено: " +
                        skipped + ". Выдели стены, полы, крыши или балки.");
                    return;
                }
                List<EditState> states = pieces.Select(CaptureEditState).ToList();
                // The origin is the average horizontal position at the height of the lowest piece.
                // Pieces at (0,5,0) and (4,3,2) give an anchor of (2,3,1) and stored offsets of
                // (−2,2,−1) and (2,0,1).
                Vector3 anchor = new Vector3(states.Average(s => s.Position.x),
                    states.Min(s => s.Position.y), states.Average(s => s.Position.z));
                BuildingBlueprint result = new BuildingBlueprint
                {
                    Id = previous == null ? Guid.NewGuid().ToString("N") : previous.Id,
                    Name = name
                };
                foreach (EditState state in states)
                {
                    Vector3 localPosition = state.Position - anchor;
                    // Rotation is stored normalized but not made relative to the anchor; only the
                    // position is offset. Each piece becomes 11 values: position, quaternion,
                    // scale, and health as a fraction of maximum, clamped to .00001–1, so 150 of
                    // 300 is stored as .5.
                    Quaternion localRotation = state.Rotation.normalized;
                    Vector3 localScale = state.Scale;
                    result.Pieces.Add(new BlueprintPiece
                    {
                        Prefab = state.Prefab.name,
                        Values = new[]
                        {
                            localPosition.x, localPosition.y, localPosition.z,
                            localRotation.x, localRotation.y, localRotation.z, localRotation.w,
                            localScale.x, localScale.y, localScale.z,
                            Mathf.Clamp(state.Health / state.Maximum, .00001f, 1f)
                        }
                    });
                }
                // This exception goes to the outer catch and is shown as a failed save, before the
                // library is touched.
                if (!result.Valid())
                    throw new InvalidOperationException("Не поддерживается размер, масштаб или поворот одной из деталей.");
                // An update replaces the entry at the same index, so the library order does not
                // change.
                if (previous == null) _blueprints.Add(result);
                else _blueprints[_blueprints.IndexOf(previous)] = result;
                // If writing the config fails, the list change is undone so memory matches what is
                // stored. The error is then rethrown to the outer catch.
                try
                {
                    SaveBlueprintLibrary();
                }
                catch
                {
                    if (previous == null) _blueprints.Remove(result);
                    else _blueprints[_blueprints.IndexOf(result)] = previous;
                    throw;
                }
                // Any preview is cancelled and the saved blueprint becomes the selection, so the
                // next placement uses the new content.
                CancelEditPreview();
                _blueprintSelectedId = result.Id;
                BlueprintSaveResult("Сохранён «" + name + "»: " + result.Pieces.Count +
                    " деталей." + (devices.Count == 0 ? "" :
                    " Пропущено устройств и неподдерживаемых деталей: " + devices.Count +
                    ". Подробности — в журнале.") + " Выбран в библиотеке.", true);
            }
            catch (Exception error)
            {
                // The user sees the short message, while the log gets the full exception.
                BlueprintSaveResult("Не удалось сохранить чертёж: " + error.Message);
                Logger.LogError("[Blueprint save] " + error);
            }
        }

        /// <summary>
        /// The target point is 10 m ahead of the player along their facing, and its height is
        /// replaced by the ground height there. If no ground is found, the previous anchor is kept.
        /// </summary>
        private void SetBlueprintAnchor()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 point = player.transform.position + player.transform.forward * 10;
            if (!TryGetGroundHeight(point.x, point.z, out float height))
            {
                _blueprintStatus = "Не удалось найти землю перед персонажем.";
                return;
            }
            point.y = height;
            // Runs before the anchor changes so that any placement preview is cancelled. The
            // status it sets is then overwritten below.
            BlueprintDraftChanged();
            _blueprintAnchor = point;
            _blueprintHasAnchor = true;
            _blueprintStatus = "Точка размещения сохранена на земле в 10 м перед персонажем. " +
                "Смещение задаётся относительно неё.";
        }

        /// <summary>
        /// Cancels the preview only when it contains placement entries; other kinds of preview are
        /// left alone. The status message is set in either case.
        /// </summary>
        private void BlueprintDraftChanged()
        {
            if (_editPreview != null
                && _editPreview.Any(c => c.Placement))
                CancelEditPreview();
            _blueprintStatus = "Параметры изменены. Создай предпросмотр.";
        }
    }
}
