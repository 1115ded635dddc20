using System.Collections.Generic;
using System.Linq;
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
