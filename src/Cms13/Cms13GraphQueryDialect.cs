using System.Text.Json;
using Microsoft.Extensions.Options;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Cms13;

/// <summary>
/// Queries for Graph Content CMS 13 (Graph Core 4). Locale uses the 4.x `[Locales]`
/// scalar via <see cref="GraphQueryText.ResolveLocales"/>.
/// </summary>
internal sealed class Cms13GraphQueryDialect : IGraphQueryDialect
{
    private readonly IOptions<EditorPowertoolsGraphOptions> options;

    public Cms13GraphQueryDialect(IOptions<EditorPowertoolsGraphOptions> options)
    {
        this.options = options;
    }

    // Read per call, not cached.
    private GraphSearchOptions Search => options.Value.Search;

    public bool IsVerified => true;

    public string HealthQuery => "query { _Content(limit: 1) { total } }";

    /// <summary>
    /// Non-browse: fulltext relevance plus exact title/URL boosts.
    /// Browse (empty phrase): ordered by last modified, newest first.
    /// </summary>
    public GraphRequest BuildSearch(GraphSearchRequest request)
    {
        GraphQueryText.EnsureTypeNames(request.Scope.ContentTypes, nameof(request));
        var filters = request.Filters ?? GraphSearchFilters.None;
        var browse = string.IsNullOrWhiteSpace(request.Phrase);
        var variables = new Dictionary<string, object?>
        {
            ["limit"] = request.Limit,
            ["locale"] = GraphQueryText.ResolveLocales(request.Scope, request.Language, filters),
        };
        if (!browse)
        {
            variables["phrase"] = request.Phrase;
            variables["pattern"] = GraphQueryText.LikePattern(request.Phrase);
        }
        variables["skip"] = Math.Max(request.Skip, 0);
        if (!request.IncludeFacets)
        {
            return new GraphRequest(BuildPlainQuery(request.Scope, browse), variables);
        }
        var types = filters.ContentTypes;
        var sections = filters.Sections.Select(g => g.ToString("N")).ToArray();
        if (types.Count > 0) variables["selectedTypes"] = types;
        if (sections.Length > 0) variables["selectedSections"] = sections;
        return new GraphRequest(BuildFacetedQuery(request.Scope, browse, types, sections), variables);
    }

    // Maps CMS base types to the Graph base kinds used in `_metadata.types`.
    private static readonly Dictionary<string, string> BaseTypes = new(StringComparer.Ordinal)
    {
        ["PageData"] = "_Page",
        ["BlockData"] = "_Component",
        ["MediaData"] = "_Media",
        ["ContentFolder"] = "_Folder",
    };

    // Not `const`: needs `NameBoost` interpolated, and an interpolated string is not a
    // compile-time constant. Built once at type init rather than per search.
    private static readonly string RelevanceClause = $$"""

                    { _or: [
                        { _metadata: { displayName: { contains: $phrase, boost: {{NameBoost}} } } }
                        { _metadata: { displayName: { contains: $phrase, fuzzy: true, boost: {{FuzzyNameBoost}} } } }
                        { _metadata: { url: { default: { like: $pattern, boost: {{UrlBoost}} } } } }
                        { _fulltext: { match: $phrase } }
                    ] }
        """.TrimEnd();

    // Boosts for title and URL matches.
    private const int NameBoost = 10;
    private const int UrlBoost = 5;
    private const int FuzzyNameBoost = 3;

    public GraphSearchResult ParseSearch(JsonElement data, bool includeFacets)
    {
        var hits = ReadHits(data);
        return new GraphSearchResult(
            hits,
            GraphQueryText.ReadTotal(data, "_Content"),
            includeFacets ? ReadFacets(data, hits) : GraphFacets.Empty);
    }

    private static List<GraphSearchHit> ReadHits(JsonElement data)
    {
        var hits = new List<GraphSearchHit>();
        if (!GraphQueryText.TryGet(data, out var items, "_Content", "items") ||
            items.ValueKind != JsonValueKind.Array)
        {
            return hits;
        }
        foreach (var item in items.EnumerateArray())
        {
            if (GraphQueryText.TryGet(item, out var metadata, "_metadata") &&
                metadata.TryGetProperty("key", out var key) &&
                Guid.TryParse(key.GetString(), out var guid))
            {
                var name = metadata.TryGetProperty("displayName", out var display)
                    ? display.GetString() ?? string.Empty
                    : string.Empty;
                var language = metadata.TryGetProperty("locale", out var locale)
                    ? locale.GetString() ?? string.Empty
                    : string.Empty;
                hits.Add(new GraphSearchHit(guid, name, language));
            }
        }
        return hits;
    }

    /// <summary>
    /// From each facet group's own pass, not from the hit page — a narrowed request
    /// would otherwise count only what passed a filter the user is removing.
    /// </summary>
    private static GraphFacets ReadFacets(JsonElement data, IReadOnlyList<GraphSearchHit> hits)
    {
        if (!GraphQueryText.TryGet(data, out var main, "_Content", "facets"))
        {
            return GraphFacets.Empty;
        }
        // Fall back to the main query's groups when no separate pass was run.
        var contentTypes = GraphQueryText.ReadFacet(data, "TypeFacet", "facets", "_itemMetadata", "type")
            ?? GraphQueryText.ReadFacet(main, "_itemMetadata", "type")
            ?? Array.Empty<GraphFacetValue>();
        var languages = GraphQueryText.ReadFacet(data, "LanguageFacet", "facets", "_metadata", "locale")
            ?? GraphQueryText.ReadFacet(main, "_metadata", "locale")
            ?? Array.Empty<GraphFacetValue>();
        var sections = GraphQueryText.ReadFacet(data, "SectionFacet", "facets", "_metadata", "path")
            ?? GraphQueryText.ReadFacet(main, "_metadata", "path")
            ?? Array.Empty<GraphFacetValue>();
        var own = hits.Select(h => h.ContentGuid).ToHashSet();
        sections = sections
            .Where(s => !Guid.TryParse(s.Name, out var g) || !own.Contains(g))
            .ToList();
        return new GraphFacets(contentTypes, languages, sections);
    }

