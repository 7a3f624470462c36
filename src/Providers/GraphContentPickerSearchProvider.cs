/*
 * Serves the content picker's search from Graph and returns at most maxResults readable hits.
 * Search checks UI access first, then uses the root's GUID as an ancestor filter for the query
 * over the four base types. If the scoped query finds nothing, it falls back to an unscoped one.
 * Each hit is reloaded by GUID, deduplicated by content id, and checked for read access and
 * against the roots before a ContentSearchHit is built. Any exception is logged and yields an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using BeldaVan.Optimizely.EditorPowerTools.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Providers;

public sealed class GraphContentPickerSearchProvider : IContentSearchProvider
{
    /// <summary>
    /// All four names are GraphSearchService base types, so ValidateContentTypes keeps every one of
    /// them.
    /// </summary>
    private static readonly string[] PickerTypes = ["PageData", "BlockData", "MediaData", "ContentFolder"];

    private readonly IGraphSearchService _search;
    private readonly IContentLoader _loader;
    private readonly IContentRepository _repository;
    private readonly IContentTypeRepository _types;
    private readonly GraphFeatureAccessChecker _access;
    private readonly IHttpContextAccessor _http;
    private readonly ILogger<GraphContentPickerSearchProvider> _logger;

    public GraphContentPickerSearchProvider(IGraphSearchService search, IContentLoader loader, IContentRepository repository, IContentTypeRepository types, GraphFeatureAccessChecker access, IHttpContextAccessor http, ILogger<GraphContentPickerSearchProvider> logger)
    {
        _search = search;
        _loader = loader;
        _repository = repository;
        _types = types;
        _access = access;
        _http = http;
        _logger = logger;
    }

    public IEnumerable<ContentSearchHit> Search(string query, ContentReference root, int maxResults)
    {
        if (string.IsNullOrWhiteSpace(query) || maxResults <= 0)
        {
            return [];
        }

        try
        {
            if (!_access.HasUiAccess(_http.HttpContext, "SearchProviders", EditorPowertoolsGraphPermissions.SearchProviders))
            {
                return [];
            }

            var roots = new HashSet<ContentReference>();
            var ancestors = new List<Guid>();
            // When the root is empty, cannot be loaded or has an empty GUID, both lists stay empty
            // and no ancestor filter is sent.
            if (!ContentReference.IsNullOrEmpty(root) && _loader.TryGet(root, out IContent? rootContent) && rootContent is not null && rootContent.ContentGuid != Guid.Empty)
            {
                roots.Add(rootContent.ContentLink.ToReferenceWithoutVersion());
                ancestors.Add(rootContent.ContentGuid);
            }

            var types = _search.ValidateContentTypes(PickerTypes);
            // Asks Graph for three times maxResults, capped at MaxLimit, because later checks drop
            // hits: 20 fetches 60, and 50 fetches 100.
            var fetch = Math.Min(Math.Max(maxResults * 3, maxResults), GraphSearchService.MaxLimit);
            var hits = Query(query, types, ancestors, fetch);
            // The retry runs only when a root scope was used and returned nothing. It drops the
            // ancestor filter and uses the full MaxLimit, leaving the SearchRoots check below to
            // test the root.
            if (hits.Count == 0 && ancestors.Count > 0)
            {
                hits = Query(query, types, [], GraphSearchService.MaxLimit);
            }

            var seenIds = new HashSet<int>();
            var output = new List<ContentSearchHit>();
            foreach (var hit in hits)
            {
                // Conditions short-circuit in order. The id is recorded as seen before the
                // read-access and root checks, so a later hit with the same id is skipped even
                // when this one was rejected.
                if (!_repository.TryGet(hit.ContentGuid, out IContent? content) || content is null || !seenIds.Add(content.ContentLink.ID) || !content.QueryDistinctAccess(AccessLevel.Read) || !SearchRoots.Contains(content, roots, _loader))
                {
                    continue;
                }

                // Loads the children of every returned hit to set HasChildren, which costs one
                // extra lookup per hit.
                output.Add(new ContentSearchHit { ContentId = content.ContentLink.ID, Name = content.Name, TypeName = _types.Load(content.ContentTypeID)?.Name ?? string.Empty, HasChildren = _loader.GetChildren<IContent>(content.ContentLink).Any() });
                if (output.Count >= maxResults)
                {
                    break;
                }
            }

            return output;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Graph content picker search failed.");
            return [];
        }
    }

    private IReadOnlyList<GraphSearchHit> Query(string query, IReadOnlyList<string> types, IReadOnlyList<Guid> ancestors, int limit)
    {
        // FilterByLocale is false and Language is null, so picker searches are not narrowed to one
        // locale.
        var scope = new GraphSearchScope(types, ancestors, FilterByLocale: false);
        var request = new GraphSearchRequest(query, scope, Language: null, GraphSearchFilters.None, limit, Skip: 0, IncludeFacets: false);
        // Blocks on the async search because Search is synchronous.
        return _search.SearchAsync(request, CancellationToken.None).GetAwaiter().GetResult().Hits;
    }
}
