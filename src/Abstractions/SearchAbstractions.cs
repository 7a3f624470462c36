/*
 * Immutable records carry a search request in and its answer back out. A request combines the
 * phrase, the tree scope, the language, the filters, the paging values and a facets flag. A result
 * holds the hits, a total and per-category facet counts. The static None and Empty instances reuse
 * empty arrays, so callers can express "no filters" or "nothing found" without building new lists.
 */
using System;
using System.Collections.Generic;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;

/// <summary>
/// Where the search is scoped in the content tree.
/// </summary>
public sealed record GraphSearchScope(
    IReadOnlyList<string> ContentTypes,
    IReadOnlyList<Guid> AncestorGuids,
    bool FilterByLocale);

public sealed record GraphSearchFilters(
    IReadOnlyList<string> ContentTypes,
    IReadOnlyList<string> Languages,
    IReadOnlyList<Guid> Sections)
{
    /// <summary>No filters.</summary>
    public static GraphSearchFilters None { get; } =
        new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<Guid>());
}

/// <summary>
/// IncludeFacets lets the caller skip facet counts when only hits are needed.
/// </summary>
public sealed record GraphSearchRequest(
    string Phrase,
    GraphSearchScope Scope,
    string Language,
    GraphSearchFilters Filters,
    int Limit,
    int Skip,
    bool IncludeFacets);

public sealed record GraphSearchHit(Guid ContentGuid, string Name, string Language);

public sealed record GraphFacetValue(string Name, int Count);

public sealed record GraphFacets(
    IReadOnlyList<GraphFacetValue> ContentTypes,
    IReadOnlyList<GraphFacetValue> Languages,
    IReadOnlyList<GraphFacetValue> Sections)
{
    /// <summary>No facets returned.</summary>
    public static GraphFacets Empty { get; } =
        new(Array.Empty<GraphFacetValue>(), Array.Empty<GraphFacetValue>(), Array.Empty<GraphFacetValue>());
}

/// <summary>
/// Record equality compares the list properties by reference, so two results holding equal items in
/// different list objects are not equal.
/// </summary>
public sealed record GraphSearchResult(
    IReadOnlyList<GraphSearchHit> Hits,
    int Total,
    GraphFacets Facets)
{
    /// <summary>A result with no hits and no facets.</summary>
    public static GraphSearchResult Empty { get; } =
        new(Array.Empty<GraphSearchHit>(), 0, GraphFacets.Empty);
}
