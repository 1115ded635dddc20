using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ValheimCheatMenu.Tests;

public class HammerPlanTests
{
    private static ItemDrop.ItemData Item(string name, int stack, int x = 0, int y = 0, int max = 50, int quality = 1) =>
        new ItemDrop.ItemData { m_stack = stack, m_quality = quality, m_gridPos = new Vector2i(x, y), m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = max } };

    [Fact]
    public void RefundTopsUpStacksThenFillsFreeCellsInRowOrder()
    {
        var wood = Item("wood", 45, 0, 0);
        var stone = Item("stone", 3, 1, 0);
        var resources = new List<ItemDrop.ItemData> { wood, stone };
        // Two spent entries of the same item must not plan the same room twice.
        Assert.True(HammerRefund.TryPlan(resources, 3, 2, new List<ItemDrop.ItemData> { Item("wood", 3), Item("wood", 4) }, out var use, out var stacks));
        Assert.Equal(5, use[wood]);
        Assert.Single(use);
        Assert.Equal((2, 2, 0), (stacks.Single().m_stack, stacks[0].m_gridPos.x, stacks[0].m_gridPos.y));
        Assert.Equal(45, wood.m_stack);
        Assert.Equal(2, resources.Count);
    }

    [Fact]
    public void RefundSplitsLargeAmountsAndSkipsOtherQualities()
    {
        var better = Item("wood", 10, 0, 0, quality: 2);
        Assert.True(HammerRefund.TryPlan(new List<ItemDrop.ItemData> { better }, 4, 1, new List<ItemDrop.ItemData> { Item("wood", 120) }, out var use, out var stacks));
        Assert.Empty(use);
        Assert.Equal(new[] { 50, 50, 20 }, stacks.Select(s => s.m_stack));
        Assert.Equal(new[] { 1, 2, 3 }, stacks.Select(s => s.m_gridPos.x));
    }

    [Fact]
    public void RefundFailsWhenTheGridIsFull()
    {
        var resources = new List<ItemDrop.ItemData> { Item("wood", 49, 0, 0), Item("stone", 1, 1, 0) };
        Assert.False(HammerRefund.TryPlan(resources, 2, 1, new List<ItemDrop.ItemData> { Item("wood", 2) }, out _, out _));
        Assert.True(HammerRefund.TryPlan(resources, 2, 1, new List<ItemDrop.ItemData> { Item("wood", 1) }, out _, out _));
    }

    [Fact]
    public void RemovalCostTakesFromSeveralStacksAndFailsWhenShort()
    {
        var a = Item("wood", 5);
        var b = Item("wood", 3, 1);
        var resources = new List<ItemDrop.ItemData> { Item("stone", 9, 2), a, b };
        Assert.True(HammerRemovalCost.TryPlan(resources, new List<ItemDrop.ItemData> { Item("wood", 4), Item("wood", 4) }, out var plan));
        Assert.Equal((5, 3, 2), (plan[a], plan[b], plan.Count));
        Assert.False(HammerRemovalCost.TryPlan(resources, new List<ItemDrop.ItemData> { Item("wood", 5), Item("wood", 4) }, out _));
        Assert.False(HammerRemovalCost.TryPlan(resources, new List<ItemDrop.ItemData> { Item("stone", 1, quality: 3) }, out _));
    }
}

public class HammerJobTests
{
    private static Host.HostSession WithHammer()
    {
        var s = new Host.HostSession();
        s.Run("equip Hammer"); s.Run("piece woodwall");
        return s;
    }

    // The game camera follows its new heading behind the player, so aiming settles over a few frames.
    private static void Aim(Host.HostSession s, string point) { for (int i = 0; i < 3; i++) s.Run("aim " + point); }

    private static int Wood(Host.HostSession s) => s.World.Player.GetInventory().CountItems("$item_wood");

    private static int Walls() => Piece.GetAllPieces().Count(p => p != null && p.name.StartsWith("woodwall"));

    [Fact]
    public void UndoRemovesAPlacedPieceAndRefundsItsCost()
    {
        var s = WithHammer();
        int walls = Walls();
        Aim(s, "0 0 3");
        s.Run("key mouse0");
        Assert.Equal((walls + 1, 38), (Walls(), Wood(s)));
        s.Run("key ctrl+z");
        s.Run("frames 1");
        Assert.Equal((walls, 40), (Walls(), Wood(s)));
    }

