/*
 * Cuts the menu theme atlas into three nine-slice surfaces and draws them as panels and button
 * backgrounds. It also builds the slider track texture and assembles the tower generator's plan
 * from the current settings. ReadThemeSurfaces must run before drawing, since DrawThemeSurface
 * does nothing while a surface is null. ThemeControlStyle draws a surface behind wide player
 * buttons and returns a text-only style so the button's own background does not paint over it. The
 * tower helpers look up wall and stair prefabs by material, and the stair module is cached per
 * prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;

public partial class Plugin
{
    private ThemeSurface ReadThemeSurface(Color32[] pixels, int stride, RectInt area, int corner)
    {
        ThemeSurface surface = new() { Width = area.width, Height = area.height, Corner = corner };
        // Boundaries split the area into corner, middle and corner strips along each axis, which
        // gives the nine slices.
        int[] xs = [0, corner, area.width - corner, area.width], ys = [0, corner, area.height - corner, area.height];
        for (int row = 0; row < 3; ++row)
            for (int column = 0; column < 3; ++column)
            {
                int width = xs[column + 1] - xs[column], height = ys[row + 1] - ys[row];
                Color32[] part = new Color32[width * height];
                for (int y = 0; y < height; ++y)
                    Array.Copy(pixels, (area.y + ys[row] + y) * stride + area.x + xs[column], part, y * width, width);
                Texture2D texture = new(width, height, TextureFormat.RGBA32, true) { name = "ValheimMenuSurfacePart" };
                texture.filterMode = FilterMode.Trilinear;
                // Mirror wrap lets the stretched middle slices tile with texture coordinates above
                // 1 without visible seams.
                texture.wrapMode = TextureWrapMode.Mirror;
                texture.SetPixels32(part);
                texture.Apply(true, true);
                _menuTextures.Add(texture);
                // Texture rows start at the bottom while GUI rects start at the top, so the slice
                // row is flipped and Parts index 0 is the top-left corner.
                surface.Parts[(2 - row) * 3 + column] = texture;
            }
        return surface;
    }

    private void ReadThemeSurfaces(Texture2D atlas)
    {
        Color32[] pixels = atlas.GetPixels32();
        int halfWidth = atlas.width / 2;
        // The top 49% of the atlas holds the panel (left half) and the off-state button (right
        // half); the bottom 51% holds the on-state button on the left.
        int bottomY = Mathf.RoundToInt(atlas.height * 0.51f);
        int topHeight = atlas.height - bottomY;
        // Corners are a sixth of the smaller top cell and at least 1 pixel. For example, a 512 by
        // 512 atlas gives bottomY 261, topHeight 251 and corner 41.
        int corner = Mathf.Max(1, Mathf.Min(halfWidth, topHeight) / 6);
        _panelSurface = ReadThemeSurface(pixels, atlas.width, new RectInt(0, bottomY, halfWidth, topHeight), corner);
        _offSurface = ReadThemeSurface(pixels, atlas.width, new RectInt(halfWidth, bottomY, atlas.width - halfWidth, topHeight), corner);
        _onSurface = ReadThemeSurface(pixels, atlas.width, new RectInt(0, 0, halfWidth, bottomY), corner);
    }

    /// <summary>
    /// The count is always odd, so mirrored tiling ends in the same orientation it starts and meets
    /// both edge slices cleanly. For example, available 100 and natural 30 give floor(1.67) = 1, so
    /// 3 repeats.
    /// </summary>
    internal static int ThemeMirrorRepeats(float available, float natural) =>
        1 + 2 * Mathf.Max(0, Mathf.FloorToInt(available / natural / 2f));

    private static void DrawThemeSurface(Rect rect, ThemeSurface surface, float preferredScale)
    {
        if (Event.current.type != EventType.Repaint || surface == null || rect.width <= 0f || rect.height <= 0f) return;
        // Scale is capped so each corner takes at most 42% of the smaller side. For example, a
        // 40-pixel-high rect with corner 41 allows 0.41, so a preferred 0.38 stands.
        float scale = Mathf.Min(preferredScale, Mathf.Min(rect.width, rect.height) * 0.42f / surface.Corner);
        float s = surface.Corner * scale;
        float fillWidth = rect.width - 2f * s, fillHeight = rect.height - 2f * s;
        int repeatX = ThemeMirrorRepeats(fillWidth, (surface.Width - 2 * surface.Corner) * scale), repeatY = ThemeMirrorRepeats(fillHeight, (surface.Height - 2 * surface.Corner) * scale);
        Color oldColor = GUI.color;
        // The surface takes the current GUI tint and background colour, and disabled controls are
        // drawn at 55% opacity.
        GUI.color = oldColor * GUI.backgroundColor * (GUI.enabled ? Color.white : new Color(1f, 1f, 1f, 0.55f));
        for (int row = 0; row < 3; ++row)
        {
            float y = row == 0 ? rect.y : row == 1 ? rect.y + s : rect.yMax - s;
            for (int column = 0; column < 3; ++column)
            {
                float x = column == 0 ? rect.x : column == 1 ? rect.x + s : rect.xMax - s;
                float width = column == 1 ? fillWidth : s, height = row == 1 ? fillHeight : s;
                GUI.DrawTextureWithTexCoords(new Rect(x, y, width, height), surface.Parts[row * 3 + column], new Rect(0f, 0f, column == 1 ? repeatX : 1, row == 1 ? repeatY : 1));
            }
        }
        GUI.color = oldColor;
    }

    private void DrawThemePanel(Rect rect) => DrawThemeSurface(rect, _panelSurface, 0.38f);

    private static GUIStyle ThemeTextOnly(GUIStyle source)
    {
        GUIStyle text = new(source);
        foreach (GUIStyleState state in MenuStyleStates(text)) state.background = null;
        return text;
    }

    private GUIStyle ThemeControlStyle(Rect rect, GUIStyle style)
    {
        // Only controls at least 2.1 times as wide as they are tall get the theme surface; others
        // keep their normal style.
        if (rect.width < 2.1f * rect.height || rect.height <= 0f) return style;
        Texture2D texture = style.normal.background;
        ThemeSurface surface = texture == _playerOnTexture ? _onSurface : texture == _playerOffTexture ? _offSurface : null;
        if (surface == null) return style;
        DrawThemeSurface(rect, surface, Mathf.Min(0.18f, rect.height / surface.Height));
        // The two player styles have prebuilt text-only copies; any other style gets a new one on
        // each call.
        if (style == _playerOffStyle) return _playerOffTextStyle;
        if (style == _playerOnStyle) return _playerOnTextStyle;
        return ThemeTextOnly(style);
    }

    private Texture2D MakeThemeTrack()
    {
        Texture2D track = new(1, 12, TextureFormat.RGBA32, false) { name = "ValheimMenuSliderTrack", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        Color[] pixels = new Color[12];
        for (int y = 0; y < pixels.Length; ++y)
            pixels[y] = y is 4 or 7 ? new Color(0.37f, 0.25f, 0.13f) :
                y is > 4 and < 7 ? new Color(0.1f, 0.075f, 0.05f) :
                    new Color(0.07f, 0.05f, 0.03f, 0f);
        track.SetPixels(pixels); track.Apply(false, true); _menuTextures.Add(track);
        return track;
    }

    private GameObject TowerPrefab(bool stair)
    {
        string name = stair
            ? _generatorMaterial == 0 ? "wood_stair" : "stone_stair"
            : _generatorMaterial == 0 ? "woodwall" : "stone_wall_4x2";
        GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
        if (!StaticBuilding(prefab, false))
            throw new InvalidOperationException("Недоступна деталь башни: " + name);
        return prefab;
    }

    private GeneratorModule TowerStairModule()
    {
        GameObject prefab = TowerPrefab(true);
        // The snap-point measurement is redone only when the material switches to a different
        // stair prefab.
        if (_towerStairPrefab == prefab) return _towerStairModule;
        List<Transform> points = [];
        prefab.GetComponent<Piece>().GetSnapPoints(points);
        // Snap points are converted into the prefab's local space so the module does not depend on
        // where the prefab sits.
        _towerStairModule = BuildingGeneratorRules.StairModule(points.Select(
            point => prefab.transform.InverseTransformPoint(point.position))
            .Select(point => new BuildingGeneratorRules.Snap { X = point.x, Y = point.y, Z = point.z }));
        _towerStairPrefab = prefab;
        return _towerStairModule;
    }

    private TowerPlan CurrentTowerPlan()
    {
        GameObject floorPrefab = GeneratorPrefab();
        GeneratorModule floorModule = MeasureGeneratorModule(floorPrefab);
        GameObject wallPrefab = TowerPrefab(false);
        // Stair fields are filled only when stairs are enabled, so a plan without stairs needs no
        // stair prefab.
        return new TowerPlan
        {
            Width = _generatorAcross,
            Depth = _generatorAlong,
            Floors = _towerFloors,
            Slabs = _towerSlabs,
            Stairs = _towerStairs,
            Entrance = _towerEntrance,
            FloorName = floorPrefab.name,
            Floor = floorModule,
            WallName = wallPrefab.name,
            Wall = BridgeModule(wallPrefab),
            StairName = _towerStairs ? TowerPrefab(true).name : null,
            Stair = _towerStairs ? TowerStairModule() : default
        };
    }
}
