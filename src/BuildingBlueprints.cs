/*
 * Holds building blueprint data and the bounds checks that decide whether a loaded blueprint is
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimCheatMenu;

internal sealed class BlueprintPiece
{
    internal string Prefab;
    internal float[] Values;
    internal bool Valid()
    {
        // Each piece needs exactly 11 finite values. The first three must be within ±200. The
        // squared sum of values 3–6 must be within 0.002 of 1. Values 7–9 must lie in 0.05–10, and
        // value 10 in (0, 1].
        return !string.IsNullOrWhiteSpace(Prefab) && Prefab.Length <= 160 && Values != null && Values.Length == 11 && !Values.Any(v => !BuildingRules.Finite(v))
            && Values.Take(3).All(v => Math.Abs(v) <= 200f) && Values[7] >= .05f && Values[7] <= 10f && Values[8] >= .05f && Values[8] <= 10f && Values[9] >= .05f && Values[9] <= 10f
            && Values[10] > 0f && Values[10] <= 1f && Math.Abs(Values.Skip(3).Take(4).Sum(v => v * (double)v) - 1) < .002;
    }
}

internal sealed class BuildingBlueprint
{
    internal const int MaxPieces = 10000;
    internal string Id, Name;
    internal List<BlueprintPiece> Pieces = new();
    internal bool Valid()
    {
        // Id must parse as a 32-hex-digit "N" GUID. The name must be non-blank, at most 48
        // characters and free of control characters. There must be 1 to MaxPieces pieces, each
        // non-null and valid.
        return Guid.TryParseExact(Id, "N", out _) && !string.IsNullOrWhiteSpace(Name) && Name.Length <= 48 && !Name.Any(char.IsControl)
        && Pieces != null && Pieces.Count is >= 1 and <= MaxPieces && Pieces.All(p => p != null && p.Valid());
    }
}
