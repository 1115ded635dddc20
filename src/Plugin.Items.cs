/*
 * Builds the item catalog page. Item prefabs are read from the game's object database in batches
 * into ItemSearchEntry cells, sorted by localized name, then filtered by category, favorites and
 * search text into the list the grid draws. The grid and the information panel share drag state: a
 * press in a cell arms a drag, and a release over the inventory box adds the item to the local
 * player. Equipment sets are kept here as one escaped text value in the config and matched to
 * inventory items through an identity stored in each item's custom data. Nearby chests the player
 * may open are also searched for items that match a query.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimCheatMenu
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Every item prefab that loaded, in display-name order once loading ends; rebuilt from
        /// scratch each time loading starts.
        /// </summary>
        private List<ItemSearchEntry> _itemCatalog = new List<ItemSearchEntry>();
        /// <summary>
        /// The subset of _itemCatalog that passes ItemEntryVisible; this is the list the grid pages
        /// through by index.
        /// </summary>
        private List<ItemSearchEntry> _itemSearchResults = new List<ItemSearchEntry>();
        private string _itemSearch = "", _itemStatus = "Каталог предметов загружается…";
        private Vector2 _itemResultsScroll;
        /// <summary>
        /// Indexed by ItemSearchEntry.Category, so it needs exactly nine names in the order
        /// ItemCatalogCategory returns them, with 0 for the unfiltered view.
        /// </summary>
        private readonly string[] _itemCategoryNames = { "Все предметы", "Оружие", "Броня", "Еда", "Инструменты", "Боеприпасы", "Материалы", "Трофеи", "Прочее" };
        /// <summary>
        /// One slot per category name; the length has to stay equal to _itemCategoryNames.
        /// </summary>
        private readonly Sprite[] _categorySprites = new Sprite[9];
        /// <summary>
        /// Holds PrefabName values and ignores case, so "Wood" and "wood" count as one favorite.
        /// </summary>
        private HashSet<string> _favoriteItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // One catalog cell: the item prefab with its name, icon and category.
        internal class ItemSearchEntry
        {
            public GameObject Prefab;
            public string PrefabName;
            public string DisplayName;
            public Sprite Icon;
            /// <summary>
            /// The prefab's own ItemData, read for weight, stack size, quality, value and
            /// description; never the player's copy.
            /// </summary>
            public ItemDrop.ItemData Item;
            /// <summary>
            /// Always 1 to 8 as returned by ItemCatalogCategory; 0 is only a filter value and is
            /// never stored here.
            /// </summary>
            public int Category;
        }

        /// <summary>
        /// Entries without an icon draw nothing, so their cell shows only its background and label.
        /// </summary>
        private void DrawItemIcon(ItemSearchEntry entry, Rect rect)
        {
            if (entry != null && entry.Icon != null)
                DrawNativeMapSprite(entry.Icon, rect);
        }

        private void DrawNativeMapSprite(Sprite sprite, Rect rect)
        {
            Texture2D texture = sprite == null ? null : sprite.texture;
            if (texture == null || texture.width <= 0 || texture.height <= 0)
                return;
            // The sprite may sit in an atlas, so only its own part of the texture is drawn, fitted
            // into the rectangle without stretching.
            Rect part = sprite.textureRect;
            // The smaller of the two ratios wins, which keeps the aspect ratio; the Max(1) guards
            // against a zero-sized part. Example: an 88×88 rect and a 64×32 part give ratios 1.375
            // and 2.75, so scale is 1.375 and the image is 88×44, centered vertically.
            float scale = Mathf.Min(rect.width / Mathf.Max(1f, part.width), rect.height / Mathf.Max(1f, part.height));
            Rect fitted = new Rect(rect.center.x - part.width * scale / 2f, rect.center.y - part.height * scale / 2f, part.width * scale, part.height * scale);
            // Texture coordinates are fractions of the whole texture. A 64×64 part at (256, 512)
            // in a 1024×1024 atlas becomes (0.25, 0.5, 0.0625, 0.0625).
            GUI.DrawTextureWithTexCoords(fitted, texture, new Rect(part.x / texture.width, part.y / texture.height, part.width / texture.width, part.height / texture.height));
        }

        // Game names such as "$item_axe_bronze" go through the game's localization, which is looked
        // up once by reflection. Without it the raw name is shown.
        internal static string ResolveItemDisplayName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return "";
            if (!_localizationLookupDone)
            {
                // The flag is set before the lookup, so a missing type or method is looked up only
                // once and every later call returns the raw name at once.
                _localizationLookupDone = true;
                _localizationTypeCache = AccessTools.TypeByName("Localization");
                if (_localizationTypeCache != null)
                    _localizeMethodCache = AccessTools.Method(_localizationTypeCache, "Localize", new[] { typeof(string) });
            }
            if (_localizeMethodCache == null)
                return raw;
            // The instance, unlike the method, is fetched again on each call until it exists,
            // because the localization object may not have been created yet when the first name is
            // resolved.
            if (_localizationInstanceCache == null)
            {
                var property = AccessTools.Property(_localizationTypeCache, "instance");
                // A property called instance is tried first and a static field of that name
                // second.
                _localizationInstanceCache = property != null ? property.GetValue(null, null)
                    : AccessTools.Field(_localizationTypeCache, "instance")?.GetValue(null);
                if (_localizationInstanceCache == null)
                    return raw;
            }
            try
            {
                string text = _localizeMethodCache.Invoke(_localizationInstanceCache, new object[] { raw }) as string;
                // An empty translation falls back to the raw name, so a caller never gets an empty
                // string for a non-empty input.
                return string.IsNullOrEmpty(text) ? raw : text;
            }
            catch (Exception)
            {
                return raw;
            }
        }

        // An empty query matches everything; otherwise the trimmed query must occur, ignoring
        // case, in the shown name or in the internal name.
        internal static bool StorageTextMatch(string display, string raw, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return true;
            // Surrounding spaces are dropped, so " axe " matches a display name "Bronze axe" or a
            // prefab name "AxeBronze".
            query = query.Trim();
            return (display ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (raw ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Category of a catalog item: the page's nine buttons, 0 being all items.
        internal static int ItemCatalogCategory(ItemDrop.ItemData.ItemType type)
        {
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield: return 1;
                case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs: case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Hands: case ItemDrop.ItemData.ItemType.Utility: return 2;
                case ItemDrop.ItemData.ItemType.Consumable: return 3;
                case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.Torch: return 4;
                case ItemDrop.ItemData.ItemType.Ammo: case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return 5;
                case ItemDrop.ItemData.ItemType.Material: return 6;
                case ItemDrop.ItemData.ItemType.Trophy: return 7;
                default: return 8;
            }
        }

        /// <summary>
        /// All three filters must pass. Category 0 lets every category through, the favorite filter
        /// compares PrefabName case-insensitively, and the search looks at both names.
        /// </summary>
        internal static bool ItemEntryVisible(ItemSearchEntry entry, int category, bool onlyFavorites, HashSet<string> favorites, string search)
        {
            return (category == 0 || entry.Category == category) &&
                (!onlyFavorites || favorites.Contains(entry.PrefabName)) &&
                StorageTextMatch(entry.DisplayName, entry.PrefabName, search);
        }

        // The catalog is read from the object database a batch per call, so a large item list
        // does not stall one frame. Returns true once it is complete.
        private bool EnsureItemCatalog()
        {
            if (_itemCatalogLoaded)
                return true;
            // Before a world is loaded there is no database. The call then fails and changes no
            // loading state, so a later call starts normally.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                _itemStatus = "Каталог появится после входа в мир.";
                return false;
            }
            if (!_itemCatalogLoading)
            {
                _itemCatalogLoading = true;
                // A snapshot of the database list, so the saved index keeps pointing at the same
                // prefabs from one batch to the next.
                _itemCatalogSource = ObjectDB.instance.m_items.ToList();
                _itemCatalogBuildIndex = 0;
                _itemCatalog = new List<ItemSearchEntry>();
                // The counters feed the final status line and are reset with each new load.
                _catalogIconsFound = _catalogIconsMissing = _catalogDuplicatesSkipped = 0;
            }
            // Each call handles at most one batch from where the previous call stopped and leaves
            // the index there for the next call.
            int end = Math.Min(_itemCatalogSource.Count, _itemCatalogBuildIndex + ItemCatalogBatchSize);
            for (; _itemCatalogBuildIndex < end; _itemCatalogBuildIndex++)
            {
                GameObject prefab = _itemCatalogSource[_itemCatalogBuildIndex];
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                // Prefabs without an item component or item data are skipped without being
                // counted.
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    continue;
                // Two prefabs with one name would give two cells that add the same item.
                if (_itemCatalog.Any(entry => entry.PrefabName == prefab.name))
                {
                    _catalogDuplicatesSkipped++;
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // Only the first icon variant is used.
                Sprite icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                if (icon != null) _catalogIconsFound++; else _catalogIconsMissing++;
                string name = ResolveItemDisplayName(shared.m_name);
                _itemCatalog.Add(new ItemSearchEntry
                {
                    Prefab = prefab, PrefabName = prefab.name, Item = drop.m_itemData, Icon = icon,
                    DisplayName = string.IsNullOrEmpty(name) ? prefab.name : name,
                    Category = ItemCatalogCategory(shared.m_itemType)
                });
            }
            if (_itemCatalogBuildIndex < _itemCatalogSource.Count)
            {
                // The status shows how far loading has got, for example 300 of 1200 prefabs
                // processed.
                _itemStatus = "Загрузка каталога: " + _itemCatalogBuildIndex + " / " + _itemCatalogSource.Count;
                return false;
            }
            // Sorting happens once, after the last batch, using current-culture order and ignoring
            // case. Because the filter keeps this order, results stay alphabetical too.
            _itemCatalog.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.DisplayName, b.DisplayName));
            // The snapshot is released, and with _itemCatalogLoaded set, later calls return at the
            // top without any work.
            _itemCatalogSource = null;
            _itemCatalogLoading = false;
            _itemCatalogLoaded = true;
            _itemStatus = "Предметов в каталоге: " + _itemCatalog.Count + ". Без иконки: " + _catalogIconsMissing + ". Повторы: " + _catalogDuplicatesSkipped + ".";
            // The visible list is built right away so the grid is filled on the frame that loading
            // ends.
            RebuildItemResults();
            return true;
        }

        private void RebuildItemResults()
        {
            // Run again whenever the category, favorite filter or search text changes, because the
            // grid reads only this list.
            _itemSearchResults = _itemCatalog.Where(entry => ItemEntryVisible(entry, _itemCategoryIndex, _onlyFavoriteItems, _favoriteItemNames, _itemSearch)).ToList();
            // Records which query the current list was built from.
            _lastAppliedItemSearch = _itemSearch;
        }

        private void DrawThemedCatalog(Rect rect)
        {
            Event current = Event.current;
            // Read before BeginScrollView. Inside the scroll view, mouse positions are in content
            // coordinates, while rect is in outer coordinates.
            Vector2 outerMouse = current.mousePosition;
            // The mouse has to be inside the visible area as well as inside a cell. Otherwise a
            // cell scrolled out of view, whose content rectangle still holds the translated
            // position, could catch the click.
            bool mouseInGrid = GUI.enabled && rect.Contains(outerMouse);
            // The dragged item counts as moved once the pointer leaves a 6 pixel circle, so a
            // plain click only selects.
            if (current.type == EventType.MouseDrag && _catalogDrag != null && (outerMouse - _catalogDragStart).magnitude > 6f)
                _catalogDragMoved = true;
            // 22 pixels are kept free for the scroll bar, and each column needs at least 116.
            // Example: a 500 wide rect gives floor(478 / 116) = 4 columns of 119.5.
            int columns = Mathf.Max(1, Mathf.FloorToInt((rect.width - 22f) / 116f));
            // Cells are 22 pixels taller than wide to leave room for the name under the icon; a
            // width of 119.5 gives a height of 141.5.
            float width = (rect.width - 22f) / columns, height = width + 22f;
            // Partial rows count, so 10 results in 4 columns take 3 rows.
            int rows = Mathf.CeilToInt(_itemSearchResults.Count / (float)columns);
            // Stack sizes the player carries, summed per storage prefab name and compared with
            // PrefabName. Two stacks of 50 and 30 wood show a ×80 badge.
            Dictionary<string, int> carried = new Dictionary<string, int>();
            if (Player.m_localPlayer != null)
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
                {
                    carried.TryGetValue(StoragePrefab(item), out int count);
                    carried[StoragePrefab(item)] = count + item.m_stack;
                }
            if (_itemSearchResults.Count == 0)
                GUI.Label(rect, MenuLanguage.Text("Ничего не найдено"), _playerLabelStyle);
            _itemResultsScroll = GUI.BeginScrollView(rect, _itemResultsScroll, new Rect(0f, 0f, rect.width - 22f, rows * height));
            // Only the rows in view are drawn.
            int first = Mathf.Max(0, Mathf.FloorToInt(_itemResultsScroll.y / height));
            // Example: a scroll of 300 with a row height of 141.5 makes 2 the first row; a view
            // 400 high ends at floor(700 / 141.5) = 4, capped at the last row.
            int last = Mathf.Min(rows - 1, Mathf.FloorToInt((_itemResultsScroll.y + rect.height) / height));
            for (int index = first * columns; index < _itemSearchResults.Count && index < (last + 1) * columns; index++)
            {
                ItemSearchEntry entry = _itemSearchResults[index];
                // Cells are placed in content coordinates with a 3 pixel margin on every side.
                // Index 5 in 4 columns lands in column 1 of row 1.
                Rect cell = new Rect(index % columns * width + 3f, index / columns * height + 3f, width - 6f, height - 6f);
                GUI.Box(cell, GUIContent.none, entry == _selectedItem ? _playerOnStyle : _playerOffStyle);
                // Because a cell is always 22 pixels taller than wide, both terms are equal and
                // the icon is a square cell.width - 30 wide.
                float iconSize = Mathf.Min(cell.width - 30f, cell.height - 52f);
                DrawItemIcon(entry, new Rect(cell.center.x - iconSize / 2f, cell.y + 8f, iconSize, iconSize));
                GUI.Label(new Rect(cell.x + 4f, cell.yMax - 42f, cell.width - 8f, 40f), MenuLanguage.Text(entry.DisplayName), _catalogText);
                if (carried.TryGetValue(entry.PrefabName, out int have) && have > 0)
                    WorkshopBadge(new Rect(cell.x + 4f, cell.y + 4f, 48f, 20f), "×" + have);
                // The favorite button is handled before the hover test, so it works whatever the
                // pointer is doing in this cell.
                HandleItemFavoriteButton(entry, cell);
                DrawItemFavoriteIndicator(entry, cell);
                if (!mouseInGrid || !cell.Contains(current.mousePosition))
                    continue;
                // Hover is set only while the pointer is over a cell and is not cleared here, so
                // the info panel keeps showing the last item hovered.
                _hoveredItem = entry;
                if (current.type == EventType.MouseDown && current.button == 0)
                {
                    // A press selects the item and arms a drag; Shift takes a whole stack.
                    _selectedItem = entry;
                    _catalogDrag = entry;
                    _catalogDragMoved = false;
                    _catalogDragStart = outerMouse;
                    // The stack size is at least 1, so an item whose maximum stack is 0 still adds
                    // one.
                    _catalogDragAmount = current.shift ? Mathf.Max(1, entry.Item.m_shared.m_maxStackSize) : 1;
                    // Consuming the press keeps other controls from also reacting to it during
                    // this event.
                    current.Use();
                }
            }
            GUI.EndScrollView();
        }

        private void DrawCatalogInformation(Rect rect)
        {
            // The selected item wins, and the hovered item is shown only while nothing is
            // selected.
            ItemSearchEntry info = _selectedItem ?? _hoveredItem;
            if (info != _catalogLastInfo)
            {
                _catalogLastInfo = info;
                // The description scroll goes back to the top whenever a different item is shown.
                _catalogInfoScroll = Vector2.zero;
            }
            // The drop box sits 160 pixels above the bottom edge and is 96 high, leaving the space
            // below it for the status line.
            Rect drop = new Rect(rect.x, rect.yMax - 160f, rect.width, 96f);
            // The details area fills everything above the drop box, minus a 10 pixel gap, and is
            // never less than 40 high.
            Rect details = new Rect(rect.x, rect.y, rect.width, Mathf.Max(40f, drop.y - rect.y - 10f));
            if (info == null)
                GUI.Label(details, MenuLanguage.Text("Выбери предмет в каталоге"), _playerLabelStyle);
            else
            {
                ItemDrop.ItemData.SharedData shared = info.Item.m_shared;
                DrawItemIcon(info, new Rect(details.x, details.y, 88f, 88f));
                GUI.Label(new Rect(details.x + 100f, details.y, details.width - 100f, 88f), MenuLanguage.Text(info.DisplayName) + "\n" + info.PrefabName, _catalogText);
                // Category is 1 to 8, so the index is always valid. The weight shows up to two
                // decimals: 2.5 stays 2.5 and 3.0 becomes 3.
                string text = _itemCategoryNames[info.Category] + "\nВес: " + shared.m_weight.ToString("0.##") + " · Стопка: " + shared.m_maxStackSize + " · Ур.: " + shared.m_maxQuality + " · Цена: " + shared.m_value + "\n\n" + ResolveItemDisplayName(shared.m_description);
                Rect view = new Rect(details.x, details.y + 98f, details.width, details.height - 98f);
                // The content is at least as tall as the view, and taller when the wrapped text
                // needs more room, which is what makes it scroll.
                Rect content = new Rect(0f, 0f, view.width - 22f, Mathf.Max(view.height, _catalogText.CalcHeight(new GUIContent(text), view.width - 22f)));
                _catalogInfoScroll = GUI.BeginScrollView(view, _catalogInfoScroll, content);
                GUI.Label(content, MenuLanguage.Text(text), _catalogText);
                GUI.EndScrollView();
            }
            Event current = Event.current;
            // Only a drag that has left the 6 pixel circle lights up the box, so a plain click
            // over it does nothing.
            bool over = _catalogDrag != null && _catalogDragMoved && drop.Contains(current.mousePosition);
            GUI.Box(drop, GUIContent.none, over ? _playerOnStyle : _playerOffStyle);
            Inventory inventory = Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory();
            // Occupied cells are counted as item stacks against the grid size, for example 12 / 32
            // for an 8×4 inventory.
            string target = "ИНВЕНТАРЬ · перетащи предмет сюда (Shift — стопка)\n" + (inventory == null ? "Сначала войди в мир" : "Занято ячеек: " + inventory.GetAllItems().Count + " / " + inventory.GetWidth() * inventory.GetHeight());
            GUI.Label(InsetPageRect(drop, 8f), MenuLanguage.Text(target), _catalogText);
            GUI.Label(new Rect(rect.x, drop.yMax + 6f, rect.width, rect.yMax - drop.yMax - 6f), MenuLanguage.Text(_itemStatus), _catalogText);
            if (_catalogDrag == null)
                return;
            // Releasing the button ends the drag; only a moved drag that ends on the inventory
            // box adds the item.
            if (current.type == EventType.MouseUp && current.button == 0)
            {
                if (over)
                    AddCatalogItem(_catalogDrag, _catalogDragAmount);
                // A release anywhere ends the drag, so a drop outside the box just cancels it.
                _catalogDrag = null;
                _catalogDragMoved = false;
            }
            else if (current.type == EventType.Repaint && _catalogDragMoved)
            {
                // During repaint the dragged icon follows the pointer in a 48 pixel square, with
                // the amount shown underneath.
                Rect ghost = new Rect(current.mousePosition.x - 24f, current.mousePosition.y - 24f, 48f, 48f);
                DrawItemIcon(_catalogDrag, ghost);
                WorkshopBadge(new Rect(ghost.x, ghost.yMax - 4f, 48f, 20f), "×" + _catalogDragAmount);
            }
        }

        private void AddCatalogItem(ItemSearchEntry entry, int amount)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _itemStatus = "Сначала войди в мир";
                return;
            }
            // The item is created from its prefab name with the chosen amount. A null result means
            // nothing was added and is reported as a lack of room.
            ItemDrop.ItemData added = player.GetInventory().AddItem(entry.PrefabName, amount, 1, 0, 0L, "");
            _itemStatus = added == null ? "Нет места в инвентаре: " + entry.DisplayName : "В инвентарь добавлено: " + entry.DisplayName + " ×" + amount;
        }

        private List<EquipmentSet> _equipmentSets = new List<EquipmentSet>();
        private string _equipmentSetName = "", _equipmentSetStatus = "";
        private int _lootRadius = 20;
        private string _lootRadiusText = "20", _lootStatus = "";
        /// <summary>
        /// Resolved once when the class loads; it stays null if ItemDrop has no field of that name.
        /// </summary>
        private static readonly FieldInfo _groundItemsField = AccessTools.Field(typeof(ItemDrop), "s_instances");

        private void InitializeEquipmentSets()
        {
            // A single string setting holds every character's sets; its format is the one
            // ParseEquipmentSets reads.
            _equipmentSetsConfig = Config.Bind("Equipment", "Sets", "",
                "Сохранённые комплекты экипировки персонажей.");
            _equipmentSets = ParseEquipmentSets(_equipmentSetsConfig.Value);
        }

        // Sets are joined by '|', their fields by ';', slots by ',' and slot fields by ':'; every
        // text is escaped, so none of these characters occurs inside one. A broken set is dropped.
        internal static List<EquipmentSet> ParseEquipmentSets(string saved)
        {
            List<EquipmentSet> sets = new List<EquipmentSet>();
            // Empty pieces are skipped, so an empty or null setting gives an empty list.
            foreach (string token in (saved ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    string[] fields = token.Split(';');
                    // A set needs four fields: escaped id, escaped name, numeric owner and slot
                    // list. A missing field or a bad owner throws, and the catch below drops only
                    // that set.
                    EquipmentSet set = new EquipmentSet { Id = Uri.UnescapeDataString(fields[0]), Name = Uri.UnescapeDataString(fields[1]), Owner = long.Parse(fields[2]) };
                    foreach (string slot in fields[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = slot.Split(':');
                        // Each slot is escaped id, escaped prefab and escaped name, for example
                        // "a1:SwordIron:Iron%20sword". Fewer than three parts makes the whole set
                        // fail.
                        set.Items.Add(new EquipmentSlot { Id = Uri.UnescapeDataString(parts[0]), Prefab = Uri.UnescapeDataString(parts[1]), Name = Uri.UnescapeDataString(parts[2]) });
                    }
                    sets.Add(set);
                }
                catch (Exception)
                {
                }
            }
            return sets;
        }

        internal static string SerializeEquipmentSets(List<EquipmentSet> sets)
        {
            // Owner is written as a plain number and only a slot's Name is turned from null into
            // an empty string, so the output reads back through ParseEquipmentSets.
            return string.Join("|", sets.Select(set => Uri.EscapeDataString(set.Id) + ";" + Uri.EscapeDataString(set.Name) + ";" + set.Owner + ";" +
                string.Join(",", set.Items.Select(slot => Uri.EscapeDataString(slot.Id) + ":" + Uri.EscapeDataString(slot.Prefab) + ":" + Uri.EscapeDataString(slot.Name ?? "")))));
        }

        private void SaveEquipmentConfig()
        {
            _equipmentSetsConfig.Value = SerializeEquipmentSets(_equipmentSets);
            // If the config does not save on every assignment, the new value is written to disk
            // here.
            if (!Config.SaveOnConfigSet) Config.Save();
        }

        // The identity a worn item got when it was first saved in a set; null for other items.
        internal static string EquipmentIdentity(ItemDrop.ItemData item)
        {
            string id = null;
            if (item != null && item.m_customData != null)
                item.m_customData.TryGetValue(EquipmentIdentityKey, out id);
            // An empty stored value counts as no identity.
            return string.IsNullOrEmpty(id) ? null : id;
        }

        internal static string StoragePrefab(ItemDrop.ItemData item)
        {
            // The drop prefab name is preferred; without one, the shared name token is used.
            // Catalog matching, carried counts and equipment slots all use this key.
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        private void CaptureEquipmentSet(bool update)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            string name = (_equipmentSetName ?? "").Trim();
            // Updating only finds the selected set if the current character owns it, so one
            // character cannot overwrite another's sets.
            EquipmentSet set = update ? _equipmentSets.Find(s => s.Id == _equipmentSetId && s.Owner == player.GetPlayerID()) : null;
            // Items the inventory flags as equipped and items the player reports as equipped both
            // count as worn.
            List<ItemDrop.ItemData> worn = player.GetInventory().GetAllItems().Where(item => item.m_equipped || player.IsItemEquiped(item)).ToList();
            // The checks run in this order, so the status names only the first problem: missing
            // name, then missing set to update, then nothing worn.
            if (name.Length == 0)
                _equipmentSetStatus = "Введи название комплекта.";
            else if (update && set == null)
                _equipmentSetStatus = "Выбери комплект для обновления.";
            else if (worn.Count == 0)
                _equipmentSetStatus = "На персонаже ничего не надето.";
            else
            {
                if (set == null)
                {
                    // A new set gets a 32-digit hex id and belongs to the current character.
                    set = new EquipmentSet { Id = Guid.NewGuid().ToString("N"), Owner = player.GetPlayerID() };
                    _equipmentSets.Add(set);
                }
                set.Name = name;
                // The slot list is replaced in full, so an update keeps exactly what is worn now
                // and nothing from before.
                set.Items = new List<EquipmentSlot>();
                foreach (ItemDrop.ItemData item in worn)
                {
                    // An item gets its identity once and keeps it, so every set that holds it
                    // finds the same item.
                    if (EquipmentIdentity(item) == null)
                    {
                        if (item.m_customData == null)
                            item.m_customData = new Dictionary<string, string>();
                        item.m_customData[EquipmentIdentityKey] = Guid.NewGuid().ToString("N");
                    }
                    // The identity is read back after it may have been assigned, so every slot has
                    // a non-null id.
                    set.Items.Add(new EquipmentSlot { Id = EquipmentIdentity(item), Prefab = StoragePrefab(item), Name = ResolveItemDisplayName(item.m_shared.m_name) });
                }
                // The saved or updated set becomes the selected one.
                _equipmentSetId = set.Id;
                SaveEquipmentConfig();
                _equipmentSetStatus = (update ? "Комплект обновлён: " : "Комплект сохранён: ") + name + " · предметов: " + set.Items.Count + ".";
            }
        }

        private void ApplyEquipmentSet(EquipmentSet set)
        {
            Player player = Player.m_localPlayer;
            if (player == null || set == null)
                return;
            int worn = 0, missing = 0;
            foreach (EquipmentSlot slot in set.Items)
            {
                // An item must match both the stored identity and the storage prefab. The whole
                // inventory is searched again for each slot.
                ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(it => EquipmentIdentity(it) == slot.Id && StoragePrefab(it) == slot.Prefab);
                if (item == null)
                    missing++;
                else
                {
                    // Items already equipped are counted as worn without another equip call.
                    if (!player.IsItemEquiped(item))
                        player.EquipItem(item);
                    worn++;
                }
            }
            // Example: a set of three slots where one item has left the inventory reports 2 worn
            // and 1 missing.
            _equipmentSetStatus = "Надето: " + worn + ". Нет в инвентаре: " + missing + ".";
        }

        private static readonly string[] StorageCategories = { "Всё", "Материалы", "Еда", "Боеприпасы" };
        private static readonly MethodInfo StorageLoad = AccessTools.Method(typeof(Container), "Load");
        private string _storageQuery = "", _sortStatus = "";
        private int _storageRadius = 20;
        /// <summary>
        /// Per-chest matches from the last RefreshStorageSearch, nearest chest first.
        /// </summary>
        private List<StorageResult> _storageResults = new List<StorageResult>();

        // Loaded chests within the radius that the player may open, nearest first.
        private List<Container> NearbyStorage(Player player)
        {
            List<Piece> pieces = new List<Piece>();
            // The search radius is _storageRadius around the player; the list is filled by the
            // call.
            Piece.GetAllPiecesInRadius(player.transform.position, _storageRadius, pieces);
            // Pieces without a Container become null and are removed by AccessibleStorage.
            return pieces.Select(piece => piece == null ? null : piece.GetComponent<Container>())
                .Where(chest => AccessibleStorage(chest, player))
                .OrderBy(chest => Vector3.Distance(chest.transform.position, player.transform.position)).ToList();
        }

        // The chest's own privacy and any ward over it both have to let the player in.
        private static bool AccessibleStorage(Container chest, Player player)
        {
            // Inactive chests and chests without an inventory are rejected before their network
            // object is checked.
            if (chest == null || !chest.gameObject.activeInHierarchy || chest.GetInventory() == null)
                return false;
            ZNetView view = chest.GetComponent<ZNetView>();
            // The network view has to be valid as well. The ward check is called with radius 0 and
            // both flags off.
            return view != null && view.IsValid() && chest.CheckAccess(player.GetPlayerID()) &&
                PrivateArea.CheckAccess(chest.transform.position, 0f, false, false);
        }

        private void RefreshStorageSearch()
        {
            // The next scan is due 2 seconds later in unscaled time, so the timing does not depend
            // on the game's time scale.
            _storageNextScan = Time.unscaledTime + 2f;
            List<StorageResult> results = new List<StorageResult>();
            Player player = Player.m_localPlayer;
            if (player != null)
                foreach (Container chest in NearbyStorage(player))
                {
                    List<ItemDrop.ItemData> items = chest.GetInventory().GetAllItems()
                        .Where(item => StorageTextMatch(ResolveItemDisplayName(item.m_shared.m_name), StoragePrefab(item), _storageQuery)).ToList();
                    // Chests with no matching item are left out altogether.
                    if (items.Count > 0)
                        results.Add(new StorageResult
                        {
                            Chest = chest, Name = ResolveItemDisplayName(chest.m_name), Items = items, Stacks = items.Count,
                            Count = items.Sum(item => item.m_stack),
                            Distance = Vector3.Distance(chest.transform.position, player.transform.position)
                        });
                }
            // The finished list is swapped in as a whole, so readers never see it half built.
            _storageResults = results;
        }

        // Grid positions were written directly, so the inventory is told that it changed.
        private void NotifyStorageInventory(Inventory inventory)
        {
            inventory.Changed();
        }
    }
}
