/*
 * Runs editor search against the external index for one content area and returns CMS search
 * results. A subclass supplies the area, the content types, the locale rule and the draft scope
 * test. Search checks access, resolves the language and the roots, queries the index (with a
 * retry), loads and trims each hit, and then puts matching unpublished drafts ahead of the
 * published hits. Every query, load and access check runs synchronously inside Search. Any failure
 * is logged and yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.Globalization;
using EPiServer.Security;
using EPiServer.Shell.Search;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Providers;

public abstract class GraphSearchProviderBase : ISearchProvider
{
    /// <summary>
    /// Draft candidates are fetched at this many times the draft budget, because access, scope and
    /// root checks drop many of them. For example, a budget of 3 asks for 24 candidates.
    /// </summary>
    internal const int DraftCandidateMultiplier = 8;

    private readonly IGraphSearchService _search;
    private readonly IGraphAvailability _availability;
    private readonly DraftSearch _drafts;
    private readonly SearchResultFactory _results;
    private readonly GraphFeatureAccessChecker _access;
    private readonly IHttpContextAccessor _http;
    private readonly IContentLoader _loader;
    private readonly IContentRepository _repository;
    private readonly IOptions<EditorPowertoolsGraphOptions> _options;
    private readonly LocalizationService _localization;
    private readonly ILogger _logger;

    protected GraphSearchProviderBase(
        IGraphSearchService search,
        IGraphAvailability availability,
        DraftSearch drafts,
        SearchResultFactory results,
        GraphFeatureAccessChecker access,
        IHttpContextAccessor http,
        IContentLoader loader,
        IContentRepository repository,
        IOptions<EditorPowertoolsGraphOptions> options,
        LocalizationService localization,
        ILogger logger)
    {
        _search = search;
        _availability = availability;
        _drafts = drafts;
        _results = results;
        _access = access;
        _http = http;
        _loader = loader;
        _repository = repository;
        _options = options;
        _localization = localization;
        _logger = logger;
    }

    protected abstract string BuiltInArea { get; }
    protected abstract string CategoryPath { get; }
    protected abstract string CategoryFallback { get; }
    protected abstract string IconCssClass { get; }
    protected abstract IReadOnlyList<string> ScopeTypes { get; }
    protected abstract bool FilterByLocale { get; }
    protected abstract bool IsInScope(IContent content);
    protected abstract string KeySuffix { get; }
    protected virtual IReadOnlySet<ContentReference> DefaultRoots() => new HashSet<ContentReference>();

    /// <summary>
    /// When replacing the built-in providers, the provider reports BuiltInArea unchanged. Otherwise
    /// it reports the lowercase form, which differs from the built-in area name whenever that name
    /// has capitals.
    /// </summary>
    public string Area => ReplacesBuiltIn() ? BuiltInArea : BuiltInArea.ToLowerInvariant();

    public string Category => _localization.GetStringByCulture(CategoryPath, CategoryFallback, CultureInfo.CurrentUICulture);

    public string Key => "editorpowertools-graph-" + KeySuffix;

    /// <summary>
    /// All three conditions must hold. Any exception from options, the toggle check or the
    /// availability check counts as not replacing.
    /// </summary>
    private bool ReplacesBuiltIn()
    {
        try
        {
            return _options.Value.Search.DisableBuiltInProviders
                && _access.IsFeatureEnabled("SearchProviders")
                && _availability.IsAvailable;
        }
        catch { return false; }
    }

    private bool MaySearch()
    {
        var context = _http.HttpContext;
        // In replace mode, any authenticated user may search. Otherwise the user needs the UI
        // policy, the feature toggle and the SearchProviders permission.
        if (ReplacesBuiltIn()) return context?.User?.Identity?.IsAuthenticated == true;
        return _access.HasUiAccess(context, "SearchProviders", EditorPowertoolsGraphPermissions.SearchProviders);
    }

    public IEnumerable<SearchResult> Search(Query query)
    {
        // A missing or blank phrase returns nothing before any access or index check runs.
        if (query == null || string.IsNullOrWhiteSpace(query.SearchQuery)) return Array.Empty<SearchResult>();

        try
        {
            if (!MaySearch()) return Array.Empty<SearchResult>();
            if (!_availability.IsAvailable) return Array.Empty<SearchResult>();

            var options = _options.Value.Search;
            // A MaxResults of zero or less is treated as 1.
            var maxResults = Math.Max(query.MaxResults, 1);
            var language = ResolveLanguage(query);
            // Language filtering happens only when the provider filters by locale and the query
            // asks for it. A null value means all languages, and the same value is passed to the
            // index query.
            var draftLanguage = FilterByLocale && query.FilterOnCulture ? language : null;

            var parsed = SearchRoots.Parse(query.SearchRoots);
            var userSpecified = parsed.Count > 0;
            // When the query gives no valid roots, the provider's DefaultRoots apply. The default
            // is an empty set, which means no restriction.
            var roots = userSpecified ? parsed : DefaultRoots();

            var types = _search.ValidateContentTypes(ScopeTypes);
            var guids = SearchRoots.ToGuids(roots, _loader);

            // Overfetch so drafts and security-trimmed hits do not starve the list.
            var hits = Query(query.SearchQuery!, types, guids, roots.Count > 0, draftLanguage, maxResults, options);

            // An empty result with a root restriction is retried across the whole index.
            // BuildPublished still drops hits that fall outside the roots.
            if (hits.Count == 0 && guids.Count > 0)
            {
                // Retry without the root restriction; results are still trimmed by root below.
                hits = Query(query.SearchQuery!, types, Array.Empty<Guid>(), true, draftLanguage, maxResults, options);
            }

            var published = BuildPublished(hits, roots, language);
            // Drafts get a third of the result budget, at least 1. For example, MaxResults 10
            // gives a draft budget of 3.
            var drafts = options.IncludeDrafts
                ? FindDrafts(query.SearchQuery!, hits, Math.Max(1, maxResults / 3), roots, draftLanguage, language)
                : new List<SearchResult>();

            // Drafts come first, so with 10 results and 3 drafts found, at most 7 published hits
            // remain.
            return drafts.Concat(published).Take(maxResults).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Graph editor search failed for area {Area}.", Area);
            return Array.Empty<SearchResult>();
        }
    }

    private IReadOnlyList<GraphSearchHit> Query(
        string phrase, IReadOnlyList<string> types, IReadOnlyList<Guid> guids,
        bool overfetch, string? language, int maxResults, GraphSearchOptions options)
    {
        // Overfetch is min(maxResults × factor, MaxOverfetch, 100), with factor and cap floored at
        // 1. For example, 10 × 5 with a cap of 200 gives 50. Without roots, exactly maxResults is
        // fetched.
        var fetch = overfetch
            ? Math.Min(Math.Min(maxResults * Math.Max(1, options.OverfetchFactor), Math.Max(1, options.MaxOverfetch)), GraphSearchService.MaxLimit)
            : maxResults;

        var scope = new GraphSearchScope(types, guids, FilterByLocale);
        var request = new GraphSearchRequest(phrase, scope, language, GraphSearchFilters.None, fetch, Skip: 0, IncludeFacets: false);
        // The provider contract is synchronous, so the async search is blocked on here.
        return _search.SearchAsync(request, CancellationToken.None).GetAwaiter().GetResult().Hits;
    }

    private List<SearchResult> BuildPublished(
        IReadOnlyList<GraphSearchHit> hits, IReadOnlySet<ContentReference> roots, string? language)
    {
        var results = new List<SearchResult>();
        foreach (var hit in hits)
        {
            // Hits whose content GUID no longer resolves are skipped.
            var content = Load(hit);
            if (content == null) continue;

            // Always trim by the current user's read access.
            if (!content.QueryDistinctAccess(AccessLevel.Read)) continue;
            if (!SearchRoots.Contains(content, roots, _loader)) continue;

            results.Add(_results.Create(content, false, language, IconCssClass));
        }
        return results;
    }

    /// <summary>
    /// Returns null only when the GUID does not resolve. A blank or unusable hit language falls
    /// back to the master.
    /// </summary>
    private IContent? Load(GraphSearchHit hit)
    {
        // The hit names one language branch; fall back to the master when that branch cannot be loaded.
        if (!_repository.TryGet<IContent>(hit.ContentGuid, out var master) || master == null) return null;

        if (!string.IsNullOrEmpty(hit.Language))
        {
            try
            {
                var selector = new LanguageSelector(hit.Language!);
                if (_loader.TryGet(master.ContentLink.ToReferenceWithoutVersion(), selector, out IContent? given) && given != null)
                    return given;
            }
            catch (ArgumentException) { }
        }
        return master;
    }

    private List<SearchResult> FindDrafts(
        string phrase, IReadOnlyList<GraphSearchHit> hits, int budget,
        IReadOnlySet<ContentReference> roots, string? draftLanguage, string? language)
    {
        // Content IDs already returned by the index are excluded from the draft lookup, so a page
        // never appears both as a hit and as a draft.
        var excludedIds = new HashSet<int>();
        foreach (var hit in hits)
        {
            if (_repository.TryGet<IContent>(hit.ContentGuid, out var master) && master != null)
                excludedIds.Add(master.ContentLink.ID);
        }

        var drafts = _drafts.FindDrafts(phrase, draftLanguage, budget * DraftCandidateMultiplier, excludedIds);
        var results = new List<SearchResult>();

        foreach (var reference in drafts)
        {
            if (!_loader.TryGet(reference, out IContent? content) || content == null) continue;
            if (!content.QueryDistinctAccess(AccessLevel.Read)) continue;
            // The scope test runs only on drafts. Published hits were already limited by content
            // type in the index query.
            if (!IsInScope(content)) continue;
            if (!SearchRoots.Contains(content, roots, _loader)) continue;

            results.Add(_results.Create(content, true, language, IconCssClass));
            // Stops once the budget is filled, even if more candidates remain.
            if (results.Count >= budget) break;
        }
        return results;
    }

    protected virtual string? PreferredLanguage()
    {
        // Returns null when no preferred culture is set.
        return ContentLanguage.PreferredCulture?.Name;
    }

    // Prefer an explicit language parameter and treat the user's own preference as a fallback only.
    private string? ResolveLanguage(Query query)
    {
        // Only a non-blank string value counts. A parameter of any other type falls through to the
        // preferred language.
        if (query.Parameters != null
            && query.Parameters.TryGetValue("language", out var explicitLanguage)
            && explicitLanguage is string asString
            && !string.IsNullOrWhiteSpace(asString))
            return asString;

        return PreferredLanguage();
    }
}
