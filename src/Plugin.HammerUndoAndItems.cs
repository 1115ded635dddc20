/*
 * Turns the local player's hammer placements and removals into undo entries that reverse the
 * action and refund or re-charge materials. It also draws themed HUD panels with key-binding rows
 * and the item catalog page with favorites saved in the config. For a placement,
 * RecordHammerPlacement captures the piece's edit state and ZDO id, and the pushed undo calls
 * UndoHammerPlacement. For a removal, RecordHammerRemoval sets HammerRemovalDrops.Current only
 * while wear.Remove runs, then clones the captured drops as the cost for RestoreHammerRemoval.
 * Every undo callback reports through HammerUndoStatus; false goes with messages asking the player
 * to retry.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// An exact undo is recorded only for the local player in a live world, and only when the
        /// spent list exists, this player created the piece, and the access and static-building
        /// checks pass. In every other case, including an exception during capture, a placeholder
        /// entry is pushed that only reports that this piece cannot be undone.
        /// </summary>
        internal void RecordHammerPlacement(Player player, GameObject placed,
            List<ItemDrop.ItemData> spent)
        {
            // The scene is kept so the undo can later compare it with ZNetScene.instance and skip
            // itself if the world was reloaded in between.
            ZNetScene scene = ZNetScene.instance;
            if (player != Player.m_localPlayer || scene == null || ZNet.instance == null)
                return;
            Piece placedPiece = placed == null ? null : placed.GetComponent<Piece>();
            string name = BuildingName(placedPiece);
            try
            {
                if (spent != null && placedPiece != null &&
                    placedPiece.GetCreator() == player.GetPlayerID() &&
                    BuildingAccess(placedPiece, true) && StaticBuilding(placed, true))
                {
                    // The state is taken right after placement so the undo can refuse through
                    // EditMatches if the piece was edited since.
                    EditState state = CaptureEditState(placedPiece);
                    HammerPlacedPiece record = new HammerPlacedPiece
                    {
                        Id = BuildingView(placedPiece).GetZDO().m_uid
                    };
                    SyncBuildingSelection(false);
                    PushBuildingUndo(new BuildingUndo
                    {
                        Name = "Молот: " + name,
                        HammerPlacement = record,
                        Restore = delegate { return UndoHammerPlacement(scene, record.Id, state, spent); }
                    });
                    return;
                }
            }
            catch (Exception error)
            {
                Logger.LogWarning("[Hammer undo] " + error.Message);
            }
            // This placeholder returns true, so its entry counts as finished as soon as it runs.
            PushMenuUndo("Молот: " + name, delegate
            {
                return HammerUndoStatus("Эта деталь не поддерживает отмену установки.", true);
            });
        }

        /// <summary>
        /// Checks run in a fixed order: the world, the loaded instance, the ZDO id, then reach and
        /// access, then whether the piece is unchanged, then the refund plan. The piece is
        /// destroyed only after the plan succeeds, and the refund is applied only after the destroy
        /// succeeds, so materials are never returned while the piece remains.
        /// </summary>
        private bool UndoHammerPlacement(ZNetScene scene, ZDOID id, EditState state,
            List<ItemDrop.ItemData> spent)
        {
            if (scene == null || scene != ZNetScene.instance)
                return HammerUndoStatus("Отмена пропущена: мир изменился.", true);
            GameObject instance = scene.FindInstance(id);
            // If the instance is not loaded but its ZDO still exists, the piece is only out of
            // range; returning false asks the player to come closer and retry.
            if (instance == null)
            {
                if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(id) != null)
                    return HammerUndoStatus(
                        "Подойди к детали, чтобы отменить установку.", false);
                return HammerUndoStatus("Отмена пропущена: деталь уже удалена.", true);
            }
            Piece piece = instance.GetComponent<Piece>();
            ZNetView view = BuildingView(piece);
            ZDO zdo = view == null ? null : view.GetZDO();
            // A missing ZDO or a different uid on the found object means the recorded piece is
            // gone, so the entry is dropped.
            if (zdo == null || zdo.m_uid != id)
                return HammerUndoStatus("Отмена пропущена: деталь уже удалена.", true);
            if (!EditDestination(piece.transform.position) || !BuildingAccess(piece, true))
                return HammerUndoStatus(
                    "Деталь пока недоступна для отмены. Проверь расстояние и доступ.", false);
            if (!EditMatches(piece, zdo, state, true))
                return HammerUndoStatus("Отмена пропущена: деталь уже изменилась.", true);

            Inventory inventory = Player.m_localPlayer.GetInventory();
            List<ItemDrop.ItemData> resources = inventory.GetAllItems();
            // HammerInventoryChanged is invoked on the inventory after the refund. Without it
            // nothing can be refunded, but an empty spent list needs no notification and can go
            // on.
            if (spent.Count > 0 && HammerInventoryChanged == null)
                return HammerUndoStatus(
                    "Инвентарь недоступен для возврата материалов.", false);
            Dictionary<ItemDrop.ItemData, int> use;
            List<ItemDrop.ItemData> stacks;
            // TryPlan splits the refund into amounts added to existing stacks (use) and new stacks
            // that must fit the width by height grid. If they do not fit, the piece stays and the
            // entry can be retried.
            if (!HammerRefund.TryPlan(resources, inventory.GetWidth(), inventory.GetHeight(),
                spent, out use, out stacks))
                return HammerUndoStatus(
                    "Освободи место в инвентаре и нажми Ctrl+Z ещё раз.", false);
            // Capacity is raised before the destroy so the AddRange that runs after the piece is
            // gone does not have to grow the list.
            resources.Capacity = Math.Max(resources.Capacity, resources.Count + stacks.Count);

            string name = BuildingName(piece);
            try { scene.Destroy(instance); }
            catch (Exception error)
            {
                Logger.LogWarning("[Hammer undo] " + error);
                return HammerUndoStatus("Не удалось отменить установку детали.", false);
            }

            // Each planned amount is added to its existing stack; for example, an entry of 5 on a
            // stack of 45 leaves it at 50.
            foreach (KeyValuePair<ItemDrop.ItemData, int> item in use)
                item.Key.m_stack += item.Value;
            resources.AddRange(stacks);
            // The notification is skipped when nothing was spent, because the inventory did not
            // change; a failure in it is only logged because the refund has already been applied.
            if (spent.Count > 0)
            {
                try { HammerInventoryChanged.Invoke(inventory, new object[] { false, false }); }
                catch (Exception error) { Logger.LogWarning("[Hammer refund] " + error); }
            }
            // The destroyed piece is removed from both selection collections, and the scan and
            // highlight timestamps are reset so stale entries are not kept.
            _buildingSelection.Keys.Remove(id);
            _buildingSelected.Remove(piece);
            _buildingScanAt = 0f;
            _buildingHighlightAt = 0f;
            // The reported total adds up the stack sizes of all spent items, for example 4 wood
            // and 2 stone give 6; a total of 0 leaves the count out of the message.
            int refunded = spent.Sum(item => item.m_stack);
            return HammerUndoStatus(
                "Установка отменена: " + name +
                (refunded > 0 ? ". Возвращено материалов: " + refunded + "." : "."), true);
        }

        /// <summary>
        /// The same text goes to both the edit and the building status fields. The flag is passed
        /// through unchanged so callers can return this call directly.
        /// </summary>
        private bool HammerUndoStatus(string text, bool finished)
        {
            _editStatus = _buildingStatus = text;
            return finished;
        }

        /// <summary>
        /// An exact undo is prepared only when this player created the piece, it has no
        /// destroyed-loot prefab, the drop hook can capture native drops, and DeletionCandidate
        /// accepts it. In every other case, or if preparation throws, a placeholder entry is pushed
        /// after the removal.
        /// </summary>
        internal void RecordHammerRemoval(Player player, WearNTear wear, bool noDrops)
        {
            Piece piece = wear.GetComponent<Piece>();
            ZNetView view = BuildingView(piece);
            string name = BuildingName(piece);
            ZNetScene scene = ZNetScene.instance;
            ZNet network = ZNet.instance;
            BuildingDeletion batch = null;
            DeletedBuilding record = null;
            HammerRemovalDrops drops = null;
            try
            {
                if (scene != null && network != null && piece != null &&
                    piece.GetCreator() == player.GetPlayerID() &&
                    piece.m_destroyedLootPrefab == null && HammerRemovalDropHook.CapturesNativeDrops &&
                    DeletionCandidate(piece))
                {
                    batch = new BuildingDeletion
                    {
                        Scene = scene,
                        World = network.GetWorldUID(),
                        Player = player.GetPlayerID()
                    };
                    // view is used here without a null check; this relies on DeletionCandidate
                    // only accepting pieces that have a view.
                    ZDO zdo = view.GetZDO();
                    record = new DeletedBuilding
                    {
                        Original = piece, Id = zdo.m_uid,
                        State = CaptureEditState(piece)
                    };
                    List<Piece> pieces = new List<Piece>();
                    // The ids of pieces within 0.2 units of the removed piece's position are
                    // stored on the record, so DeletionAnchorFree can check them when the piece is
                    // restored.
                    Piece.GetAllPiecesInRadius(record.State.Position, 0.2f, pieces);
                    foreach (Piece other in pieces)
                    {
                        ZNetView otherView = BuildingView(other);
                        if (otherView != null && otherView.IsValid())
                            record.ExistingAnchors.Add(otherView.GetZDO().m_uid);
                    }
                    batch.Records.Add(record);
                    drops = new HammerRemovalDrops(piece);
                }
            }
            catch (Exception failure) { Logger.LogWarning("[Hammer removal] " + failure.Message); }

            // Current is set only while Remove runs and is restored in finally, so an exception or
            // a nested removal leaves the earlier value in place.
            HammerRemovalDrops previousDrops = HammerRemovalDrops.Current;
            HammerRemovalDrops.Current = drops;
            try { wear.Remove(noDrops); }
            finally { HammerRemovalDrops.Current = previousDrops; }
            // Without a scene or network no undo entry is pushed at all, not even a placeholder.
            if (scene == null || network == null)
                return;

            // An exact undo needs prepared capture, a view that is now invalid because the piece
            // really was removed, and either no drops expected or a drop capture that completed.
            if (drops != null && view != null && !view.IsValid() && (noDrops || drops.Completed))
            {
                List<ItemDrop.ItemData> cost = new List<ItemDrop.ItemData>();
                try
                {
                    foreach (GameObject gameObject in drops.Objects)
                    {
                        ItemDrop drop = gameObject == null ? null : gameObject.GetComponent<ItemDrop>();
                        // Any captured object that is not an item stack of positive size aborts
                        // the exact undo through the catch below, so the placeholder is pushed
                        // instead.
                        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_stack <= 0)
                            throw new InvalidOperationException("Unrecognized dismantle drop.");
                        // Each drop's item data is cloned, so later pickup or merging of the
                        // dropped items does not change the recorded cost.
                        cost.Add(drop.m_itemData.Clone());
                    }
                    PushMenuUndo("Разбор: " + name, delegate {
                        return RestoreHammerRemoval(batch, record, cost, name); });
                    _buildingScanAt = _buildingHighlightAt = 0f;
                    return;
                }
                catch (Exception error)
                {
                    Logger.LogWarning("[Hammer removal drops] " + error.Message);
                }
            }
            PushMenuUndo("Разбор: " + name, delegate {
                return HammerUndoStatus("Эта деталь не поддерживает отмену разбора.", true); });
        }

        /// <summary>
        /// Restores a removed piece by checking the session and the free spot, planning the
        /// material charge, creating the piece, checking the plan again, deducting the materials,
        /// and then linking the piece to its neighbours. Every refusal before creation returns
        /// false so Ctrl+Z can be tried again.
        /// </summary>
        private bool RestoreHammerRemoval(BuildingDeletion batch, DeletedBuilding record,
            List<ItemDrop.ItemData> cost, string name)
        {
            if (!DeletionSession(batch))
                return HammerUndoStatus("Отмена пропущена: мир изменился.", true);
            // The old ZDO or instance may still exist while the removal is syncing, or something
            // else may occupy the anchor. The restore waits in all these cases instead of placing
            // a duplicate.
            if (ZDOMan.instance == null || ZDOMan.instance.GetZDO(record.Id) != null ||
                batch.Scene.FindInstance(record.Id) != null ||
                !EditDestination(record.State.Position) ||
                !StaticBuilding(record.State.Prefab, true) ||
                !DeletionAnchorFree(record, batch))
                return HammerUndoStatus(
                    "Место занято, недоступно или разбор ещё синхронизируется. Повтори Ctrl+Z.", false);

            Inventory inventory = Player.m_localPlayer.GetInventory();
            List<ItemDrop.ItemData> resources = inventory.GetAllItems();
            if (cost.Count > 0 && HammerInventoryChanged == null)
                return HammerUndoStatus(
                    "Инвентарь недоступен для списания материалов.", false);
            Dictionary<ItemDrop.ItemData, int> plan;
            // The plan maps each inventory stack to the amount to take from it. If materials are
            // short, it fails before anything is created.
            if (!HammerRemovalCost.TryPlan(resources, cost, out plan))
                return HammerUndoStatus(
                    "Не хватает материалов. Подбери выпавшие ресурсы и повтори Ctrl+Z.", false);
            Piece restored;
            try { restored = CreateEditedPiece(record.State, record.State, true); }
            catch (Exception error)
            {
                Logger.LogWarning("[Hammer removal restore] " + error);
                return HammerUndoStatus("Не удалось восстановить разобранную деталь.", false);
            }
            // The plan is checked again after the piece exists. If any planned stack has left the
            // inventory or shrunk, the new piece is destroyed, so no piece is restored without
            // payment.
            foreach (KeyValuePair<ItemDrop.ItemData, int> item in plan)
                if (!resources.Contains(item.Key) || item.Key.m_stack < item.Value)
                {
                    batch.Scene.Destroy(restored.gameObject);
                    return HammerUndoStatus("Инвентарь изменился. Повтори Ctrl+Z.", false);
                }
            foreach (KeyValuePair<ItemDrop.ItemData, int> item in plan)
            {
                item.Key.m_stack -= item.Value;
                // A stack that reaches zero is removed from the inventory list; for example, a
                // stack of 3 charged 3 disappears.
                if (item.Key.m_stack == 0) resources.Remove(item.Key);
            }
            if (plan.Count > 0)
            {
                try { HammerInventoryChanged.Invoke(inventory, new object[] { false, false }); }
                catch (Exception error) { Logger.LogWarning("[Hammer removal inventory] " + error); }
            }
            // Failures while linking references, refreshing wear or clearing neighbours are only
            // logged. The restored piece and the deducted materials stay as they are.
            try
            {
                RedirectBuildingReferences(record.Original, restored, record.Id);
                RefreshEditedWear(restored);
                Physics.SyncTransforms();
                ClearEditedNeighbors();
            }
            catch (Exception error)
            {
                Logger.LogWarning("[Hammer removal support] " + error);
            }
            _buildingScanAt = _buildingHighlightAt = 0f;
            return HammerUndoStatus("Разбор отменён: " + name + ".", true);
        }

        /// <summary>
        /// The HUD styles are built from the current menu skin and cached. _hudStyleSkin holds the
        /// skin they were built from, so they are rebuilt only when _menuSkin becomes a different
        /// object.
        /// </summary>
        private void UseThemedHudSkin()
        {
            EnsureMenuSkin();
            GUI.skin = _menuSkin;
            EnsurePlayerTheme();
            if (_hudStyleSkin == _menuSkin)
                return;
            _hudStyleSkin = _menuSkin;
            _hudHeadingStyle = new GUIStyle(_playerHeadingStyle)
            {
                fontSize = _menuFontSize + 2,
                richText = false
            };
            _hudBodyStyle = new GUIStyle(_menuFooter)
            {
                fontSize = Mathf.Max(16, _menuFontSize),
                wordWrap = true,
                richText = false,
                normal = { textColor = MenuText }
            };
            _hudKeyStyle = new GUIStyle(_hudHeadingStyle)
            {
                fontSize = _hudBodyStyle.fontSize
            };
        }

        /// <summary>
        /// Draws the panel with its title and divider, and returns the content area below the
        /// divider. With scale 1 and a panel height of 300, the content starts 52 below the top and
        /// is 235 tall; the height is clamped at 0 for small panels.
        /// </summary>
        private Rect DrawHudPanel(Rect panel, string title, float scale = 1f)
        {
            DrawThemePanel(panel);
            float side = 19f * scale;
            Rect header = new Rect(panel.x + side, panel.y + 12f * scale,
                panel.width - side * 2f, 28f * scale);
            GUI.Label(header, MenuLanguage.Text(title), ShellText(_hudHeadingStyle, title, header, true));
            DrawMenuLine(new Rect(header.x, panel.y + 44f * scale, header.width, 1f));
            return new Rect(header.x, panel.y + 52f * scale, header.width,
                Mathf.Max(0f, panel.height - 65f * scale));
        }

        private void DrawHudText(Rect rect, string text, bool centered = false)
        {
            GUI.Label(rect, MenuLanguage.Text(text), ShellText(_hudBodyStyle, text, rect, centered));
        }

        /// <summary>
        /// The row count includes the exit row that is always shown, plus a cancel row when Escape
        /// cancels. Rows are at most 32 high; for example, 3 primary rows with escapeCancels make 5
        /// rows, so an area 120 high gives a step of 24.
        /// </summary>
        private float DrawHudKeys(Rect area, HudKeyRow[] primary,
            HudKeyRow[] secondary = null, bool escapeCancels = false)
        {
            int rows = primary.Length + (secondary == null ? 0 : secondary.Length)
                + (escapeCancels ? 2 : 1);
            float step = Mathf.Min(32f, area.height / rows);
            // In events other than Repaint, the bottom y is returned without drawing, so callers
            // laying out below get the same value in every event.
            if (Event.current.type != EventType.Repaint)
                return area.y + rows * step;

            // F6 is shown when no shortcut config is bound.
            string toggle = _menuShortcut == null ? "F6" : _menuShortcut.Value.ToString();
            float keyWidth = Mathf.Min(118f, area.width * 0.37f);
            float y = area.y;
            foreach (HudKeyRow row in primary)
                DrawHudKey(area, keyWidth, step, ref y, row);
            if (secondary != null)
                foreach (HudKeyRow row in secondary)
                    DrawHudKey(area, keyWidth, step, ref y, row);
            if (escapeCancels)
                DrawHudKey(area, keyWidth, step, ref y,
                    new HudKeyRow("Esc", "Отменить и выйти", "Cancel and exit"));
            // When Escape already cancels, the exit row names only the toggle key; otherwise both
            // Escape and the toggle key exit.
            DrawHudKey(area, keyWidth, step, ref y,
                new HudKeyRow(escapeCancels ? toggle : "Esc / " + toggle,
                    "Выйти в меню", "Exit to menu"));
            return y;
        }

        private void DrawHudKey(Rect area, float keyWidth, float step,
            ref float y, HudKeyRow row)
        {
            // A 5 pixel gap is left between rows, and the height is kept at least 1 so tiny steps
            // still give a valid rect.
            float height = Mathf.Max(1f, step - 5f);
            Rect key = new Rect(area.x, y, keyWidth, height);
            Rect text = new Rect(key.xMax + 10f, y + 1f, area.width - keyWidth - 10f, height);
            DrawMenuMotionTint(key, new Color(0.09f, 0.06f, 0.035f, 0.94f));
            DrawMenuLine(new Rect(key.x, key.yMax - 1f, key.width, 1f));
            GUI.Label(key, MenuLanguage.Text(row.Key), ShellText(_hudKeyStyle, row.Key, key, true));
            // The action text is picked directly from the row's two translations instead of
            // passing through MenuLanguage.Text.
            string action = MenuLanguage.English ? row.English : row.Russian;
            GUI.Label(text, action, ShellText(_hudBodyStyle, action, text, false));
            y += step;
        }

        private void InitializeItemFavorites()
        {
            _favoriteItemsConfig = Config.Bind("ItemBrowser", "Favorites", "",
                "Избранные предметы каталога. Сохраняются по внутреннему имени предмета.");
            // The favorites are parsed once here; ToggleItemFavorite then keeps the set and the
            // config value in sync.
            _favoriteItemNames = ParseItemFavorites(_favoriteItemsConfig.Value);
        }

        /// <summary>
        /// Splits the saved value on semicolons and URI-unescapes each token. Blank tokens, names
        /// that are blank after unescaping, and tokens that throw UriFormatException are skipped.
        /// The set ignores case, so names that differ only in case become one entry.
        /// </summary>
        private static HashSet<string> ParseItemFavorites(string saved)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string token in (saved ?? string.Empty).Split(';'))
            {
                if (string.IsNullOrWhiteSpace(token))
                    continue;
                try
                {
                    string name = Uri.UnescapeDataString(token);
                    if (!string.IsNullOrWhiteSpace(name))
                        names.Add(name);
                }
                catch (UriFormatException)
                {
                }
            }
            return names;
        }

        /// <summary>
        /// Names are sorted ignoring case so the same set always gives the same string. Escaping
        /// turns a semicolon inside a name into %3B, so the value splits back correctly in
        /// ParseItemFavorites.
        /// </summary>
        private static string SerializeItemFavorites(HashSet<string> names)
        {
            List<string> encoded = new List<string>(names);
            encoded.Sort(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < encoded.Count; ++index)
                encoded[index] = Uri.EscapeDataString(encoded[index]);
            return string.Join(";", encoded);
        }

        private void ToggleItemFavorite(ItemSearchEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.PrefabName))
                return;
            string key = entry.PrefabName;
            // Remove returns false when the name was not a favorite, so a single call adds or
            // removes it.
            if (!_favoriteItemNames.Remove(key))
                _favoriteItemNames.Add(key);
            if (_favoriteItemsConfig != null)
            {
                _favoriteItemsConfig.Value = SerializeItemFavorites(_favoriteItemNames);
                // The config is saved explicitly only when it does not already save whenever a
                // value is set.
                if (!Config.SaveOnConfigSet) Config.Save();
            }
            // The result list is not rebuilt here; ApplyPendingFavoriteFilter does it later when
            // it sees this flag.
            _favoriteResultsDirty = true;
        }

        private void DrawItemFavoritesFilter()
        {
            GUILayout.BeginHorizontal();
            bool onlyFavorites = GUILayout.Toggle(_onlyFavoriteItems,
                MenuLanguage.Text("Избранное (" + _favoriteItemNames.Count + ")"),
                GUI.skin.button, GUILayout.Width(185f));
            // Changing the filter resets the result scroll to the top before rebuilding, like the
            // other filter changes on this page.
            if (onlyFavorites != _onlyFavoriteItems)
            {
                _onlyFavoriteItems = onlyFavorites;
                _itemResultsScroll = Vector2.zero;
                RebuildItemResults();
            }
            GUILayout.Label(MenuLanguage.Text("Звезда у иконки — добавить или убрать"),
                GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The star area is a 28 by 28 square in the item cell's top-right corner, inset by 1; the
        /// button and the indicator both use it so they overlap exactly.
        /// </summary>
        private static Rect ItemFavoriteRect(Rect itemRect)
        {
            return new Rect(itemRect.xMax - 29f, itemRect.y + 1f, 28f, 28f);
        }

        private void HandleItemFavoriteButton(ItemSearchEntry entry, Rect itemRect)
        {
            FeatureHelp(ItemFavoriteRect(itemRect), "favorites");
            bool favorite = _favoriteItemNames.Contains(entry.PrefabName);
            // The button shows no text, only a tooltip that depends on whether the item is already
            // a favorite.
            if (GUI.Button(ItemFavoriteRect(itemRect), MenuLanguage.Text(new GUIContent("",
                favorite ? "Убрать из избранного" : "Добавить в избранное"))))
                ToggleItemFavorite(entry);
        }

        private void DrawItemFavoriteIndicator(ItemSearchEntry entry, Rect itemRect)
        {
            EnsureFavoriteStarTextures();
            Rect badge = ItemFavoriteRect(itemRect);
            GUI.Box(badge, GUIContent.none);
            FeatureHelp(ItemFavoriteRect(itemRect), "favorites");
            bool favorite = _favoriteItemNames.Contains(entry.PrefabName);
            // The star is inset by 3 on each side of the badge; the filled or outline texture
            // shows whether the item is a favorite.
            GUI.DrawTexture(new Rect(badge.x + 3f, badge.y + 3f,
                badge.width - 6f, badge.height - 6f),
                favorite ? _favoriteStarFilled : _favoriteStarOutline,
                ScaleMode.ScaleToFit, true);
        }

        private void ApplyPendingFavoriteFilter()
        {
            if (!_favoriteResultsDirty)
                return;
            _favoriteResultsDirty = false;
            RebuildItemResults();
        }

        private void CatalogPanel(Rect rect, string title)
        {
            DrawThemePanel(rect);
            GUI.Label(new Rect(rect.x + 38f, rect.y + 18f, rect.width - 76f, 36f),
                MenuLanguage.Text(title), _playerHeadingStyle);
            DrawMenuLine(new Rect(rect.x + 22f, rect.y + 61f, rect.width - 44f, 1f));
        }

        private void DrawCategoryIcon(int index, Rect rect)
        {
            // The nine prefab names give the icon for the category with the same index. An icon is
            // looked up only while its slot is empty and ObjectDB exists, and the first found
            // sprite is cached in _categorySprites.
            string[] prefabs = { "Coins", "SwordIron", "HelmetBronze", "CookedMeat",
                "Hammer", "ArrowWood", "Bronze", "TrophyDeer", "Amber" };
            if (_categorySprites[index] == null && ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabs[index]);
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData.m_shared.m_icons.Length != 0)
                    _categorySprites[index] = drop.m_itemData.m_shared.m_icons[0];
            }
            if (_categorySprites[index] != null)
                DrawNativeMapSprite(_categorySprites[index], rect);
        }

        private void DrawItemsPage(Rect area)
        {
            EnsurePlayerTheme();
            if (!EnsureItemCatalog())
            {
                GUI.Label(area, MenuLanguage.Text(_itemStatus), _playerLabelStyle);
                return;
            }
            // The catalog text style is rebuilt whenever the menu font size changes, with its font
            // one point larger.
            if (_catalogText == null || _catalogText.fontSize != _menuFontSize + 1)
            {
                _catalogText = new GUIStyle(GUI.skin.label)
                {
                    fontSize = _menuFontSize + 1,
                    wordWrap = true,
                    richText = true,
                    padding = new RectOffset(2, 2, 3, 3)
                };
            }
            // The hovered item is cleared at the start of each repaint pass, so only an item found
            // under the cursor in this pass stays hovered.
            if (Event.current.type == EventType.Repaint)
                _hoveredItem = null;
            // Below 1100 by 600 the page is drawn inside a scroll view with content at least 1080
            // wide and 650 high, and area is moved to the scroll view's origin.
            bool compact = area.width < 1100f || area.height < 600f;
            if (compact)
            {
                float width = Mathf.Max(1080f, area.width - 20f);
                _catalogEditorPageScroll = GUI.BeginScrollView(area, _catalogEditorPageScroll,
                    new Rect(0f, 0f, width, Mathf.Max(650f, area.height - 20f)));
                area = new Rect(0f, 0f, width, Mathf.Max(650f, area.height - 20f));
            }
            Rect searchSlot = new Rect(area.x, area.y, area.width, 48f);
            GUI.Box(searchSlot, GUIContent.none, ThemeControlStyle(searchSlot, _playerOffStyle));
            GUI.Label(new Rect(area.x + 14f, area.y + 6f, 90f, 36f),
                MenuLanguage.Text("Поиск"), _playerLabelStyle);
            string search = GUI.TextField(new Rect(area.x + 105f, area.y + 7f,
                area.width - 165f, 34f), _itemSearch, _playerInputStyle);
            if (GUI.Button(new Rect(area.xMax - 48f, area.y + 6f, 36f, 36f),
                "X", _playerOffStyle))
            {
                search = "";
                GUI.FocusControl(null);
            }
            if (search != _itemSearch)
            {
                _itemSearch = search;
                _itemResultsScroll = Vector2.zero;
                RebuildItemResults();
            }
            bool notWideEnough = false;
            // The category column is 18% of the width clamped to 165–270, and the information
            // column is 34% clamped to 360–570. At a width of 1400 this gives 252 and 476, leaving
            // 1400 − 252 − 12 − 488 = 648 for the results.
            float categoryWidth = Mathf.Clamp(area.width * 0.18f, 165f, 270f);
            float informationWidth = notWideEnough ? 0f
                : Mathf.Clamp(area.width * 0.34f, 360f, 570f);
            Rect categories = new Rect(area.x, area.y + 62f, categoryWidth, area.height - 62f);
            Rect results = new Rect(categories.xMax + 12f, categories.y,
                area.width - categoryWidth - 12f -
                (notWideEnough ? 0f : informationWidth + 12f), categories.height);
            Rect information = new Rect(results.xMax + 12f, categories.y,
                informationWidth, categories.height);

            if (_highlightFeature == "catalog" && Time.unscaledTime < _highlightUntil)
                DrawMenuOutline(results);

            CatalogPanel(categories, "КАТЕГОРИИ");
            // Row height is sized for ten slots under the header, at most 58 each; the favorites
            // button below uses slot 9.
            float categoryHeight = Mathf.Min(58f, (categories.height - 90f) / 10f);
            for (int index = 0; index < _itemCategoryNames.Length; ++index)
            {
                Rect button = new Rect(categories.x + 14f, categories.y + 72f + index * categoryHeight,
                    categories.width - 28f, categoryHeight - 5f);
                bool selected = _itemCategoryIndex == index;
                if (GUI.Button(button, GUIContent.none, ThemeControlStyle(button,
                    selected ? _playerOnStyle : _playerOffStyle)))
                {
                    _itemCategoryIndex = index;
                    _itemResultsScroll = Vector2.zero;
                    RebuildItemResults();
                }
                float iconSize = Mathf.Min(32f, button.height - 8f);
                DrawCategoryIcon(index, new Rect(button.x + 9f, button.center.y - iconSize / 2f,
                    iconSize, iconSize));
                Rect textRect = new Rect(button.x + 46f, button.y + 2f, button.width - 53f, button.height - 4f);
                GUIStyle labelStyle = PlayerFittedLabel(index == 0
                    ? "Все предметы" : _itemCategoryNames[index], textRect);
                // The selected category's label is darkened to stand out on the highlighted button
                // style.
                if (selected)
                    labelStyle.normal.textColor = new Color(0.12f, 0.085f, 0.035f);
                GUI.Label(textRect, MenuLanguage.Text(
                    index == 0 ? "Все предметы" : _itemCategoryNames[index]), labelStyle);
            }

            EnsureFavoriteStarTextures();
            // The favorites button sits in slot 9 and switches the favorites-only filter,
            // resetting the scroll like a category change.
            Rect favorite = new Rect(categories.x + 14f, categories.y + 72f + 9f * categoryHeight,
                categories.width - 28f, categoryHeight - 5f);
            FeatureHelp(favorite, "favorites");
            if (GUI.Button(favorite, GUIContent.none,
                ThemeControlStyle(favorite, _onlyFavoriteItems ? _playerOnStyle : _playerOffStyle)))
            {
                _onlyFavoriteItems = !_onlyFavoriteItems;
                _itemResultsScroll = Vector2.zero;
                RebuildItemResults();
            }
            GUI.DrawTexture(new Rect(favorite.x + 10f, favorite.center.y - 12f, 24f, 24f),
                _favoriteStarFilled);
            Rect favoriteText = new Rect(favorite.x + 41f, favorite.y,
                favorite.width - 49f, favorite.height);
            string favoriteCaption = "Избранное (" + _favoriteItemNames.Count + ")";
            GUI.Label(favoriteText, MenuLanguage.Text(favoriteCaption),
                PlayerFittedLabel(favoriteCaption, favoriteText));

            // The catalog header shows how many results the current search, category and favorites
            // filter leave.
            CatalogPanel(results, "КАТАЛОГ · " + _itemSearchResults.Count);
            DrawThemedCatalog(new Rect(results.x + 14f, results.y + 73f,
                results.width - 28f, results.height - 89f));
            if (!notWideEnough)
            {
                CatalogPanel(information, "ПРЕДМЕТ");
                DrawCatalogInformation(new Rect(information.x + 22f, information.y + 75f,
                    information.width - 44f, information.height - 93f));
            }
            // The scroll view opened for the compact layout is closed only in that same case, so
            // Begin and End calls stay paired.
            if (compact)
                GUI.EndScrollView();
        }
    }
}