    [Fact]
    public void UndoWaitsForRoomInTheInventory()
    {
        var s = WithHammer();
        Aim(s, "0 0 3");
        s.Run("key mouse0");
        Inventory bag = s.World.Player.GetInventory();
        bag.GetAllItems().First(i => i.m_shared.m_name == "$item_wood").m_stack = 50;
        while (bag.HaveEmptySlot()) bag.AddItem("Stone", 50, 1, 0, 0, "");
        int walls = Walls();
        s.Run("key ctrl+z");
        Assert.Equal((walls, 50), (Walls(), Wood(s)));
        bag.RemoveItem(bag.GetAllItems().Last());
        s.Run("key ctrl+z");
        s.Run("frames 1");
        Assert.Equal((walls - 1, 52), (Walls(), Wood(s)));
    }

    [Fact]
    public void UndoRebuildsARemovedPieceForItsDroppedCost()
    {
        var s = WithHammer();
        int walls = Walls();
        Aim(s, "6 1 4");
        s.Run("key mouse2");
        Assert.Equal(walls - 1, Walls());
        Assert.Contains("drop $item_wood x2", s.Run("world"));
        s.Run("key ctrl+z");
        Assert.Equal((walls, 38), (Walls(), Wood(s)));
        Assert.Contains(Piece.GetAllPieces(), p => p != null && p.name.StartsWith("woodwall") && p.transform.position == new Vector3(6, 0, 4));
    }

    [Fact]
    public void FlyingHammerBuildsFromTheCameraFarFromThePlayer()
    {
        var s = WithHammer();
        foreach (string line in new[] { "key F6", "click Молот в полёте", "click НАЧАТЬ СТРОЙКУ В ПОЛЁТЕ", "frames 2" }) s.Run(line);
        GameCamera.instance.transform.position = new Vector3(0, 3, 30);
        s.Run("mouse 960 540");
        s.Run("mouse 960 800");
        s.Run("key mouse0");
        Piece wall = Piece.GetAllPieces().Last(p => p != null && p.name.StartsWith("woodwall"));
        Assert.InRange(Vector3.Distance(wall.transform.position, s.World.Player.transform.position), 25f, 40f);
        Assert.Equal(38, Wood(s));
        s.Run("key ctrl+z");
        s.Run("frames 1");
        Assert.True(wall == null);
        Assert.Equal(40, Wood(s));
    }
}

public class TerrainJobTests
{
    /// <summary>The terrain page's world mode, the camera lifted and the cursor low on the screen, over the ground ahead.</summary>
    private static Host.HostSession Brush()
    {
        var s = new Host.HostSession();
        foreach (string line in new[] { "key F6", "click Ландшафт", "click НАЧАТЬ РАБОТУ В МИРЕ", "hold space 30", "mouse 960 900" }) s.Run(line);
        return s;
    }

    private static Vector3 UnderCursor()
    {
        Physics.Raycast(GameCamera.instance.GetCamera().ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 200f, LayerMask.GetMask("terrain"));
        return hit.point;
    }

    private static float Ground(Vector3 point) { Heightmap.FindHeightmap(point).GetWorldHeight(point, out float height); return height; }

