/*
 * Converts .NET culture names into the underscore locale form sent to Graph, as a pure function
 * with no state.
 */
using System;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

/// <summary>
/// Converts a CMS culture name to Optimizely Graph's locale format: underscore-separated segments.
/// .NET culture names are hyphenated (en-US), Graph locales use underscores (en_US).
/// </summary>
public static class GraphLocaleMapper
{
    /// <summary>
    /// Returns the Graph locale for a CMS culture name, or null when the name is empty.
    /// The first segment is lowercased, every later two-letter segment uppercased, and the segments are
    /// joined with underscores: en-US becomes en_US.
    /// </summary>
    public static string? ToGraphLocale(string? cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName))
        {
            return null;
        }

        // Trim and RemoveEmptyEntries reduce input such as " en--us " to the segments en and us,
        // which gives en_US.
        var parts = cultureName.Trim().Split('-', StringSplitOptions.RemoveEmptyEntries);
        // Reached when the name contains only hyphens, such as "--".
        if (parts.Length == 0)
        {
            return null;
        }

        parts[0] = parts[0].ToLowerInvariant();
        for (var i = 1; i < parts.Length; i++)
        {
            // Only two-letter later segments are uppercased, so a four-letter script segment keeps
            // its case: zh-Hant-TW becomes zh_Hant_TW.
            if (parts[i].Length == 2)
            {
                parts[i] = parts[i].ToUpperInvariant();
            }
        }

        return string.Join('_', parts);
    }
}
