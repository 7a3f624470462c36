/*
 * Holds the pure helpers the Graph dialect uses to build query text and read response JSON. Type
 * names must match an identifier pattern before they can reach query text. Locales are resolved
 * from the filters or from the request language, and phrases become escaped LIKE patterns. The
 * readers walk a property path with TryGet and turn missing parts into null, an empty list or -1
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

/// <summary>
/// Query-text and response-reading helpers for the Graph dialect.
/// </summary>
internal static partial class GraphQueryText
{
    /// <summary>
    /// Letters, digits and underscore, not starting with a digit: BlockData passes, while 1Block
    /// and Block-Data fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex TypeNamePattern();

    public static void EnsureTypeNames(IEnumerable<string> names, string paramName)
    {
        foreach (var name in names)
        {
            // A single bad name rejects the whole set, rather than being dropped.
            if (!TypeNamePattern().IsMatch(name))
            {
                throw new ArgumentException("Invalid content type name in search scope.", paramName);
            }
        }
    }

    /// <summary>
    /// Locales in effect: an explicit filter language wins, then the given language under
    /// FilterByLocale, then null (no locale clause).
    /// Values are CMS culture names, so they go through GraphLocaleMapper here at the Graph boundary.
    /// </summary>
    public static string[]? ResolveLocales(GraphSearchScope scope, string? language, GraphSearchFilters filters)
    {
        if (filters.Languages.Count > 0)
        {
            // Blank names, which the mapper turns into null, are removed, and duplicates after
            // mapping collapse: en-us and EN-US both become a single en_US. If every entry was
            // blank, control falls through to the FilterByLocale rule.
            var mapped = filters.Languages.Select(GraphLocaleMapper.ToGraphLocale).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
            if (mapped.Length > 0)
            {
                return mapped;
            }
        }

        if (scope.FilterByLocale)
        {
            var locale = GraphLocaleMapper.ToGraphLocale(language);
            return locale is null ? null : [locale];
        }

        return null;
    }

    /// <summary>
    /// Contains-match LIKE pattern for the phrase. Backslash is escaped first so the escapes
    /// inserted for % and _ are not escaped again.
    /// </summary>
    public static string LikePattern(string phrase)
    {
        // Example: 50%_off becomes %50\%\_off%, so % and _ in the phrase match themselves rather
        // than acting as wildcards.
        var escaped = phrase.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal);
        return $"%{escaped}%";
    }

    public static bool TryGet(JsonElement element, out JsonElement result, params string[] path)
    {
        result = element;
        foreach (var segment in path)
        {
            // Stops at the first segment that is missing or sits on a non-object. With an empty
            // path, the element itself is the result.
            if (result.ValueKind != JsonValueKind.Object || !result.TryGetProperty(segment, out result))
            {
                return false;
            }
        }

        return true;
    }

    public static IReadOnlyList<GraphFacetValue>? ReadFacet(JsonElement element, params string[] path)
    {
        // Null means the facet is absent from the response. A present value that is not an array
        // gives an empty list instead.
        if (!TryGet(element, out var array, path))
        {
            return null;
        }

        if (array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var values = new List<GraphFacetValue>();
        foreach (var item in array.EnumerateArray())
        {
            // Entries without a string name are skipped rather than failing the whole facet.
            if (!item.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var name = nameElement.GetString();
            if (name is null || name.Length == 0)
            {
                continue;
            }

            // A missing or non-Int32 count counts as 0, and zero-count entries are skipped, so
            // only values with hits are returned.
            var count = item.TryGetProperty("count", out var countElement) && countElement.TryGetInt32(out var c) ? c : 0;
            if (count > 0)
            {
                values.Add(new GraphFacetValue(name, count));
            }
        }

        return values;
    }

    /// <summary>Root-level Int total; -1 when absent or non-numeric.</summary>
    public static int ReadTotal(JsonElement data, string root) => TryGet(data, out var total, root, "total") && total.TryGetInt32(out var n) ? n : -1;
}
