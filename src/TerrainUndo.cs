using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu
{
    /// <summary>
    /// What one brush dab changed on one heightmap: vertex heights, paint mask entries and, on the
    /// first record of a dab, the biome cover stamp.
    /// </summary>
    internal sealed class TerrainUndo
    {
        internal TerrainComp Compiler;
        internal Heightmap Map;
        internal ZDO Zdo;
        internal Vector3 Point;
        internal float BoundsRadius;
        internal readonly List<TerrainVertex> Vertices = new List<TerrainVertex>();
        internal readonly List<TerrainMaskChange> Mask = new List<TerrainMaskChange>();
        internal bool MaskApplied;
        internal CultivatorBiomePaint.BrushStamp Cover;
        internal List<Heightmap> CoverMaps;

        internal int ChangeCount => Vertices.Count + Mask.Count + (Cover == null ? 0 : Cover.Changes.Count);
    }

    internal sealed class TerrainVertex
    {
        internal int Index;
        internal float BeforeLevel, AfterLevel, BeforeSmooth, AfterSmooth;
        internal bool BeforeModified, AfterModified;
    }

    internal sealed class TerrainMaskChange
    {
        internal int Index;
        internal Color Before, After;
        internal bool BeforeModified;
    }

    /// <summary>
    /// The game keeps every terrain height change within its limit. While Unbounded is set (only
    /// around the brush's own operations) the change passes unclamped.
    /// </summary>
    [HarmonyPatch(typeof(TerrainComp), "ClampDelta")]
    internal static class TerrainBrushHeight
    {
        internal static bool Unbounded;

        private static bool Prefix(float __0, ref float __result)
        {
            if (!Unbounded) return true;
            __result = __0;
            return false;
        }
    }
}
