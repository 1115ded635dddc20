/*
 * Draws three menu pages for the local player and decides when a free-camera build mode may act.
 * The equipment-sets page lists the saved sets whose owner matches the current player ID and shows
 * each slot of the selected set against the inventory. Its buttons hand off to the capture, apply
 * and delete routines, and deletion is written out through SaveEquipmentConfig. The flying-hammer
 * members check that the build session still matches the player, camera and scene it started with,
 * and report the controlled camera's position as the placement origin. The loot page rescans a
 * static ground-item list, read through a reflected field, at most every half second and destroys
 * the network objects the client can own, with a one-second cooldown between deletions.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lays out a left column with the name field, the save button and the list of owned sets,
        /// and a right column with the details and actions for the selected set. The selection is
        /// kept in _equipmentSetId between frames, and sets of other player IDs stay in
        /// _equipmentSets but are not listed.
        /// </summary>
        private void DrawEquipmentSets(Rect area)
        {
            EnsureWorkshopTheme();
            var player = Player.m_localPlayer;
            if (player == null)
            {
                GUI.Label(area, MenuLanguage.Text("Сначала войди в мир"), _playerLabelStyle);
                return;
            }
            const float gap = 14;
            // The side column takes 38% of the width but never less than 230. For example, a width
            // of 1000 gives 380, leaving 1000 - 380 - 14 = 606 for the details.
            float sideWidth = Mathf.Max(230, area.width * 0.38f);
            Rect sets = new Rect(area.x, area.y, sideWidth, area.height);
            Rect details = new Rect(sets.xMax + gap, area.y, area.width - sideWidth - gap, area.height);
            WorkshopPanel(sets, "КОМПЛЕКТЫ", 0);
            WorkshopPanel(details, "ЭКИПИРОВКА", 4);
            Rect nameRect = new Rect(sets.x + 20, sets.y + 76, sets.width - 40, 36);
            _equipmentSetName = GUI.TextField(nameRect, _equipmentSetName, 48, _playerInputStyle);
            if (WorldButton(new Rect(nameRect.x, nameRect.yMax + 10, nameRect.width, 42), "СОХРАНИТЬ НАДЕТОЕ", true))
                CaptureEquipmentSet(false);
            var owned = _equipmentSets.Where(set => set.Owner == player.GetPlayerID()).ToList();
            Rect list = new Rect(nameRect.x, nameRect.yMax + 68, nameRect.width, Mathf.Max(30, sets.height - 230));
            // The content height is 52 per set, which matches the button spacing, so the scroll
            // extent covers every row. The content is 20 narrower than the view to leave room for
            // the scrollbar.
            _equipmentSetScroll = GUI.BeginScrollView(list, _equipmentSetScroll, new Rect(0, 0, list.width - 20, owned.Count * 52));
            for (int i = 0; i < owned.Count; i++)
            {
                var set = owned[i];
                if (GUI.Button(new Rect(0, i * 52, list.width - 22, 46), set.Name, set.Id == _equipmentSetId ? _playerOnStyle : _playerOffStyle))
                {
                    // Clicking a set selects it and also copies its name into the name field
                    // above.
                    _equipmentSetId = set.Id;
                    _equipmentSetName = set.Name;
                }
            }
            GUI.EndScrollView();
            // If the stored id belongs to a deleted set or to another player's set, Find returns
            // null. The pane then shows the prompt text and the action buttons are disabled.
            var selected = owned.Find(set => set.Id == _equipmentSetId);
            float x = details.x + 22, y = details.y + 78, width = details.width - 44;
            string detailTitle = selected == null ? "Выбери комплект или сохрани текущую экипировку" : selected.Name;
            GUI.Label(new Rect(x, y, width, 44), MenuLanguage.Text(detailTitle), ShellText(_playerHeadingStyle, detailTitle, new Rect(x, y, width, 44), true));
            y += 54;
            List<EquipmentSlot> rows = selected != null ? selected.Items : null;
            // A selected set whose Items is null is treated as an empty list, so the scroll view
            // still opens and the loop runs zero times.
            if (rows == null)
                rows = new List<EquipmentSlot>();
            Rect rowsView = new Rect(x, y, width, Mathf.Max(40, details.height - 365));
            _equipmentDetailScroll = GUI.BeginScrollView(rowsView, _equipmentDetailScroll, new Rect(0, 0, width - 22, rows.Count * 62));
            for (int i = 0; i < rows.Count; i++)
            {
                var slot = rows[i];
                // Each slot is matched to the first inventory item with the same EquipmentIdentity
                // and StoragePrefab. When several items match, only the first one's quality is
                // shown.
                var matched = player.GetInventory().GetAllItems().FirstOrDefault(it => EquipmentIdentity(it) == slot.Id && StoragePrefab(it) == slot.Prefab);
                Rect row = new Rect(0, i * 62, width - 24, 56);
                GUI.Box(row, GUIContent.none, _playerOffStyle);
                var icon = matched?.GetIcon();
                // When no matching item is carried, the icon comes from the prefab registered in
                // ObjectDB under the slot's prefab name, so missing items still get a picture.
                if (icon == null && ObjectDB.instance != null)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(slot.Prefab);
                    if (prefab != null)
                        icon = prefab.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
                }
                if (icon != null)
                    DrawItemIcon(new ItemSearchEntry { Icon = icon }, new Rect(6, row.y + 5, 46, 46));
                string line = slot.Name + (matched == null ? " · нет в инвентаре" : " · ур. " + matched.m_quality);
                GUI.Label(new Rect(62, row.y + 4, row.width - 68, 48), MenuLanguage.Text(line), ShellText(_playerLabelStyle, line, new Rect(0, 0, row.width - 68, 48), false));
            }
            GUI.EndScrollView();
            y = rowsView.yMax + 12;
            // The previous GUI.enabled is ANDed in and restored afterwards. Outer disabling is
            // kept, and the disabled state does not carry over to the status label or to later
            // GUI.
            bool enabledBefore = GUI.enabled;
            GUI.enabled = enabledBefore && selected != null;
            if (WorldButton(new Rect(x, y, width, 40), "НАДЕТЬ КОМПЛЕКТ", true))
                ApplyEquipmentSet(selected);
            y += 48;
            if (WorldButton(new Rect(x, y, width, 36), "ОБНОВИТЬ НАДЕТЫМИ ВЕЩАМИ", false))
                CaptureEquipmentSet(true);
            y += 44;
            if (WorldButton(new Rect(x, y, width, 34), "УДАЛИТЬ КОМПЛЕКТ", false))
            {
                // The set is removed and the id cleared before saving, so the saved config no
                // longer holds the set. The button only reacts when a set is selected, because it
                // is disabled otherwise.
                _equipmentSets.Remove(selected);
                _equipmentSetId = null;
                SaveEquipmentConfig();
            }
            y += 42;
            GUI.enabled = enabledBefore;
            GUI.Label(new Rect(x, y, width, 70), MenuLanguage.Text(_equipmentSetStatus), ShellText(_playerLabelStyle, _equipmentSetStatus, new Rect(0, 0, width, 70), false));
        }
        /// <summary>
        /// True only while the world build camera runs in the flying-hammer mode.
        /// </summary>
        internal bool FlyingHammerActive { get { return _worldBuildMode == WorldBuildMode.FlyingHammer; } }

        /// <summary>
        /// Requires a living player who is not teleporting, not attached and not in a cutscene, who
        /// is in place mode and holds a build tool.
        /// </summary>
        private static bool HasFlyingBuildTool(Player player)
        {
            return player != null &&
                !player.IsDead() && !player.IsTeleporting() &&
                !player.InCutscene() && !player.IsAttached() &&
                player.InPlaceMode() && player.GetBuildTool() != null;
        }

        /// <summary>
        /// Input is accepted only when the session still belongs to the player, camera and scene it
        /// was started with and the window has focus. It is also refused while any game overlay is
        /// open: the piece catalog, the radial menu, the store, the text viewer, a popup, the
        /// barber UI or the password dialog. _flyingHammerCatalogWasOpen blocks input as well.
        /// </summary>
        internal bool FlyingHammerInputReady(Player player)
        {
            return FlyingHammerActive && player == _worldBuildPlayer &&
                player == Player.m_localPlayer && _controlledCamera != null &&
                _controlledCamera == GameCamera.instance &&
                ZNetScene.instance == _worldBuildScene &&
                HasFlyingBuildTool(player) && Application.isFocused &&
                CameraInputAvailable() && !Hud.IsPieceSelectionVisible() &&
                !_flyingHammerCatalogWasOpen && !Hud.InRadial() &&
                !StoreGui.IsVisible() &&
                !(TextViewer.instance != null && TextViewer.instance.IsVisible()) &&
                !UnifiedPopup.IsVisible() &&
                !PlayerCustomizaton.IsBarberGuiVisible() && !ZNet.IsPasswordDialogShowing();
        }

        /// <summary>
        /// Placement also needs no input delay, and this frame's key press must not be Escape, the
        /// undo shortcut or the menu shortcut. That way, those presses do not also place a piece.
        /// </summary>
        internal bool FlyingHammerPlacementReady(Player player)
        {
            return FlyingHammerInputReady(player) && !PlayerController.HasInputDelay &&
                !Input.GetKeyDown(KeyCode.Escape) && !BuildingUndoShortcutDown() &&
                (_menuShortcut == null || !UtilityShortcutDown(_menuShortcut.Value));
        }

        /// <summary>
        /// Returns false with a zero origin unless the flying session is still valid and the
        /// asked-for transform is the player's eye or root. In that case the origin becomes the
        /// camera position, so aiming meant to start at the player starts at the flying camera
        /// instead.
        /// </summary>
        internal bool TryFlyingHammerOrigin(Transform original, out Vector3 origin)
        {
            origin = default(Vector3);
            var player = _worldBuildPlayer;
            if (!FlyingHammerActive || player == null || player != Player.m_localPlayer ||
                _controlledCamera == null || _controlledCamera != GameCamera.instance ||
                ZNetScene.instance != _worldBuildScene ||
                (original != player.m_eye && original != player.transform))
                return false;
            origin = _controlledCamera.transform.position;
            return true;
        }

        private void DrawFlyingHammer(Rect area)
        {
            EnsureWorkshopTheme();
            WorkshopPanel(area, "СТРОЙКА В ПОЛЁТЕ", 1);
            Rect viewport = new Rect(area.x + 22, area.y + 76, area.width - 44, Mathf.Max(30, area.height - 96));
            float scrollWidth = Mathf.Max(1, viewport.width - 24);
            _flyingHammerScroll = GUI.BeginScrollView(viewport, _flyingHammerScroll, new Rect(0, 0, scrollWidth, Mathf.Max(viewport.height, 240)));
            // Starting needs a build tool in hand, no running building job, and both a game camera
            // and a HUD.
            bool ready = HasFlyingBuildTool(Player.m_localPlayer) && _buildingJob == null && GameCamera.instance != null && Hud.instance != null;
            BuildingText(new Rect(0, 0, scrollWidth, 46), ready ? "Молот готов." : "Возьми молот в руки и встань на ноги.");
            bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && ready;
            // Because of the && short-circuit, BeginWorldBuildCamera is only called on a click,
            // and the follow-up steps run only when it succeeds. They drop the edit preview, stop
            // autorun and clear the catalog flag so input is not blocked from the start.
            if (WorldButton(new Rect(0, 54, scrollWidth, 44), "НАЧАТЬ СТРОЙКУ В ПОЛЁТЕ", true) && BeginWorldBuildCamera(WorldBuildMode.FlyingHammer))
            {
                CancelEditPreview();
                _worldBuildPlayer.m_autoRun = false;
                _flyingHammerCatalogWasOpen = false;
            }
            GUI.enabled = oldEnabled;
            BuildingText(new Rect(0, 110, scrollWidth, 112), "WASD — полёт · Пробел / Ctrl — вверх / вниз\nМышь — обзор · Действия молота остаются на игровых клавишах.\nМатериалы берутся из инвентаря персонажа. Камера летает в пределах 95 м от него.");
            GUI.EndScrollView();
        }
        private void DrawFlyingHammerHud()
        {
            // The HUD is drawn only on Repaint events and is skipped while the piece catalog is
            // open or camera input is unavailable.
            if (Event.current.type != EventType.Repaint || Hud.IsPieceSelectionVisible() || !CameraInputAvailable())
                return;
            // The panel is 410 by 353 at most and shrinks to fit the screen minus its margins.
            Rect panel = new Rect(16, 100, Mathf.Min(410, Screen.width - 32), Mathf.Min(353, Screen.height - 112));
            Rect inner = DrawHudPanel(panel, "СТРОЙКА В ПОЛЁТЕ", 1f);
            DrawHudKeys(inner, FlyingHammerKeys, null, false);
        }
        /// <summary>
        /// Zero and negative radii become 1, and values above 200 are capped.
        /// </summary>
        private static int ClampLootRadius(int radius) { return Math.Max(1, Math.Min(200, radius)); }

        private static bool LootWithinRadius(Vector3 center, Vector3 position, int radius)
        {
            // Compares squared distances in double precision, so no square root is needed. For
            // example, a radius of 250 is clamped to 200 and an item counts when sqrMagnitude is
            // at most 40000.
            return (position - center).sqrMagnitude <= (double)ClampLootRadius(radius) * ClampLootRadius(radius);
        }

        private ItemDrop[] FindGroundLoot(Vector3 center, int radius)
        {
            // If the reflected field is missing or its value is not a List<ItemDrop>, the result
            // is an empty array.
            var items = _groundItemsField?.GetValue(null) as List<ItemDrop>;
            if (items == null)
                return new ItemDrop[0];
            // The list is copied before filtering, so the filter walks a snapshot rather than the
            // game's live list.
            return items.ToArray().Where(item => IsGroundLootCandidate(item, center, radius)).ToArray();
        }

        private bool IsGroundLootCandidate(ItemDrop item, Vector3 center, int radius)
        {
            // A candidate must be a non-null, active drop with item data inside the radius. It
            // must not belong to the spawn preview hierarchy and must not be a Piece or a
            // Container. It also needs a valid ZNetView with a ZDO, which limits it to networked
            // loose drops.
            if (item == null || item.m_itemData == null || !item.gameObject.activeInHierarchy ||
                !LootWithinRadius(center, item.transform.position, radius))
                return false;
            if (_spawnPreviewRoot != null && item.transform.IsChildOf(_spawnPreviewRoot.transform))
                return false;
            if (item.GetComponent<Piece>() != null || item.GetComponent<Container>() != null)
                return false;
            var view = item.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO() != null;
        }

        private void ScanGroundLoot()
        {
            var player = Player.m_localPlayer;
            var loot = player == null ? new ItemDrop[0] : FindGroundLoot(player.transform.position, _lootRadius);
            _lootFoundStacks = loot.Length;
            // The stack total is summed as long, so large stack counts cannot overflow an int.
            _lootFoundItems = loot.Sum(item => (long)item.m_itemData.m_stack);
            // The next scan is due half a second later. Setting _lootScanAt to 0 elsewhere forces
            // a scan on the next draw.
            _lootScanAt = Time.unscaledTime + 0.5f;
        }

        private void DeleteGroundLoot()
        {
            var player = Player.m_localPlayer;
            // The cooldown is set before any work, so further clicks within one second are
            // ignored.
            if (player == null || Time.unscaledTime < _lootCleanupAt)
                return;
            _lootCleanupAt = Time.unscaledTime + 1f;
            var center = player.transform.position;
            int removed = 0, skipped = 0;
            foreach (var item in FindGroundLoot(center, _lootRadius).ToArray())
            {
                try
                {
                    // Each item is checked again right before it is destroyed, and items that fail
                    // the check are skipped without being counted.
                    if (!IsGroundLootCandidate(item, center, _lootRadius))
                        continue;
                    var view = item.GetComponent<ZNetView>();
                    // Ownership is claimed when needed. An item still not owned after the claim is
                    // counted as skipped instead of being destroyed.
                    if (!view.IsOwner())
                        view.ClaimOwnership();
                    if (!view.IsOwner())
                    {
                        skipped++;
                        continue;
                    }
                    view.Destroy();
                    removed++;
                }
                catch (Exception ex)
                {
                    // A failure on one item counts it as skipped and logs the message, and the
                    // loop goes on with the rest.
                    skipped++;
                    Logger.LogWarning("[Ground cleanup] " + ex.Message);
                }
            }
            _lootStatus = "Отправлено удаление стопок: " + removed + ". Пропущено: " + skipped + ".";
            // Zeroing the scan time makes the next draw rescan, so the found counts reflect the
            // removals.
            _lootScanAt = 0;
        }

        private void DrawGroundLootCleanup(Rect area)
        {
            WorldPanel(area, "ОЧИСТКА ЛУТА", 1);
            FeatureHelp(new Rect(area.x + 20, area.y + 15, area.width - 40, 45), "groundloot");
            float width = Mathf.Min(780, area.width - 48), x = area.center.x - width / 2, y = area.y + 90;
            Rect info = new Rect(x, y, width, 68);
            GUI.Label(info, MenuLanguage.Text("Удаляет выпавшие и выброшенные предметы в выбранном радиусе. Инвентарь и сундуки не затрагиваются. Учитывается только загруженный лут."), ShellText(_playerLabelStyle, "Удаляет выпавшие и выброшенные предметы в выбранном радиусе. Инвентарь и сундуки не затрагиваются. Учитывается только загруженный лут.", info, true));
            y += 88;
            GUI.Label(new Rect(x, y, width - 110, 38), MenuLanguage.Text("Радиус: 1–200 метров"), _playerLabelStyle);
            string radiusText = GUI.TextField(new Rect(x + width - 100, y, 100, 38), _lootRadiusText, 4, _playerInputStyle);
            // The text is applied only when it changes. Non-numeric text leaves _lootRadius at its
            // last good value, while numbers are clamped, so 500 sets the radius to 200.
            if (radiusText != _lootRadiusText)
            {
                _lootRadiusText = radiusText;
                int parsedRadius;
                if (int.TryParse(radiusText, out parsedRadius))
                {
                    _lootRadius = ClampLootRadius(parsedRadius);
                    _lootScanAt = 0;
                }
            }
            y += 65;
            // The slider value is rounded to an int, and moving the slider rewrites the text so
            // the two stay in agreement.
            int sliderRadius = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(x + 12, y, width - 24, 16), _lootRadius, 1, 200, _playerTrackStyle, _playerThumbStyle));
            if (sliderRadius != _lootRadius)
            {
                _lootRadius = sliderRadius;
                _lootRadiusText = sliderRadius.ToString();
                _lootScanAt = 0;
            }
            y += 44;
            int parsed;
            // Validity comes from the text rather than from _lootRadius. That field keeps its last
            // good value, while the delete button stays disabled as long as the text is not a
            // number from 1 to 200.
            bool validRadius = int.TryParse(_lootRadiusText, out parsed) && parsed >= 1 && parsed <= 200;
            // The scan runs from this drawing code, at most every half second unless forced.
            if (Time.unscaledTime >= _lootScanAt)
                ScanGroundLoot();
            string found = "Найдено стопок: " + _lootFoundStacks + " · Предметов: " + _lootFoundItems + " · Радиус: " + _lootRadius + " м";
            GUI.Label(new Rect(x, y, width, 50), MenuLanguage.Text(validRadius ? found : "Введи радиус от 1 до 200 метров."), _playerLabelStyle);
            y += 70;
            bool oldEnabled = GUI.enabled;
            // Deletion is enabled only with valid radius text, a local player, at least one found
            // stack and an expired cooldown.
            GUI.enabled = oldEnabled && validRadius && Player.m_localPlayer != null && _lootFoundStacks > 0 && Time.unscaledTime >= _lootCleanupAt;
            if (WorldButton(new Rect(x, y, width, 48), "УДАЛИТЬ НАЙДЕННЫЙ ЛУТ", false))
                DeleteGroundLoot();
            GUI.enabled = oldEnabled;
            y += 65;
            GUI.Label(new Rect(x, y, width, 70), MenuLanguage.Text(_lootStatus), _playerLabelStyle);
        }
    }
}
