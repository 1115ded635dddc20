/*
 * Gathers the terrain brush state that Plugin shares across its parts: reflected handles on
 * TerrainComp's private height and paint arrays, its operation counters and its Load, Save and
 * DoOperation methods, then the swatch colours, the help rows for flying and brushing, and the
 * brush radius, strength, status text and undo list of the current stroke. The reflection handles
 * are static and resolved once, when the type is first initialised, so every Plugin instance
 * shares them. The mode names, brush settings and stroke list belong to each instance.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;

/// <summary>
/// State of the terrain brush: modes, swatches, keys, the open stroke and the terrain compiler's
/// private members it reads and writes.
/// </summary>
public partial class Plugin
{
    /// <summary>
    /// AccessTools.Field looks members up by name regardless of access and gives null when none
    /// matches, so a renamed game field shows up as a null handle here rather than as an exception
    /// at load.
    /// </summary>
    private static readonly FieldInfo TerrainLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
    private static readonly FieldInfo TerrainSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
    private static readonly FieldInfo TerrainModified = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
    private static readonly FieldInfo TerrainMask = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
    private static readonly FieldInfo TerrainMaskModified = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
    private static readonly FieldInfo TerrainOperations = AccessTools.Field(typeof(TerrainComp), "m_operations");
    private static readonly FieldInfo TerrainLastPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
    private static readonly FieldInfo TerrainLastRadius = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
    private static readonly MethodInfo TerrainLoad = AccessTools.Method(typeof(TerrainComp), "Load");
    /// <summary>
    /// Save is matched by its single bool parameter, so only that overload is bound.
    /// </summary>
    private static readonly MethodInfo TerrainSave = AccessTools.Method(typeof(TerrainComp), "Save", new[] { typeof(bool) });
    private static readonly MethodInfo TerrainOperation = AccessTools.Method(typeof(TerrainComp), "DoOperation");

    /// <summary>
    /// Swatch colours: 0-7 the biomes in CultivatorBiomePaint.Biomes order, 8 cultivated, 9 paved,
    /// 10 native cover.
    /// </summary>
    private static readonly Color[] TerrainSwatches =
    {
        new Color(0.42f, 0.62f, 0.25f), new Color(0.22f, 0.33f, 0.18f), new Color(0.36f, 0.31f, 0.2f),
        new Color(0.86f, 0.89f, 0.93f), new Color(0.78f, 0.7f, 0.36f), new Color(0.39f, 0.4f, 0.46f),
        new Color(0.45f, 0.19f, 0.13f), new Color(0.74f, 0.83f, 0.88f), new Color(0.43f, 0.29f, 0.17f),
        new Color(0.5f, 0.48f, 0.44f), new Color(0.34f, 0.47f, 0.26f),
    };

    /// <summary>
    /// Each row gives the key, then its label in Russian and in English.
    /// </summary>
    private static readonly HudKeyRow[] WorldFlightKeys =
    {
        new HudKeyRow("WASD", "Полёт камеры", "Fly the camera"),
        new HudKeyRow("Пробел / Ctrl", "Вверх / вниз", "Up / down"),
        new HudKeyRow("ПКМ", "Обзор мышью", "Look around"),
    };

    private static readonly HudKeyRow[] TerrainBrushKeys =
    {
        new HudKeyRow("ЛКМ", "Вести кисть", "Paint with the brush"),
        new HudKeyRow("Колесо", "Радиус кисти", "Brush radius"),
        new HudKeyRow("F", "Взять высоту", "Sample the height"),
        new HudKeyRow("Ctrl+Z", "Отменить мазок", "Undo the stroke"),
    };

    // Modes 0-3 have buttons. Mode 4 (paint) is chosen from the palette.
    private readonly string[] _terrainNames = { "Поднять", "Опустить", "Выровнять", "Сгладить" };
    private float _terrainRadius = 4f;
    private float _terrainStrength = 0.5f;
    private string _terrainStatus = "Выбери режим и начни работу в мире.";
    /// <summary>
    /// Being readonly, the same list object holds the undo records of every stroke this instance
    /// draws.
    /// </summary>
    private readonly List<TerrainUndo> _terrainStroke = new List<TerrainUndo>();
}
