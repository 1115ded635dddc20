/*
 * Tests whether a point lies inside a box given by two corners.
 */
namespace ValheimCheatMenu
{
internal static class WorldBuildRules
{
    /// <summary>
    /// Corner order is free: (5,0,5) and (0,2,0) span x and z 0–5, y 0–2; edges count.
    /// </summary>
    internal static bool Contains(double x, double y, double z, double ax, double ay, double az, double bx, double by, double bz) =>
        BuildingEditRules.Finite(x) && BuildingEditRules.Finite(y) && BuildingEditRules.Finite(z) &&
        x >= System.Math.Min(ax, bx) && x <= System.Math.Max(ax, bx) &&
        y >= System.Math.Min(ay, by) && y <= System.Math.Max(ay, by) &&
        z >= System.Math.Min(az, bz) && z <= System.Math.Max(az, bz);
}
}
