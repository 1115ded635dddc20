using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu
{
    /// <summary>The network id of a piece placed with the game's hammer; moved along when the piece is rebuilt.</summary>
    internal sealed class HammerPlacedPiece
    {
        internal ZDOID Id;
    }

    /// <summary>
    /// Where a placement's cost goes back: first onto stacks of the same item that have room, then
    /// as new stacks into free cells of the width × height grid. Nothing is changed here.
    /// </summary>
    internal static class HammerRefund
    {
        internal static bool TryPlan(List<ItemDrop.ItemData> resources, int width, int height,
            List<ItemDrop.ItemData> spent, out Dictionary<ItemDrop.ItemData, int> use, out List<ItemDrop.ItemData> stacks)
        {
            use = new Dictionary<ItemDrop.ItemData, int>();
            stacks = new List<ItemDrop.ItemData>();
            HashSet<Vector2i> taken = new HashSet<Vector2i>();
            foreach (ItemDrop.ItemData item in resources) taken.Add(item.m_gridPos);
            foreach (ItemDrop.ItemData item in spent)
            {
                int left = item.m_stack, max = Math.Max(1, item.m_shared.m_maxStackSize);
                foreach (ItemDrop.ItemData stack in resources)
                {
                    if (left <= 0) break;
                    if (!SameItem(stack, item)) continue;
                    use.TryGetValue(stack, out int planned);
                    int move = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack - planned);
                    if (move <= 0) continue;
                    use[stack] = planned + move;
                    left -= move;
                }
                // New stacks fill the grid row by row.
                for (int cell = 0; left > 0 && cell < width * height; cell++)
                {
                    Vector2i position = new Vector2i(cell % width, cell / width);
                    if (!taken.Add(position)) continue;
                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_stack = Math.Min(left, max);
                    copy.m_gridPos = position;
                    copy.m_equipped = false;
                    stacks.Add(copy);
                    left -= copy.m_stack;
                }
                if (left > 0) return false;
            }
            return true;
        }

        internal static bool SameItem(ItemDrop.ItemData stack, ItemDrop.ItemData item) =>
            stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality &&
            stack.m_worldLevel == item.m_worldLevel && !stack.m_equipped && (stack.m_customData == null || stack.m_customData.Count == 0);
    }

    /// <summary>
    /// What rebuilding a removed piece takes: the dropped materials, from stacks of the same item in
    /// list order. False when the inventory holds too little; nothing is changed here.
    /// </summary>
    internal static class HammerRemovalCost
    {
        internal static bool TryPlan(List<ItemDrop.ItemData> resources, List<ItemDrop.ItemData> cost,
            out Dictionary<ItemDrop.ItemData, int> plan)
        {
            plan = new Dictionary<ItemDrop.ItemData, int>();
            foreach (ItemDrop.ItemData item in cost)
            {
                int left = item.m_stack;
                foreach (ItemDrop.ItemData stack in resources)
                {
                    if (left <= 0) break;
                    if (!HammerRefund.SameItem(stack, item)) continue;
                    plan.TryGetValue(stack, out int planned);
                    int take = Math.Min(left, stack.m_stack - planned);
                    if (take <= 0) continue;
                    plan[stack] = planned + take;
                    left -= take;
                }
                if (left > 0) return false;
            }
            return true;
        }
    }

    /// <summary>The drops that one hammer removal spawns, collected while Current points at it.</summary>
    internal sealed class HammerRemovalDrops
    {
        internal static HammerRemovalDrops Current;
        internal readonly Piece Piece;
        internal readonly List<GameObject> Objects = new List<GameObject>();
        internal bool Dropping, Completed;

        internal HammerRemovalDrops(Piece piece) { Piece = piece; }
    }

    /// <summary>
    /// Sees the build cost that the game drops when a piece is removed: the drops made while the
    /// captured piece drops its resources go into HammerRemovalDrops.Current.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "DropResources")]
    internal static class HammerRemovalDropHook
    {
        private static bool _dropResourcesPatched, _dropItemPatched;

        /// <summary>True once both patches are in place, so removals can know their cost.</summary>
        internal static bool CapturesNativeDrops => _dropResourcesPatched && _dropItemPatched;

        private static void Prepare(System.Reflection.MethodBase original) { if (original != null) _dropResourcesPatched = true; }

        private static void Prefix(Piece __instance, out bool __state)
        {
            HammerRemovalDrops drops = HammerRemovalDrops.Current;
            __state = drops != null && drops.Piece == __instance && !drops.Dropping && !drops.Completed;
            if (__state) drops.Dropping = true;
        }

        private static void Postfix(bool __state)
        {
            if (!__state) return;
            HammerRemovalDrops.Current.Dropping = false;
            HammerRemovalDrops.Current.Completed = true;
        }

        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        private static class CaptureDrop
        {
            private static void Prepare(System.Reflection.MethodBase original) { if (original != null) _dropItemPatched = true; }

            private static void Postfix(ItemDrop __result)
            {
                HammerRemovalDrops drops = HammerRemovalDrops.Current;
                if (drops != null && drops.Dropping && __result != null) drops.Objects.Add(__result.gameObject);
            }
        }
    }
}
