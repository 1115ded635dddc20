/*
 * Keeps painted ground cover as a per-world map from whole-metre cells to biomes, and makes the
 * terrain show it. Cells are grouped into 16×16 chunks under each world's ID. They are persisted
 * in one BepInEx config string and capped at 50,000 cells across all worlds. TryPrepareBrushStamp
 * works out which cells a brush would change, without writing them. Three Harmony postfixes read
 * the current world's map: one recolours heightmap vertices, and two make the clutter system treat
 * painted cells as their painted biome when placing grass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;

internal static partial class CultivatorBiomePaint
{
    /// <summary>
    /// Biomes that may be painted, each with Ru and En labels. Initialize rejects any stored id not
    /// found here.
    /// </summary>
    internal static readonly (Heightmap.Biome Value, string Ru, string En)[] Biomes =
    [
        (Heightmap.Biome.Meadows, "Луга", "Meadows"),
        (Heightmap.Biome.BlackForest, "Чёрный лес", "Black Forest"),
        (Heightmap.Biome.Swamp, "Болото", "Swamp"),
        (Heightmap.Biome.Mountain, "Горы", "Mountains"),
        (Heightmap.Biome.Plains, "Равнины", "Plains"),
        (Heightmap.Biome.Mistlands, "Туманные земли", "Mistlands"),
        (Heightmap.Biome.AshLands, "Пепельные земли", "Ashlands"),
        (Heightmap.Biome.DeepNorth, "Крайний Север", "Deep North"),
    ];

    private const int ChunkSize = 16;
    private const int MaxCells = 50000;

    /// <summary>
    /// Maps world ID to chunk coordinate to cell coordinate to biome. SetCell removes emptied
    /// chunks and worlds, so every stored map holds at least one cell.
    /// </summary>
    private static readonly
        Dictionary<long, Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>>> Worlds = [];
    private static readonly MethodInfo TerrainOperation =
        AccessTools.Method(typeof(TerrainComp), "DoOperation");
    private static ConfigEntry<string> _saved;
    /// <summary>
    /// Total cells across all worlds, kept in step by SetCell.
    /// </summary>
    private static int _cellCount;
    private static bool _dirty;

    /// <summary>
    /// One brush application: its world and biome, plus each cell it would change with that cell's
    /// previous biome (None if unpainted).
    /// </summary>
    internal sealed class BrushStamp
    {
        internal long World;
        internal Heightmap.Biome Biome;
        internal readonly List<(Vector2Int Cell, Heightmap.Biome Previous)> Changes = [];
    }

    internal static void Initialize(ConfigFile config)
    {
        _saved = config.Bind("Cultivator", "BiomeCover", "",
            "Local ground cover data stored by world ID.");
        Worlds.Clear(); _cellCount = 0; _dirty = false;
        // Entries are "world,x,y,biomeId" in invariant culture, separated by ';'. Entries with the
        // wrong field count, non-integers or an unknown id are skipped, including the lone empty
        // entry an empty string yields. A repeated cell keeps its last biome.
        foreach (string raw in _saved.Value.Split(';'))
        {
            if (_cellCount >= MaxCells) break;
            string[] p = raw.Split(',');
            if (p.Length == 4 &&
                long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long world) &&
                int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) &&
                int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y) &&
                int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) &&
                Array.Exists(Biomes, biome => (int)biome.Value == id))
                SetCell(world, new Vector2Int(x, y), (Heightmap.Biome)id);
        }
    }

    private static void Save()
    {
        System.Text.StringBuilder result = new();
        foreach (KeyValuePair<long, Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>>> world in Worlds)
        foreach (Dictionary<Vector2Int, Heightmap.Biome> chunk in world.Value.Values)
        foreach (KeyValuePair<Vector2Int, Heightmap.Biome> cell in chunk)
        {
            if (result.Length > 0) result.Append(';');
            result.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                world.Key, cell.Key.x, cell.Key.y, (int)cell.Value);
        }
        _saved.Value = result.ToString();
        // With SaveOnConfigSet on, setting Value already writes the file; otherwise the file is
        // saved explicitly.
        if (!_saved.ConfigFile.SaveOnConfigSet) _saved.ConfigFile.Save();
    }

    private static Vector2Int ToCell(float x, float z)
    {
        // Rounds to the nearest metre: x 3.4 gives 3, and -2.6 gives -3.
        return new Vector2Int(Mathf.RoundToInt(x), Mathf.RoundToInt(z));
    }

    private static Vector2Int ToChunk(Vector2Int cell)
    {
        // Float division then floor keeps negative cells in the right chunk. Cell -1 goes to chunk
        // -1, where integer division would give 0; cell 15 is in chunk 0 and cell 16 in chunk 1.
        return new Vector2Int(Mathf.FloorToInt((float)cell.x / ChunkSize),
            Mathf.FloorToInt((float)cell.y / ChunkSize));
    }

    private static void SetCell(long world, Vector2Int cell, Heightmap.Biome biome)
    {
        if (!Worlds.TryGetValue(world, out Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks))
        {
            // Biome None means erase, and erasing where no world or chunk data exists creates
            // nothing.
            if (biome == Heightmap.Biome.None) return;
            chunks = new();
            Worlds.Add(world, chunks);
        }

        Vector2Int chunkKey = ToChunk(cell);
        if (!chunks.TryGetValue(chunkKey, out Dictionary<Vector2Int, Heightmap.Biome> chunk))
        {
            if (biome == Heightmap.Biome.None) return;
            chunk = new();
            chunks.Add(chunkKey, chunk);
        }

        if (biome == Heightmap.Biome.None)
        {
            // Erasing drops the chunk, and then the world, once they become empty.
            if (chunk.Remove(cell)) _cellCount--;
            if (chunk.Count == 0) chunks.Remove(chunkKey);
            if (chunks.Count == 0) Worlds.Remove(world);
        }
        else
        {
            // Overwriting a painted cell changes its biome without counting it again.
            if (!chunk.ContainsKey(cell)) _cellCount++;
            chunk[cell] = biome;
        }
    }

    private static Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> CurrentChunks()
    {
        // Nothing is looked up while no cells are stored. The result is null when no world is
        // loaded or none of its cells are painted.
        World world = Worlds.Count > 0 && ZNet.instance != null ? ZNet.instance.GetWorld() : null;
        Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks;
        return world != null && Worlds.TryGetValue(world.m_uid, out chunks) ? chunks : null;
    }

    private static Heightmap.Biome At(
        Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks,
        Vector2Int cell)
    {
        return chunks != null && chunks.TryGetValue(ToChunk(cell), out Dictionary<Vector2Int, Heightmap.Biome> chunk) &&
               chunk.TryGetValue(cell, out Heightmap.Biome biome)
            ? biome
            : Heightmap.Biome.None;
    }

    /// <summary>
    /// Returns false when the config is not bound, no world is loaded, or the new cells would push
    /// the total past MaxCells. Returns true with a null stamp when every cell already has the
    /// biome.
    /// </summary>
    internal static bool TryPrepareBrushStamp(
        Vector3 point, float radius, bool square, Heightmap.Biome biome, out BrushStamp stamp)
    {
        stamp = null;
        World world = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
        if (_saved == null || world == null) return false;
        BrushStamp result = new() { World = world.m_uid, Biome = biome };
        Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks = CurrentChunks();
        int newCells = 0;
        float squaredRadius = radius * radius;
        // Only integer cells in the brush's bounding box are tested: x 10.3 with radius 2 covers x
        // 9 to 12. A round brush then drops cells whose squared distance exceeds the squared
        // radius, while a square brush keeps them all.
        for (int z = Mathf.CeilToInt(point.z - radius);
             z <= Mathf.FloorToInt(point.z + radius); z++)
        {
            for (int x = Mathf.CeilToInt(point.x - radius);
                 x <= Mathf.FloorToInt(point.x + radius); x++)
            {
                float dx = x - point.x, dz = z - point.z;
                if (!square && dx * dx + dz * dz > squaredRadius) continue;
                Vector2Int cell = new(x, z);
                Heightmap.Biome previous = At(chunks, cell);
                // Cells that already have this biome are skipped, so erasing with None never
                // counts new cells and never hits the cap.
                if (previous == biome) continue;
                if (previous == Heightmap.Biome.None) newCells++;
                result.Changes.Add((cell, previous));
            }
        }
        // The cap counts cells in every world, not only the current one.
        if (_cellCount + newCells > MaxCells) return false;
        if (result.Changes.Count > 0) stamp = result;
        return true;
    }

    [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
    private static class ApplyGroundColors
    {
        /// <summary>
        /// Writes painted biome colours into a freshly built near heightmap mesh. Distant LOD
        /// meshes are left alone.
        /// </summary>
        private static void Postfix(Heightmap __instance, Mesh ___m_renderMesh,
            bool ___m_isDistantLod)
        {
            Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks = CurrentChunks();
            if (chunks == null || ___m_isDistantLod || ___m_renderMesh == null) return;
            float scale = __instance.m_scale;
            int width = __instance.m_width, vertices = width + 1;
            Vector3 position = __instance.transform.position;
            // The heightmap spans width × scale metres centred on its transform, with (width+1)²
            // vertices in rows of width+1 along x.
            float minX = position.x - width * scale / 2.0f;
            float minZ = position.z - width * scale / 2.0f;
            Vector2Int minChunk = ToChunk(ToCell(minX, minZ));
            Vector2Int maxChunk = ToChunk(ToCell(minX + width * scale, minZ + width * scale));
            Color32[] colors = null;
            for (int cz = minChunk.y; cz <= maxChunk.y; cz++)
            for (int cx = minChunk.x; cx <= maxChunk.x; cx++)
            {
                if (!chunks.TryGetValue(new Vector2Int(cx, cz), out Dictionary<Vector2Int, Heightmap.Biome> chunk))
                    continue;
                // The colour array is fetched only once an overlapping chunk is found. The mesh is
                // left untouched if the array's size does not match the vertex grid.
                colors ??= ___m_renderMesh.colors32;
                if (colors.Length != vertices * vertices) return;
                foreach (KeyValuePair<Vector2Int, Heightmap.Biome> cell in chunk)
                {
                    // A cell colours its nearest vertex only if that vertex rounds back to the
                    // same cell. Example: with scale 1, width 64 and the heightmap at x 0, minX is
                    // -32; cell x 5 maps to vx 37, whose x is 5 again.
                    int vx = Mathf.RoundToInt((cell.Key.x - minX) / scale);
                    int vz = Mathf.RoundToInt((cell.Key.y - minZ) / scale);
                    if (vx >= 0 && vx <= width && vz >= 0 && vz <= width &&
                        ToCell(minX + vx * scale, minZ + vz * scale) == cell.Key)
                        colors[vz * vertices + vx] = Heightmap.GetBiomeColor(cell.Value);
                }
            }
            // Mesh.colors32 returns a copy, so the edited array is assigned back.
            if (colors != null) ___m_renderMesh.colors32 = colors;
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "GetPatchBiomes")]
    private static class IncludePaintedGrass
    {
        /// <summary>
        /// __0 is the patch centre and __1 its half-extent. Every painted biome in any chunk
        /// overlapping that square is OR-ed into the biome flags, even when those cells lie outside
        /// the square.
        /// </summary>
        private static void Postfix(Vector3 __0, float __1, ref Heightmap.Biome __result)
        {
            Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks = CurrentChunks();
            if (chunks == null) return;
            Vector3 point = __0;
            Vector2Int minChunk = ToChunk(ToCell(point.x - __1, point.z - __1));
            Vector2Int maxChunk = ToChunk(ToCell(point.x + __1, point.z + __1));
            for (int cz = minChunk.y; cz <= maxChunk.y; cz++)
                for (int cx = minChunk.x; cx <= maxChunk.x; cx++)
                    if (chunks.TryGetValue(new Vector2Int(cx, cz),
                            out Dictionary<Vector2Int, Heightmap.Biome> chunk))
                        foreach (Heightmap.Biome biome in chunk.Values)
                            __result |= biome;
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
    private static class ChoosePaintedGrass
    {
        /// <summary>
        /// When ground info was found, the biome reported for the point in __1 is replaced by its
        /// cell's painted biome, if the cell has one.
        /// </summary>
        private static void Postfix(bool __result, ref Vector3 __1, ref Heightmap.Biome __4)
        {
            if (!__result) return;
            Heightmap.Biome biome = At(CurrentChunks(), ToCell(__1.x, __1.z));
            if (biome != Heightmap.Biome.None) __4 = biome;
        }
    }
}
