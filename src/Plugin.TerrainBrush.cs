/*
 * Applies one dab of the landscape brush at a world point and keeps enough before and after data
 * to undo it. ApplyTerrainBrush checks the preconditions and snapshots every affected heightmap
 * into a TerrainUndo record. It then either hands the records to the paint path or runs the game's
 * terrain operation. Its finally block records the after values and appends the changed records to
 * the current stroke. UndoTerrain later walks those records backwards and restores only cells that
 * still hold the values this brush wrote, and SaveTerrainEdit persists each touched chunk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;

public partial class Plugin
{
    private void ApplyTerrainBrush(Vector3 point)
    {
        // Level mode (2) needs a target height sampled earlier with F; without one the brush does
        // nothing.
        if (_terrainMode == 2 && !_terrainHasLevel)
        {
            _terrainStatus = "Наведи мышь на землю и нажми F, чтобы взять высоту.";
            return;
        }
        bool paintMask = _terrainMode == TerrainPaintMode;
        if (!PrivateArea.CheckAccess(point, TerrainBrushBoundsRadius, false, false))
        {
            _terrainStatus = "Область защищена оберегом.";
            return;
        }
        // The whole brush footprint plus one metre must lie on loaded heightmaps. For example,
        // radius 4 gives inspect 5, so x and z each run over -5..5, an 11 by 11 grid; in circle
        // mode only points with x²+z² ≤ 25 are checked.
        float inspect = _terrainRadius + 1f;
        List<Heightmap> maps = [];
        Heightmap.FindHeightmap(point, inspect, maps);
        for (float z = -inspect; z <= inspect; z += 1f)
        {
            for (float x = -inspect; x <= inspect; x += 1f)
            {
                if ((_terrainSquare || x * x + z * z <= inspect * inspect) &&
                    Heightmap.FindHeightmap(point + new Vector3(x, 0f, z)) == null)
                {
                    _terrainStatus = "Часть кисти вне загруженной земли. Подойди ближе.";
                    return;
                }
            }
        }
        // current holds the records snapshotted for this dab, and active holds those that really
        // changed and will join the undo stroke.
        List<TerrainUndo> current = [], active = [];
        // The two global flags are saved here so the finally block can put them back even when the
        // operation throws.
        bool owned = OwnTerrainOperation;
        bool unbounded = TerrainBrushHeight.Unbounded;
        try
        {
            // Distinct guards against one heightmap being listed twice, which would snapshot and
            // edit the same chunk twice.
            foreach (Heightmap map in maps.Distinct())
            {
                TerrainComp comp = map.GetAndCreateTerrainCompiler();
                if (comp == null) throw new InvalidOperationException("Не удалось получить участок земли.");
                ZNetView terrainView = comp.GetComponent<ZNetView>();
                TerrainUndo record = new() { Compiler = comp, Map = map, Zdo = terrainView == null ? null : terrainView.GetZDO(), Point = point, BoundsRadius = TerrainBrushBoundsRadius };
                // Ownership is checked before anything is loaded or changed, so a refused chunk
                // aborts the dab with no partial writes.
                if (!TerrainAccess(record)) throw new InvalidOperationException("Участок принадлежит другому игроку или недоступен.");
                TerrainLoad.Invoke(comp, null);
                // Paint mode edits the paint mask, not heights, so no height snapshot is taken and
                // PaintTerrainBrush records its own mask changes.
                if (paintMask)
                {
                    current.Add(record);
                    continue;
                }
                float[] level = TerrainLevel.GetValue(comp) as float[];
                float[] smooth = TerrainSmooth.GetValue(comp) as float[];
                bool[] modified = TerrainModified.GetValue(comp) as bool[];
                // The three arrays are indexed in parallel by vertex, so they must exist and have
                // equal lengths before any index is read.
                if (level == null || smooth == null || modified == null || level.Length != smooth.Length || level.Length != modified.Length) throw new InvalidOperationException("Участок ещё не готов.");
                map.WorldToVertex(point, out int cx, out int cy);
                // The snapshot window is a square of cells vertices on each side of the centre
                // vertex. For example, radius 4 at scale 1 gives cells 4 and up to 9 by 9
                // vertices, clipped to the chunk edges.
                int cells = Mathf.CeilToInt(_terrainRadius / map.m_scale);
                // Vertices form a (width+1) by (width+1) grid, so with width 64 the vertex (x 3, y
                // 2) has index 2·65+3 = 133.
                int stride = map.m_width + 1;
                for (int y = Math.Max(0, cy - cells); y <= Math.Min(map.m_width, cy + cells); ++y)
                    for (int x = Math.Max(0, cx - cells); x <= Math.Min(map.m_width, cx + cells); ++x)
                    {
                        int index = y * stride + x;
                        record.Vertices.Add(new() { Index = index, BeforeLevel = level[index], BeforeSmooth = smooth[index], BeforeModified = modified[index] });
                    }
                current.Add(record);
            }
            if (current.Count == 0) throw new InvalidOperationException("Земля не загружена.");
            if (paintMask)
            {
                PaintTerrainBrush(point, current);
                _terrainStatus = TerrainSurfaceName(_terrainSurface) + ". " + MenuLanguage.Text("Ctrl+Z — отменить мазок.");
                return;
            }
            // Modes 0 and 1 raise and lower by the strength, so strength 0.5 in mode 1 gives a
            // delta of -0.5. Mode 2 levels to the sampled height and mode 3 smooths with the
            // strength as power.
            TerrainOp.Settings settings = new()
            {
                m_level = _terrainMode == 2,
                m_raise = _terrainMode <= 1,
                m_smooth = _terrainMode == 3,
                m_levelOffset = 0f,
                m_levelRadius = _terrainRadius,
                m_raiseRadius = _terrainRadius,
                m_raiseDelta = _terrainMode == 1 ? -_terrainStrength : _terrainStrength,
                m_raisePower = 1f,
                m_smoothRadius = _terrainRadius,
                m_smoothPower = _terrainStrength,
                m_square = _terrainSquare,
                m_paintCleared = false
            };
            Vector3 target = point;
            // In level mode the operation levels to the target point's height, so the sampled
            // level replaces the hit point's y.
            if (_terrainMode == 2) target.y = _terrainLevel;
            // Both flags stay on only for the duration of the invoke loop and are restored in
            // finally.
            OwnTerrainOperation = true;
            TerrainBrushHeight.Unbounded = true;
            foreach (TerrainUndo record in current)
                TerrainOperation.Invoke(record.Compiler, [target, Vector3.forward, settings]);
            _terrainStatus = _terrainNames[_terrainMode] + ": применено. Ctrl+Z — отменить.";
        }
        catch (Exception exception)
        {
            _terrainStatus = "Кисть: " + (exception.InnerException ?? exception).Message;
            Logger.LogWarning("[Terrain brush] " + exception);
        }
        finally
        {
            TerrainBrushHeight.Unbounded = unbounded;
            OwnTerrainOperation = owned;
            foreach (TerrainUndo record in current)
            {
                if (paintMask)
                {
                    if (record.ChangeCount > 0) active.Add(record);
                    continue;
                }
                float[] level = (float[])TerrainLevel.GetValue(record.Compiler);
                float[] smooth = (float[])TerrainSmooth.GetValue(record.Compiler);
                bool[] modified = (bool[])TerrainModified.GetValue(record.Compiler);
                foreach (TerrainVertex entry in record.Vertices)
                {
                    int index = entry.Index;
                    entry.AfterLevel = level[index];
                    entry.AfterSmooth = smooth[index];
                    entry.AfterModified = modified[index];
                }
                // Vertices the operation left untouched are dropped, so undo and its skipped count
                // cover only real changes.
                record.Vertices.RemoveAll(v => v.BeforeLevel == v.AfterLevel &&
                    v.BeforeSmooth == v.AfterSmooth && v.BeforeModified == v.AfterModified);
                if (record.Vertices.Count > 0) active.Add(record);
            }
            if (active.Count > 0)
            {
                _terrainStroke.AddRange(active);
                // Once the open stroke reaches 256 records it is closed early. The painting flag
                // is saved and put back so a held drag continues into a fresh stroke.
                if (_terrainStroke.Count >= 256)
                {
                    bool painting = _terrainPainting;
                    FinishTerrainStroke();
                    _terrainPainting = painting;
                }
            }
        }
    }

    /// <summary>
    /// Persists a chunk after a direct array edit: bumps the operation counter, stores the last
    /// edit point and radius, saves, then pokes the heightmap and resets the grass clutter so the
    /// change shows.
    /// </summary>
    private static void SaveTerrainEdit(TerrainUndo record)
    {
        TerrainOperations.SetValue(record.Compiler, (int)TerrainOperations.GetValue(record.Compiler) + 1);
        TerrainLastPoint.SetValue(record.Compiler, record.Point);
        TerrainLastRadius.SetValue(record.Compiler, record.BoundsRadius);
        TerrainSave.Invoke(record.Compiler, [false]);
        record.Map.Poke(1, false);
        if (ClutterSystem.instance != null)
            ClutterSystem.instance.ResetGrass(record.Point, record.BoundsRadius);
    }

    /// <summary>
    /// Records are undone newest first, so overlapping dabs within one stroke unwind in reverse
    /// order of application.
    /// </summary>
    private void UndoTerrain(List<TerrainUndo> records)
    {
        int restored = 0, skipped = 0;
        for (int r = records.Count - 1; r >= 0; --r)
        {
            TerrainUndo record = records[r];
            try
            {
                // A chunk that is no longer accessible counts all its changes as skipped and is
                // left unchanged.
                if (!TerrainAccess(record)) { skipped += record.ChangeCount; continue; }
                TerrainLoad.Invoke(record.Compiler, null);
                float[] level = (float[])TerrainLevel.GetValue(record.Compiler);
                float[] smooth = (float[])TerrainSmooth.GetValue(record.Compiler);
                bool[] modified = (bool[])TerrainModified.GetValue(record.Compiler);
                int recordRestored = UndoTerrainMask(record);
                restored += recordRestored;
                // Mask entries that were applied but not restored were changed by something else
                // since, so they count as skipped.
                if (record.MaskApplied) skipped += record.Mask.Count - recordRestored;
                foreach (TerrainVertex vertex in record.Vertices)
                {
                    int index = vertex.Index;
                    // A vertex is restored only if it still holds exactly the values this brush
                    // left. Anything edited afterwards is skipped instead of overwritten.
                    if (index >= level.Length || !TerrainUndoMatches(level[index], smooth[index], modified[index], vertex.AfterLevel, vertex.AfterSmooth, vertex.AfterModified)) { ++skipped; continue; }
                    level[index] = vertex.BeforeLevel;
                    smooth[index] = vertex.BeforeSmooth;
                    modified[index] = vertex.BeforeModified;
                    ++restored;
                    ++recordRestored;
                }
                // Biome cover is attached to only one record per paint dab, and restoring it pokes
                // every heightmap that dab covered.
                if (record.Cover != null)
                {
                    int coverRestored = CultivatorBiomePaint.UndoBrushStamp(record.Cover);
                    restored += coverRestored;
                    skipped += record.Cover.Changes.Count - coverRestored;
                    if (coverRestored > 0)
                    {
                        foreach (Heightmap map in record.CoverMaps)
                            if (map != null) map.Poke(1, false);
                        if (ClutterSystem.instance != null)
                            ClutterSystem.instance.ResetGrass(record.Point, record.BoundsRadius);
                    }
                }
                // recordRestored counts mask and vertex restores; cover restores are redrawn above
                // but do not trigger a save on their own.
                if (recordRestored > 0) SaveTerrainEdit(record);
            }
            catch (Exception exception)
            {
                CultivatorBiomePaint.FlushBrushChanges();
                Logger.LogWarning("[Terrain undo] " + exception);
                _terrainStatus = "Ошибка отмены: " + (exception.InnerException ?? exception).Message;
                return;
            }
        }
        CultivatorBiomePaint.FlushBrushChanges();
        _buildingStatus = _terrainStatus = "Отмена рельефа: точек " + restored + ". Пропущено изменённых или недоступных: " + skipped + ".";
    }

    /// <summary>
    /// Exact float equality is intended here, because the after values were copied from the same
    /// arrays and are compared unchanged.
    /// </summary>
    internal static bool TerrainUndoMatches(float level, float smooth, bool modified, float afterLevel, float afterSmooth, bool afterModified) =>
        level == afterLevel && smooth == afterSmooth && modified == afterModified;

}
