using System.Collections.Generic;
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
    }
}