    private static T Compiler<T>(Vector3 point, string field) =>
        (T)typeof(TerrainComp).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Heightmap.FindHeightmap(point).GetTerrainCompiler());

    private static Color32[] Colors(Vector3 point) =>
        ((Mesh)typeof(Heightmap).GetField("m_renderMesh", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Heightmap.FindHeightmap(point))).colors32;

    private static int Vertex(Vector3 point)
    {
        Heightmap map = Heightmap.FindHeightmap(point);
        map.WorldToVertex(point, out int x, out int y);
        return y * (map.m_width + 1) + x;
    }

    /// <summary>Picks a palette swatch (0-7 biomes, 8 cultivated, 9 paved, 10 native) and puts the cursor back.</summary>
    private static void Swatch(Host.HostSession s, int index)
    {
        Rect swatch = StubEngine.LastRepaint.Where(c => c.Kind == "Button" && c.Text == "").ElementAt(index).Rect;
        StubEngine.Click(swatch.center.x, swatch.center.y);
        s.Run("frames 2");
        s.Run("mouse 960 900");
    }

    [Fact]
    public void BrushRaisesLevelsToTheSampledHeightAndStopsAtAWard()
    {
        var s = Brush();
        Vector3 first = UnderCursor();
        s.Run("key mouse0");
        Assert.InRange(Ground(first), 0.1f, 0.5f);
        float sampled = UnderCursor().y;
        s.Run("key f");
        s.Run("click Выровнять");
        s.Run("mouse 960 760");
        Vector3 second = UnderCursor();
        s.Run("key mouse0");
        Assert.Equal(sampled, Ground(second), 3);

        GameObject ward = Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), second, Quaternion.identity);
        ward.GetComponent<Piece>().SetCreator(2002, default);
        ward.GetComponent<PrivateArea>().SetEnabled(true);
        s.Run("click Поднять");
        s.Run("mouse 960 760");
        s.Run("key mouse0");
        Assert.Equal(sampled, Ground(second), 3);
        Assert.Contains("Область защищена оберегом.", s.Run("screen"));
    }

    [Fact]
    public void PaintsPavedAndBiomeCoverThatComesBackAfterARestart()
    {
        var s = Brush();
        Vector3 point = UnderCursor();
        Swatch(s, 9);
        s.Run("key mouse0");
        Color paved = Compiler<Color[]>(point, "m_paintMask")[Vertex(point)];
        Assert.Equal(Heightmap.m_paintMaskPaved, new Color(paved.r, paved.g, paved.b, 1f));
        Swatch(s, 1);
        s.Run("key mouse0");
        s.Run("frames 2");
        Color32 forest = Heightmap.GetBiomeColor(Heightmap.Biome.BlackForest);
        Assert.Equal(forest, Colors(point)[Vertex(point)]);
        Assert.Contains("BiomeCover = 7001,", s.Run("config"));

        s.Restart();
        Heightmap.FindHeightmap(point).Poke(0, true);
        Assert.Equal(forest, Colors(point)[Vertex(point)]);
    }

    [Fact]
    public void OneUndoTakesBackAStrokeWhereTheTerrainStillHoldsIt()
    {
        var s = Brush();
        Vector3 point = UnderCursor();
        s.Run("hold mouse0 30");
        float[] level = Compiler<float[]>(point, "m_levelDelta");
        Assert.True(level[Vertex(point)] > 0.5f);
        // A later edit of one vertex by someone else survives the undo.
        level[Vertex(point)] = 3f;
        typeof(TerrainComp).GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Heightmap.FindHeightmap(point).GetTerrainCompiler(), new object[] { false });
        s.Run("key ctrl+z");
        Assert.Equal(3f, level[Vertex(point)]);
        Assert.Equal(1, level.Count(v => v != 0f));

        Swatch(s, 1);
        s.Run("key mouse0");
        s.Run("frames 1");
        Assert.Contains("BiomeCover = 7001,", s.Run("config"));
        s.Run("key ctrl+z");
        Assert.DoesNotContain("BiomeCover = 7001,", s.Run("config"));
    }

    [Fact]
    public void BiomeCoverIsSharedThroughTheTerrainObject()
    {
        var s = Brush();
        Vector3 point = UnderCursor();
        Swatch(s, 1);
        s.Run("key mouse0");
        s.Run("frames 1");
        // The zone's terrain object carries 64 x 64 cells from its corner; 2 is the second biome (black forest).
        ZDO zdo = Heightmap.FindHeightmap(point).GetTerrainCompiler().GetComponent<ZNetView>().GetZDO();
        int key = "ValheimCheatMenu.BiomeCover.v1".GetStableHashCode();
        Vector3 corner = ZoneSystem.GetZonePos(ZoneSystem.GetZone(point)) - new Vector3(32f, 0f, 32f);
        int Cell(Vector3 p) => (Mathf.RoundToInt(p.z) - (int)corner.z) * 64 + Mathf.RoundToInt(p.x) - (int)corner.x;
        byte[] shared = zdo.GetByteArray(key);
        Assert.Equal(2, shared[Cell(point)]);

        // Another player paints swamp (3) on a far cell of the same zone.
        Vector3 far = point + new Vector3(10f, 0f, 10f);
        byte[] remote = (byte[])shared.Clone();
        remote[Cell(far)] = 3;
        zdo.Set(key, remote);
        s.Run("frames 20");
        Assert.Equal(Heightmap.GetBiomeColor(Heightmap.Biome.Swamp), Colors(far)[Vertex(new Vector3(Mathf.Round(far.x), 0f, Mathf.Round(far.z)))]);
    }
}
