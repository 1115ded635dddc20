using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValheimCheatMenu;

internal static class BlueprintCodec
{
    internal const int MaxBlueprints = 30;

    /// <summary>
    /// Blueprints are ';'-separated as "1|id|name|pieces"; pieces are '/'-separated as
    /// "prefab,v0,…,v10". Names and prefabs are URI-escaped, numbers use "R" and the invariant
    /// culture so they read back exactly. Throws on an invalid blueprint rather than drop it.
    /// </summary>
    internal static string Write(IEnumerable<BuildingBlueprint> blueprints) =>
        string.Join(";", blueprints.Select(WriteBlueprint));

    internal static string WriteBlueprint(BuildingBlueprint b)
    {
        if (b == null || !b.Valid()) throw new InvalidOperationException("Некорректный чертёж.");
        return "1|" + b.Id + "|" + Uri.EscapeDataString(b.Name) + "|" + string.Join("/", b.Pieces.Select(p =>
            Uri.EscapeDataString(p.Prefab) + "," + string.Join(",", p.Values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
    }

    /// <summary>Returns null for anything that does not parse into a valid blueprint.</summary>
    internal static BuildingBlueprint ReadBlueprint(string text)
    {
        try
        {
            string[] parts = (text ?? "").Split('|');
            if (parts.Length != 4 || parts[0] != "1") return null;
            BuildingBlueprint b = new() { Id = parts[1], Name = Uri.UnescapeDataString(parts[2]) };
            foreach (string item in parts[3].Split('/'))
            {
                string[] fields = item.Split(',');
                if (fields.Length != 12) return null;
                b.Pieces.Add(new BlueprintPiece { Prefab = Uri.UnescapeDataString(fields[0]),
                    Values = fields.Skip(1).Select(v => float.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray() });
            }
            return b.Valid() ? b : null;
        }
        catch (Exception x) when (x is FormatException || x is OverflowException || x is UriFormatException) { return null; }
    }

    /// <summary>
    /// Invalid entries are skipped, a repeated Id keeps the first, and reading stops at 30.
    /// </summary>
    internal static List<BuildingBlueprint> Read(string text)
    {
        List<BuildingBlueprint> result = new();
        if (string.IsNullOrEmpty(text)) return result;
        foreach (string entry in text.Split(';'))
        {
            BuildingBlueprint b = ReadBlueprint(entry);
            if (b != null && !result.Any(r => r.Id == b.Id)) result.Add(b);
            if (result.Count == MaxBlueprints) break;
        }
        return result;
    }
}
