/*
 * Expands a wave plan into per-round spawn lists, stores plans as a compact preset string, and
 * steps a round clock. Build cycles entries by their counts up to CountFor, with stars from
 * StarsFor. Write emits only valid plans and Read re-checks each one, so Copy is a round trip
 * through both. WaveClock needs Start before Tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValheimCheatMenu
{
[Serializable]
internal sealed class WavePlan
{
    public string Name = "Новый набор";
    public int Rounds = 5, Growth = 1, StarEvery = 5, Delay = 10, Radius = 8;
    public List<WaveEntry> Entries = new List<WaveEntry>();
    /// <summary>
    /// Build and the preset reader rely on these bounds: at least one entry, at most 40 creatures
    /// across entries, and no prefab listed twice.
    /// </summary>
    internal bool Valid() => !string.IsNullOrWhiteSpace(Name) && Name.Length <= 48 && Rounds >= 5 && Rounds <= 50 && Growth >= 0 && Growth <= 10 && StarEvery >= 0 && StarEvery <= 50 && Delay >= 0 && Delay <= 120 && Radius >= 3 && Radius <= 30 && Entries != null && Entries.Count >= 1 && Entries.Count <= 8 && Entries.All(e => e != null && !string.IsNullOrWhiteSpace(e.Prefab) && e.Count >= 1 && e.Count <= 20 && e.Stars >= 0 && e.Stars <= 10) && Entries.Sum(e => e.Count) <= 40 && Entries.Select(e => e.Prefab).Distinct().Count() == Entries.Count;
    /// <summary>
    /// Example: counts summing to 6, Growth 2, round 4 gives 6 + 2·3 = 12; rounds below 1 add
    /// nothing, and totals cap at 60.
    /// </summary>
    internal int CountFor(int round) => Math.Min(60, Entries.Sum(e => e.Count) + Growth * Math.Max(0, round - 1));
    /// <summary>
    /// Integer division raises stars once per StarEvery rounds: base 1, StarEvery 5, round 11 gives
    /// 1 + 10/5 = 3; zero turns growth off.
    /// </summary>
    internal int StarsFor(WaveEntry entry, int round) => Math.Min(10, entry.Stars + (StarEvery == 0 ? 0 : Math.Max(0, round - 1) / StarEvery));
    internal List<WaveEntry> Build(int round)
    {
        // Each entry is repeated by its count, so the cycle below keeps the plan's mix. A plan
        // that passes Valid has a non-empty pool.
        var pool = Entries.SelectMany(e => Enumerable.Repeat(e, e.Count)).ToList();
        var result = new List<WaveEntry>();
        // Pool [A, A, B] at count 5 yields A, A, B, A, A; the copies set only Prefab and Stars.
        for (int i = 0; i < CountFor(round); i++) { WaveEntry source = pool[i % pool.Count]; result.Add(new WaveEntry { Prefab = source.Prefab, Stars = StarsFor(source, round) }); }
        return result;
    }
}
internal static class WavePresets
{
    /// <summary>
    /// Record shape is 1|name|five numbers|prefab:count:stars list; escaping names and prefabs
    /// keeps separators inside them from splitting fields.
    /// </summary>
    internal static string Write(IEnumerable<WavePlan> plans) => string.Join(";", plans.Where(p => p.Valid()).Take(20).Select(p => "1|" + Uri.EscapeDataString(p.Name) + "|" + string.Join(",", new[] { p.Rounds, p.Growth, p.StarEvery, p.Delay, p.Radius }.Select(n => n.ToString(CultureInfo.InvariantCulture))) + "|" + string.Join(",", p.Entries.Select(e => Uri.EscapeDataString(e.Prefab) + ":" + e.Count + ":" + e.Stars))));
    internal static List<WavePlan> Read(string text)
    {
        var result = new List<WavePlan>();
        // Null reads as empty; each record has its own try, so one bad record is skipped alone.
        foreach (string item in (text ?? "").Split(';')) try
        {
            var fields = item.Split('|');
            if (fields.Length != 4 || fields[0] != "1") continue;
            var numbers = fields[2].Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (numbers.Length != 5) continue;
            var plan = new WavePlan { Name = Uri.UnescapeDataString(fields[1]), Rounds = numbers[0], Growth = numbers[1], StarEvery = numbers[2], Delay = numbers[3], Radius = numbers[4] };
            foreach (string part in fields[3].Split(','))
            {
                var e = part.Split(':'); if (e.Length != 3) throw new FormatException();
                plan.Entries.Add(new WaveEntry { Prefab = Uri.UnescapeDataString(e[0]), Count = int.Parse(e[1]), Stars = int.Parse(e[2]) });
            }
            // Re-validating drops out-of-range values; the cap counts only accepted plans.
            if (plan.Valid() && result.Count < 20) result.Add(plan);
        } catch (Exception e) when (e is FormatException || e is OverflowException || e is UriFormatException) { }
        return result;
    }
    /// <summary>
    /// The plan must pass Valid, otherwise Read returns no plans and indexing throws.
    /// </summary>
    internal static WavePlan Copy(WavePlan plan) => Read(Write(new[] { plan }))[0];
}
internal enum WavePhase { Idle, Spawning, Fighting, Delay, Complete }
internal sealed class WaveClock
{
    internal WavePhase Phase;
    internal int Round;
    internal bool Paused;
    internal float Remaining;
    internal void Start() { Round = 1; Phase = WavePhase.Spawning; Paused = false; Remaining = 0; }
    /// <summary>
    /// Checks fall through, so Spawning can reach Delay in one call; the countdown starts next
    /// call, and only Delay-to-Spawning returns true.
    /// </summary>
    internal bool Tick(float delta, bool spawnFinished, int alive, int rounds, float delay)
    {
        // Pausing freezes the countdown too.
        if (Paused) return false;
        if (Phase == WavePhase.Spawning && spawnFinished) Phase = WavePhase.Fighting;
        if (Phase == WavePhase.Fighting && alive == 0)
        {
            if (Round >= rounds) { Phase = WavePhase.Complete; return false; }
            Phase = WavePhase.Delay; Remaining = delay;
        }
        else if (Phase == WavePhase.Delay && (Remaining = Math.Max(0, Remaining - Math.Max(0, delta))) <= 0)
        {
            Round++; Phase = WavePhase.Spawning; return true;
        }
        return false;
    }
    /// <summary>
    /// Round is kept; Start resets it.
    /// </summary>
    internal void Stop() { Phase = WavePhase.Idle; Paused = false; Remaining = 0; }
}
}
