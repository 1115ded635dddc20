/*
 * Draws the landscape-brush HUD and its surface palette, and paints ground cover with the brush.
 * Swatch icons are generated procedurally once and kept until DestroyTerrainSwatches frees them.
 * The palette switches the brush into paint mode and picks a surface index. When ApplyTerrainBrush
 * runs in that mode it calls PaintTerrainBrush, which writes the paint mask and optionally a biome
 * cover stamp into the same undo records. UndoTerrainMask restores the mask for UndoTerrain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;

public partial class Plugin
{
    private void DrawTerrainHud(Rect panel)
    {
        Rect inner = DrawHudPanel(panel, "КИСТЬ ЛАНДШАФТА", 1f);
        // The key list gets at most 224 pixels or 45% of the panel, and the scrolling controls
        // take the rest, never less than 30 pixels.
        Rect tools = new(inner.x, inner.y, inner.width, Mathf.Min(224f, inner.height * 0.45f));
        float keysBottom = DrawHudKeys(tools, WorldFlightKeys, TerrainBrushKeys, false) + 7f;
        Rect scroll = new(inner.x, keysBottom, inner.width, Mathf.Max(30f, inner.yMax - keysBottom));
        // Scroll content is 20 pixels narrower than the view to leave room for the vertical
        // scrollbar, and it is at least as tall as the view.
        _terrainHudScroll = GUI.BeginScrollView(scroll, _terrainHudScroll, new Rect(0f, 0f, scroll.width - 20f, Mathf.Max(scroll.height, TerrainControlsHeight)));
        DrawTerrainControls(scroll.width - 22f, true);
        GUI.EndScrollView();
    }

    private static string TerrainSurfaceName(int index)
    {
        // Surface indices below CultivatedSurface are rows of the biome table, followed by
        // cultivated, paved and, last, the native cover.
        if (index < CultivatedSurface)
        {
            (_, string russian, string english) = CultivatorBiomePaint.Biomes[index];
            return MenuLanguage.English ? english : russian;
        }
        if (index == CultivatedSurface) return MenuLanguage.Text("Культивируемая земля");
        if (index == PavedSurface) return MenuLanguage.Text("Каменистая дорожка");
        return MenuLanguage.Text("Родное покрытие");
    }

    private void EnsureTerrainSwatches()
    {
        // The icons are built once and reused until DestroyTerrainSwatches clears the array.
        if (_terrainSwatchIcons != null) return;
        _terrainSwatchIcons = new Texture2D[TerrainSwatches.Length];
        for (int swatchIndex = 0; swatchIndex < TerrainSwatches.Length; ++swatchIndex)
        {
            // Icons are 32 by 32 and hidden from scene saving and unloading, so they persist until
            // destroyed explicitly.
            Texture2D icon = new(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            icon.filterMode = FilterMode.Bilinear;
            icon.wrapMode = TextureWrapMode.Clamp;
            Color top = TerrainSwatches[swatchIndex];
            // The per-swatch seed makes each icon's noise and stones the same every time the icons
            // are rebuilt.
            System.Random random = new(swatchIndex + 271);
            Color32[] pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; ++y)
                for (int x = 0; x < 32; ++x)
                {
                    // Shade rises from 0.62 at the bottom row to about 0.92 at the top, plus up to
                    // 0.26 of random grain.
                    float shade = 0.62f + 0.3f * y / 32f + (float)random.NextDouble() * 0.26f;
                    if (swatchIndex == CultivatedSurface)
                        shade *= x % 7 < 3 ? 0.64f : 1.17f;
                    pixels[y * 32 + x] = new Color(top.r * shade, top.g * shade, top.b * shade);
                }
            // Every swatch except cultivated gets 26 highlight marks. Column 2..27 and row 1..23
            // keep every mark inside the 32 by 32 grid.
            for (int stone = 0; stone < 26 && swatchIndex != CultivatedSurface; ++stone)
            {
                int col = random.Next(2, 28);
                int row = random.Next(1, 24);
                if (swatchIndex == PavedSurface)
                {
                    Color highlight = Color.Lerp(top, Color.white, 0.14f + 0.2f * (float)random.NextDouble());
                    pixels[row * 32 + col] = highlight;
                    pixels[row * 32 + col + 1] = highlight;
                    pixels[(row + 1) * 32 + col] = highlight;
                }
                else
                {
                    // Other surfaces get diagonal streaks 3 to 7 pixels long that step one column
                    // right every three rows.
                    int length = random.Next(3, 8);
                    Color highlight = Color.Lerp(top, Color.white, 0.16f + 0.17f * (float)random.NextDouble());
                    for (int i = 0; i < length; ++i) pixels[(row + i) * 32 + col + i / 3] = highlight;
                }
            }
            icon.SetPixels32(pixels);
            // Apply with the second argument true makes the texture non-readable after upload.
            icon.Apply(false, true);
            _terrainSwatchIcons[swatchIndex] = icon;
        }
    }

    private float DrawTerrainPalette(float width, float y)
    {
        EnsureTerrainSwatches();
        BuildingText(new Rect(0f, y, width, 28f), "ПОКРАСКА ЗЕМЛИ");
        y += 30f;
        // Six swatches per row with five 5-pixel gaps. For example, width 300 gives (300-25)/6 ≈
        // 45.8, capped to 44, and start (300-264-25)/2 = 5.5 centres the row.
        float size = Mathf.Min(44f, (width - 25f) / 6f);
        float start = (width - 6f * size - 25f) * 0.5f;
        int hovered = -1;
        for (int index = 0; index < _terrainSwatchIcons.Length; ++index)
        {
            Rect swatch = new(start + index % 6 * (size + 5f), y + index / 6 * (size + 5f), size, size);
            if (WorldButton(swatch, "", _terrainMode == TerrainPaintMode && _terrainSurface == index))
            {
                _terrainMode = TerrainPaintMode;
                _terrainSurface = index;
                _terrainStatus = "Удерживай ЛКМ и веди кисть, чтобы покрасить землю.";
            }
            GUI.DrawTexture(InsetPageRect(swatch, 5f), _terrainSwatchIcons[index]);
            if (_terrainMode == TerrainPaintMode && _terrainSurface == index) DrawMenuOutline(InsetPageRect(swatch, 2f));
            if (swatch.Contains(Event.current.mousePosition)) hovered = index;
        }
        // The advance always assumes two swatch rows, whatever the number of icons.
        y += 2f * (size + 5f);
        // The label shows the hovered swatch first, then the selected surface while painting, then
        // a prompt.
        string name = hovered >= 0
            ? TerrainSurfaceName(hovered)
            : _terrainMode == TerrainPaintMode
                ? TerrainSurfaceName(_terrainSurface)
                : MenuLanguage.Text("Выбери покрытие");
        BuildingText(new Rect(0f, y, width, 27f), name);
        return y + 32f;
    }

    private void DestroyTerrainSwatches()
    {
        if (_terrainSwatchIcons == null) return;
        foreach (Texture2D icon in _terrainSwatchIcons) UnityEngine.Object.Destroy(icon);
        _terrainSwatchIcons = null;
    }

    private void PaintTerrainBrush(Vector3 point, List<TerrainUndo> records)
    {
        // Only biome surfaces carry a biome for the cover stamp; cultivated, paved and native
        // surfaces pass None.
        Heightmap.Biome biome = _terrainSurface < CultivatedSurface
            ? CultivatorBiomePaint.Biomes[_terrainSurface].Item1
            : Heightmap.Biome.None;
        CultivatorBiomePaint.BrushStamp biomeBrush;
        if (!CultivatorBiomePaint.TryPrepareBrushStamp(point, _terrainRadius, _terrainSquare,
            biome, out biomeBrush))
            throw new InvalidOperationException(
                MenuLanguage.Text("Не удалось записать покрытие биома."));

        // Cultivated and paved use the game's mask colours; every other surface, biomes included,
        // clears the mask.
        Color target = _terrainSurface == CultivatedSurface ? Heightmap.m_paintMaskCultivated : _terrainSurface == PavedSurface ? Heightmap.m_paintMaskPaved : Heightmap.m_paintMaskNothing;
        foreach (TerrainUndo record in records)
        {
            Color[] mask = (Color[])TerrainMask.GetValue(record.Compiler);
            bool[] modified = (bool[])TerrainMaskModified.GetValue(record.Compiler);
            Heightmap map = record.Map;
            int cells = map.m_width;
            int stride = cells + 1;
            // Every chunk is validated and all changes are collected before any is written, so an
            // unready chunk throws without leaving some chunks painted.
            if (mask == null || modified == null || mask.Length != stride * stride || mask.Length != modified.Length)
                throw new InvalidOperationException("Участок ещё не готов.");
            map.WorldToVertexMask(point, out int cx, out int cy);
            float scale = map.m_scale;
            int brushCells = Mathf.CeilToInt(_terrainRadius / scale);
            float radius2 = _terrainRadius * _terrainRadius;
            for (int y = Mathf.Max(0, cy - brushCells); y <= Mathf.Min(cells, cy + brushCells); ++y)
                for (int x = Mathf.Max(0, cx - brushCells); x <= Mathf.Min(cells, cx + brushCells); ++x)
                {
                    // Distances are measured in world units from the centre vertex: square mode
                    // compares the larger axis offset and circle mode the squared distance with
                    // the radius.
                    float dx = (x - cx) * scale, dy = (y - cy) * scale;
                    if (_terrainSquare ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) > _terrainRadius : dx * dx + dy * dy > radius2) continue;
                    int index = y * stride + x;
                    Color before = mask[index];
                    Color after = target;
                    // The mask's alpha channel is kept from the existing cell, so only the colour
                    // channels are repainted.
                    after.a = before.a;
                    // Cells that already hold the target colour are left out, so repainting the
                    // same spot records no changes.
                    if (!(before.Equals(after)))
                        record.Mask.Add(new TerrainMaskChange { Index = index, Before = before, After = after, BeforeModified = modified[index] });
                }
        }
        foreach (TerrainUndo record in records)
        {
            if (record.Mask.Count == 0) continue;
            Color[] mask = (Color[])TerrainMask.GetValue(record.Compiler);
            bool[] modified = (bool[])TerrainMaskModified.GetValue(record.Compiler);
            foreach (TerrainMaskChange entry in record.Mask) { mask[entry.Index] = entry.After; modified[entry.Index] = true; }
            // MaskApplied tells UndoTerrainMask that the recorded entries were actually written to
            // this chunk.
            record.MaskApplied = true;
            SaveTerrainEdit(record);
        }
        if (biomeBrush != null)
        {
            CultivatorBiomePaint.ApplyBrushStamp(biomeBrush);
            // The cover stamp spans the whole brush, so it is stored once on the first record
            // together with every map it touches, to be undone and redrawn as one unit.
            records[0].Cover = biomeBrush;
            records[0].CoverMaps = records.ConvertAll(record => record.Map);
            foreach (TerrainUndo record in records) record.Map.Poke(1, false);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(point, TerrainBrushBoundsRadius);
        }
    }

    private static int UndoTerrainMask(TerrainUndo record)
    {
        // Records whose mask was never written have nothing to restore.
        if (!record.MaskApplied) return 0;
        Color[] mask = (Color[])TerrainMask.GetValue(record.Compiler);
        bool[] modified = (bool[])TerrainMaskModified.GetValue(record.Compiler);
        int restored = 0;
        // An entry is restored only while the cell is still marked modified and still holds this
        // brush's colour, and it returns to its earlier modified flag.
        foreach (TerrainMaskChange entry in record.Mask)
            if (entry.Index < mask.Length && modified[entry.Index] && mask[entry.Index].Equals(entry.After)) { mask[entry.Index] = entry.Before; modified[entry.Index] = entry.BeforeModified; ++restored; }
        return restored;
    }
}
