/*
 * Runs one editor search against Graph after normalizing the request. SearchAsync returns
 * GraphSearchResult.Empty at once when Graph is not available. Otherwise it builds the allowed
 * type names from the base types plus the content type repository, clamps the paging values and
 * filters both type lists. The dialect builds the query from this normalized copy, the executor
 * runs it, and the dialect parses the response. ValidateContentTypes applies the same name filter
 * on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.DataAbstraction;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

/// <summary>
/// Search over Graph. Clamps the request, builds it through the dialect, runs it and returns the
/// structured result; an empty result when Graph is not available. Content type names are kept only
/// when they are base types or registered content types; everything else is dropped.
/// </summary>
public sealed class GraphSearchService : IGraphSearchService
{
    /// <summary>
    /// Upper bound for one page of results. The content picker provider also uses it to size its
    /// fetch.
    /// </summary>
    internal const int MaxLimit = 100;
    /// <summary>
    /// These names are always allowed, even if the repository does not list them.
    /// </summary>
    private static readonly string[] BaseTypes = ["PageData", "BlockData", "MediaData", "ContentFolder"];

    private readonly IGraphQueryDialect _dialect;
    private readonly IGraphQueryExecutor _executor;
    private readonly IGraphAvailability _availability;
    private readonly IContentTypeRepository _contentTypes;

    public GraphSearchService(IGraphQueryDialect dialect, IGraphQueryExecutor executor, IGraphAvailability availability, IContentTypeRepository contentTypes)
    {
        _dialect = dialect;
        _executor = executor;
        _availability = availability;
        _contentTypes = contentTypes;
    }

    public async Task<GraphSearchResult> SearchAsync(GraphSearchRequest request, CancellationToken ct)
    {
        if (!_availability.IsAvailable)
        {
            return GraphSearchResult.Empty;
        }

        var allowed = KnownNames();
        // Worked example: Limit 0 becomes 1, Limit 500 becomes 100, Skip -5 becomes 0, and a null
        // phrase becomes empty. Unknown type names in either list are dropped silently rather than
        // rejected.
        var safe = request with
        {
            Phrase = request.Phrase?.Trim() ?? string.Empty,
            Limit = Math.Clamp(request.Limit, 1, MaxLimit),
            Skip = Math.Max(0, request.Skip),
            Scope = request.Scope with { ContentTypes = Filter(request.Scope.ContentTypes, allowed) },
            Filters = request.Filters with { ContentTypes = Filter(request.Filters.ContentTypes, allowed) }
        };

        var graphRequest = _dialect.BuildSearch(safe);
        var data = await _executor.ExecuteAsync(graphRequest, ct).ConfigureAwait(false);
        // Facets are parsed only when the request asked for them.
        return _dialect.ParseSearch(data, safe.IncludeFacets);
    }

    public IReadOnlyList<string> ValidateContentTypes(IEnumerable<string>? names) => Filter(names, KnownNames());

    /// <summary>
    /// Rebuilt on every call from the repository, so newly registered types count at once. The
    /// comparison is ordinal, which makes names case-sensitive.
    /// </summary>
    private HashSet<string> KnownNames()
    {
        var known = new HashSet<string>(BaseTypes, StringComparer.Ordinal);
        foreach (var contentType in _contentTypes.List())
        {
            if (!string.IsNullOrEmpty(contentType.Name))
            {
                known.Add(contentType.Name);
            }
        }

        return known;
    }

    /// <summary>
    /// Null input gives an empty list. Null entries, unknown names and duplicates are removed.
    /// </summary>
    private static IReadOnlyList<string> Filter(IEnumerable<string>? names, HashSet<string> known) =>
        names is null ? [] : names.Where(name => name is not null && known.Contains(name)).Distinct(StringComparer.Ordinal).ToList();
}
