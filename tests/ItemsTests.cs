using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace ValheimCheatMenu.Tests
{
    public class ItemsTests
    {
        [Theory]
        [InlineData("Железный меч", "SwordIron", "  ", true)]
        [InlineData("Железный меч", "SwordIron", " МЕЧ ", true)]
        [InlineData("Железный меч", "SwordIron", "swordi", true)]
        [InlineData("Железный меч", null, "axe", false)]
        public void StorageTextMatchIgnoresCaseAndBlankQuery(string display, string raw, string query, bool expected)
        {
            Assert.Equal(expected, Plugin.StorageTextMatch(display, raw, query));
        }

        [Fact]
        public void CatalogFilterCombinesCategoryFavouritesAndSearch()
        {
            var sword = new Plugin.ItemSearchEntry { PrefabName = "SwordIron", DisplayName = "Железный меч", Category = Plugin.ItemCatalogCategory(ItemDrop.ItemData.ItemType.OneHandedWeapon) };
            var wood = new Plugin.ItemSearchEntry { PrefabName = "Wood", DisplayName = "Дерево", Category = Plugin.ItemCatalogCategory(ItemDrop.ItemData.ItemType.Material) };
            var favorites = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "wood" };
            Assert.True(Plugin.ItemEntryVisible(sword, 0, false, favorites, ""));
            Assert.True(Plugin.ItemEntryVisible(sword, 1, false, favorites, "меч"));
            Assert.False(Plugin.ItemEntryVisible(wood, 1, false, favorites, ""));
            Assert.True(Plugin.ItemEntryVisible(wood, 6, true, favorites, "дер"));
            Assert.False(Plugin.ItemEntryVisible(sword, 0, true, favorites, ""));
            Assert.False(Plugin.ItemEntryVisible(wood, 0, false, favorites, "камень"));
        }

        [Fact]
        public void EquipmentSetsSurviveSeparatorsAndDropBrokenEntries()
        {
            var set = new EquipmentSet { Id = "a1", Name = "Бой; |охота:, 1", Owner = -42 };
            set.Items.Add(new EquipmentSlot { Id = "x", Prefab = "SwordIron", Name = "Меч" });
            set.Items.Add(new EquipmentSlot { Id = "y", Prefab = "HelmetBronze", Name = "Шлем" });
            var read = Plugin.ParseEquipmentSets(Plugin.SerializeEquipmentSets(new List<EquipmentSet> { set }) + "|broken");
            var only = Assert.Single(read);
            Assert.Equal(("a1", "Бой; |охота:, 1", -42L), (only.Id, only.Name, only.Owner));
            Assert.Equal(new[] { "x:SwordIron", "y:HelmetBronze" }, only.Items.ConvertAll(s => s.Id + ":" + s.Prefab));
        }

        [Fact]
        public void EquipmentIdentityReadsOnlyTheSavedKey()
        {
            Assert.Null(Plugin.EquipmentIdentity(new ItemDrop.ItemData()));
            Assert.Null(Plugin.EquipmentIdentity(new ItemDrop.ItemData { m_customData = new Dictionary<string, string> { { "other", "z" } } }));
            Assert.Equal("id7", Plugin.EquipmentIdentity(new ItemDrop.ItemData { m_customData = new Dictionary<string, string> { { "ValheimCheatMenu.EquipmentId", "id7" } } }));
        }

        private static HostSession Open(string page, HostSession s = null)
        {
            s ??= new HostSession();
            s.Run("key F6");
            s.Run("click " + page);
            s.Run("frames 3");
            return s;
        }

        private static StubControl Find(string kind, string text) =>
            StubEngine.LastRepaint.Last(c => c.Kind == kind && (c.Text ?? "").Contains(text));

        private static void Click(HostSession s, StubControl c, float x = 0.5f)
        {
            StubEngine.Click(c.Rect.x + c.Rect.width * x, c.Rect.center.y);
            s.Frames(2);
        }

        private static void TypeInto(HostSession s, StubControl field, string text)
        {
            Click(s, field);
            s.Run("type " + text);
            s.Run("frames 2");
        }

        private static bool Shown(string text) => StubEngine.LastRepaint.Any(c => (c.Text ?? "").Contains(text));

        [Fact]
        public void CatalogSearchesFiltersSelectsAndDragsIntoInventory()
        {
            var s = Open("Предметы");
            Assert.True(Shown("КАТАЛОГ · 13"));
            TypeInto(s, Find("TextField", ""), "zzz");
            Assert.True(Shown("КАТАЛОГ · 0") && Shown("Ничего не найдено"));
            s.Run("key Backspace"); s.Run("key Backspace"); s.Run("key Backspace");
            TypeInto(s, Find("TextField", ""), "iron");
            Assert.True(Shown("КАТАЛОГ · 1") && Shown("Iron sword"));
            s.Run("key Backspace"); s.Run("key Backspace"); s.Run("key Backspace"); s.Run("key Backspace");
            s.Run("click Оружие");
            Assert.True(Shown("КАТАЛОГ · 2"));
            s.Run("click Все предметы");
            s.Run("click Cultivator");
            Assert.True(Shown("Cultivator\nCultivator"));
            StubControl cell = StubEngine.LastRepaint.First(c => c.Text == "Cultivator"), drop = Find("Label", "ИНВЕНТАРЬ");
            StubEngine.Drag(cell.Rect.center.x, cell.Rect.center.y, drop.Rect.center.x, drop.Rect.center.y);
            s.Frames(4);
            Assert.Contains("$item_cultivator x1", s.Run("world"));
        }

        [Fact]
        public void FavouriteStarIsSavedFilteredAndLoadedAfterRestart()
        {
            var s = Open("Предметы");
            Click(s, HammerStar());
            Assert.Contains("Favorites = Hammer", s.Run("config"));
            s = Open("Предметы", s.Restart());
            s.Run("click Избранное (1)");
            Assert.True(Shown("КАТАЛОГ · 1"));
            Click(s, HammerStar());
            Assert.True(Shown("КАТАЛОГ · 0"));
        }

        private static StubControl HammerStar()
        {
            StubControl label = StubEngine.LastRepaint.First(c => c.Text == "Hammer");
            return StubEngine.LastRepaint.Where(c => c.Kind == "Button" && c.Rect.width == 28f && c.Rect.y < label.Rect.y)
                .OrderBy(c => (c.Rect.center - label.Rect.center).sqrMagnitude).First();
        }

        [Fact]
        public void EquipmentSetIsSavedWornAgainAndKeptAfterRestart()
        {
            var s = Open("Комплекты");
            Player player = s.World.Player;
            s.Run("click СОХРАНИТЬ НАДЕТОЕ");
            Assert.True(Shown("Введи название комплекта."));
            var worn = player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_swordiron" || i.m_shared.m_name == "$item_helmetleather").ToList();
            worn.ForEach(player.EquipItem);
            TypeInto(s, Find("TextField", ""), "Бой");
            s.Run("click СОХРАНИТЬ НАДЕТОЕ");
            worn.ForEach(i => i.m_equipped = false);
            s.Run("click НАДЕТЬ КОМПЛЕКТ");
            Assert.Equal(2, worn.Count(i => player.IsItemEquiped(i)));
            s = Open("Комплекты", s.Restart());
            Assert.True(Shown("Бой"));
        }

        [Fact]
        public void GroundLootCleanupRemovesOnlyDropsInRadius()
        {
            var s = Open("Очистка лута");
            ItemDrop.ItemData wood = s.World.Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            ItemDrop near = ItemDrop.DropItem(wood, 3, new Vector3(5, 0, 0), Quaternion.identity);
            ItemDrop far = ItemDrop.DropItem(wood, 4, new Vector3(50, 0, 0), Quaternion.identity);
            s.Run("frames 40");
            s.Run("click УДАЛИТЬ НАЙДЕННЫЙ ЛУТ");
            Assert.True(near == null && far != null);
        }

        [Fact]
        public void StorageSearchListsAccessibleChestsWithMatches()
        {
            var s = Open("Поиск в сундуках");
            Click(s, Find("Slider", ""), 0.999f);
            TypeInto(s, Find("TextField", ""), "wood");
            Assert.True(Shown("Радиус: 100 м") && Shown("Найдено: 2"));
            s.Run("click 20 шт.");
            Assert.True(Shown("×20"));
            TypeInto(s, Find("TextField", "wood"), "zzz");
            Assert.True(Shown("Найдено: 0"));
        }

        [Fact]
        public void StorageSortDepositsIntoChestsHoldingTheItemAndOrdersInventory()
        {
            var s = Open("Сортировка");
            s.Run("click РАЗЛОЖИТЬ ПО СУНДУКАМ");
            string world = s.Run("world"), carried = world.Split('\n').First(l => l.Contains("inventory:"));
            Assert.True(!carried.Contains("$item_wood") && carried.Contains("$item_stone x30") && world.Contains("$item_wood x50"));
            s.Run("frames 70");
            s.Run("click УПОРЯДОЧИТЬ ИНВЕНТАРЬ");
            Inventory bag = s.World.Player.GetInventory();
            var order = bag.GetAllItems().OrderBy(i => i.m_gridPos.y * bag.GetWidth() + i.m_gridPos.x).Select(i => i.m_shared.m_name);
            Assert.Equal(new[] { "$item_coal", "$item_stone", "$item_cookedmeat", "$item_swordiron", "$item_helmetleather", "$item_armorleatherchest", "$item_hammer" }, order);
        }

        [Fact]
        public void DepositLeavesTheProtectedHotbarRow()
        {
            var s = Open("Сортировка");
            s.Run("click Сохранять быстрые слоты");
            s.Run("click РАЗЛОЖИТЬ ПО СУНДУКАМ");
            Assert.Contains("inventory: $item_wood x40", s.Run("world"));
        }
    }
}
