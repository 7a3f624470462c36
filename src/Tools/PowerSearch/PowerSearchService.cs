/*
 * Runs one editor search across four content tabs against the hosted index and turns the answer
 * into a page of rows the user can read. SearchAsync first checks availability, then starts one
 * index query per tab at the same time. The selected tab gets the filters, paging and an
 * overfetched limit, while the other three ask for a single hit only to learn their totals. On the
 * first page of a phrase search, matching drafts from DraftSearch go at the top; index hits are
 * then loaded from the CMS, dropped unless readable, and deduplicated by content id and language.
 * Facets are rebuilt from the selected tab's result and translated into CMS type names, cultures
 * and section names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Framework.Localization;
using EPiServer.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Providers;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSearch;

public class PowerSearchService : IPowerSearchService
{
    /// <summary>
    /// Fixed tab order, which is both the order the queries start in and the order of the tab
    /// counts in every response.
    /// </summary>
    private static readonly PowerSearchTab[] AllTabs =
        [PowerSearchTab.Pages, PowerSearchTab.Blocks, PowerSearchTab.Media, PowerSearchTab.Other];

    /// <summary>
    /// Upper bound on rows per page, whatever the caller asks for.
    /// </summary>
    private const int MaxTake = 50;
    /// <summary>
    /// Most unselected section facet values returned; selected sections are still added past this
    /// limit.
    /// </summary>
    private const int SectionFacetCap = 50;
    private const string BreadcrumbSeparator = " › ";
    /// <summary>
    /// Localization key prefix for row status labels; Status appends the lowercased status key.
    /// </summary>
    private const string StatusPrefix = "/editorpowertools/graph/powersearch/status/";

    private readonly IGraphSearchService _search;
    private readonly IGraphAvailability _availability;
    private readonly IContentTypeRepository _types;
    private readonly IContentRepository _repository;
    private readonly IContentLoader _loader;
    private readonly DraftSearch _drafts;
    private readonly LocalizationService _localization;
    private readonly IOptions<EditorPowertoolsGraphOptions> _options;
    private readonly ILogger<PowerSearchService> _logger;

    public PowerSearchService(
        IGraphSearchService search,
        IGraphAvailability availability,
        IContentTypeRepository types,
        IContentRepository repository,
        IContentLoader loader,
        DraftSearch drafts,
        LocalizationService localization,
        IOptions<EditorPowertoolsGraphOptions> options,
        ILogger<PowerSearchService> logger)
    {
        _search = search;
        _availability = availability;
        _types = types;
        _repository = repository;
        _loader = loader;
        _drafts = drafts;
        _localization = localization;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Returns state "unavailable" or "error", with empty rows and unknown tab counts, when the
    /// index cannot be used or a query throws GraphQueryException; any other exception from the tab
    /// queries propagates to the caller.
    /// </summary>
    public async Task<PowerSearchResponseDto> SearchAsync(PowerSearchQuery query, CancellationToken ct)
    {
        GraphSearchOptions options = _options.Value.Search;
        int defaultTake = options.PowerSearchPageSize <= 0 ? 20 : options.PowerSearchPageSize;
        // A zero or negative requested size falls back to the configured page size, or to 20 if
        // that is not positive either, and is then held to 1..50. Example: Take 0 with
        // PowerSearchPageSize 0 gives 20; Take 80 gives 50.
        int take = Math.Clamp(query.Take <= 0 ? defaultTake : query.Take, 1, MaxTake);
        int skip = Math.Max(0, query.Skip);

        if (!_availability.IsAvailable)
        {
            return Response([], 0, null, PowerSearchFacetsDto.Empty, UnknownTabs(), "unavailable");
        }

        string phrase = query.Q?.Trim() ?? string.Empty;
        GraphSearchFilters graphFilters = new(query.Types, query.Languages, query.Sections);
        // Number of hits asked of the index for the selected tab: take times the overfetch factor,
        // capped by MaxOverfetch and by 100, so hidden rows can be dropped and the page still
        // fills. Example: take 20, factor 3, MaxOverfetch 50 gives min(60, 50, 100) = 50.
        int limit = Math.Min(
            Math.Min(take * Math.Max(1, options.OverfetchFactor), Math.Max(1, options.MaxOverfetch)), GraphSearchService.MaxLimit);

        Dictionary<PowerSearchTab, int> counts = [];
        GraphSearchResult tabResult;
        try
        {
            Dictionary<PowerSearchTab, Task<GraphSearchResult>> calls = [];
            foreach (PowerSearchTab tab in AllTabs)
            {
                // Only the selected tab is filtered and paged; the others run unfiltered with
                // limit 1, so their counts are plain totals that ignore the current filters.
                bool active = tab == query.Tab;
                calls[tab] = RunTab(tab, phrase,
                    active ? graphFilters : GraphSearchFilters.None,
                    active ? limit : 1,
                    active ? skip : 0,
                    ct);
            }

            try
            {
                // The four queries run concurrently, and awaiting WhenAll rethrows only the first
                // failure.
                await Task.WhenAll(calls.Values).ConfigureAwait(false);
            }
            catch
            {
                foreach (Task<GraphSearchResult> failed in calls.Values.Where(t => t.IsFaulted))
                {
                    // Reading Exception on every faulted task marks it as observed, so the
                    // failures not rethrown here are not reported later as unobserved task
                    // exceptions.
                    _ = failed.Exception;
                }

                throw;
            }

            foreach ((PowerSearchTab tab, Task<GraphSearchResult> task) in calls)
            {
                // Every task has completed successfully at this point, so Result does not block.
                counts[tab] = task.Result.Total;
            }

            tabResult = calls[query.Tab].Result;
        }
        catch (GraphQueryException ex)
        {
            _logger.LogError(ex, "PowerSearch Graph query failed.");
            return Response([], 0, null, PowerSearchFacetsDto.Empty, UnknownTabs(), "error");
        }

        // Rows are keyed by content id and lowercased branch language. Drafts go in first, so a
        // published hit for the same item and language is skipped in favour of its draft.
        List<PowerSearchHitDto> rows = [];
        HashSet<(int Id, string Language)> seen = [];

        // Drafts are mixed in only on the first page of a non-empty phrase, so later pages never
        // repeat them and an empty search lists index hits only.
        if (options.IncludeDrafts && skip == 0 && phrase.Length > 0)
        {
            foreach (PowerSearchHitDto draft in LoadDrafts(phrase, query, take))
            {
                if (seen.Add((draft.ContentId, draft.Language.ToLowerInvariant())))
                {
                    rows.Add(draft);
                }
            }
        }

        // Counts every index hit examined, including hidden or unloadable ones, because the next
        // cursor is measured in index rows, not in shown rows.
        int consumed = 0;
        foreach (GraphSearchHit hit in tabResult.Hits)
        {
            if (rows.Count >= take)
            {
                break;
            }

            consumed++;
            // Hits that no longer load, or that the user cannot read, are skipped but still count
            // as consumed.
            IContent? content = Load(hit);
            if (content is null || !content.QueryDistinctAccess(AccessLevel.Read))
            {
                continue;
            }

            if (seen.Add((content.ContentLink.ID, BranchLanguage(content).ToLowerInvariant())))
            {
                rows.Add(ToDto(content, isDraft: false));
            }
        }

        // Graph page may have hidden rows (ACL, language). The carried cursor is how many rows Graph gave
        // us, so the next page resumes inside its window instead of skipping to the next one.
        bool rowsLeftOnPage = consumed < tabResult.Hits.Count;
        // A non-negative total shows whether the index holds more beyond this window. A negative
        // total means unknown, and a window that came back holding the full limit is taken to mean
        // there may be more.
        bool graphStillHas = tabResult.Total >= 0
            ? tabResult.Total > skip + consumed
            : tabResult.Hits.Count >= limit;
        // Example: skip 0, limit 50, take 20, no drafts, 50 hits of which 3 are unreadable: 23
        // hits are consumed to fill 20 rows, so nextSkip is 23. No cursor is given when nothing
        // remains or when no hit was consumed.
        int? nextSkip = !(rowsLeftOnPage || graphStillHas) || consumed <= 0
            ? null
            : skip + consumed;

        PowerSearchFacetsDto facets = BuildFacets(tabResult, query);
        // A tab with no recorded count is reported as -1.
        List<PowerSearchTabCountDto> tabCounts = AllTabs
            .Select(t => new PowerSearchTabCountDto(t, counts.TryGetValue(t, out int v) ? v : -1))
            .ToList();

        // The total is the selected tab's index total, so it counts neither drafts nor rows hidden
        // by access.
        return Response(rows, tabResult.Total, nextSkip, facets, tabCounts, "ok");
    }

    // --- the four tabs ------------------------------------------------------

    private Task<GraphSearchResult> RunTab(
        PowerSearchTab tab, string phrase, GraphSearchFilters filters, int limit, int skip, CancellationToken ct)
    {
        (IReadOnlyList<string> types, bool pageScoped) = TabScope(tab);
        if (types.Count == 0)
        {
            // No content type in scope - an empty tab, not an error.
            return Task.FromResult(GraphSearchResult.Empty);
        }

        // Media is the only tab that is not page-scoped; the second scope list is always passed
        // empty here.
        GraphSearchScope scope = new(types, [], pageScoped);
        // Facets are requested for every tab, though SearchAsync reads them only from the selected
        // tab's result.
        GraphSearchRequest request = new(phrase, scope, null, filters, limit, skip, IncludeFacets: true);
        return _search.SearchAsync(request, ct);
    }

    /// <summary>
    /// Maps a tab to a content-type scope. Pages/Blocks/Media use the validated system bases; Other = everything else.
    /// </summary>
    private (IReadOnlyList<string> Types, bool PageScoped) TabScope(PowerSearchTab tab) => tab switch
    {
        PowerSearchTab.Pages => (_search.ValidateContentTypes(["PageData"]), true),
        PowerSearchTab.Blocks => (_search.ValidateContentTypes(["BlockData"]), true),
        PowerSearchTab.Media => (_search.ValidateContentTypes(["MediaData"]), false),
        _ => Other(),
    };

    /// <summary>
    /// Other covers every CMS content type whose base is not page, block or media, keeping only
    /// named types that the search service validates; an empty list gives an empty tab in RunTab.
    /// </summary>
    private (IReadOnlyList<string>, bool) Other()
    {
        List<string> names = _types.List().Where(t => !IsPageBlockOrMedia(t.Base))
            .Select(t => t.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
        return (_search.ValidateContentTypes(names), true);
    }

    /// <summary>
    /// Compares the base by its string form. Image and Video bases count as media, so they fall
    /// outside Other.
    /// </summary>
    private static bool IsPageBlockOrMedia(ContentTypeBase @base) =>
        @base.ToString() is "Page" or "Block" or "Media" or "Image" or "Video";

    // --- hydration ----------------------------------------------------------

    private IContent? Load(GraphSearchHit hit)
    {
        // Looks the hit up by its index Guid; content that is gone yields null, which SearchAsync
        // skips.
        if (!_repository.TryGet(hit.ContentGuid, out IContent? content) || content is null)
        {
            return null;
        }

        // Open the branch the index had, so the row and its open action agree.
        if (!string.IsNullOrEmpty(hit.Language))
        {
            try
            {
                LanguageSelector selector = new(hit.Language);
                // The version-less reference lets the language selector pick that branch. If the
                // branch is missing, or the culture name is rejected with ArgumentException, the
                // content first loaded by Guid is returned.
                if (_loader.TryGet<IContent>(content.ContentLink.ToReferenceWithoutVersion(), selector, out IContent? branch)
                    && branch is not null)
                {
                    return branch;
                }
            }
            catch (ArgumentException)
            {
                /* unknown culture */
            }
        }

        return content;
    }

    // --- drafts (run first, unpaged) ----------------------------------------

    private IEnumerable<PowerSearchHitDto> LoadDrafts(string phrase, PowerSearchQuery query, int take)
    {
        // Only pull the share of the page the draft rail can fill.
        int cap = Math.Max(1, take / 3);
        // Only a single selected language is passed down to the draft lookup; with two or more,
        // DraftMatches checks the languages instead.
        string? singleLanguage = query.Languages.Count == 1 ? query.Languages[0] : null;

        // Asks for eight times the cap because the access check and DraftMatches drop candidates.
        // Example: take 20 gives cap 6 and 48 candidates, of which at most 6 drafts are returned.
        IReadOnlyList<ContentReference> drafts = _drafts.FindDrafts(phrase, singleLanguage, cap * GraphSearchProviderBase.DraftCandidateMultiplier, new HashSet<int>());
        List<PowerSearchHitDto> rows = [];
        foreach (ContentReference reference in drafts)
        {
            if (!_loader.TryGet<IContent>(reference, out IContent? content) || content is null)
            {
                continue;
            }

            // Drafts get the same read check as index hits, plus the request's tab and filters,
            // which the draft lookup does not apply.
            if (!content.QueryDistinctAccess(AccessLevel.Read) || !DraftMatches(content, query))
            {
                continue;
            }

            rows.Add(ToDto(content, isDraft: true));
            if (rows.Count >= cap)
            {
                break;
            }
        }

        return rows;
    }

    /// <summary>
    /// Post-filters drafts against the request, since they come from <see cref="DraftSearch"/> rather
    /// than a Graph query. Language, type and section only - never a status.
    /// </summary>
    private bool DraftMatches(IContent content, PowerSearchQuery query)
    {
        // The tab is checked by runtime type, matching the tab the index query covered.
        if (!InTabScope(content, query.Tab))
        {
            return false;
        }

        if (query.Languages.Count > 0)
        {
            string? language = (content as ILocalizable)?.Language?.Name;
            // Languages compare case-insensitively, as in the facets, and content without a
            // language never passes a language filter.
            if (language is null || !query.Languages.Contains(language, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        if (query.Types.Count > 0)
        {
            string? typeName = _types.Load(content.ContentTypeID)?.Name;
            // Type names compare ordinally against the CMS type name, the same form the type facet
            // values carry.
            if (typeName is null || !query.Types.Contains(typeName, StringComparer.Ordinal))
            {
                return false;
            }
        }

        if (query.Sections.Count > 0)
        {
            // A section matches only when it is one of the item's ancestors, so filtering on a
            // section never returns the section item itself.
            HashSet<Guid> ancestorGuids = _loader.GetAncestors(content.ContentLink)
                .Select(a => a.ContentGuid).ToHashSet();
            if (!query.Sections.Any(ancestorGuids.Contains))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Runtime-type counterpart of TabScope: Other is anything that is not a page, block or media.
    /// </summary>
    private static bool InTabScope(IContent content, PowerSearchTab tab) => tab switch
    {
        PowerSearchTab.Pages => content is PageData,
        PowerSearchTab.Blocks => content is BlockData,
        PowerSearchTab.Media => content is MediaData,
        _ => content is not (PageData or BlockData or MediaData),
    };

    // --- shaping -------------------------------------------------------------

    private PowerSearchHitDto ToDto(IContent content, bool isDraft)
    {
        string language = BranchLanguage(content);
        IChangeTrackable? tracked = content as IChangeTrackable;
        // Drafts always show the localized draft label. Other rows show their version status name,
        // or Published for content that is not versionable.
        string status = isDraft
            ? Status("draft")
            : Status((content as IVersionable)?.Status.ToString() ?? "Published");

        // The edit URL carries the branch language, so opening a row lands on the branch the row
        // shows.
        return new PowerSearchHitDto(
            ContentId: content.ContentLink.ID,
            Name: content.Name ?? string.Empty,
            TypeName: ResolveTypeName(content),
            Language: language,
            Breadcrumb: Breadcrumb(content),
            Changed: tracked?.Changed,
            ChangedBy: tracked?.ChangedBy,
            Status: status,
            IsDraft: isDraft,
            EditUrl: SearchResultFactory.AppendLanguage(ResolveEditUrl(content), language));
    }

    /// <summary>
    /// Content without a language gets an empty string, so it is deduplicated under an empty
    /// language key.
    /// </summary>
    private static string BranchLanguage(IContent content) =>
        (content as ILocalizable)?.Language?.Name ?? string.Empty;

    /// <summary>
    /// A subclass can override this; the default builds the edit URL from the content link.
    /// </summary>
    protected virtual string ResolveEditUrl(IContent content) => PageEditing.GetEditUrl(content.ContentLink);

    /// <summary>
    /// Example: Status("CheckedOut") looks up the prefix plus "checkedout" in the current UI
    /// culture and falls back to "CheckedOut".
    /// </summary>
    private string Status(string key) =>
        _localization.GetStringByCulture(StatusPrefix + key.ToLowerInvariant(), key, CultureInfo.CurrentUICulture);

    private string ResolveTypeName(IContent content)
    {
        // Any failure while loading the type gives an empty type name instead of failing the row.
        try
        {
            // LocalizedName, never the serialized name.
            return TypeLabel(_types.Load(content.ContentTypeID)) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// First non-blank of localized name, display name and name, or null for a missing type.
    /// </summary>
    private static string? TypeLabel(ContentType? type) =>
        type is null ? null : new[] { type.LocalizedName, type.DisplayName, type.Name }
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    private string Breadcrumb(IContent content)
    {
        try
        {
            // Drops empty references, the root page whatever version it points at, and blank
            // names, then reverses the ancestor order so the trail reads from the top down; a
            // lookup error is logged and gives an empty trail.
            IEnumerable<string> parts = _loader.GetAncestors(content.ContentLink)
                .Where(a => !ContentReference.IsNullOrEmpty(a.ContentLink)
                            && !a.ContentLink.CompareToIgnoreWorkID(ContentReference.RootPage))
                .Select(a => a.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Reverse();
            return string.Join(BreadcrumbSeparator, parts);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Breadcrumb lookup failed for content {ContentId}.", content.ContentLink.ID);
            return string.Empty;
        }
    }

    // --- facets (translated from index field names into selectable values) ---

    private PowerSearchFacetsDto BuildFacets(GraphSearchResult result, PowerSearchQuery query)
    {
        // All facets come from the selected tab's result, the only query that ran with the
        // request's filters.
        GraphFacets source = result.Facets;

        // Content types - only those the CMS knows, unless selected.
        List<PowerSearchFacetValueDto> types = [];
        foreach (GraphFacetValue value in source.ContentTypes)
        {
            // Type values unknown to the CMS are dropped unless selected, and their labels fall
            // back to the raw name.
            bool selected = query.Types.Contains(value.Name, StringComparer.Ordinal);
            ContentType? loaded = _types.Load(value.Name);
            if (loaded is not null || selected)
            {
                types.Add(new PowerSearchFacetValueDto(
                    value.Name, TypeLabel(loaded) ?? value.Name, value.Count, selected));
            }
        }

        // Languages - translated from <code>_<REGION> into the CMS branch culture it filters ...
        List<PowerSearchFacetValueDto> languages = [];
        foreach (GraphFacetValue value in source.Languages)
        {
            // Example: an index locale sv_SE becomes the CMS culture sv-SE, which is the form the
            // language filter and the selected check compare against.
            string code = ToCmsCulture(value.Name);
            bool selected = query.Languages.Contains(code, StringComparer.OrdinalIgnoreCase);
            languages.Add(new PowerSearchFacetValueDto(code, CultureLabel(code), value.Count, selected));
        }

        // ... and sections, translated from a section id into its name.
        List<PowerSearchFacetValueDto> sections = [];
        foreach (GraphFacetValue value in source.Sections)
        {
            // Section values that are not Guids are ignored.
            if (!Guid.TryParse(value.Name, out Guid guid))
            {
                continue;
            }

            bool selected = query.Sections.Contains(guid);

            // A section holding every hit does not narrow the result, so it is shown only when selected.
            // Unselected sections are capped.
            bool holdsEveryHit = result.Total >= 0 && value.Count == result.Total;
            if (holdsEveryHit && !selected)
            {
                continue;
            }

            // The cap counts everything added so far, selected sections included, but a selected
            // section is still added past it.
            if (!selected && sections.Count >= SectionFacetCap)
            {
                continue;
            }

            string? name = SectionName(guid);
            // Sections that no longer exist, cannot be read or have a blank name are left out and
            // do not count toward the cap.
            if (name is not null)
            {
                sections.Add(new PowerSearchFacetValueDto(guid.ToString("D"), name, value.Count, selected));
            }
        }

        // A selected value is never dropped, even absent from the current facet window (zero-count row).
        foreach (string name in query.Types)
        {
            if (types.Any(v => v.Value == name))
            {
                continue;
            }

            ContentType? loaded = _types.Load(name);
            // Zero-count rows for selected values missing from the index answer keep each filter
            // visible and removable.
            types.Add(new PowerSearchFacetValueDto(name, TypeLabel(loaded) ?? name, 0, true));
        }

        foreach (string lang in query.Languages)
        {
            if (languages.Any(v => string.Equals(v.Value, lang, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            languages.Add(new PowerSearchFacetValueDto(lang, CultureLabel(lang), 0, true));
        }

        foreach (Guid guid in query.Sections)
        {
            string label = guid.ToString("D");
            if (sections.Any(v => v.Value == label))
            {
                continue;
            }

            // A selected section that cannot be resolved is listed under its Guid text.
            sections.Add(new PowerSearchFacetValueDto(label, SectionName(guid) ?? label, 0, true));
        }

        return new PowerSearchFacetsDto(types, languages, sections);
    }

    private string? SectionName(Guid guid)
    {
        try
        {
            // Same access as the search itself - a section the caller cannot read is never surfaced.
            if (_repository.TryGet(guid, out IContent? section)
                && section is not null
                && section.QueryDistinctAccess(AccessLevel.Read)
                && !string.IsNullOrWhiteSpace(section.Name))
            {
                return section.Name;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Section facet {Section} could not be resolved.", guid);
        }

        return null;
    }

    /// <summary>
    /// Graph locales are <c>&lt;code&gt;_&lt;REGION&gt;</c>; the CMS branch culture is <c>&lt;code&gt;-&lt;REGION&gt;</c>.
    /// </summary>
    internal static string ToCmsCulture(string graphLocale) => graphLocale.Replace('_', '-');

    /// <summary>
    /// Uses the culture's native name when KnownCultures resolves the code, otherwise the code
    /// itself.
    /// </summary>
    private static string CultureLabel(string code) =>
        KnownCultures.TryGet(code, out CultureInfo? culture) && !string.IsNullOrWhiteSpace(culture.NativeName)
            ? culture.NativeName
            : code;

    // --- envelopes -----------------------------------------------------------

    private static IReadOnlyList<PowerSearchTabCountDto> UnknownTabs() =>
        AllTabs.Select(t => new PowerSearchTabCountDto(t, -1)).ToList();

    /// <summary>
    /// In this class the state is "ok", "error" or "unavailable"; the last two always carry empty
    /// rows, a zero total, no cursor and -1 for every tab count.
    /// </summary>
    private static PowerSearchResponseDto Response(
        IReadOnlyList<PowerSearchHitDto> hits, int total, int? nextSkip,
        PowerSearchFacetsDto facets, IReadOnlyList<PowerSearchTabCountDto> tabs, string state) =>
        new(hits, total, nextSkip, facets, tabs, state);
}
