using System;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace ValheimCheatMenu
{
/// <summary>
/// The base AI update with its original body, callable on a MonsterAI without reaching the
/// override.
/// </summary>
[HarmonyPatch]
internal static class AiBaseUpdate
{
    [HarmonyReversePatch]
    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool Original(BaseAI instance, float delta) => throw new NotImplementedException("Harmony replaces this body.");
}

/// <summary>
/// Follow and Hold take over the monster's update; other orders leave it running.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class AiTickPatch
{
    static bool Prefix(MonsterAI __instance, float __0, ref bool __result) => Plugin.AiTools == null || Plugin.AiTools.HandleAiTick(__instance, __0, ref __result);
}

[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class AiTargetPatch
{
    static bool Prefix(MonsterAI __instance, ref bool __2, ref bool __3) => Plugin.AiTools == null || Plugin.AiTools.HandleAiTarget(__instance, ref __2, ref __3);
}

/// <summary>
/// A creature under a peaceful order judges nobody an enemy.
/// </summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
internal static class AiPeacefulPatch
{
    static void Postfix(Character __0, ref bool __result) { if (__result && Plugin.AiTools != null && Plugin.AiTools.AiPeaceful(__0)) __result = false; }
}

/// <summary>
/// The free camera replaces the game camera's update; the tool's field of view is applied after it.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class ToolCameraPatch
{
    static bool Prefix(GameCamera __instance, float __0) => Plugin.CameraTools == null || !Plugin.CameraTools.DriveToolCamera(__instance, __0);
    static void Postfix(GameCamera __instance) { if (Plugin.CameraTools != null) Plugin.CameraTools.ApplyToolFov(__instance); }
}
}
