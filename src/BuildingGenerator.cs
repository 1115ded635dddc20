using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimCheatMenu;

/// <summary>
/// A piece's snap-point box in prefab-local space: Width along x, Depth along z, Height along y,
/// and for stairs the Rise and (signed) run Depth of one section.
/// </summary>
internal struct GeneratorModule
{
    internal float Width, Depth, Height, Rise, CenterX, CenterZ, BottomY;

    /// <summary>
    /// Shape 0 (floor) needs Width and Depth, 1 (wall) Width and Height, 2 (stairs) Width, Rise
    /// and a non-zero run. Every size must be finite and at most 50 m.
    /// </summary>
    internal bool Valid(int shape)
    {
        float[] all = { Width, Depth, Height, Rise, CenterX, CenterZ, BottomY };
        if (all.Any(v => !BuildingEditRules.Finite(v) || Math.Abs(v) > 50f)) return false;
        return shape switch
        {
            0 => Width > .01f && Depth > .01f,
            1 => Width > .01f && Height > .01f,
            2 => Width > .01f && Rise > .01f && Math.Abs(Depth) > .01f,
            _ => false
        };
    }
}

internal static class BuildingGeneratorRules
{
    internal struct Snap { internal float X, Y, Z; }

    /// <summary>
    /// One stair section climbs from its lowest snaps to its highest: Rise is the height between
    /// them and Depth the signed z run between their means, so sections chain top to bottom.
    /// </summary>
    internal static GeneratorModule StairModule(IEnumerable<Snap> snaps)
    {
        List<Snap> points = snaps.ToList();
        if (points.Count < 2) return default;
        float minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y), minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
        float minZ = points.Min(p => p.Z), maxZ = points.Max(p => p.Z);
        double bottomZ = points.Where(p => p.Y - minY < .05f).Average(p => p.Z), topZ = points.Where(p => maxY - p.Y < .05f).Average(p => p.Z);
        return new GeneratorModule { Width = maxX - minX, Height = maxY - minY, Rise = maxY - minY, Depth = (float)(topZ - bottomZ),
            CenterX = (maxX + minX) * .5f, CenterZ = (maxZ + minZ) * .5f, BottomY = minY };
    }

    /// <summary>
    /// A piece whose snap box has its bottom centre at (x, y, z) after turning by yaw degrees.
    /// Values: position, rotation, unit scale, full health.
    /// </summary>
    internal static BlueprintPiece Place(string prefab, GeneratorModule module, double x, double y, double z, double yaw = 0)
    {
        EditPoint box = BuildingEditRules.Transform(new EditPoint(module.CenterX, module.BottomY, module.CenterZ), default, default, yaw);
        double half = yaw * Math.PI / 360;
        return new BlueprintPiece { Prefab = prefab, Values = new[] { (float)(x - box.X), (float)(y - box.Y), (float)(z - box.Z),
            0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half), 1f, 1f, 1f, 1f } };
    }

    /// <summary>Centre of cell i of count cells of the given size, the row centred on 0.</summary>
    internal static double Cell(int i, int count, double size) => (i - (count - 1) * .5) * size;

    internal static void CheckSize(int value)
    {
        if (value < 1 || value > 20) throw new InvalidOperationException("Размер — от 1 до 20 модулей.");
    }

    /// <summary>
    /// Shape 0: across × along floor grid. Shape 1: a wall across modules wide and along rows
    /// high; the doorway leaves out the middle column up to 2 m. Shape 2: across stairs side by
    /// side, along sections each. The bottom centre of the result is the origin.
    /// </summary>
    internal static List<BlueprintPiece> Generate(int shape, int across, int along, bool doorway, string prefab, GeneratorModule module)
    {
        CheckSize(across); CheckSize(along);
        if (string.IsNullOrEmpty(prefab) || !module.Valid(shape)) throw new InvalidOperationException("Деталь генератора недоступна.");
        List<BlueprintPiece> pieces = new();
        int door = -1, doorRows = 0;
        if (shape == 1 && doorway)
        {
            if (across < 2) throw new InvalidOperationException("Для проёма нужна стена шириной хотя бы 2 модуля.");
            if (along * module.Height < 1.999f) throw new InvalidOperationException("Для дверного проёма нужна стена высотой хотя бы 2 м.");
            door = (across - 1) / 2;
            doorRows = Math.Min(along, (int)Math.Ceiling(2f / module.Height - .0001f));
        }
        for (int i = 0; i < across; i++)
            for (int j = 0; j < along; j++)
            {
                double x = Cell(i, across, module.Width);
                if (shape == 0) pieces.Add(Place(prefab, module, x, 0, Cell(j, along, module.Depth)));
                else if (shape == 1 && !(i == door && j < doorRows)) pieces.Add(Place(prefab, module, x, j * module.Height, 0));
                else if (shape == 2) pieces.Add(Place(prefab, module, x, j * module.Rise, Cell(j, along, module.Depth)));
            }
        return pieces;
    }
}

