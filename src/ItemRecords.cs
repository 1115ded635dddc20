using System.Collections.Generic;
using UnityEngine;

namespace ValheimCheatMenu
{
    // A named set of worn items of one character; each slot is found again by the identity that
    // the item carries in its custom data.
    internal class EquipmentSet
    {
        public string Id;
        public string Name;
        public long Owner;
        public List<EquipmentSlot> Items = new List<EquipmentSlot>();
    }

    internal class EquipmentSlot
    {
        public string Id;
        public string Prefab;
        public string Name;
    }

    // One chest of the storage search with the matching items it holds.
    internal class StorageResult
    {
        public Container Chest;
        public string Name;
        public float Distance;
        public int Count;
        public int Stacks;
        public List<ItemDrop.ItemData> Items;
    }
}
