/*
 * Draws the storage-search, storage-sort and terrain-brush pages and does the work behind them:
 * finding nearby containers, moving player stacks into them, reordering the player grid, and
 * stamping terrain around a raycast point. The search page reads `_storageResults`, which
 * `RefreshStorageSearch` rebuilds whenever `_storageNextScan` has passed; setting that field to 0
 * forces a rescan on the next Layout event. Depositing walks `NearbyStorage`, filters each player
 * item through protection, category and destination checks, and reports totals in `_sortStatus`.
 * `UpdateTerrainBrush` runs each frame in world mode: it raycasts the terrain, stamps while the
 * left button is held, and keeps a `LineRenderer` outline in step. `FinishTerrainStroke` gathers
 * the stroke's `_terrainStroke` records into one undo entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu
{
    public partial class Plugin
    {
        /// <summary>
        /// Lays out the query field, radius slider, result list and detail pane top to bottom by
        /// advancing `y`. The chosen chest persists only as a `Container` reference, so the
        /// selection survives rescans that rebuild the result objects.
        /// </summary>
        private void DrawStorageSearch(Rect area)
        {
            EnsureWorkshopTheme();
            WorkshopPanel(area, "\u041f\u041e\u0418\u0421\u041a \u0412 \u0425\u0420\u0410\u041d\u0418\u041b\u0418\u0429\u0410\u0425", 0);
            // Without a local player it shows a message and returns before any scan is attempted.
            if (Player.m_localPlayer == null) { GUI.Label(InsetPageRect(area, 80f), MenuLanguage.Text("\u0421\u043d\u0430\u0447\u0430\u043b\u0430 \u0432\u043e\u0439\u0434\u0438 \u0432 \u043c\u0438\u0440"), _playerLabelStyle); return; }
            float x = area.x + 22f, y = area.y + 76f, w = area.width - 44f;
            string query = GUI.TextField(new Rect(x, y, w * .64f, 38f), _storageQuery, 80, _playerInputStyle);
            // A changed query zeroes `_storageNextScan` so results refresh at once instead of
            // waiting for the timer. The contents scroll is reset because the selected chest's
            // view may change.
            if (query != _storageQuery) { _storageQuery = query; _storageNextScan = 0f; _storageContentsScroll = Vector2.zero; }
            GUI.Label(new Rect(x + w * .67f, y, w * .33f, 34f), MenuLanguage.Text("\u0420\u0430\u0434\u0438\u0443\u0441: " + _storageRadius + " \u043c"), _playerLabelStyle);
            y += 52f;
            // The slider yields a float from 1 to 100, which is rounded to whole meters. A change
            // also forces an immediate rescan.
            int radius = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(x + 12f, y, w - 24f, 16f), _storageRadius, 1f, 100f, _playerTrackStyle, _playerThumbStyle));
            if (radius != _storageRadius) { _storageRadius = radius; _storageNextScan = 0f; }
            y += 34f;
            string access = "\u0422\u043e\u043b\u044c\u043a\u043e \u0437\u0430\u0433\u0440\u0443\u0436\u0435\u043d\u043d\u044b\u0435 \u0441\u0443\u043d\u0434\u0443\u043a\u0438 \u0441 \u0434\u043e\u0441\u0442\u0443\u043f\u043e\u043c. \u041e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0435 \u043a\u0430\u0436\u0434\u044b\u0435 2 \u0441\u0435\u043a\u0443\u043d\u0434\u044b. \u041d\u0430\u0439\u0434\u0435\u043d\u043e: " + _storageResults.Count;
            GUI.Label(new Rect(x, y, w, 36f), MenuLanguage.Text(access), ShellText(_playerLabelStyle, access, new Rect(0f, 0f, w, 36f)));
            y += 44f;
            // Rescanning only during the Layout event keeps the result count identical between
            // Layout and the Repaint that follows. IMGUI needs matching control sequences across
            // those two passes.
            if (Event.current.type == EventType.Layout && Time.unscaledTime >= _storageNextScan) RefreshStorageSearch();
            // The list takes 47% of the width, and its height is kept at 40 or more even when the
            // area is short.
            float listWidth = w * .47f; Rect list = new Rect(x, y, listWidth, Mathf.Max(40f, area.yMax - y - 28f));
            GUI.DrawTexture(list, _menuInsetTexture); DrawMenuOutline(list);
            // The scroll content height uses a fixed 78-pixel pitch per result: a 70-pixel row
            // plus an 8-pixel gap.
            _storageResultsScroll = GUI.BeginScrollView(InsetPageRect(list, 8f), _storageResultsScroll, new Rect(0f, 0f, list.width - 38f, _storageResults.Count * 78f));
            for (int i = 0; i < _storageResults.Count; i++)
            {
                StorageResult r = _storageResults[i]; Rect row = new Rect(0f, i * 78f, list.width - 40f, 70f);
                string label = r.Name + " · " + r.Distance.ToString("0.0") + " м\n" + r.Count + " шт. · " + r.Stacks + " стопок";
                // Each row gets its own copy of the style, so turning on word wrap leaves the
                // shared on/off styles unchanged.
                GUIStyle style = new GUIStyle(r.Chest == _storageSelected ? _playerOnStyle : _playerOffStyle) {wordWrap = true};
                if (GUI.Button(row, MenuLanguage.Text(label), style)) { _storageSelected = r.Chest; _storageContentsScroll = Vector2.zero; }
            }
            GUI.EndScrollView();
            float detailX = list.xMax + 16f;
            Rect detail = new Rect(detailX, y, w - listWidth - 16f, list.height);
            GUI.DrawTexture(detail, _menuInsetTexture); DrawMenuOutline(detail);
            // The selection is looked up again in the current results. If the chest dropped out of
            // the last scan, `Find` returns null and the detail pane shows the prompt instead.
            StorageResult selected = _storageResults.Find(r => r.Chest == _storageSelected);
            DrawStorageContents(detail, selected);
        }

        /// <summary>
        /// Renders the selected chest's header and a scrollable icon grid of its items. It also
        /// publishes hover help for the item under the mouse.
        /// </summary>
        private void DrawStorageContents(Rect detail, StorageResult selected)
        {
            // `Chest == null` uses Unity's overloaded equality, so a destroyed container is
            // treated the same as no selection.
            if (selected == null || selected.Chest == null) { GUI.Label(InsetPageRect(detail, 18f), MenuLanguage.Text("Выбери сундук слева"), _playerLabelStyle); return; }
            Vector3 p = selected.Chest.transform.position;
            string name = selected.Name + " · " + selected.Distance.ToString("0.0") + " м\nX / Y / Z: " + p.x.ToString("0") + " / " + p.y.ToString("0") + " / " + p.z.ToString("0");
            GUI.Label(new Rect(detail.x + 16f, detail.y + 12f, detail.width - 32f, 70f), MenuLanguage.Text(name), ShellText(_playerLabelStyle, name, new Rect(0f, 0f, detail.width - 32f, 70f), true));
            Rect grid = new Rect(detail.x + 14f, detail.y + 90f, detail.width - 28f, Mathf.Max(20f, detail.height - 104f));
            // Cells target about 82 pixels, with 22 pixels reserved for the scrollbar. For
            // example, a grid 350 wide gives floor(328/82) = 4 columns of size 82. At least one
            // column is always used.
            int columns = Mathf.Max(1, Mathf.FloorToInt((grid.width - 22f) / 82f)); float size = (grid.width - 22f) / columns;
            List<ItemDrop.ItemData> items = selected.Items ?? new List<ItemDrop.ItemData>();
            // The mouse is tested against the outer grid rect before the scroll view starts.
            // Inside the view, coordinates are in content space, and cells scrolled out of sight
            // would otherwise still register hovers.
            bool mouseInGrid = GUI.enabled && grid.Contains(Event.current.mousePosition);
            // Content height is the number of rows times the cell size. For example, 9 items in 4
            // columns need ceil(2.25) = 3 rows.
            _storageContentsScroll = GUI.BeginScrollView(grid, _storageContentsScroll, new Rect(0f, 0f, grid.width - 22f, Mathf.Ceil(items.Count / (float)columns) * size));
            for (int i = 0; i < items.Count; i++)
            {
                // Index `i` maps to column `i % columns` and row `i / columns`, with a 3-pixel
                // inset on each side.
                ItemDrop.ItemData item = items[i]; Rect r = new Rect((i % columns) * size + 3f, (i / columns) * size + 3f, size - 6f, size - 6f);
                GUI.Box(r, GUIContent.none, _playerOffStyle); DrawItemIcon(new Plugin.ItemSearchEntry { Icon = item.GetIcon() }, InsetPageRect(r, 7f));
                WorkshopBadge(new Rect(r.x + 4f, r.yMax - 23f, r.width - 8f, 20f), "×" + item.m_stack);
                if (item.m_quality > 1) WorkshopBadge(new Rect(r.x + 4f, r.y + 3f, r.width - 8f, 18f), "\u0443\u0440. " + item.m_quality);
                // The help key contains the item index, so moving between items changes the
                // candidate even when two items share a name.
                if (mouseInGrid && r.Contains(Event.current.mousePosition)) { _helpCandidate = "storage-item:" + i; _helpText = ResolveItemDisplayName(item.m_shared.m_name) + " ×" + item.m_stack + " · ур. " + item.m_quality; }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Category 0 accepts everything, 1 accepts materials, and 2 accepts anything with a food,
        /// stamina or eitr value. Every other value falls through to the two ammo item types.
        /// </summary>
        private static bool StorageCategoryMatch(ItemDrop.ItemData item, int category)
        {
            if (category == 0) return true;
            if (category == 1) return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
            if (category == 2) return item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>
        /// Treats an item as protected when it is null, equipped, in row 0 while hotbar protection
        /// is on, or listed in any of this player's saved equipment sets. Set membership is matched
        /// by `EquipmentIdentity`.
        /// </summary>
        private bool ProtectedStorageItem(ItemDrop.ItemData item, Player player)
        {
            if (item == null || item.m_equipped || player.IsItemEquiped(item)) return true;
            if (_storageProtectHotbar && item.m_gridPos.y == 0) return true;
            return _equipmentSets.Any(s => s.Owner == player.GetPlayerID() && s.Items.Any(i => i.Id == EquipmentIdentity(item)));
        }

        /// <summary>
        /// Only unprotected stackable items with a positive stack and no custom data, in the
        /// selected category, may leave the inventory.
        /// </summary>
        private bool CanDepositStorageItem(ItemDrop.ItemData item, Player player)
        {
            return !ProtectedStorageItem(item, player) && item.m_shared.m_maxStackSize > 1 && item.m_stack > 0 && (item.m_customData == null || item.m_customData.Count == 0) && StorageCategoryMatch(item, _storageCategory);
        }

        /// <summary>
        /// The destination must already hold an item with the same name and prefab, so empty chests
        /// never receive anything. Every same-name item there at the source's quality and world
        /// level must also share prefab and variant and carry no custom data. Otherwise the chest
        /// is rejected, even if another stack would match.
        /// </summary>
        private static bool CompatibleStorageDestination(Inventory destination, ItemDrop.ItemData source)
        {
            List<ItemDrop.ItemData> sameName = destination.GetAllItems().Where(i => i.m_shared.m_name == source.m_shared.m_name).ToList();
            if (!sameName.Any(i => StoragePrefab(i) == StoragePrefab(source))) return false;
            return sameName.Where(i => i.m_quality == source.m_quality && i.m_worldLevel == source.m_worldLevel).All(i => StoragePrefab(i) == StoragePrefab(source) && i.m_variant == source.m_variant && (i.m_customData == null || i.m_customData.Count == 0));
        }

        /// <summary>
        /// An in-use chest counts as busy unless it is the container the local `InventoryGui`
        /// currently shows. That container is read from the private `m_currentContainer` field by
        /// reflection. When no `InventoryGui` instance exists, any in-use chest counts as busy.
        /// </summary>
        private static bool StorageBusyForOther(Container chest)
        {
            if (!chest.IsInUse()) return false;
            object current = InventoryGui.instance == null ? null : AccessTools.Field(typeof(InventoryGui), "m_currentContainer").GetValue(InventoryGui.instance);
            return !ReferenceEquals(current, chest);
        }

        /// <summary>
        /// Moves eligible player stacks into compatible nearby chests. It counts moved items,
        /// chests used, and chests skipped as busy or owned by another client.
        /// </summary>
        private void DepositToStorage()
        {
            Player player = Player.m_localPlayer;
            // The one-second cooldown in `_storageActionAt` throttles repeated clicks. The same
            // field disables the buttons on the sort page.
            if (player == null || player.IsDead() || player.IsTeleporting() || Time.unscaledTime < _storageActionAt) return;
            _storageActionAt = Time.unscaledTime + 1f;
            Inventory playerInventory = player.GetInventory();
            long moved = 0L; int used = 0, skippedOpen = 0, skippedOwner = 0;
            foreach (Container chest in NearbyStorage(player))
            {
                // Each chest is handled inside its own try, so an exception is logged and the loop
                // continues with the next chest.
                try
                {
                    if (StorageBusyForOther(chest)) { skippedOpen++; continue; }
                    ZNetView view = chest.GetComponent<ZNetView>();
                    // Only the owner of the chest's network object changes it here; other chests
                    // are counted as skipped.
                    if (!view.IsOwner()) { skippedOwner++; continue; }
                    // `StorageLoad` is invoked only when nobody has the chest open. Access, busy
                    // state and ownership are then checked again before the inventory is touched.
                    bool opened = !chest.IsInUse(); if (opened) StorageLoad?.Invoke(chest, null);
                    if (!AccessibleStorage(chest, player) || StorageBusyForOther(chest) || !view.IsOwner()) continue;
                    Inventory target = chest.GetInventory(); long before = moved;
                    // The player inventory is copied with `ToList` because `MoveItemToThis`
                    // removes items from it during the loop. The amount moved is the stack before
                    // minus what remains. For example, a 50 stack of which the chest takes 30
                    // leaves 20, so 30 is added.
                    foreach (ItemDrop.ItemData item in playerInventory.GetAllItems().ToList())
                        if (CanDepositStorageItem(item, player) && CompatibleStorageDestination(target, item))
                        { int stack = item.m_stack; target.MoveItemToThis(playerInventory, item); int left = playerInventory.ContainsItem(item) ? item.m_stack : 0; moved += Math.Max(0, stack - left); }
                    // A chest counts as used only if at least one item went into it.
                    if (moved > before) used++;
                }
                catch (Exception exception) { Logger.LogWarning("[Storage sort] " + exception.Message); }
            }
            _sortStatus = "Перемещено: " + moved + " шт. Сундуков: " + used + ". Заняты: " + skippedOpen + ". У другого клиента: " + skippedOwner + ". Быстрые слоты: " + (_storageProtectHotbar ? "защищены" : "участвуют") + ". Проверь свободные ячейки и категорию.";
            // Zeroing the scan time makes the search page show the changed chest contents on its
            // next draw.
            _storageNextScan = 0f;
        }

        /// <summary>
        /// Reassigns grid positions of unprotected items in a stable order, leaving protected items
        /// where they are.
        /// </summary>
        private void SortPlayerInventory()
        {
            Player player = Player.m_localPlayer; if (player == null || player.IsDead() || player.IsTeleporting()) return;
            Inventory inventory = player.GetInventory(); List<ItemDrop.ItemData> items = inventory.GetAllItems();
            // Items are sorted by item type number, then by display name ignoring case in the
            // current culture, then by quality from high to low.
            List<ItemDrop.ItemData> movable = items.Where(i => !ProtectedStorageItem(i, player)).OrderBy(i => (int)i.m_shared.m_itemType).ThenBy(i => ResolveItemDisplayName(i.m_shared.m_name), StringComparer.CurrentCultureIgnoreCase).ThenByDescending(i => i.m_quality).ToList();
            // Protected items' cells are stored as linear indices `y * width + x`, so the
            // placement loop can skip them.
            HashSet<int> occupied = new HashSet<int>(items.Except(movable).Select(i => i.m_gridPos.y * inventory.GetWidth() + i.m_gridPos.x));
            int slot = 0;
            // Each item takes the next free linear slot, skipping occupied cells and, when hotbar
            // protection is on, the whole first row. For example, with width 8 the first movable
            // item lands on slot 8, which is cell (0, 1).
            foreach (ItemDrop.ItemData item in movable)
            {
                while (occupied.Contains(slot) || (_storageProtectHotbar && slot < inventory.GetWidth())) slot++;
                item.m_gridPos = new Vector2i(slot % inventory.GetWidth(), slot / inventory.GetWidth()); slot++;
            }
            // Positions are written straight onto the items, so `NotifyStorageInventory` is called
            // after every move.
            NotifyStorageInventory(inventory); _sortStatus = "Инвентарь упорядочен по типу и названию. Защищённые ячейки сохранены.";
        }

        /// <summary>
        /// Draws the sort page in a scroll view with a fixed content height of 550. It holds the
        /// radius, category and hotbar settings plus the deposit and sort buttons.
        /// </summary>
        private void DrawStorageSort(Rect area)
        {
            EnsureWorkshopTheme();
            WorkshopPanel(area, "\u0421\u041e\u0420\u0422\u0418\u0420\u041e\u0412\u041a\u0410 \u041f\u0420\u0415\u0414\u041c\u0415\u0422\u041e\u0412", 0);
            Rect content = new Rect(area.x + 22f, area.y + 76f, area.width - 44f, Mathf.Max(30f, area.height - 96f));
            _storageSortScroll = GUI.BeginScrollView(content, _storageSortScroll, new Rect(0f, 0f, content.width - 24f, 550f));
            float w = content.width - 24f, y = 0f;
            GUI.Label(new Rect(0f, y, w, 50f), MenuLanguage.Text("Раскладывание в ближайшие сундуки, где уже есть такой предмет"), ShellText(_playerHeadingStyle, "Раскладывание в ближайшие сундуки, где уже есть такой предмет", new Rect(0f, 0f, w, 50f), true)); y += 60f;
            GUI.Label(new Rect(0f, y, w, 32f), MenuLanguage.Text("Радиус: " + _storageRadius + " м"), _playerLabelStyle); y += 42f;
            _storageRadius = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(12f, y, w - 24f, 16f), _storageRadius, 1f, 100f, _playerTrackStyle, _playerThumbStyle)); y += 44f;
            // Each category button takes a quarter of the width, with an 8-pixel gap. The
            // highlighted button is the current `_storageCategory`.
            for (int i = 0; i < StorageCategories.Length; i++)
                if (GUI.Button(new Rect(i * w / 4f, y, w / 4f - 8f, 40f), MenuLanguage.Text(StorageCategories[i]), _storageCategory == i ? _playerOnStyle : _playerOffStyle)) _storageCategory = i;
            y += 54f;
            _storageProtectHotbar = GUI.Toggle(new Rect(0f, y, w, 40f), _storageProtectHotbar, MenuLanguage.Text("Сохранять быстрые слоты (верхний ряд)"), _playerOffStyle); y += 54f;
            const string rules = "\u041d\u0430\u0434\u0435\u0442\u044b\u0435 \u0432\u0435\u0449\u0438 \u0438 \u043f\u0440\u0435\u0434\u043c\u0435\u0442\u044b \u0441\u043e\u0445\u0440\u0430\u043d\u0451\u043d\u043d\u044b\u0445 \u043a\u043e\u043c\u043f\u043b\u0435\u043a\u0442\u043e\u0432 \u043e\u0441\u0442\u0430\u044e\u0442\u0441\u044f \u043d\u0430 \u043c\u0435\u0441\u0442\u0435. \u0412 \u0441\u0443\u043d\u0434\u0443\u043a\u0438 \u043e\u0442\u043f\u0440\u0430\u0432\u043b\u044f\u044e\u0442\u0441\u044f \u0442\u043e\u043b\u044c\u043a\u043e \u0441\u0442\u043e\u043f\u043a\u0438 \u0431\u0435\u0437 \u043e\u0441\u043e\u0431\u044b\u0445 \u0434\u0430\u043d\u043d\u044b\u0445. \u0417\u0430\u043d\u044f\u0442\u044b\u0435 \u0438 \u043f\u0440\u0438\u043d\u0430\u0434\u043b\u0435\u0436\u0430\u0449\u0438\u0435 \u0434\u0440\u0443\u0433\u043e\u043c\u0443 \u043a\u043b\u0438\u0435\u043d\u0442\u0443 \u0441\u0443\u043d\u0434\u0443\u043a\u0438 \u043f\u0440\u043e\u043f\u0443\u0441\u043a\u0430\u044e\u0442\u0441\u044f. \u041f\u0443\u0441\u0442\u044b\u0435 \u0441\u0443\u043d\u0434\u0443\u043a\u0438 \u043d\u0435 \u0437\u0430\u043f\u043e\u043b\u043d\u044f\u044e\u0442\u0441\u044f.";
            GUI.Label(new Rect(0f, y, w, 90f), MenuLanguage.Text(rules), ShellText(_playerLabelStyle, rules, new Rect(0f, 0f, w, 90f))); y += 106f;
            // `GUI.enabled` is saved and restored, so disabling the two action buttons during the
            // cooldown or without a player does not affect the status label.
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && Player.m_localPlayer != null && Time.unscaledTime >= _storageActionAt;
            if (WorldButton(new Rect(0f, y, w * .59f, 46f), "\u0420\u0410\u0417\u041b\u041e\u0416\u0418\u0422\u042c \u041f\u041e \u0421\u0423\u041d\u0414\u0423\u041a\u0410\u041c", true)) DepositToStorage();
            if (WorldButton(new Rect(w * .61f, y, w * .39f, 46f), "\u0423\u041f\u041e\u0420\u042f\u0414\u041e\u0427\u0418\u0422\u042c \u0418\u041d\u0412\u0415\u041d\u0422\u0410\u0420\u042c", false)) SortPlayerInventory();
            GUI.enabled = enabled; y += 64f;
            GUI.Label(new Rect(0f, y, w, 80f), MenuLanguage.Text(_sortStatus), ShellText(_playerLabelStyle, _sortStatus, new Rect(0f, 0f, w, 80f))); GUI.EndScrollView();
        }

        /// <summary>
        /// Hosts the shared terrain controls in a scroll view whose content is at least
        /// `TerrainControlsHeight` tall.
        /// </summary>
        private void DrawTerrainBrush(Rect area)
        {
            EnsureWorkshopTheme();
            WorkshopPanel(area, "\u0420\u0415\u0414\u0410\u041a\u0422\u041e\u0420 \u041b\u0410\u041d\u0414\u0428\u0410\u0424\u0422\u0410", 1);
            Rect c = new Rect(area.x + 22f, area.y + 76f, area.width - 44f, Mathf.Max(30f, area.height - 96f));
            _terrainScroll = GUI.BeginScrollView(c, _terrainScroll, new Rect(0f, 0f, c.width - 22f, Mathf.Max(c.height, TerrainControlsHeight)));
            DrawTerrainControls(c.width - 24f, false);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Shared by the menu page (`world` false) and the in-world panel (`world` true). The world
        /// panel uses 32-pixel buttons instead of 40 and omits the start button.
        /// </summary>
        private void DrawTerrainControls(float width, bool world)
        {
            float h = world ? 32 : 40, r = h + 6f;
            // Mode buttons fill a two-column grid. Button `i` sits in column `i % 2` and row `i /
            // 2`, with row pitch `r`. The shape buttons start after two rows.
            for (int i = 0; i < _terrainNames.Length; i++) if (WorldButton(new Rect(i % 2 * (width / 2f + 3f), i / 2 * r, width / 2f - 3f, h), _terrainNames[i], _terrainMode == i)) _terrainMode = i;
            float y = r * 2f, half = (width - 6f) / 2f;
            if (WorldButton(new Rect(0f, y, half, h), "Круг", !_terrainSquare)) _terrainSquare = false;
            if (WorldButton(new Rect(half + 6f, y, half, h), "Квадрат", _terrainSquare)) _terrainSquare = true;
            y += r;
            // A square brush is labeled by its side length, twice the radius. A round brush is
            // labeled by the radius itself.
            BuildingText(new Rect(0f, y, width, 27f), (_terrainSquare ? "\u0421\u0442\u043e\u0440\u043e\u043d\u0430 \u043a\u0432\u0430\u0434\u0440\u0430\u0442\u0430: " + (_terrainRadius * 2f).ToString("0") : "\u0420\u0430\u0434\u0438\u0443\u0441 \u043a\u0438\u0441\u0442\u0438: " + _terrainRadius.ToString("0")) + " м"); y += 29f;
            // The radius is rounded to whole meters between `MinTerrainRadius` and
            // `MaxTerrainRadius`.
            _terrainRadius = Mathf.Round(GUI.HorizontalSlider(new Rect(8f, y, width - 16f, 24f), _terrainRadius, MinTerrainRadius, MaxTerrainRadius, _playerTrackStyle, _playerThumbStyle)); y += 30f;
            y = DrawTerrainPalette(width, y);
            // Strength and level controls appear only outside paint mode. For modes 0 and 1 the
            // strength is labeled as a height step in meters.
            if (_terrainMode != TerrainPaintMode)
            {
                BuildingText(new Rect(0f, y, width, 32f), (_terrainMode <= 1 ? "\u0428\u0430\u0433 \u0432\u044b\u0441\u043e\u0442\u044b: " : "\u0421\u0438\u043b\u0430 \u043a\u0438\u0441\u0442\u0438: ") + _terrainStrength.ToString("0.0") + (_terrainMode <= 1 ? " м" : "")); y += 35f;
                // Strength is kept in the range 0.1 to 2 and rounded to one decimal by scaling by
                // 10.
                _terrainStrength = Mathf.Round(GUI.HorizontalSlider(new Rect(8f, y, width - 16f, 24f), _terrainStrength, .1f, 2f, _playerTrackStyle, _playerThumbStyle) * 10f) / 10f; y += 36f;
                BuildingText(new Rect(0f, y, width, 42f), "\u0412\u044b\u0441\u043e\u0442\u0430 \u0432\u044b\u0440\u0430\u0432\u043d\u0438\u0432\u0430\u043d\u0438\u044f: " + (_terrainHasLevel ? _terrainLevel.ToString("0.0") + " м" : "F — взять с земли")); y += 48f;
            }
            // The preview is cancelled before the world camera starts in terrain-brush mode.
            if (!world) { if (WorldButton(new Rect(0f, y, width, 44f), "НАЧАТЬ РАБОТУ В МИРЕ", false)) { CancelEditPreview(); BeginWorldBuildCamera(WorldBuildMode.TerrainBrush); } y += 52f; }
            if (WorldButton(new Rect(0f, y, width, 40f), "ОТМЕНИТЬ ПОСЛЕДНЕЕ ДЕЙСТВИЕ · Ctrl+Z", false)) UndoBuildingAction(); y += 48f;
            BuildingText(new Rect(0f, y, width, world ? 90f : 120f), _terrainStatus + (world ? "" : "\nИзменяются только загруженные участки в радиусе 100 м от персонажа."));
        }

        /// <summary>
        /// Casts from the mouse through the world-build camera, up to 200 units, against the
        /// terrain layer only. It succeeds only if the whole brush bound fits within 100 m of the
        /// player. For example, a round radius of 5 gives bound 6, so a hit 95 m away fails because
        /// 101 &gt; 100.
        /// </summary>
        private bool TerrainPoint(out Vector3 point)
        {
            point = Vector3.zero; Camera c = WorldBuildCamera(); if (c == null) return false;
            if (!Physics.Raycast(c.ScreenPointToRay(Input.mousePosition), out RaycastHit h, 200f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)) return false;
            point = h.point; return Player.m_localPlayer != null && Vector3.Distance(point, Player.m_localPlayer.transform.position) + TerrainBrushBoundsRadius <= 100f;
        }

        /// <summary>
        /// Adds a one-meter margin to the radius and scales square brushes by sqrt(2) to reach the
        /// corners. For example, a square of radius 4 gives (4 + 1) × 1.414 ≈ 7.07.
        /// </summary>
        private float TerrainBrushBoundsRadius
        {
            get { return (_terrainRadius + 1f) * (_terrainSquare ? Mathf.Sqrt(2f) : 1f); }
        }

        /// <summary>
        /// Per-frame input handling. When `hud` or `right` is set, painting stops and scroll input
        /// does not resize the brush.
        /// </summary>
        private void UpdateTerrainBrush(bool hud, bool right)
        {
            var delta = Input.mouseScrollDelta.y;
            if (delta != 0f && !hud)
            {
                // Each scroll notch changes the radius by at least one meter in the wheel's
                // direction, clamped to the allowed range. Zeroing `_terrainRingAt` redraws the
                // outline at once.
                int step = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(delta)));
                _terrainRadius = Mathf.Clamp(_terrainRadius + Mathf.Sign(delta) * step, MinTerrainRadius, MaxTerrainRadius);
                _terrainRingAt = 0f;
            }
            bool inside = TerrainPoint(out Vector3 p) && !hud && !right;
            // Releasing the left button ends the stroke, so one press-and-drag becomes one undo
            // entry.
            if (!Input.GetMouseButton(0) || hud || right) FinishTerrainStroke();
            // On Ctrl+Z the open stroke is closed first, so the undo call sees it as the latest
            // entry.
            bool undo = Input.GetKeyDown(KeyCode.Z) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
            if (undo) { FinishTerrainStroke(); UndoBuildingAction(); }
            // F samples the hit height as the target level for the non-paint modes.
            if (inside && _terrainMode != TerrainPaintMode && Input.GetKeyDown(KeyCode.F)) { _terrainLevel = p.y; _terrainHasLevel = true; _terrainStatus = "Высота взята: " + p.y.ToString("0.0") + " м."; }
            if (inside && !undo && Input.GetMouseButtonDown(0)) { _terrainPainting = true; _terrainStampAt = 0f; }
            // While painting, stamps are limited to one every 0.15 seconds of unscaled time.
            if (inside && _terrainPainting && !undo && Time.unscaledTime >= _terrainStampAt) { _terrainStampAt = Time.unscaledTime + .15f; ApplyTerrainBrush(p); }
            // The outline is hidden whenever the cursor is off valid terrain or painting is
            // blocked.
            if (_terrainRing != null) _terrainRing.gameObject.SetActive(inside);
            if (!inside || Time.unscaledTime < _terrainRingAt) return;
            // Outline vertices are rebuilt at most every 0.05 seconds.
            _terrainRingAt = Time.unscaledTime + .05f;
            if (_terrainRing == null)
            {
                _terrainRingMaterial = WorldVolumeMaterial(new Color(.3f, .9f, .5f, .8f), false);
                // If the material cannot be created, no ring is made and the next refresh tries
                // again.
                if (_terrainRingMaterial == null) return;
                var ringObject = new GameObject("TerrainBrushOutline") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
                _terrainRing = ringObject.AddComponent<LineRenderer>();
                _terrainRing.sharedMaterial = _terrainRingMaterial;
                // One more point than segments lets the last vertex land on the first, closing the
                // loop.
                _terrainRing.positionCount = TerrainOutlineSegments + 1;
                _terrainRing.startWidth = _terrainRing.endWidth = .06f;
                _terrainRing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _terrainRing.receiveShadows = false;
            }
            _terrainRing.gameObject.SetActive(true);
            // Each outline vertex is snapped to the heightmap under it when one is found. It is
            // then raised 0.12 so the line does not sink into the ground.
            for (int i = 0; i <= TerrainOutlineSegments; i++)
            {
                Vector3 point = p + TerrainOutlineOffset(i, _terrainRadius, _terrainSquare);
                var heightmap = Heightmap.FindHeightmap(point);
                if (heightmap != null && heightmap.GetWorldHeight(point, out float height)) point.y = height;
                _terrainRing.SetPosition(i, point + Vector3.up * .12f);
            }
        }

        // Expressed as a single periodic curve so round and square brushes always close exactly.
        internal static Vector3 TerrainOutlineOffset(int index, float radius, bool square)
        {
            // For the circle, the angle advances by 2π divided by `TerrainOutlineSegments` per
            // index.
            if (!square)
            {
                float angle = index * Mathf.PI * 2f / TerrainOutlineSegments;
                return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            }
            // The square uses 16 points per side and cycles every 64 indices. Index 0 is (-r, -r),
            // index 16 is (r, -r), index 32 is (r, r), index 48 is (-r, r), and index 64 returns
            // to (-r, -r).
            int side = (index / 16) % 4;
            float along = -radius + 2f * radius * (index % 16) / 16f;
            switch (side)
            {
                case 0: return new Vector3(along, 0f, -radius);
                case 1: return new Vector3(radius, 0f, along);
                case 2: return new Vector3(-along, 0f, radius);
                default: return new Vector3(-radius, 0f, -along);
            }
        }

        /// <summary>
        /// The open stroke is finished before teardown, so its changes are flushed and recorded
        /// before the outline objects are destroyed.
        /// </summary>
        private void DestroyTerrainBrush()
        {
            FinishTerrainStroke(); DestroyTerrainSwatches();
            if (_terrainRing != null) Destroy(_terrainRing.gameObject);
            if (_terrainRingMaterial != null) Destroy(_terrainRingMaterial);
            _terrainRing = null; _terrainRingMaterial = null;
        }

        /// <summary>
        /// Brush changes are flushed even when nothing was recorded. The stroke list is copied
        /// before `Clear`, so the undo entry keeps its own records.
        /// </summary>
        private void FinishTerrainStroke()
        {
            _terrainPainting = false;
            CultivatorBiomePaint.FlushBrushChanges();
            if (_terrainStroke.Count == 0) return;
            PushBuildingUndo(new BuildingUndo { Name = "Мазок ландшафта", Terrain = new List<TerrainUndo>(_terrainStroke) });
            _terrainStroke.Clear();
        }

        /// <summary>
        /// An undo record is usable only if all of these hold: its compiler and map still exist;
        /// the local client owns the same ZDO that was recorded; the record's bound lies within 100
        /// m of the player; and `PrivateArea.CheckAccess` allows that area.
        /// </summary>
        private bool TerrainAccess(TerrainUndo record)
        {
            if (record.Compiler == null || record.Map == null || Player.m_localPlayer == null) return false;
            var view = record.Compiler.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.IsOwner() && view.GetZDO() == record.Zdo && Vector3.Distance(Player.m_localPlayer.transform.position, record.Point) + record.BoundsRadius <= 100f && PrivateArea.CheckAccess(record.Point, record.BoundsRadius, false, false);
        }
    }
}
