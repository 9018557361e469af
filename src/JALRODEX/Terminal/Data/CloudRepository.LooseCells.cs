/*
 * Looks up a cell value from loose list rows by trying several column names in turn, ignoring
 * case.
 */
using System.Text.Json;
using Dapper;
using JALRODEX.Terminal.Core.Models;

namespace JALRODEX.Terminal.Data;

public partial class CloudRepository
{
    /// <summary>
    /// Static, so every repository instance and thread shares this one map from a string key to a
    /// hash and user GUID pair.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Hash, string UserGuid)> _legacyWorkEmailHashCache = new();

    /// <summary>Reads the value of the first known column from a loose list row (MySQL casing / aliases).</summary>
    private static string LooseCell(string[] keys, ref LooseDynamicList dl)
    {
        foreach (var k in keys)
        {
            // If nothing matches, the default pair has a null Key.
            var kv = dl.dict.FirstOrDefault(x => string.Equals(x.Key, k, StringComparison.OrdinalIgnoreCase));
            // A null value skips to the next alias instead of returning.
            if (kv.Key != null && kv.Value is not null)
                return kv.Value.ToString()?.Trim() ?? "";
        }
        // Empty string when no alias has a value.
        return "";
    }

    /// <summary>
    /// Same lookup, for LooseDynList rows.
    /// </summary>
    private static string LooseCell(string[] keys, ref LooseDynList dl)
    {
        foreach (var k in keys)
        {
            var kv = dl.dict.FirstOrDefault(x => string.Equals(x.Key, k, StringComparison.OrdinalIgnoreCase));
            if (kv.Key != null && kv.Value is not null)
                return kv.Value.ToString()?.Trim() ?? "";
        }
        return "";
    }
}
