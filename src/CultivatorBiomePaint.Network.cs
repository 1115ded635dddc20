/*
 * Shares painted biome cover between players through one byte array per 64×64 zone, stored on the
 * zone terrain compiler's ZDO. Painting, undoing or replaying a stamp writes cells locally and
 * queues them per zone in PendingCover. A throttled poll walks every live terrain compiler. It
 * applies remote arrays that changed since the last poll, and lets the owner publish its queued
 * edits. All caches reset when the world UID changes, so state from one world never carries into
 * another. Apply is the cultivator entry point: it checks access and ownership, resets terrain
 * paint, records cells, publishes immediately and saves.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimCheatMenu
{
    internal static partial class CultivatorBiomePaint
    {
        private static readonly int CoverKey = "ValheimCheatMenu.BiomeCover.v1".GetStableHashCode();
        /// <summary>
        /// Reflected handle to the game's private static list of live terrain compilers, read on
        /// each poll.
        /// </summary>
        private static readonly FieldInfo TerrainCompilers = AccessTools.Field(typeof(TerrainComp), "s_instances");
        /// <summary>
        /// Local edits not yet published, grouped by zone; per cell, the latest biome wins.
        /// </summary>
        private static readonly Dictionary<Vector2s, Dictionary<Vector2Int, Heightmap.Biome>> PendingCover =
            new Dictionary<Vector2s, Dictionary<Vector2Int, Heightmap.Biome>>();
        /// <summary>
        /// The byte array last seen on each compiler's ZDO and whether this client owned it then,
        /// used to detect remote changes and ownership handover.
        /// </summary>
        private static readonly Dictionary<TerrainComp, (byte[] Data, bool Owned)> LastCover =
            new Dictionary<TerrainComp, (byte[], bool)>();
        private static readonly List<Heightmap> RebuildCoverMaps = new List<Heightmap>();
        /// <summary>
        /// Cells per side of one encoded zone, giving 4096 bytes per array.
        /// </summary>
        private const int CoverZoneSize = 64;
        private static long _coverWorld;
        private static float _coverPollAt;

        /// <summary>
        /// Called before any cover state is touched, so pending edits and cached arrays from a
        /// previous world are dropped.
        /// </summary>
        private static void EnterCoverWorld(long world)
        {
            if (_coverWorld == world) return;
            _coverWorld = world;
            PendingCover.Clear();
            LastCover.Clear();
            _coverPollAt = 0f;
        }

        [HarmonyPatch(typeof(TerrainComp), "OnDestroy")]
        private static class UntrackCoverSector
        {
            /// <summary>
            /// Drops the cache entry so a destroyed compiler is not kept as a dictionary key.
            /// </summary>
            private static void Prefix(TerrainComp __instance) => LastCover.Remove(__instance);
        }

        /// <summary>
        /// Example: cell (100, -5) is queued under the zone that GetZone returns for point (100, 0,
        /// -5).
        /// </summary>
        private static void SetPaintedCell(long world, Vector2Int cell, Heightmap.Biome biome)
        {
            EnterCoverWorld(world);
            SetCell(world, cell, biome);
            Vector2s zone = ZoneSystem.GetZone(new Vector3(cell.x, 0f, cell.y));
            if (!PendingCover.TryGetValue(zone, out Dictionary<Vector2Int, Heightmap.Biome> sectorEdits))
                PendingCover[zone] = sectorEdits = new Dictionary<Vector2Int, Heightmap.Biome>();

            sectorEdits[cell] = biome;
        }

        internal static void UpdateNetworkCover(bool immediate = false)
        {
            ZNet net = ZNet.instance;
            if (net == null || ZoneSystem.instance == null || net.GetWorld() == null) return;
            long world = net.GetWorldUID();
            EnterCoverWorld(world);

            // Polls at most four times a second unless a caller forces an immediate pass.
            if (!immediate && Time.unscaledTime < _coverPollAt) return;
            _coverPollAt = Time.unscaledTime + 0.25f;

            if (!(TerrainCompilers?.GetValue(null) is List<TerrainComp> terrain)) return;
            foreach (TerrainComp compiler in terrain)
            {
                if (compiler == null) continue;
                ZNetView view = compiler.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;

                ZDO zdo = view.GetZDO();
                Vector2s zone = ZoneSystem.GetZone(compiler.transform.position);
                Vector3 center = ZoneSystem.GetZonePos(zone);
                PendingCover.TryGetValue(zone, out Dictionary<Vector2Int, Heightmap.Biome> localEdits);
                bool owned = view.IsOwner();
                byte[] remote = zdo.GetByteArray(CoverKey);
                bool hadPrevious = LastCover.TryGetValue(compiler, out (byte[] data, bool owned) old);
                // An unseen compiler always counts as changed, so its first array gets applied.
                bool changed = !hadPrevious || !SameCover(old.data, remote);
                // Byte 0 means no cover and k means Biomes[k-1], so any value above Biomes.Length
                // or a wrong length rejects the whole array.
                bool valid = remote != null && remote.Length == CoverZoneSize * CoverZoneSize
                    && Array.TrueForAll(remote, value => value <= Biomes.Length);
                // Cells with unpublished local edits are skipped so they are not overwritten. The
                // zone is only redrawn when some cell actually changed.
                if (changed && valid && ApplyCoverSector(world, center, remote, localEdits))
                    RefreshCoverSector(center);

                // The owner publishes when it has local edits, or when the zone holds no array and
                // this compiler is new or was not owned on the last poll.
                if (owned && (localEdits != null || (remote == null && (!hadPrevious || !old.owned))))
                {
                    byte[] local = EncodeCoverSector(center);
                    // An all-zero array is only written when edits exist, since an edit may be an
                    // erase back to None.
                    if (localEdits != null || Array.Exists(local, value => value != 0))
                    {
                        zdo.Set(CoverKey, local);
                        // Caching what was just written keeps the next poll from treating it as a
                        // remote change.
                        remote = local;
                    }
                    // Non-owners keep their edits queued until they own the zone.
                    PendingCover.Remove(zone);
                }

                LastCover[compiler] = (remote, owned);
            }
        }

        private static bool SameCover(byte[] a, byte[] b)
        {
            // Two nulls or the same reference match. Otherwise both must be non-null with equal
            // bytes.
            return a == b || (a != null && b != null && a.AsSpan().SequenceEqual(b));
        }

        private static Vector2Int CoverOrigin(Vector3 center)
        {
            // Example: center (64, 0, 128) gives origin (32, 96), so the zone spans x 32–95 and z
            // 96–159.
            return new Vector2Int(Mathf.RoundToInt(center.x) - CoverZoneSize / 2, Mathf.RoundToInt(center.z) - CoverZoneSize / 2);
        }

        private static byte[] EncodeCoverSector(Vector3 center)
        {
            byte[] data = new byte[CoverZoneSize * CoverZoneSize];
            Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks = CurrentChunks();
            if (chunks == null) return data;
            Vector2Int origin = CoverOrigin(center);
            // Only chunks overlapping the zone's corner cells are scanned. Cells of those chunks
            // that fall outside the zone are skipped below.
            Vector2Int min = ToChunk(origin), max = ToChunk(origin + Vector2Int.one * (CoverZoneSize - 1));
            for (int z = min.y; z <= max.y; z++)
            for (int x = min.x; x <= max.x; x++)
            {
                if (!chunks.TryGetValue(new Vector2Int(x, z), out Dictionary<Vector2Int, Heightmap.Biome> saved)) continue;
                foreach (var cell in saved)
                {
                    Vector2Int local = cell.Key - origin;
                    if (local.x < 0 || local.x >= CoverZoneSize || local.y < 0 || local.y >= CoverZoneSize) continue;
                    // A biome missing from Biomes gives FindIndex -1 and so byte 0.
                    data[local.y * CoverZoneSize + local.x] = (byte)(1 + Array.FindIndex(Biomes, biome => biome.Item1 == cell.Value));
                }
            }
            return data;
        }

        private static bool ApplyCoverSector(long world, Vector3 center, byte[] data, Dictionary<Vector2Int, Heightmap.Biome> edits)
        {
            bool changed = false;
            Vector2Int origin = CoverOrigin(center);
            Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks = CurrentChunks();
            for (int i = 0; i < data.Length; i++)
            {
                // Row-major order: i = 130 maps to local (2, 2).
                Vector2Int cell = origin + new Vector2Int(i % CoverZoneSize, i / CoverZoneSize);
                if (edits != null && edits.ContainsKey(cell)) continue;
                Heightmap.Biome biome = data[i] == 0 ? Heightmap.Biome.None : Biomes[data[i] - 1].Item1;
                if (At(chunks, cell) == biome) continue;
                SetCell(world, cell, biome);
                // Chunks are fetched again after each write so later lookups use what
                // CurrentChunks now returns.
                chunks = CurrentChunks();
                changed = true;
            }
            return changed;
        }

        private static void RefreshCoverSector(Vector3 center)
        {
            RebuildCoverMaps.Clear();
            Heightmap.FindHeightmap(center, 33f, RebuildCoverMaps);
            foreach (Heightmap map in RebuildCoverMaps) map.Poke(1, false);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(center, 46.08f);
            RebuildCoverMaps.Clear();
        }

        internal static void FlushBrushChanges()
        {
            UpdateNetworkCover(true);
            // Publishing always runs. A failed save leaves _dirty set for the next flush.
            if (!_dirty) return;
            try { Save(); _dirty = false; }
            catch (Exception ex) { Debug.LogWarning("[DevTool terrain] Could not save ground cover: " + ex.Message); }
        }

        internal static void ApplyBrushStamp(BrushStamp stamp)
        {
            // Replays a stamp by writing its biome to every cell it recorded.
            foreach ((Vector2Int cell, _) in stamp.Changes)
                SetPaintedCell(stamp.World, cell, stamp.Biome);
            _dirty = true;
        }

        internal static int UndoBrushStamp(BrushStamp stamp)
        {
            World world = ZNet.instance == null ? null : ZNet.instance.GetWorld();
            // Undo only works in the world the stamp was made in; otherwise it returns 0.
            if (world == null || world.m_uid != stamp.World) return 0;

            Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks = CurrentChunks();
            int restored = 0;
            foreach ((Vector2Int cell, Heightmap.Biome previous) in stamp.Changes)
            {
                // Cells repainted since the stamp no longer hold its biome and are left alone.
                if (At(chunks, cell) != stamp.Biome) continue;
                // Undoing an erase adds cells back, so restoring stops once the cell cap is
                // reached.
                if (stamp.Biome == Heightmap.Biome.None && _cellCount >= MaxCells) continue;
                SetPaintedCell(stamp.World, cell, previous);
                // If no chunks existed at the start, they are fetched after the first write so
                // later checks see it.
                if (chunks == null) chunks = CurrentChunks();
                restored++;
            }
            _dirty |= restored > 0;
            return restored;
        }

        internal static bool Apply(Vector3 point, float radius, Heightmap.Biome biome)
        {
            World world = ZNet.instance == null ? null : ZNet.instance.GetWorld();
            // Nothing is painted without loaded save data, a world, or access to the area.
            if (_saved == null || world == null || !PrivateArea.CheckAccess(point, radius, false, false)) return false;
            List<Heightmap> maps = new List<Heightmap>();
            Heightmap.FindHeightmap(point, radius + 1f, maps);
            if (maps.Count == 0)
                return false;
            Dictionary<Vector2Int, Dictionary<Vector2Int, Heightmap.Biome>> chunks = CurrentChunks();
            List<Vector2Int> cells = new List<Vector2Int>();
            int additions = 0;
            float radiusSqr = radius * radius;
            // Visits integer points inside the circle. Example: point (10.5, 3.2) with radius 1
            // checks x 10–11 and z 3–4, and all four pass the distance test.
            for (int z = Mathf.CeilToInt(point.z - radius); z <= Mathf.FloorToInt(point.z + radius); z++)
            for (int x = Mathf.CeilToInt(point.x - radius); x <= Mathf.FloorToInt(point.x + radius); x++)
            {
                float dx = x - point.x, dz = z - point.z;
                if (dx * dx + dz * dz > radiusSqr) continue;
                // One point without a heightmap aborts the whole stroke before anything is
                // written.
                if (Heightmap.FindHeightmap(new Vector3(x, point.y, z)) == null) return false;
                Vector2Int cell = new Vector2Int(x, z);
                // Only currently empty cells count toward the cap, and the cap is only checked
                // when painting a real biome.
                if (At(chunks, cell) == Heightmap.Biome.None) additions++;
                cells.Add(cell);
            }
            if (biome != Heightmap.Biome.None)
            {
                if (_cellCount + additions > MaxCells) return false;
                List<TerrainComp> compilers = new List<TerrainComp>();
                foreach (Heightmap map in maps)
                {
                    TerrainComp compiler = map.GetAndCreateTerrainCompiler();
                    ZNetView view = compiler != null ? compiler.GetComponent<ZNetView>() : null;
                    // Every touched terrain compiler must be owned by this client, or the stroke
                    // is refused before any terrain change.
                    if (view == null || !view.IsValid() || !view.IsOwner()) return false;
                    compilers.Add(compiler);
                }
                TerrainOp.Settings settings = new TerrainOp.Settings
                {
                    m_paintCleared = true,
                    m_paintType = TerrainModifier.PaintType.Reset,
                    m_paintRadius = radius, m_paintStrength = 1f, m_paintExp = 0f
                };
                // The flag is set only while the reset operations run and is restored in finally
                // even if one throws.
                bool previous = Plugin.OwnTerrainOperation;
                try
                {
                    Plugin.OwnTerrainOperation = true;
                    foreach (TerrainComp compiler in compilers) TerrainOperation.Invoke(compiler, new object[] { point, Vector3.forward, settings });
                }
                finally { Plugin.OwnTerrainOperation = previous; }
            }
            foreach (Vector2Int cell in cells)
                SetPaintedCell(world.m_uid, cell, biome);
            // Publishes at once instead of waiting for the next poll.
            UpdateNetworkCover(true);
            // A failed save is logged and left dirty for the next flush to retry; the paint still
            // counts as applied.
            try { Save(); }
            catch (Exception ex) { _dirty = true; Debug.LogWarning("[DevTool cultivator] Could not save ground cover: " + ex.Message); }
            // Redraws the heightmaps and grass around the stroke so the new cover shows.
            foreach (Heightmap map in maps) map.Poke(1, false);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(point, radius + 1f);
            return true;
        }
    }
}
