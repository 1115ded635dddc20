/*
 * Tests the building editor at two levels. First come the pure rules: offset limits, turning about
 * a pivot, health share, which components count as static, the blueprint text codec, and the wall,
 * stair, bridge and tower generators. Then scripted host sessions drive the menu by clicks and
 * keys and read the "world", "screen" and "config" text back. The scripted tests select pieces
 * through Selected and reach private plugin state by reflection through Field. They find spawned
 * pieces by prefab name through Pieces, and place things by moving the mouse through PointAt.
 * Labels are matched exactly as the menu shows them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ValheimCheatMenu.Tests;

public class BuildingEditTests
{
    /// <summary>
    /// Each call gets a fresh id ("N" gives 32 hex digits, no hyphens) and one woodwall piece per
    /// value array, so two blueprints never share an id unless a test makes them.
    /// </summary>
    private static BuildingBlueprint Blueprint(string name, params float[][] values) => new()
    {
        Id = Guid.NewGuid().ToString("N"), Name = name,
        Pieces = values.Select(v => new BlueprintPiece { Prefab = "woodwall", Values = v }).ToList()
    };

    /// <summary>
    /// Eleven values: x, y, z first (the generator tests read Values[0..2] as a position), then 0,
    /// 0, 0, 1, then four ones, with the health share last.
    /// </summary>
    private static float[] At(float x, float y, float z, float health = 1f) => new[] { x, y, z, 0f, 0f, 0f, 1f, 1f, 1f, 1f, health };

    [Fact]
    public void OffsetLimitsAreFiftyMetresAndHalfATurn()
    {
        // Bounds are inclusive: ±50 on the first three and ±180 on the fourth pass, while 60,
        // −50.01, 180.5, NaN and infinity each fail alone.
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
        // Trace: (4, 0) less the pivot's (2, 0) in x and z is (2, 0); turning 90° gives (0, −2);
        // adding the pivot back gives (2, −2), and the offset then gives (4, −1). The height is 1
        // + 0.5, and the pivot's y of 5 plays no part.
        Assert.Equal(4, p.X, 6);
        Assert.Equal(1.5, p.Y, 6);
        Assert.Equal(-1, p.Z, 6);
        // (3, 7) less (1, 1) is (2, 6); turning −90° gives (−6, 2); adding the pivot back gives
        // (−5, 3).
        EditPoint back = BuildingEditRules.Transform(new EditPoint(3, 0, 7), new EditPoint(1, 0, 1), default, -90);
        Assert.Equal(-5, back.X, 6);
        Assert.Equal(3, back.Z, 6);
    }

    [Fact]
    public void HealthKeepsItsShare()
    {
        // 150 of 300 is half, so half of 400 is 200. A current above the old maximum is capped at
        // full, and an old maximum of zero or a NaN current gives full health.
        Assert.Equal(200f, BuildingEditRules.HealthFor(150f, 300f, 400f), 3);
        Assert.Equal(400f, BuildingEditRules.HealthFor(900f, 300f, 400f), 3);
        Assert.Equal(400f, BuildingEditRules.HealthFor(150f, 0f, 400f), 3);
        Assert.Equal(400f, BuildingEditRules.HealthFor(float.NaN, 300f, 400f), 3);
    }

    [Fact]
    public void OnlyPieceScriptsCountAsStatic()
    {
        // Door counts only with the fourth flag set, Container not even then, and a Piece name
        // from another assembly never counts.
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
        // The name mixes Cyrillic with '|', ';', '/', ',' and '%', which the codec uses or may use
        // as separators, so they must survive the round trip. The values include 0.37 and
        // −3.3333333 so that floats must come back bit for bit.
        BuildingBlueprint first = Blueprint("Дом | ворота; 1/2, a%b", At(0.1f, 0f, -3.3333333f, 0.37f), At(-199.9f, 12.5f, 4f));
        // 0.6 and 0.8 at indices 3 and 6 keep the four values from index 3 at length 1 (0.36 +
        // 0.64).
        first.Pieces[1].Values[3] = 0.6f; first.Pieces[1].Values[6] = 0.8f; first.Pieces[1].Values[8] = 2.5f;
        List<BuildingBlueprint> read = BlueprintCodec.Read(BlueprintCodec.Write(new[] { first, Blueprint("B", At(1, 2, 3)) }));
        Assert.Equal(2, read.Count);
        Assert.Equal(first.Id, read[0].Id);
        Assert.Equal(first.Name, read[0].Name);
        Assert.Equal(first.Pieces.SelectMany(p => p.Values), read[0].Pieces.SelectMany(p => p.Values));
        // An empty list round-trips to empty, while a blueprint with an empty name makes Write
        // throw rather than write something Read would drop.
        Assert.Empty(BlueprintCodec.Read(BlueprintCodec.Write(new BuildingBlueprint[0])));
        Assert.Throws<InvalidOperationException>(() => BlueprintCodec.Write(new[] { Blueprint("", At(0, 0, 0)) }));
    }

    [Fact]
    public void BadBlueprintEntriesAreSkipped()
    {
        string good = BlueprintCodec.Write(new[] { Blueprint("Good", At(0, 0, 0)) });
        string repeated = good.Replace("Good", "Second");
        // Each string breaks one part of a good entry: empty, unparsable, first character changed,
        // a one at index 9 set to zero, a NaN position, a trailing two-value piece, x of 201, an
        // extra field after the name, and a control character in the name.
        string[] bad =
        {
            "", "garbage", "2" + good.Substring(1), good.Replace(",1,1,1,1,1", ",1,1,1,0,1"),
            good.Replace(",0,0,0,", ",NaN,0,0,"), good + "/woodwall,1", good.Replace("woodwall,0,", "woodwall,201,"),
            good.Replace("|Good|", "|Good|x|"), good.Replace("|Good|", "|\u0001|")
        };
        // "repeated" keeps Good's id under another name, so the single result shows the later copy
        // with a taken id is dropped and the first kept.
        List<BuildingBlueprint> read = BlueprintCodec.Read(string.Join(";", bad) + ";" + good + ";" + repeated);
        Assert.Equal("Good", Assert.Single(read).Name);
        string many = string.Join(";", Enumerable.Range(0, 35).Select(i => BlueprintCodec.Write(new[] { Blueprint("N" + i, At(i, 0, 0)) })));
        // 35 valid entries come back as 30, so Read keeps at most 30.
        Assert.Equal(30, BlueprintCodec.Read(many).Count);
    }

    /// <summary>
    /// Floor covers 2 × 2 cells, Wall is 2 wide and 2 high, and Half is 2 wide and 1 high with its
    /// box bottom 0.5 below its origin.
    /// </summary>
    private static readonly GeneratorModule Floor = new() { Width = 2, Depth = 2, CenterX = 0, CenterZ = 0, BottomY = 0 };
    private static readonly GeneratorModule Wall = new() { Width = 2, Height = 2, CenterX = 0, CenterZ = 0, BottomY = 0 };
    private static readonly GeneratorModule Half = new() { Width = 2, Height = 1, BottomY = -0.5f };

    [Fact]
    public void WallWithDoorwayLeavesTheMiddleColumnOut()
    {
        // 3 columns of width 2 at x −2, 0 and 2 times 2 rows at y 0 and 2 make 6 cells. The
        // doorway removes the middle cell at y 0, giving 5.
        List<BlueprintPiece> wall = BuildingGeneratorRules.Generate(1, 3, 2, true, "woodwall", Wall);
        Assert.Equal(5, wall.Count);
        Assert.DoesNotContain(wall, p => p.Values[0] == 0f && p.Values[1] == 0f);
        Assert.Contains(wall, p => p.Values[0] == 0f && p.Values[1] == 2f);
        Assert.Equal(new[] { -2f, 2f }, wall.Select(p => p.Values[0]).Distinct().Where(x => x != 0).OrderBy(x => x));
        // Half-height rows: the doorway takes two rows, and the box bottom sits on the origin.
        List<BlueprintPiece> low = BuildingGeneratorRules.Generate(1, 2, 3, true, "stone_wall_2x1", Half);
        // 2 columns × 3 rows of 1 m is 6, less the two rows the doorway needs, giving 4. Every
        // piece is lifted by 0.5 so the box bottom sits at 0.
        Assert.Equal(4, low.Count);
        Assert.Equal(0.5f, low.Min(p => p.Values[1]));
        // One column with a doorway, one half-height row with a doorway, 21 along and an
        // all-default module each throw.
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
        // The snaps span y 0 to 2 and z −1 to 1, hence Rise 2 and Depth 2. Three sections then
        // step 2 up and 2 forward each, centred so the middle one sits at z 0.
        Assert.True(stair.Valid(2));
        Assert.Equal(2f, stair.Rise);
        Assert.Equal(2f, stair.Depth);
        List<BlueprintPiece> flight = BuildingGeneratorRules.Generate(2, 1, 3, false, "wood_stair", stair);
        Assert.Equal(new[] { 0f, 2f, 4f }, flight.Select(p => p.Values[1]));
        Assert.Equal(new[] { -2f, 0f, 2f }, flight.Select(p => p.Values[2]));
        // A single snap at the origin spans nothing, so the module is not valid.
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
        // Count predicts the generated list for every row. With supports the lowest floor sits at
        // the number of layers in metres (one per 1 m pole), otherwise on 0, and no two pieces
        // share a position.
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
        // The distinct check includes Values[4], so two pieces may share a spot only if that value
        // differs.
        Assert.Equal(tower.Count, tower.Select(p => (p.Prefab, p.Values[0], p.Values[1], p.Values[2], p.Values[4])).Distinct().Count());
        Assert.True(new BuildingBlueprint { Id = Guid.NewGuid().ToString("N"), Name = "T", Pieces = tower }.Valid());
        // A depth of 2 and a wall 4 wide each make Generate throw.
        plan.Depth = 2;
        Assert.Throws<InvalidOperationException>(() => TowerGeneratorRules.Generate(plan));
        plan.Depth = 3; plan.Wall = new GeneratorModule { Width = 4, Height = 2 };
        Assert.Throws<InvalidOperationException>(() => TowerGeneratorRules.Generate(plan));
    }

    /// <summary>A host with the menu open and the named rows of the nearby list selected.</summary>
    private static Host.HostSession Selected(params string[] rows)
    {
        // F6 opens the menu; the list must be opened and refreshed before its rows exist to be
        // clicked.
        var s = new Host.HostSession();
        s.Run("key F6");
        s.Run("click Постройки рядом");
        s.Run("click ОБНОВИТЬ СПИСОК");
        foreach (string row in rows) s.Run("click " + row);
        return s;
    }

    private static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(target);

    /// <summary>
    /// Spawned copies carry the "(Clone)" suffix, which is stripped so they match their prefab
    /// name.
    /// </summary>
    private static Piece[] Pieces(string prefab) => Piece.GetAllPieces().Where(p => p != null && p.name.Replace("(Clone)", "") == prefab).ToArray();

    /// <summary>Puts the mouse over a world point, where the placement mode follows it.</summary>
    private static void PointAt(Host.HostSession s, Vector3 point)
    {
        Vector3 screen = GameCamera.instance.GetCamera().WorldToScreenPoint(point);
        // The mouse command gets Screen.height minus the camera's screen y, so its y is counted
        // from the other edge.
        s.Run(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", screen.x, Screen.height - screen.y));
    }

    [Fact]
    public void MoveAndRotateTheGroupAsOneUndoableEdit()
    {
        var s = Selected("Wood wall 1", "Wood wall 2", "Wood floor");
        s.Run("click Редактор построек");
        s.Run("click + 1"); s.Run("click + 1"); s.Run("click + 3"); s.Run("click 90°"); s.Run("click + 4");
        s.Run("click СОЗДАТЬ ПРЕДПРОСМОТР");
        s.Run("click ПРИМЕНИТЬ ИЗМЕНЕНИЯ");
        // Turned 90° about the centroid (7, 0, 4.67), then moved by (2, 0, 1).
        string world = s.Run("world");
        // Wall 1 at (6, 4) is (−1, −0.67) from the centroid; turning 90° gives (−0.67, 1), hence
        // (6.33, 5.67), and the move gives (8.33, 6.67).
        Assert.Contains("piece woodwall at (8.33, 0.00, 6.67) yaw 90 health 400/400", world);
        Assert.Contains("piece woodwall at (8.33, 0.00, 4.67) yaw 90", world);
        Assert.Contains("piece wood_floor at (10.33, 0.00, 5.67) yaw 90", world);
        // The transform and the network record must agree, so the edit reached the ZDO too.
        Assert.All(Pieces("woodwall"), p => Assert.Equal(p.transform.position, p.GetComponent<ZNetView>().GetZDO().GetPosition()));
        s.Run("key ctrl+z");
        world = s.Run("world");
        Assert.Contains("piece woodwall at (6.00, 0.00, 4.00) yaw 0", world);
        Assert.Contains("piece wood_floor at (7.00, 0.00, 6.00) yaw 0", world);

        // The text field is set directly to 60, past the ±50 limit, and the preview must then be
        // refused, leaving _editPreview null.
        typeof(Plugin).GetField("_editX", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(s.Plugin, "60");
        s.Run("click СОЗДАТЬ ПРЕДПРОСМОТР");
        Assert.StartsWith("Смещение: от −50 до 50 м", (string)Field(s.Plugin, "_editStatus"));
        Assert.Null(Field(s.Plugin, "_editPreview"));
    }

    [Fact]
    public void ReplaceKeepsPoseAndHealthShare()
    {
        var s = Selected("Wood wall 1", "Wood wall 2");
        // The wall at x 6 is set to 100 of 400, a quarter, so its stone replacement should get 250
        // of 1000 while the other keeps full health.
        Pieces("woodwall").First(p => p.transform.position.x == 6f).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 100f);
        s.Run("click Редактор построек");
        s.Run("click ЗАМЕНА ТИПА");
        s.Run("click Wood wall × 2");
        s.Run("frames 5");
        s.Run("click Поиск новой детали");
        s.Run("type stone_wall_2x1");
        s.Run("click Stone wall");
        s.Run("click СОЗДАТЬ ПРЕДПРОСМОТР");
        s.Run("click ПРИМЕНИТЬ ИЗМЕНЕНИЯ");
        string world = s.Run("world");
        Assert.Contains("piece stone_wall_2x1 at (6.00, 0.00, 4.00) yaw 0 health 250/1000", world);
        Assert.Contains("piece stone_wall_2x1 at (8.00, 0.00, 4.00) yaw 0 health 1000/1000", world);
        Assert.Empty(Pieces("woodwall"));
        // Every replacement carries creator 1001.
        Assert.All(Pieces("stone_wall_2x1"), p => Assert.Equal(1001L, p.GetCreator()));
        s.Run("click РЕДАКТИРОВАНИЕ");
        // Undo brings back the woodwall with its own 100/400, not a share recomputed from the
        // stone wall.
        s.Run("key ctrl+z");
        Assert.Contains("piece woodwall at (6.00, 0.00, 4.00) yaw 0 health 100/400", s.Run("world"));
        Assert.Empty(Pieces("stone_wall_2x1"));
    }

    [Fact]
    public void DeleteShowsAPreviewAndUndoRebuilds()
    {
        var s = Selected("Wood wall 1", "Wood wall 2", "Chest 1");
        s.Run("click Редактор построек");
        s.Run("click УДАЛЕНИЕ ГРУППЫ");
        s.Run("click ПРОВЕРИТЬ УДАЛЕНИЕ");
        // Two walls are removed and the chest is skipped.
        Assert.Contains("Будет удалено: 2. Пропущено: 1.", s.Run("screen"));
        s.Run("click УДАЛИТЬ 2 ДЕТАЛЕЙ");
        s.Run("frames 2");
        string world = s.Run("world");
        Assert.DoesNotContain("woodwall", world);
        // No "drop " line may appear, so removing the walls leaves nothing dropped in the world.
        Assert.DoesNotContain("drop ", world);
        s.Run("key ctrl+z");
        world = s.Run("world");
        Assert.Contains("piece woodwall at (6.00, 0.00, 4.00) yaw 0 health 400/400", world);
        Assert.Contains("piece woodwall at (8.00, 0.00, 4.00) yaw 0 health 400/400", world);
    }

    [Fact]
    public void AnotherPeersPoseMarkerMovesThePiece()
    {
        var s = new Host.HostSession();
        Piece pole = Pieces("wood_pole").Single();
        ZDO zdo = pole.GetComponent<ZNetView>().GetZDO();
        // The pole is handed to peer 777 and moved in its ZDO only.
        zdo.SetOwner(777);
        zdo.SetPosition(new Vector3(9, 0, 9));
        s.Run("frames 3");
        // After three frames the piece still stands at its old (9, 0, 6): a bare ZDO move does not
        // move it.
        Assert.Equal(new Vector3(9, 0, 6), pole.transform.position);
        // Only after the plugin's EditPoseKey is set on the ZDO does the piece take the ZDO
        // position, within 90 frames.
        zdo.Set((int)Field(s.Plugin, "EditPoseKey"), 1);
        s.Run("frames 90");
        Assert.Equal(new Vector3(9, 0, 9), pole.transform.position);
    }

    [Fact]
    public void LeavingTheCharacterDropsThePlacementPoint()
    {
        var s = new Host.HostSession();
        s.Run("key F6");
        s.Run("click Чертежи");
        s.Run("click ТОЧКА НА ЗЕМЛЕ");
        Assert.True((bool)Field(s.Plugin, "_blueprintHasAnchor"));
        // One frame without a local player must clear the anchor, and bringing the player back
        // must not restore it.
        Player.m_localPlayer = null;
        s.Run("frames 1");
        Player.m_localPlayer = s.World.Player;
        s.Run("frames 1");
        Assert.False((bool)Field(s.Plugin, "_blueprintHasAnchor"));
    }

    [Fact]
    public void BlueprintIsSavedOnceAndPlacedTurnedAfterARestart()
    {
        var s = Selected("Wood wall 1", "Wood wall 2", "Wood floor", "Wood pole");
        s.Run("click ЧЕРТЁЖ ИЗ ВЫДЕЛЕНИЯ");
        s.Run("click СОХРАНИТЬ КАК НОВЫЙ");
        // The second save reuses the same name and must be refused, leaving one blueprint in the
        // Blueprints config line.
        s.Run("click СОХРАНИТЬ КАК НОВЫЙ");
        Assert.Contains("Название уже занято", s.Run("screen"));
        Assert.Single(BlueprintCodec.Read(s.Run("config").Split('\n').First(l => l.StartsWith("Blueprints = "))["Blueprints = ".Length..]));

        var r = s.Restart();
        r.Run("key F6");
        r.Run("click Чертежи");
        r.Run("click Новый чертёж 1");
        for (int i = 0; i < 3; i++) r.Run("click ПОВОРОТ:");
        r.Run("click + 4");
        r.Run("click ПРЕДПРОСМОТР И РАЗМЕЩЕНИЕ");
        // The blueprint's origin is its bottom centre (7.5, 0, 5); 10 m east of it.
        PointAt(r, new Vector3(17.5f, 0, 5));
        r.Run("key Return");
        string world = r.Run("world");
        Assert.Contains("piece woodwall at (16.50, 0.00, 6.50) yaw 90 health 400/400", world);
        Assert.Contains("piece wood_pole at (18.50, 0.00, 3.50) yaw 90", world);
        // The four built pieces and the copy's four.
        Assert.Equal(8, Pieces("woodwall").Length + Pieces("wood_floor").Length + Pieces("wood_pole").Length);
    }

    [Fact]
    public void GeneratorPlacesAWallWithDoorwayAndATower()
    {
        var s = new Host.HostSession();
        s.Run("key F6");
        s.Run("click Генератор");
        s.Run("click Стена");
        s.Run("click Дверной проём");
        // 5 is the 3 × 2 wall less its doorway cell.
        Assert.Contains("Стена · деталей: 5 / 200", s.Run("screen"));
        s.Run("click ПРЕДПРОСМОТР В МИРЕ");
        PointAt(s, new Vector3(0, 0, 20));
        // The left mouse fixes the spot; a resumed placement keeps it.
        s.Run("key mouse0"); s.Run("key F6"); s.Run("click ПРОДОЛЖИТЬ РАЗМЕЩЕНИЕ");
        PointAt(s, new Vector3(0, 0, 40));
        s.Run("key Return");
        Assert.Equal(5, Pieces("woodwall").Count(p => p.transform.position.z > 19f));
        // No woodwall stands at the spot itself, where the doorway cell is.
        Assert.DoesNotContain(Pieces("woodwall"), p => p.transform.position == new Vector3(0, 0, 20));

        s.Run("click Башня");
        Assert.Contains("Башня · деталей: 74 / 200", s.Run("screen"));
        s.Run("click ПРЕДПРОСМОТР В МИРЕ");
        PointAt(s, new Vector3(-10, 0, 30));
        s.Run("key Return");
        Assert.Equal(2, Pieces("wood_stair").Length);
        // 47 is the 48 tower walls less the entrance column, and the 2 stairs are the single
        // flight.
        Assert.Equal(47, Pieces("woodwall").Count(p => p.transform.position.z > 25f));
    }
}