internal static class BridgeGeneratorRules
{
    /// <summary>Rows that get supports: every interval-th row and always the last one.</summary>
    private static IEnumerable<int> SupportRows(int along, int interval) =>
        Enumerable.Range(0, along).Where(j => j % Math.Max(1, interval) == 0 || j == along - 1);

    /// <summary>Deck across × along, a rail per row on both sides, supports layers high on both sides.</summary>
    internal static int Count(int across, int along, bool rails, bool supports, int layers, int interval) =>
        across * along + (rails ? 2 * along : 0) + (supports ? 2 * Math.Max(1, layers) * SupportRows(along, interval).Count() : 0);

    /// <summary>
    /// The bridge runs along z. With supports the origin is their foot and the deck lies on top of
    /// them; without, the origin is the deck. Rails turn 90° to run along the edges.
    /// </summary>
    internal static List<BlueprintPiece> Generate(int across, int along, bool rails, bool supports, int layers, int interval,
        string floorName, GeneratorModule floor, string railName, GeneratorModule rail, string supportName, GeneratorModule support)
    {
        BuildingGeneratorRules.CheckSize(across); BuildingGeneratorRules.CheckSize(along);
        if (string.IsNullOrEmpty(floorName) || !floor.Valid(0) || rails && (string.IsNullOrEmpty(railName) || !rail.Valid(1))
            || supports && (string.IsNullOrEmpty(supportName) || !BuildingEditRules.Finite(support.Height) || support.Height <= .01f))
            throw new InvalidOperationException("Деталь моста недоступна.");
        layers = Math.Max(1, layers);
        double deck = supports ? layers * support.Height : 0, edge = across * floor.Width * .5;
        List<BlueprintPiece> pieces = new();
        for (int j = 0; j < along; j++)
        {
            double z = BuildingGeneratorRules.Cell(j, along, floor.Depth);
            for (int i = 0; i < across; i++)
                pieces.Add(BuildingGeneratorRules.Place(floorName, floor, BuildingGeneratorRules.Cell(i, across, floor.Width), deck, z));
            if (rails)
                foreach (double x in new[] { -edge, edge })
                    pieces.Add(BuildingGeneratorRules.Place(railName, rail, x, deck, z, 90));
        }
        if (supports)
            foreach (int j in SupportRows(along, interval))
                foreach (double x in new[] { -edge, edge })
                    for (int k = 0; k < layers; k++)
                        pieces.Add(BuildingGeneratorRules.Place(supportName, support, x, k * support.Height, BuildingGeneratorRules.Cell(j, along, floor.Depth)));
        return pieces;
    }
}

internal sealed class TowerPlan
{
    internal int Width, Depth, Floors;
    internal bool Slabs, Stairs, Entrance;
    internal string FloorName, WallName, StairName;
    internal GeneratorModule Floor, Wall, Stair;
}

internal static class TowerGeneratorRules
{
    /// <summary>Wall rows per storey: as many as reach about 4 m.</summary>
    internal static int Rows(GeneratorModule wall) => Math.Max(1, (int)Math.Round(4f / wall.Height));

    /// <summary>Stair sections of one flight: as many as climb one storey.</summary>
    internal static int Sections(TowerPlan plan) => Math.Max(1, (int)Math.Round(Rows(plan.Wall) * plan.Wall.Height / plan.Stair.Rise));

    internal static int Count(TowerPlan plan) => Generate(plan).Count;

