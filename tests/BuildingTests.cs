/*
 * Tests the building rules, the text codec and validation for base snapshots, and then the menu
 * jobs that use them. The job tests drive a Host.HostSession with scripted commands such as key,
 * click, mouse, aim and frames, then read the screen, the world dump, the config or private plugin
 * fields. The jobs are selection, repair with undo, refuel, saving, checking and restoring a
 * snapshot, and placing a blueprint. They depend on a fixture world whose pieces stand at fixed
 * coordinates: walls at (6,4) and (8,4), a floor at (7,6), a pole at (9,6), a fire pit at (-4,3)
 * and a smelter at (-8,6). BuildingJobTests supplies Built, Status and SelectBase, which the later
 * classes share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimCheatMenu.Tests;

public class BuildingRulesTests
{
    /// <summary>
    /// Room is the whole units that still fit: 7.5 of 10 leaves 2.5, which floors to 2, and 9.9
    /// leaves 0. A level at or above the maximum, a NaN level or an infinite maximum all give 0.
    /// </summary>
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
        // With 50 available and a level of 3 against a maximum of 10, only 7 fit. All 7 are
        // consumed, the level is written as 10 and nothing is refunded.
        float level = 3f; int consumed = 0, refunded = 0;
        int moved = BuildingRules.TransferFuel(50, 10f, () => level, n => { consumed += n; return true; }, v => level = v, n => refunded += n);
        Assert.Equal((7, 7, 10f, 0), (moved, consumed, level, refunded));

        level = 3f;
        // When the consume callback returns false, nothing moves and the level is never written.
        Assert.Equal(0, BuildingRules.TransferFuel(5, 10f, () => level, n => false, v => level = v, n => refunded += n));
        Assert.Equal(3f, level);

        // When the write throws, the exception still escapes, but only after the 2 units already
        // consumed are handed to the refund callback.
        Assert.Throws<InvalidOperationException>(() => BuildingRules.TransferFuel(2, 10f, () => 3f, n => true,
            v => throw new InvalidOperationException(), n => refunded += n));
        Assert.Equal(2, refunded);

        // A device that does not keep the written level gets nothing.
        Assert.Equal(0, BuildingRules.TransferFuel(4, 10f, () => 3f, n => true, v => { }, n => refunded += n));
        // The refund total goes from 2 to 6, because the 4 units consumed for the unchanged device
        // come back.
        Assert.Equal(6, refunded);
    }

    [Fact]
    public void UndoHealthNeedsTheRepairedHealthStillInPlace()
    {
        // The cases go 100 before, 300 repaired, 300 now and 300 maximum. Undo is allowed only
        // while the current health still equals the repaired value. It is refused at 250, when the
        // earlier health already equals the maximum, when the earlier health is 0, and when any
        // value is NaN.
        Assert.True(BuildingRules.UndoHealth(100f, 300f, 300f, 300f));
        Assert.False(BuildingRules.UndoHealth(100f, 300f, 250f, 300f));
        Assert.False(BuildingRules.UndoHealth(300f, 300f, 300f, 300f));
        Assert.False(BuildingRules.UndoHealth(0f, 300f, 300f, 300f));
        Assert.False(BuildingRules.UndoHealth(100f, float.NaN, float.NaN, 300f));
    }

    [Fact]
    public void SameSlotAcceptsOnlyTheSamePartInPlace()
    {
        // The second argument is a squared distance, so 0.04² passes and 0.06² fails. A third
        // argument of 0.5 passes but 2 fails, a fourth of 0.02² fails, and NaN or a false first
        // flag always fails.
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
    /// <summary>
    /// The prefab names carry '|' and ';', the same characters that appear as separators in the
    /// encoded text, so the round trip proves they are escaped. The negative world number, the ids
    /// near uint.MaxValue, the eleven non-trivial floats and the state text with '+', '/' and '='
    /// probe the edges of every field.
    /// </summary>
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
        // The Cyrillic name, which also contains '|' and ';', has to survive encoding unchanged,
        // and the second snapshot holds only one piece.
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
        // Six entries are joined with ';'. They are garbage, a copy with 0.5 changed to 1.5, a
        // copy with every "1|" changed to "2|", a truncated copy, and two intact copies. Only one
        // id comes back, so each bad entry is skipped and the second intact copy is dropped as a
        // duplicate.
        string text = string.Join(";", "garbage", one.Replace(",0.5,", ",1.5,"), one.Replace("1|", "2|"), one.Substring(0, one.Length - 20), one, one);
        Assert.Equal(new[] { good.Shape.Id }, BaseSnapshotCodec.Read(text).Select(s => s.Shape.Id));
        Assert.Empty(BaseSnapshotCodec.Read(null));
        var many = Enumerable.Range(0, 12).Select(i => Snapshot("N" + i, 1)).ToList();
        // Twelve snapshots are written but only the first ten are read back.
        Assert.Equal(10, BaseSnapshotCodec.Read(BaseSnapshotCodec.Write(many)).Count);
        // Write rejects an invalid snapshot by throwing, where Read only skips it.
        Assert.Throws<InvalidOperationException>(() => BaseSnapshotCodec.Write(new List<BaseSnapshot> { Snapshot("") }));
    }

    [Fact]
    public void ValidChecksNameLengthPieceLimitAndData()
    {
        // A name of 48 characters and 200 pieces are the upper bounds. A longer name, a blank
        // name, 201 pieces, 0 pieces, fewer data rows than pieces and a NaN origin each fail.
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

/// <summary>The building and base snapshot jobs through the host, as a player runs them from the menu.</summary>
public class BuildingJobTests
{
    /// <summary>
    /// F6 opens the menu, and the frames let it draw before the page tab is clicked and laid out.
    /// </summary>
    static Host.HostSession Open(string page)
    {
        var s = new Host.HostSession();
        s.Run("key F6"); s.Run("frames 2"); s.Run("click " + page); s.Run("frames 3");
        return s;
    }

    /// <summary>
    /// The match takes the first live piece whose name starts with the prefix and whose x and z lie
    /// within 0.01. First throws when nothing matches.
    /// </summary>
    internal static Piece Built(string prefab, float x, float z) => Piece.GetAllPieces().First(p => p != null && p.name.StartsWith(prefab)
        && Mathf.Abs(p.transform.position.x - x) < 0.01f && Mathf.Abs(p.transform.position.z - z) < 0.01f);

    /// <summary>
    /// Reads a private instance field of the plugin by reflection. It is used for the status texts
    /// and for the blueprint yaw.
    /// </summary>
    internal static string Status(Host.HostSession s, string field = "_buildingStatus") =>
        (string)typeof(Plugin).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(s.Plugin);

    static ZDO Zdo(Piece piece) => piece.GetComponent<ZNetView>().GetZDO();

    static int Count(string item) => Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == item).Sum(i => i.m_stack);

    /// <summary>Points the mouse at a world point and clicks there in the world.</summary>
    static void ClickWorld(Host.HostSession s, Vector3 point)
    {
        Vector3 screen = GameCamera.instance.GetCamera().WorldToScreenPoint(point);
        // WorldToScreenPoint measures y from the bottom of the screen, so y is flipped against
        // Screen.height before the mouse command.
        s.Run($"mouse {screen.x} {UnityEngine.Screen.height - screen.y}");
        s.Run("key mouse0");
    }

    /// <summary>
    /// Draws a two-point box over the small base and confirms it with Enter. The snapshot and
    /// placement tests reuse it.
    /// </summary>
    internal static void SelectBase(Host.HostSession s)
    {
        // The camera climbs 5 m, so the far corner shows over the walls.
        s.Run("click ДВУМЯ ТОЧКАМИ"); s.Run("hold space 30");
        // The corners (5.5, 3.5) and (10, 8) enclose both walls, the floor and the pole, which is
        // four pieces.
        ClickWorld(s, new Vector3(5.5f, 0f, 3.5f));
        ClickWorld(s, new Vector3(10f, 0f, 8f));
        s.Run("key enter"); s.Run("frames 2");
    }

    [Fact]
    public void ListRowAndCrosshairToggleTheSelection()
    {
        var s = Open("Постройки рядом");
        s.Run("click Wood pole");
        Assert.Contains("Выделено: 1 / 200", s.Run("screen"));
        // The pole was already picked from the list, so toggling the piece in the crosshair at (7,
        // 1, 4) raises the count to 2.
        s.Run("aim 7 1 4"); s.Run("aim 7 1 4"); s.Run("aim 7 1 4"); s.Run("click ПЕРЕКЛЮЧИТЬ ОБЪЕКТ В ПРИЦЕЛЕ");
        Assert.Contains("Выделено: 2 / 200", s.Run("screen"));
        s.Run("click СНЯТЬ ВЫДЕЛЕНИЕ");
        Assert.Contains("Выделено: 0 / 200", s.Run("screen"));
    }

    [Fact]
    public void SelectionOutlivesAnUnloadAndEndsWithTheWorld()
    {
        var s = Open("Постройки рядом");
        s.Run("click Wood pole");
        // Deactivating the pole for 40 frames must not drop it from the selection. Reopening F6
        // closes the menu and shows the in-world counter, and switching to another world clears
        // it.
        GameObject pole = Built("wood_pole", 9, 6).gameObject;
        pole.SetActive(false); s.Run("frames 40");
        Assert.Contains("Выделено: 1 / 200", s.Run("screen"));
        pole.SetActive(true); s.Run("key F6"); s.Run("frames 40");
        Assert.Contains("Выделено объектов: 1", s.Run("screen"));
        ZNet.instance.m_world = new World("Other", 9999); s.Run("frames 2");
        Assert.DoesNotContain("Выделено объектов", s.Run("screen"));
    }

    [Fact]
    public void TwoPointSelectionTakesThePiecesInTheBox()
    {
        var s = Open("Постройки рядом");
        SelectBase(s);
        Assert.Contains("Выделено: 4 / 200", s.Run("screen"));
        Assert.Equal("Выделено в рамке: 4.", Status(s));
    }

    [Fact]
    public void SelectionIsHighlightedAndCountedInTheWorld()
    {
        var s = Open("Постройки рядом");
        s.Run("click Wood pole"); s.Run("key F6"); s.Run("frames 3");
        Assert.Contains("Выделено объектов: 1", s.Run("screen"));
        // The highlight is detected through an emission color that MaterialMan holds for the pole,
        // and it is gone once the selection is cleared.
        Assert.True(MaterialMan.instance.TryGetValue(Built("wood_pole", 9, 6).gameObject, Shader.PropertyToID("_EmissionColor"), out _));
        s.Run("key F6"); s.Run("click СНЯТЬ ВЫДЕЛЕНИЕ"); s.Run("key F6"); s.Run("frames 3");
        Assert.False(MaterialMan.instance.TryGetValue(Built("wood_pole", 9, 6).gameObject, Shader.PropertyToID("_EmissionColor"), out _));
    }

    [Fact]
    public void RepairRestoresHealthAndUndoPutsItBack()
    {
        var s = Open("Постройки рядом");
        Piece wall = Built("woodwall", 6, 4);
        // The wall drops to 100 health, repair raises it to 400, and Ctrl+Z restores 100 because
        // the repaired value is still in place.
        Zdo(wall).Set(ZDOVars.s_health, 100f);
        s.Run("click ПОЧИНИТЬ ВСЁ В РАДИУСЕ"); s.Run("frames 3");
        Assert.Equal(400f, Zdo(wall).GetFloat(ZDOVars.s_health, 0f));
        Assert.Contains("Отремонтировано: 1.", Status(s));
        s.Run("key ctrl+z");
        Assert.Equal(100f, Zdo(wall).GetFloat(ZDOVars.s_health, 0f));
        Assert.StartsWith("Отмена ремонта: 1.", Status(s));
    }

    [Fact]
    public void RefuelTakesFuelFromTheInventoryUpToTheMaximum()
    {
        var s = Open("Топливо");
        // After refuelling, 30 wood and no coal remain in the inventory, and the smelter sits
        // exactly at 10. Both devices count as refuelled.
        Zdo(Built("fire_pit", -4, 3)).Set(ZDOVars.s_fuel, 0f);
        s.Run("click ЗАПРАВИТЬ ВСЁ В РАДИУСЕ"); s.Run("frames 3");
        Assert.Equal(30, Count("$item_wood"));
        Assert.Equal(0, Count("$item_coal"));
        Assert.InRange(Zdo(Built("smelter", -8, 6)).GetFloat(ZDOVars.s_fuel, 0f), 10f, 10f);
        Assert.Contains("Заправлено устройств: 2.", Status(s));

        // With the inventory empty of fuel, nothing moves and the devices count as without fuel.
        Zdo(Built("fire_pit", -4, 3)).Set(ZDOVars.s_fuel, 0f);
        // Removes the last 30 wood, so the second run finds no fuel for either device.
        Player.m_localPlayer.GetInventory().RemoveItem("$item_wood", 30);
        s.Run("click ЗАПРАВИТЬ ВСЁ В РАДИУСЕ"); s.Run("frames 3");
        Assert.Contains("Нет топлива: 2.", Status(s));
    }
}

public class BaseSnapshotJobTests
{
    /// <summary>Selects the four pieces of the small base (two walls, a floor, a pole) and saves them as "Дом".</summary>
    static Host.HostSession SavedBase()
    {
        var s = new Host.HostSession();
        s.Run("key F6"); s.Run("frames 2"); s.Run("click Снимки баз"); s.Run("frames 2");
        BuildingJobTests.SelectBase(s);
        // Focuses the last text field drawn in the latest repaint by clicking its center, so the
        // typed name goes into it.
        var field = StubEngine.LastRepaint.Last(c => c.Kind == "TextField");
        StubEngine.Click(field.Rect.center.x, field.Rect.center.y); s.Run("frames 2");
        s.Run("type Дом");
        s.Run("click СОХРАНИТЬ НОВЫЙ СНИМОК БАЗЫ");
        return s;
    }

    [Fact]
    public void SaveAndUpdateASnapshot()
    {
        var s = SavedBase();
        Assert.Equal("Снимок «Дом» сохранён: 4 деталей. Пропущено: 0.", BuildingJobTests.Status(s, "_baseStatus"));
        // The saved config entry begins with "1|7001|".
        Assert.Contains("BaseSnapshots = 1|7001|", s.Run("config"));
        Assert.Contains("Дом 4 деталей", s.Run("screen"));
        // With only the pole selected, updating the snapshot shrinks it from 4 pieces to 1.
        s.Run("click Постройки рядом"); s.Run("click СНЯТЬ ВЫДЕЛЕНИЕ"); s.Run("click Wood pole"); s.Run("click Снимки баз");
        s.Run("click ОБНОВИТЬ СНИМОК ИЗ ВЫДЕЛЕНИЯ");
        Assert.Contains("Дом 1 деталей", s.Run("screen"));
    }

    [Fact]
    public void CheckRestoreAndUndoTheMissingParts()
    {
        var s = SavedBase();
        // Three of the four parts are destroyed, and a stone wall now stands where the floor was.
        // The check therefore reports the remaining wall as intact, the wall and pole as missing,
        // and the floor slot as changed or occupied.
        ZNetScene.instance.Destroy(BuildingJobTests.Built("woodwall", 8, 4).gameObject);
        ZNetScene.instance.Destroy(BuildingJobTests.Built("wood_pole", 9, 6).gameObject);
        ZNetScene.instance.Destroy(BuildingJobTests.Built("wood_floor", 7, 6).gameObject);
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("stone_wall_2x1"), new Vector3(7, 0, 6), Quaternion.identity);
        s.Run("frames 2");
        s.Run("click ПРОВЕРИТЬ И ПОКАЗАТЬ НЕДОСТАЮЩЕЕ");
        Assert.StartsWith("Целых: 1. Недостающих: 2. Изменённых, занятых или недоступных: 1.", BuildingJobTests.Status(s, "_baseStatus"));
        s.Run("click ВОССТАНОВИТЬ НЕДОСТАЮЩИЕ ЧАСТИ");
        // Only the two missing parts come back, at full health of 400 and 200, and the occupied
        // floor slot is left alone.
        Assert.StartsWith("Восстановлено: 2.", BuildingJobTests.Status(s, "_baseStatus"));
        string world = s.Run("world");
        Assert.Contains("piece woodwall at (8.00, 0.00, 4.00) yaw 0 health 400/400", world);
        Assert.Contains("piece wood_pole at (9.00, 0.00, 6.00) yaw 0 health 200/200", world);
        // The snapshot now links to the rebuilt pieces.
        s.Run("click ПРОВЕРИТЬ И ПОКАЗАТЬ НЕДОСТАЮЩЕЕ");
        Assert.StartsWith("Целых: 3. Недостающих: 0.", BuildingJobTests.Status(s, "_baseStatus"));
        // Undoing the addition removes the two rebuilt pieces again after a frame.
        s.Run("click ОТМЕНИТЬ ДОБАВЛЕНИЕ");
        s.Run("frames 2");
        world = s.Run("world");
        Assert.DoesNotContain("piece woodwall at (8.00", world);
        Assert.DoesNotContain("piece wood_pole at (9.00", world);
    }

    [Fact]
    public void SnapshotOfAnotherWorldIsNotRestored()
    {
        var s = SavedBase();
        // Once the world changes, the row is marked as belonging to another world and the check
        // button is drawn disabled.
        ZNet.instance.m_world = new World("Other", 9999);
        s.Run("frames 2");
        Assert.Contains("Дом 4 деталей · другой мир", s.Run("screen"));
        Assert.False(StubEngine.LastRepaint.Single(c => c.Text == "ПРОВЕРИТЬ И ПОКАЗАТЬ НЕДОСТАЮЩЕЕ").Enabled);
    }
}

public class WorldPlacementTests
{
    [Fact]
    public void BlueprintIsPlacedWhereTheMouseFixesItAfterArrowAndTurn()
    {
        var s = new Host.HostSession();
        s.Run("key F6"); s.Run("frames 2"); s.Run("click Постройки рядом"); s.Run("frames 2");
        BuildingJobTests.SelectBase(s);
        s.Run("click ЧЕРТЁЖ ИЗ ВЫДЕЛЕНИЯ"); s.Run("click СОХРАНИТЬ КАК НОВЫЙ ЧЕРТЁЖ");
        // The click fixes the anchor at (-6, 0, 14). UpArrow then moves it one unit along the
        // camera's forward direction flattened onto the ground, and E turns the yaw to 15.
        s.Run("click ПРЕДПРОСМОТР И РАЗМЕЩЕНИЕ В МИРЕ");
        Vector3 spot = new Vector3(-6f, 0f, 14f);
        Vector3 screen = GameCamera.instance.GetCamera().WorldToScreenPoint(spot);
        s.Run($"mouse {screen.x} {UnityEngine.Screen.height - screen.y}");
        s.Run("key mouse0"); s.Run("key UpArrow"); s.Run("key e");
        Vector3 forward = GameCamera.instance.transform.forward; forward.y = 0f;
        Vector3 anchor = (Vector3)typeof(Plugin).GetField("_blueprintAnchor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(s.Plugin);
        // The anchor may differ from the spot plus one flattened forward step by less than 0.05.
        Assert.True((anchor - (spot + forward.normalized)).magnitude < 0.05f, anchor.ToString());
        Assert.Equal("15", BuildingJobTests.Status(s, "_blueprintYaw"));
        s.Run("key enter");
        Assert.StartsWith("Размещено деталей: 4.", BuildingJobTests.Status(s, "_blueprintStatus"));
        // Four woodwalls now exist, the two originals plus the two placed copies.
        Assert.Equal(4, Piece.GetAllPieces().Count(p => p != null && p.name.StartsWith("woodwall")));
        Assert.Contains("РАЗМЕЩЕНИЕ КОПИИ", s.Run("screen"));

        // Esc leaves a new placement without touching the world.
        s.Run("click ПРЕДПРОСМОТР И РАЗМЕЩЕНИЕ В МИРЕ"); s.Run("key esc");
        // Esc cancels a fresh placement, and the woodwall count stays at 4.
        Assert.Equal("Размещение отменено. Мир не изменён.", BuildingJobTests.Status(s, "_blueprintStatus"));
        Assert.Equal(4, Piece.GetAllPieces().Count(p => p != null && p.name.StartsWith("woodwall")));
    }
}
