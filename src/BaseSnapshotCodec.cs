using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValheimCheatMenu;

/// <summary>A saved base: the world it belongs to, its centre, the parts' poses (Shape) and each part's network link and data.</summary>
internal sealed class BaseSnapshot
{
    internal const int MaxPieces = 200;
    internal long World;
    internal float[] Origin;
    internal BuildingBlueprint Shape;
    internal List<BasePartData> Data = new List<BasePartData>();
    internal bool Valid()
    {
        return Origin != null && Origin.Length == 3 && Origin.All(BuildingRules.Finite) && Shape != null && Shape.Valid()
            && Shape.Pieces.Count <= MaxPieces && Data != null && Data.Count == Shape.Pieces.Count && Data.All(d => d != null && !string.IsNullOrEmpty(d.State));
    }
}

internal sealed class BasePartData
{
    internal long User;
    internal uint Id;
    internal string State;
}

/// <summary>
/// The base snapshot library as one config string. Snapshots are ';'-separated, fields '|', parts '~', part values ','.
/// Names and prefabs are URI-escaped; the packed state is Base64, which holds none of these separators.
/// </summary>
internal static class BaseSnapshotCodec
{
    internal const int MaxSnapshots = 10;

    /// <summary>Throws on an invalid snapshot, so a broken one is never written.</summary>
    internal static string Write(List<BaseSnapshot> snapshots)
    {
        return string.Join(";", snapshots.Select(s =>
        {
            if (s == null || !s.Valid()) throw new InvalidOperationException("Некорректный снимок базы.");
            return "1|" + s.World.ToString(CultureInfo.InvariantCulture) + "|" + string.Join("|", s.Origin.Select(Number)) + "|" + s.Shape.Id + "|" +
                Uri.EscapeDataString(s.Shape.Name) + "|" + string.Join("~", s.Shape.Pieces.Select((p, i) => Uri.EscapeDataString(p.Prefab) + "," +
                string.Join(",", p.Values.Select(Number)) + "," + s.Data[i].User.ToString(CultureInfo.InvariantCulture) + "," +
                s.Data[i].Id.ToString(CultureInfo.InvariantCulture) + "," + s.Data[i].State));
        }));
    }

    /// <summary>Invalid entries are skipped, a repeated Id keeps the first, and reading stops at 10.</summary>
    internal static List<BaseSnapshot> Read(string text)
    {
        var result = new List<BaseSnapshot>();
        if (string.IsNullOrEmpty(text)) return result;
        foreach (string entry in text.Split(';'))
        {
            BaseSnapshot snapshot = ReadOne(entry);
            if (snapshot != null && !result.Any(s => s.Shape.Id == snapshot.Shape.Id)) result.Add(snapshot);
            if (result.Count == MaxSnapshots) break;
        }
        return result;
    }

    private static BaseSnapshot ReadOne(string entry)
    {
        try
        {
            string[] f = entry.Split('|');
            if (f.Length != 8 || f[0] != "1" || f[7].Length == 0) return null;
            var s = new BaseSnapshot { World = long.Parse(f[1], CultureInfo.InvariantCulture), Origin = new[] { Parse(f[2]), Parse(f[3]), Parse(f[4]) },
                Shape = new BuildingBlueprint { Id = f[5], Name = Uri.UnescapeDataString(f[6]) } };
            foreach (string part in f[7].Split('~'))
            {
                string[] v = part.Split(',');
                if (v.Length != 15) return null;
                s.Shape.Pieces.Add(new BlueprintPiece { Prefab = Uri.UnescapeDataString(v[0]), Values = v.Skip(1).Take(11).Select(Parse).ToArray() });
                s.Data.Add(new BasePartData { User = long.Parse(v[12], CultureInfo.InvariantCulture), Id = uint.Parse(v[13], CultureInfo.InvariantCulture), State = v[14] });
            }
            return s.Valid() ? s : null;
        }
        catch (Exception x) when (x is FormatException || x is OverflowException || x is UriFormatException) { return null; }
    }

    private static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static float Parse(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
}

internal static class BaseRecoveryRules
{
    /// <summary>
    /// The same part in the same slot: same prefab, centre within 5 cm, turned less than 1°, scale within 0.01. All well
    /// inside the 0.2 m search radius around a slot.
    /// </summary>
    internal static bool SameSlot(bool samePrefab, float sqrDistance, float angle, float sqrScale)
    {
        return samePrefab && BuildingRules.Finite(sqrDistance) && BuildingRules.Finite(angle) && BuildingRules.Finite(sqrScale)
            && sqrDistance <= 0.0025f && angle <= 1f && sqrScale <= 0.0001f;
    }
}
