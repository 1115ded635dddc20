using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ValheimCheatMenu.Tests;

public class BuildingEditTests
{
    private static BuildingBlueprint Blueprint(string name, params float[][] values) => new()
    {
        Id = Guid.NewGuid().ToString("N"), Name = name,
        Pieces = values.Select(v => new BlueprintPiece { Prefab = "woodwall", Values = v }).ToList()
    };

    private static float[] At(float x, float y, float z, float health = 1f) => new[] { x, y, z, 0f, 0f, 0f, 1f, 1f, 1f, 1f, health };

    [Fact]
    public void OffsetLimitsAreFiftyMetresAndHalfATurn()
    {
        Assert.True(BuildingEditRules.AllowedOffset(50, -50, 50, -180));
        Assert.False(BuildingEditRules.AllowedOffset(60, 0, 0, 0));
        Assert.False(BuildingEditRules.AllowedOffset(0, -50.01, 0, 0));
        Assert.False(BuildingEditRules.AllowedOffset(0, 0, 0, 180.5));
        Assert.False(BuildingEditRules.AllowedOffset(double.NaN, 0, 0, 0));
        Assert.False(BuildingEditRules.AllowedOffset(0, 0, double.PositiveInfinity, 0));
    }

    [Fact]
    public void TransformTurnsAroundThePivotThenOffsets()
    {
        // 90° turns +x into −z, as a piece's own yaw does; the height only takes the offset.
        EditPoint p = BuildingEditRules.Transform(new EditPoint(4, 1, 0), new EditPoint(2, 5, 0), new EditPoint(2, 0.5, 1), 90);
        Assert.Equal(4, p.X, 6);
        Assert.Equal(1.5, p.Y, 6);
        Assert.Equal(-1, p.Z, 6);
        EditPoint back = BuildingEditRules.Transform(new EditPoint(3, 0, 7), new EditPoint(1, 0, 1), default, -90);
        Assert.Equal(-5, back.X, 6);
        Assert.Equal(3, back.Z, 6);
    }

    [Fact]
    public void HealthKeepsItsShare()
    {
        Assert.Equal(200f, BuildingEditRules.HealthFor(150f, 300f, 400f), 3);
        Assert.Equal(400f, BuildingEditRules.HealthFor(900f, 300f, 400f), 3);
        Assert.Equal(400f, BuildingEditRules.HealthFor(150f, 0f, 400f), 3);
        Assert.Equal(400f, BuildingEditRules.HealthFor(float.NaN, 300f, 400f), 3);
    }

    [Fact]
    public void OnlyPieceScriptsCountAsStatic()
    {
        Assert.True(BuildingEditRules.StaticComponent("WearNTear", "assembly_valheim", true, false));
        Assert.True(BuildingEditRules.StaticComponent("UnityEngine.LODGroup", "UnityEngine.CoreModule", false, false));
        Assert.False(BuildingEditRules.StaticComponent("Door", "assembly_valheim", true, false));
        Assert.True(BuildingEditRules.StaticComponent("Door", "assembly_valheim", true, true));
        Assert.False(BuildingEditRules.StaticComponent("Container", "assembly_valheim", true, true));
        Assert.False(BuildingEditRules.StaticComponent("Piece", "SomeMod", false, false));
    }

    [Fact]
    public void BlueprintLibraryRoundTripsExactly()
    {
        BuildingBlueprint first = Blueprint("Дом | ворота; 1/2, a%b", At(0.1f, 0f, -3.3333333f, 0.37f), At(-199.9f, 12.5f, 4f));
        first.Pieces[1].Values[3] = 0.6f; first.Pieces[1].Values[6] = 0.8f; first.Pieces[1].Values[8] = 2.5f;
        List<BuildingBlueprint> read = BlueprintCodec.Read(BlueprintCodec.Write(new[] { first, Blueprint("B", At(1, 2, 3)) }));
        Assert.Equal(2, read.Count);
        Assert.Equal(first.Id, read[0].Id);
        Assert.Equal(first.Name, read[0].Name);
        Assert.Equal(first.Pieces.SelectMany(p => p.Values), read[0].Pieces.SelectMany(p => p.Values));
        Assert.Empty(BlueprintCodec.Read(BlueprintCodec.Write(new BuildingBlueprint[0])));
        Assert.Throws<InvalidOperationException>(() => BlueprintCodec.Write(new[] { Blueprint("", At(0, 0, 0)) }));
    }

    [Fact]
    public void BadBlueprintEntriesAreSkipped()
    {
        string good = BlueprintCodec.Write(new[] { Blueprint("Good", At(0, 0, 0)) });
        string repeated = good.Replace("Good", "Second");
        string[] bad =
        {
            "", "garbage", "2" + good.Substring(1), good.Replace(",1,1,1,1,1", ",1,1,1,0,1"),
            good.Replace(",0,0,0,", ",NaN,0,0,"), good + "/woodwall,1", good.Replace("woodwall,0,", "woodwall,201,"),
            good.Replace("|Good|", "|Good|x|"), good.Replace("|Good|", "|\u0001|")
        };
        List<BuildingBlueprint> read = BlueprintCodec.Read(string.Join(";", bad) + ";" + good + ";" + repeated);
        Assert.Equal("Good", Assert.Single(read).Name);
        string many = string.Join(";", Enumerable.Range(0, 35).Select(i => BlueprintCodec.Write(new[] { Blueprint("N" + i, At(i, 0, 0)) })));
        Assert.Equal(30, BlueprintCodec.Read(many).Count);
    }

