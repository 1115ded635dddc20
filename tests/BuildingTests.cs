using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ValheimCheatMenu.Tests;

public class BuildingRulesTests
{
    [Theory]
    [InlineData(7.5f, 10f, 2)]
    [InlineData(9.9f, 10f, 0)]
    [InlineData(12f, 10f, 0)]
    [InlineData(float.NaN, 10f, 0)]
    [InlineData(0f, float.PositiveInfinity, 0)]
    public void FuelRoomCountsWholeUnitsBelowTheMaximum(float level, float maximum, int room)
    {
        Assert.Equal(room, BuildingRules.FuelRoom(level, maximum));
    }

    [Fact]
    public void TransferFuelMovesWhatFitsAndRefundsAFailedWrite()
    {
        float level = 3f; int consumed = 0, refunded = 0;
        int moved = BuildingRules.TransferFuel(50, 10f, () => level, n => { consumed += n; return true; }, v => level = v, n => refunded += n);
        Assert.Equal((7, 7, 10f, 0), (moved, consumed, level, refunded));

        level = 3f;
        Assert.Equal(0, BuildingRules.TransferFuel(5, 10f, () => level, n => false, v => level = v, n => refunded += n));
        Assert.Equal(3f, level);

        Assert.Throws<InvalidOperationException>(() => BuildingRules.TransferFuel(2, 10f, () => 3f, n => true,
            v => throw new InvalidOperationException(), n => refunded += n));
        Assert.Equal(2, refunded);

        // A device that does not keep the written level gets nothing.
        Assert.Equal(0, BuildingRules.TransferFuel(4, 10f, () => 3f, n => true, v => { }, n => refunded += n));
        Assert.Equal(6, refunded);
    }

    [Fact]
    public void UndoHealthNeedsTheRepairedHealthStillInPlace()
    {
        Assert.True(BuildingRules.UndoHealth(100f, 300f, 300f, 300f));
        Assert.False(BuildingRules.UndoHealth(100f, 300f, 250f, 300f));
        Assert.False(BuildingRules.UndoHealth(300f, 300f, 300f, 300f));
        Assert.False(BuildingRules.UndoHealth(0f, 300f, 300f, 300f));
        Assert.False(BuildingRules.UndoHealth(100f, float.NaN, float.NaN, 300f));
    }

    [Fact]
    public void SameSlotAcceptsOnlyTheSamePartInPlace()
    {
        Assert.True(BaseRecoveryRules.SameSlot(true, 0.04f * 0.04f, 0.5f, 0f));
        Assert.False(BaseRecoveryRules.SameSlot(false, 0f, 0f, 0f));
        Assert.False(BaseRecoveryRules.SameSlot(true, 0.06f * 0.06f, 0f, 0f));
        Assert.False(BaseRecoveryRules.SameSlot(true, 0f, 2f, 0f));
        Assert.False(BaseRecoveryRules.SameSlot(true, 0f, 0f, 0.02f * 0.02f));
        Assert.False(BaseRecoveryRules.SameSlot(true, float.NaN, 0f, 0f));
    }
}

public class BaseSnapshotCodecTests
{
    internal static BaseSnapshot Snapshot(string name, int pieces = 2)
    {
        var s = new BaseSnapshot { World = -42L, Origin = new[] { 10.25f, 31f, -7.125f },
            Shape = new BuildingBlueprint { Id = Guid.NewGuid().ToString("N"), Name = name } };
        for (int i = 0; i < pieces; i++)
        {
            s.Shape.Pieces.Add(new BlueprintPiece { Prefab = "wood|wall;" + i, Values = new[] { i * 0.1f, 1f / 3f, -2f, 0f, 0.70710677f, 0f, 0.70710677f, 1f, 1f, 1f, 0.5f } });
            s.Data.Add(new BasePartData { User = 77L + i, Id = uint.MaxValue - (uint)i, State = "AQAAAA+/=" });
        }
        return s;
    }

    [Fact]
    public void RoundTripKeepsEverything()
    {
        var list = new List<BaseSnapshot> { Snapshot("Дом | у реки; 1"), Snapshot("B", 1) };
        var back = BaseSnapshotCodec.Read(BaseSnapshotCodec.Write(list));
        Assert.Equal(2, back.Count);
        Assert.Equal(list[0].Shape.Name, back[0].Shape.Name);
        Assert.Equal(list[0].Shape.Id, back[0].Shape.Id);
        Assert.Equal(list[0].World, back[0].World);
        Assert.Equal(list[0].Origin, back[0].Origin);
        Assert.Equal(list[0].Shape.Pieces[1].Prefab, back[0].Shape.Pieces[1].Prefab);
        Assert.Equal(list[0].Shape.Pieces[1].Values, back[0].Shape.Pieces[1].Values);
        Assert.Equal((list[0].Data[1].User, list[0].Data[1].Id, list[0].Data[1].State), (back[0].Data[1].User, back[0].Data[1].Id, back[0].Data[1].State));
    }

    [Fact]
    public void ReadSkipsBadEntriesAndDuplicatesAndStopsAtTen()
    {
        BaseSnapshot good = Snapshot("Good");
        string one = BaseSnapshotCodec.Write(new List<BaseSnapshot> { good });
        string text = string.Join(";", "garbage", one.Replace(",0.5,", ",1.5,"), one.Replace("1|", "2|"), one.Substring(0, one.Length - 20), one, one);
        Assert.Equal(new[] { good.Shape.Id }, BaseSnapshotCodec.Read(text).Select(s => s.Shape.Id));
        Assert.Empty(BaseSnapshotCodec.Read(null));
        var many = Enumerable.Range(0, 12).Select(i => Snapshot("N" + i, 1)).ToList();
        Assert.Equal(10, BaseSnapshotCodec.Read(BaseSnapshotCodec.Write(many)).Count);
        Assert.Throws<InvalidOperationException>(() => BaseSnapshotCodec.Write(new List<BaseSnapshot> { Snapshot("") }));
    }

    [Fact]
    public void ValidChecksNameLengthPieceLimitAndData()
    {
        Assert.True(Snapshot(new string('a', 48), 200).Valid());
        Assert.False(Snapshot(new string('a', 49)).Valid());
        Assert.False(Snapshot("   ").Valid());
        Assert.False(Snapshot("x", 201).Valid());
        Assert.False(Snapshot("x", 0).Valid());
        BaseSnapshot s = Snapshot("x"); s.Data.RemoveAt(1);
        Assert.False(s.Valid());
        s = Snapshot("x"); s.Origin[1] = float.NaN;
        Assert.False(s.Valid());
    }
}
