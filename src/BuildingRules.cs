using System;

namespace ValheimCheatMenu;

/// <summary>
/// Number checks of the repair, refuel and undo tools, kept apart from the game so they can be tested alone.
/// </summary>
internal static class BuildingRules
{
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Whole units that fit below the maximum: level 7.5 of 10 leaves room for 2. A broken number leaves no room.
    /// </summary>
    internal static int FuelRoom(float level, float maximum)
    {
        if (!Finite(level) || !Finite(maximum)) return 0;
        double room = Math.Floor((double)maximum - level);
        return room <= 0 ? 0 : room >= int.MaxValue ? int.MaxValue : (int)room;
    }

    /// <summary>
    /// Moves up to stack units into a device: reads the level, consumes the units, writes the new level and reads it back.
    /// When the write throws or does not hold, the consumed units are refunded. Returns the units moved.
    /// </summary>
    internal static int TransferFuel(int stack, float maximum, Func<float> read, Func<int, bool> consume, Action<float> write, Action<int> refund)
    {
        float level = read();
        int count = Math.Min(stack, FuelRoom(level, maximum));
        if (count <= 0 || !consume(count)) return 0;
        float next = level + count;
        try { write(next); }
        catch { refund(count); throw; }
        if (Math.Abs(read() - next) > 0.001f) { refund(count); return 0; }
        return count;
    }

    /// <summary>
    /// A repair is undone only while the piece still has the health the repair gave it, and the old health is a real, lower one.
    /// </summary>
    internal static bool UndoHealth(float before, float after, float current, float maximum)
    {
        return Finite(before) && Finite(after) && Finite(current) && Finite(maximum)
            && before > 0f && before < after && after <= maximum && Math.Abs(current - after) <= 0.001f;
    }
}