    /// <summary>
    /// A base of Width × Depth floor modules; walls around it, Floors storeys high; with Slabs a
    /// floor on every storey and a roof; the entrance leaves out the middle front wall module up
    /// to 2 m; stairs climb along the inner +x wall from the front, one flight per storey, and
    /// the slabs above them keep an opening. The origin is the bottom centre.
    /// </summary>
    internal static List<BlueprintPiece> Generate(TowerPlan plan)
    {
        BuildingGeneratorRules.CheckSize(plan.Width); BuildingGeneratorRules.CheckSize(plan.Depth);
        if (plan.Floors < 1 || plan.Floors > 5) throw new InvalidOperationException("Этажей — от 1 до 5.");
        if (string.IsNullOrEmpty(plan.FloorName) || !plan.Floor.Valid(0) || string.IsNullOrEmpty(plan.WallName) || !plan.Wall.Valid(1)
            || plan.Stairs && (string.IsNullOrEmpty(plan.StairName) || !plan.Stair.Valid(2)))
            throw new InvalidOperationException("Деталь башни недоступна.");
        GeneratorModule floor = plan.Floor, wall = plan.Wall, stair = plan.Stair;
        double width = plan.Width * floor.Width, depth = plan.Depth * floor.Depth;
        int front = (int)Math.Round(width / wall.Width), side = (int)Math.Round(depth / wall.Width), rows = Rows(wall);
        if (Math.Abs(front * wall.Width - width) > .01 || Math.Abs(side * wall.Width - depth) > .01)
            throw new InvalidOperationException("Размер основания должен быть кратен ширине стены.");
        double storey = rows * wall.Height;
        // The stairwell: x from the inner +x wall, z from the front wall, one flight long.
        int sections = plan.Stairs && plan.Floors > 1 ? Sections(plan) : 0;
        double run = sections * Math.Abs(stair.Depth), wellX = width * .5 - stair.Width, wellZ = -depth * .5 + run;
        if (sections > 0 && (stair.Width > width - floor.Width + .01 || run > depth - floor.Depth + .01))
            throw new InvalidOperationException("Основание мало для лестницы.");
        List<BlueprintPiece> pieces = new();
        for (int level = 0; level <= (plan.Slabs ? plan.Floors : 0); level++)
            for (int i = 0; i < plan.Width; i++)
                for (int j = 0; j < plan.Depth; j++)
                {
                    double x = BuildingGeneratorRules.Cell(i, plan.Width, floor.Width), z = BuildingGeneratorRules.Cell(j, plan.Depth, floor.Depth);
                    bool well = level > 0 && level < plan.Floors && sections > 0
                        && x + floor.Width * .5 > wellX + .01 && z - floor.Depth * .5 < wellZ - .01;
                    if (!well) pieces.Add(BuildingGeneratorRules.Place(plan.FloorName, floor, x, level * storey, z));
                }
        int doorRows = plan.Entrance ? Math.Min(rows, (int)Math.Ceiling(2f / wall.Height - .0001f)) : 0;
        for (int level = 0; level < plan.Floors; level++)
            for (int row = 0; row < rows; row++)
            {
                double y = level * storey + row * wall.Height;
                for (int i = 0; i < front; i++)
                {
                    double x = BuildingGeneratorRules.Cell(i, front, wall.Width);
                    if (!(level == 0 && row < doorRows && i == (front - 1) / 2)) pieces.Add(BuildingGeneratorRules.Place(plan.WallName, wall, x, y, -depth * .5));
                    pieces.Add(BuildingGeneratorRules.Place(plan.WallName, wall, x, y, depth * .5));
                }
                for (int i = 0; i < side; i++)
                    foreach (double x in new[] { -width * .5, width * .5 })
                        pieces.Add(BuildingGeneratorRules.Place(plan.WallName, wall, x, y, BuildingGeneratorRules.Cell(i, side, wall.Width), 90));
            }
        // A module running toward -z is turned around, so every flight climbs toward +z.
        double turn = stair.Depth < 0 ? 180 : 0;
        for (int level = 0; level + 1 < plan.Floors && sections > 0; level++)
            for (int s = 0; s < sections; s++)
                pieces.Add(BuildingGeneratorRules.Place(plan.StairName, stair, width * .5 - stair.Width * .5, level * storey + s * stair.Rise,
                    -depth * .5 + (s + .5) * Math.Abs(stair.Depth), turn));
        return pieces;
    }
}
