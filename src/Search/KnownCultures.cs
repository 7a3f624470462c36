/*
 * Checks a culture name against the cultures the runtime lists before creating a CultureInfo for
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

/// <summary>
/// Culture lookup against the cultures known to the runtime (case-insensitive), so an unknown
/// name is rejected instead of reaching CultureInfo.GetCultureInfo.
/// </summary>
internal static class KnownCultures
{
    /// <summary>
    /// Built once, on first use. Empty names, such as the invariant culture's, are left out, and
    /// the set ignores case, so en-us matches en-US.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Names = new(() => CultureInfo.GetCultures(CultureTypes.AllCultures).Select(c => c.Name).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase));

    public static bool TryGet(string name, out CultureInfo culture)
    {
        // On a false return the out value is the invariant culture, never null.
        culture = CultureInfo.InvariantCulture;
        if (string.IsNullOrWhiteSpace(name) || !Names.Value.Contains(name))
        {
            return false;
        }

        culture = CultureInfo.GetCultureInfo(name);
        return true;
    }
}
