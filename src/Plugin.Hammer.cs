using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;

/// <summary>
/// The game's own hammer: undo entries for its placements and removals, and building from the
/// flying camera. The patches reach the plug-in through HammerTools.
/// </summary>
public partial class Plugin
{
    internal static Plugin HammerTools;
    private static readonly MethodInfo HammerInventoryChanged = AccessTools.Method(typeof(Inventory), "OnChanged");

    private static readonly HudKeyRow[] FlyingHammerKeys =
    {
        new HudKeyRow("WASD", "Полёт камеры", "Fly the camera"),
        new HudKeyRow("Пробел / Ctrl", "Вверх / вниз", "Up / down"),
        new HudKeyRow("Shift", "Быстрее", "Faster"),
        new HudKeyRow("Мышь", "Обзор", "Look around"),
        new HudKeyRow("ЛКМ", "Поставить деталь", "Place the piece"),
        new HudKeyRow("СКМ", "Разобрать деталь", "Remove a piece"),
        new HudKeyRow("Ctrl+Z", "Отменить", "Undo"),
    };

    /// <summary>
    /// Per frame: publishes this instance to the hammer patches, and remembers the piece catalog
    /// while it is open until the mouse is released, so the click that closes it places nothing.
    /// </summary>
    private void UpdateFlyingHammer()
    {
        HammerTools = this;
        if (FlyingHammerActive && Hud.IsPieceSelectionVisible()) _flyingHammerCatalogWasOpen = true;
        else if (!Input.GetMouseButton(0)) _flyingHammerCatalogWasOpen = false;
    }

    /// <summary>Refuses the game's hammer actions on frames where the flying camera is not ready for them.</summary>
    private static bool HammerActionAllowed(Player player) =>
        HammerTools == null || !HammerTools.FlyingHammerActive || HammerTools.FlyingHammerPlacementReady(player);

    /// <summary>
    /// Records the game's placements: the inventory before and after gives the items spent, and the
    /// piece that gets its creator during the call is the one placed.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static class HammerPlacementHook
    {
        private static bool _capturing;
        private static GameObject _placed;

        private static bool Prefix(Player __instance, ref bool __result, out Dictionary<ItemDrop.ItemData, int> __state)
        {
            __state = null;
            if (!HammerActionAllowed(__instance)) { __result = false; return false; }
            __state = new Dictionary<ItemDrop.ItemData, int>();
            foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems()) __state[item] = item.m_stack;
            _placed = null;
            _capturing = true;
            return true;
        }

        private static void Postfix(Player __instance, Dictionary<ItemDrop.ItemData, int> __state)
        {
            if (__state == null) return;
            GameObject placed = _placed;
            _placed = null;
            _capturing = false;
            if (placed == null || HammerTools == null) return;
            List<ItemDrop.ItemData> items = __instance.GetInventory().GetAllItems();
            List<ItemDrop.ItemData> spent = new List<ItemDrop.ItemData>();
            foreach (KeyValuePair<ItemDrop.ItemData, int> before in __state)
            {
                int now = items.Contains(before.Key) ? before.Key.m_stack : 0;
                if (now >= before.Value) continue;
                ItemDrop.ItemData used = before.Key.Clone();
                used.m_stack = before.Value - now;
                spent.Add(used);
            }
            HammerTools.RecordHammerPlacement(__instance, placed, spent);
        }

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class PlacedPiece
        {
            private static void Postfix(Piece __instance) { if (_capturing) _placed = __instance.gameObject; }
        }
    }

    /// <summary>The game's removal calls RecordHammerRemoval in place of WearNTear.Remove, which removes the piece itself.</summary>
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    private static class HammerRemovalHook
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (HammerActionAllowed(__instance)) return true;
            __result = false;
            return false;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo remove = AccessTools.Method(typeof(WearNTear), "Remove", new[] { typeof(bool) });
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(remove))
                {
                    // The player is pushed after the call's own arguments; a jump to the call lands on that push.
                    CodeInstruction player = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    player.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return player;
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(HammerRemovalHook), nameof(Remove));
                }
                yield return instruction;
            }
        }

        private static void Remove(WearNTear wear, bool noDrops, Player player)
        {
            if (HammerTools == null || player != Player.m_localPlayer) wear.Remove(noDrops);
            else HammerTools.RecordHammerRemoval(player, wear, noDrops);
        }
    }

    /// <summary>
    /// While flying, the build point is measured from the camera instead of the character, so the
    /// game's placement range counts around the camera.
    /// </summary>
    [HarmonyPatch(typeof(Player), "FindBuildPoint")]
    private static class FlyingHammerOrigin
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo position = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(position))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(FlyingHammerOrigin), nameof(Origin));
                }
                yield return instruction;
            }
        }

        private static Vector3 Origin(Transform transform) =>
            HammerTools != null && HammerTools.TryFlyingHammerOrigin(transform, out Vector3 origin) ? origin : transform.position;
    }
}