    private static readonly GeneratorModule Floor = new() { Width = 2, Depth = 2, CenterX = 0, CenterZ = 0, BottomY = 0 };
    private static readonly GeneratorModule Wall = new() { Width = 2, Height = 2, CenterX = 0, CenterZ = 0, BottomY = 0 };
    private static readonly GeneratorModule Half = new() { Width = 2, Height = 1, BottomY = -0.5f };

    [Fact]
    public void WallWithDoorwayLeavesTheMiddleColumnOut()
    {
        List<BlueprintPiece> wall = BuildingGeneratorRules.Generate(1, 3, 2, true, "woodwall", Wall);
        Assert.Equal(5, wall.Count);
        Assert.DoesNotContain(wall, p => p.Values[0] == 0f && p.Values[1] == 0f);
        Assert.Contains(wall, p => p.Values[0] == 0f && p.Values[1] == 2f);
        Assert.Equal(new[] { -2f, 2f }, wall.Select(p => p.Values[0]).Distinct().Where(x => x != 0).OrderBy(x => x));
        // Half-height rows: the doorway takes two rows, and the box bottom sits on the origin.
        List<BlueprintPiece> low = BuildingGeneratorRules.Generate(1, 2, 3, true, "stone_wall_2x1", Half);
        Assert.Equal(4, low.Count);
        Assert.Equal(0.5f, low.Min(p => p.Values[1]));
        Assert.Throws<InvalidOperationException>(() => BuildingGeneratorRules.Generate(1, 1, 2, true, "woodwall", Wall));
        Assert.Throws<InvalidOperationException>(() => BuildingGeneratorRules.Generate(1, 3, 1, true, "stone_wall_2x1", Half));
        Assert.Throws<InvalidOperationException>(() => BuildingGeneratorRules.Generate(0, 21, 1, false, "wood_floor", Floor));
        Assert.Throws<InvalidOperationException>(() => BuildingGeneratorRules.Generate(0, 2, 2, false, "wood_floor", default));
    }

    [Fact]
    public void StairSectionsChainFromTheirSnaps()
    {
        // Snaps of one section: bottom edge at z −1, top edge 2 m higher at z +1.
        GeneratorModule stair = BuildingGeneratorRules.StairModule(new[] { -1f, 1f }.SelectMany(x => new[]
            { new BuildingGeneratorRules.Snap { X = x, Y = 0, Z = -1 }, new BuildingGeneratorRules.Snap { X = x, Y = 2, Z = 1 } }));
        Assert.True(stair.Valid(2));
        Assert.Equal(2f, stair.Rise);
        Assert.Equal(2f, stair.Depth);
        List<BlueprintPiece> flight = BuildingGeneratorRules.Generate(2, 1, 3, false, "wood_stair", stair);
        Assert.Equal(new[] { 0f, 2f, 4f }, flight.Select(p => p.Values[1]));
        Assert.Equal(new[] { -2f, 0f, 2f }, flight.Select(p => p.Values[2]));
        Assert.False(BuildingGeneratorRules.StairModule(new[] { new BuildingGeneratorRules.Snap() }).Valid(2));
    }

    [Theory]
    [InlineData(2, 5, true, true, 2, 2)]
    [InlineData(1, 4, false, true, 3, 5)]
    [InlineData(3, 1, true, false, 1, 1)]
    public void BridgeCountMatchesItsPieces(int across, int along, bool rails, bool supports, int layers, int interval)
    {
        List<BlueprintPiece> bridge = BridgeGeneratorRules.Generate(across, along, rails, supports, layers, interval,
            "wood_floor", Floor, "wood_wall_half", Half, "wood_pole", new GeneratorModule { Height = 1, BottomY = -0.5f });
        Assert.Equal(BridgeGeneratorRules.Count(across, along, rails, supports, layers, interval), bridge.Count);
        Assert.Equal(supports ? layers : 0f, bridge.Where(p => p.Prefab == "wood_floor").Min(p => p.Values[1]), 4);
        Assert.Equal(bridge.Count, bridge.Select(p => (p.Values[0], p.Values[1], p.Values[2])).Distinct().Count());
    }

    [Fact]
    public void TowerHasWallsSlabsEntranceAndAStairwell()
    {
        GeneratorModule stair = new() { Width = 2, Depth = 2, Height = 2, Rise = 2 };
        TowerPlan plan = new() { Width = 3, Depth = 3, Floors = 2, Slabs = true, Stairs = true, Entrance = true,
            FloorName = "wood_floor", Floor = Floor, WallName = "woodwall", Wall = Wall, StairName = "wood_stair", Stair = stair };
        List<BlueprintPiece> tower = TowerGeneratorRules.Generate(plan);
        // Slabs at 0, 4 and 8 m less a 2-cell well at 4 m; 12 walls a row, 4 rows, less the
        // entrance column of one row (a 2 m wall reaches 2 m); one flight of two sections.
        Assert.Equal(9 + 7 + 9 + 48 - 1 + 2, tower.Count);
        Assert.Equal(tower.Count, TowerGeneratorRules.Count(plan));
        Assert.Equal(tower.Count, tower.Select(p => (p.Prefab, p.Values[0], p.Values[1], p.Values[2], p.Values[4])).Distinct().Count());
        Assert.True(new BuildingBlueprint { Id = Guid.NewGuid().ToString("N"), Name = "T", Pieces = tower }.Valid());
        plan.Depth = 2;
        Assert.Throws<InvalidOperationException>(() => TowerGeneratorRules.Generate(plan));
        plan.Depth = 3; plan.Wall = new GeneratorModule { Width = 4, Height = 2 };
        Assert.Throws<InvalidOperationException>(() => TowerGeneratorRules.Generate(plan));
    }
}
