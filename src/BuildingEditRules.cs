using System;
using System.Collections.Generic;

namespace ValheimCheatMenu;

/// <summary>A world point in double precision for the editor's pose arithmetic.</summary>
internal readonly struct EditPoint
{
    internal readonly double X, Y, Z;
    internal EditPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
}

internal static class BuildingEditRules
{
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Each offset axis lies within ±50 m and the yaw within ±180°; non-finite values fail.
    /// </summary>
    internal static bool AllowedOffset(double x, double y, double z, double yaw) =>
        Finite(x) && Finite(y) && Finite(z) && Finite(yaw) && Math.Abs(x) <= 50 && Math.Abs(y) <= 50 && Math.Abs(z) <= 50 && Math.Abs(yaw) <= 180;

    /// <summary>
    /// pivot + Ry(yaw)·(p − pivot) + offset, with the engine's yaw sense: 90° turns +Z into +X,
    /// the same turn that Quaternion.Euler(0, yaw, 0) gives a piece's rotation.
    /// </summary>
    internal static EditPoint Transform(EditPoint p, EditPoint pivot, EditPoint offset, double yaw)
    {
        double radians = yaw * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
        double x = p.X - pivot.X, z = p.Z - pivot.Z;
        return new EditPoint(pivot.X + cos * x + sin * z + offset.X, p.Y + offset.Y, pivot.Z - sin * x + cos * z + offset.Z);
    }

    /// <summary>
    /// Keeps the share of health: 150 of 300 becomes 200 of 400. A share above 1 is capped, and a
    /// source without a usable maximum gives the full new maximum.
    /// </summary>
    internal static float HealthFor(float health, float maximum, float newMaximum)
    {
        if (!Finite(health) || !Finite(maximum) || maximum <= 0f) return newMaximum;
        return Math.Clamp(health / maximum, 0f, 1f) * newMaximum;
    }

    private static readonly HashSet<string> StaticGameComponents = new() { "Piece", "WearNTear", "ZNetView" };

    /// <summary>
    /// Game scripts of a static piece are only its piece, wear and network view (and the door
    /// where doors are allowed). Engine scripts carry no game state; any other script may.
    /// </summary>
    internal static bool StaticComponent(string fullName, string assembly, bool isGame, bool door)
    {
        if (string.IsNullOrEmpty(fullName)) return false;
        if (fullName.StartsWith("UnityEngine.", StringComparison.Ordinal)) return true;
        return isGame && (StaticGameComponents.Contains(fullName) || door && fullName == "Door");
    }
}

/// <summary>One deletion batch, tied to the world, character and scene it was made in.</summary>
internal sealed class BuildingDeletion
{
    internal long World, Player;
    internal ZNetScene Scene;
    internal List<DeletedBuilding> Records = new();
    internal int Skipped;
}

internal sealed class DeletedBuilding
{
    internal Piece Original, Restored;
    internal ZDOID Id, RestoredId;
    internal ZDO Zdo;
    internal Plugin.EditState State;
    internal HashSet<ZDOID> ExistingAnchors = new();
    internal bool RestoredOnce;
}
