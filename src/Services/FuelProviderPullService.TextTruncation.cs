/*
 * Provides a string-shortening helper and a static, thread-safe dictionary shared by every
 * instance of the service.
 */
using System;
using System.Collections.Concurrent;

namespace Talnomex.Dashboard.Backend.Services;

public partial class FuelProviderPullService : IFuelProviderPullService
{
    /// <summary>
    /// Null or empty input yields an empty string; longer text is cut, so "abcdef" with maxLen 3
    /// gives "abc".
    /// </summary>
    private static string TruncateText(string s, int maxLen)
        => string.IsNullOrEmpty(s) ? string.Empty : (s.Length > maxLen ? s.Substring(0, maxLen) : s);

    /// <summary>
    /// Keys compare ignoring case, so "Abc" and "abc" count as the same entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _ensuredDbs =
        new(StringComparer.OrdinalIgnoreCase);
}