    private string BuildPlainQuery(GraphSearchScope scope, bool browse) => $$"""
        query EditorSearch({{PhraseVariables(browse)}}$limit: Int!, $locale: [Locales], $skip: Int!) {
            _Content(
                limit: $limit
                skip: $skip
                locale: $locale
                where: {{BuildWhere(scope, browse, Array.Empty<string>(), Array.Empty<string>())}}
                orderBy: {{OrderBy(browse)}}
            ) {
                total
                items {
                    _metadata { key displayName locale }
                }
            }
        }
        """;

    /// <summary>
    /// The main query plus one facet pass per selected filter and a language pass;
    /// a facet pass leaves out its own selection so its counts are not narrowed by it.
    /// </summary>
    private string BuildFacetedQuery(
        GraphSearchScope scope,
        bool browse,
        IReadOnlyList<string> selectedTypes,
        IReadOnlyList<string> selectedSections)
    {
        var typesDeclaration = selectedTypes.Count == 0 ? string.Empty : ", $selectedTypes: [String!]";
        var sectionsDeclaration = selectedSections.Count == 0 ? string.Empty : ", $selectedSections: [String!]";
        // `_itemMetadata`, not `_metadata`: only that namespace carries `type`, and
        // type names live there — `_metadata.types` is the block/page/media flag.
        var typeFacet = selectedTypes.Count == 0 ? string.Empty : $$"""

            TypeFacet: _Content(
                limit: 1
                locale: $locale
                where: {{BuildWhere(scope, browse, Array.Empty<string>(), selectedSections)}}
            ) {
                facets {
                    _itemMetadata { type(limit: {{Search.ContentTypeFacetLimit}}) { name count } }
                }
            }
        """.TrimEnd();
        var sectionFacet = selectedSections.Count == 0 ? string.Empty : $$"""

            SectionFacet: _Content(
                limit: 1
                locale: $locale
                where: {{BuildWhere(scope, browse, selectedTypes, Array.Empty<string>())}}
            ) {
                facets {
                    _metadata { path(limit: {{Search.SectionFacetLimit}}) { name count } }
                }
            }
        """.TrimEnd();
        // Not restricted to $locale, so every language is counted.
        var languageFacet = $$"""

            LanguageFacet: _Content(
                limit: 1
                where: {{BuildWhere(scope, browse, selectedTypes, selectedSections)}}
            ) {
                facets {
                    _metadata { locale { name count } }
                }
            }
        """.TrimEnd();
        return $$"""
            query EditorSearch({{PhraseVariables(browse)}}$limit: Int!, $locale: [Locales], $skip: Int!{{typesDeclaration}}{{sectionsDeclaration}}) {
                _Content(
                    limit: $limit
                    skip: $skip
                    locale: $locale
                    where: {{BuildWhere(scope, browse, selectedTypes, selectedSections)}}
                    orderBy: {{OrderBy(browse)}}
                ) {
                    total
                    items {
                        _metadata { key displayName locale }
                    }
                    facets {
                        _itemMetadata { type(limit: {{Search.ContentTypeFacetLimit}}) { name count } }
                        _metadata {
                            locale { name count }
                            path(limit: {{Search.SectionFacetLimit}}) { name count }
                        }
                    }
                }{{typeFacet}}{{sectionFacet}}{{languageFacet}}
            }
            """;
    }

    private static string PhraseVariables(bool browse) => browse ? string.Empty : "$phrase: String!, $pattern: String!, ";

    /// <summary>
    /// Published content of the scope's base types, optionally below the scope's ancestors.
    /// Optional <paramref name="selectedTypes"/> / <paramref name="selectedSections"/>
    /// narrow the result; facet passes leave out their own selection.
    /// </summary>
    private static string BuildWhere(
        GraphSearchScope scope,
        bool browse,
        IReadOnlyList<string> selectedTypes,
        IReadOnlyList<string> selectedSections)
    {
        var types = string.Join(", ", scope.ContentTypes
            .Select(t => BaseTypes.TryGetValue(t, out var b) ? b : t)
            .Distinct(StringComparer.Ordinal)
            .Select(t => $"\"{t}\""));
        var ancestors = scope.AncestorGuids.Count == 0 ? string.Empty : "\n" + "{ _or: [" + string.Join(", ", scope.AncestorGuids.Select(g => $"{{ _metadata: {{ path: {{ eq: \"{g:N}\" }} }} }}")) + "] }";
        var typeFilter = selectedTypes.Count == 0 ? string.Empty : "\n{ _itemMetadata: { type: { in: $selectedTypes } } }";
        var sectionFilter = selectedSections.Count == 0 ? string.Empty : "\n{ _metadata: { path: { in: $selectedSections } } }";
        return $$"""
            {
                _and: [
                    { _metadata: { types: { in: [{{types}}] } } }
                    { _metadata: { status: { eq: "Published" } } }{{ancestors}}{{typeFilter}}{{sectionFilter}}{{(browse ? string.Empty : RelevanceClause)}}
                ]
            }
            """;
    }

    private static string OrderBy(bool browse) =>
        browse ? "{ _metadata: { lastModified: DESC } }" : "{ _ranking: RELEVANCE }";
}
