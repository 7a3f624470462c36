using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;
using Microsoft.Extensions.Options;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Cms12
{
    /// <summary>
    /// Builds and reads the Optimizely Graph queries of the CMS 12 distribution.
    /// </summary>
    internal sealed class Cms12GraphQueryDialect : IGraphQueryDialect
    {
        private const int NameBoost = 10;
        private const int RouteSegmentBoost = 5;
        private const int FuzzyNameBoost = 3;

        private static readonly string RelevanceClause =
            $$"""

                        { _or: [
                            { Name: { contains: $phrase, boost: {{NameBoost}} } }
                            { Name: { contains: $phrase, fuzzy: true, boost: {{FuzzyNameBoost}} } }
                            { RouteSegment: { like: $pattern, boost: {{RouteSegmentBoost}} } }
                            { _fulltext: { match: $phrase } }
                        ] }
            """.TrimEnd();

        private readonly IOptions<EditorPowertoolsGraphOptions> _options;

        public Cms12GraphQueryDialect(IOptions<EditorPowertoolsGraphOptions> options)
        {
            _options = options;
        }

        private GraphSearchOptions Search => _options.Value.Search;

        public bool IsVerified => true;

        public string HealthQuery => "query { Content(limit: 1) { total } }";

        public GraphRequest BuildSearch(GraphSearchRequest request)
        {
            GraphQueryText.EnsureTypeNames(request.Scope.ContentTypes, "request");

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

            var selectedTypes = filters.ContentTypes;
            var selectedSections = filters.Sections.Select(g => g.ToString("D")).ToArray();

            if (selectedTypes.Count > 0)
            {
                variables["selectedTypes"] = selectedTypes;
            }
            if (selectedSections.Length > 0)
            {
                variables["selectedSections"] = selectedSections;
            }

            return new GraphRequest(
                BuildFacetedQuery(request.Scope, browse, selectedTypes, selectedSections),
                variables);
        }

        public GraphSearchResult ParseSearch(JsonElement data, bool includeFacets)
        {
            var hits = ReadHits(data);
            var total = GraphQueryText.ReadTotal(data, "Content");
            var facets = includeFacets ? ReadFacets(data) : GraphFacets.Empty;

            return new GraphSearchResult(hits, total, facets);
        }

        // -- queries ----------------------------------------------------------------------------

        /// <summary>
        /// A query without facets.
        /// </summary>
        private string BuildPlainQuery(GraphSearchScope scope, bool browse)
        {
            return $$"""
                query EditorSearch({{PhraseVariables(browse)}}$limit: Int!, $locale: [Locales!], $skip: Int!) {
                    Content(
                        limit: $limit
                        skip: $skip
                        locale: $locale
                        where: {{BuildWhere(scope, browse, [], [])}}
                        orderBy: {{OrderBy(browse)}}
                    ) {
                        total
                        items {
                            Name
                            RouteSegment
                            ContentLink { GuidValue }
                            Language { Name }
                        }
                    }
                }
                """;
        }

        /// <summary>
        /// The page of results plus the tallies per dimension.
        /// </summary>
        private string BuildFacetedQuery(
            GraphSearchScope scope,
            bool browse,
            IReadOnlyList<string> selectedTypes,
            IReadOnlyList<string> selectedSections)
        {
            var typesVariable = selectedTypes.Count == 0 ? string.Empty : ", $selectedTypes: [String!]";
            var sectionsVariable = selectedSections.Count == 0 ? string.Empty : ", $selectedSections: [String!]";

            // A dimension's facet must be counted with its own value left out of the filter,
            // otherwise ticking "BlogPage" would make the type list show BlogPage alone: the counts
            // collapse to the selection and the user loses their alternatives. So each facet runs
            // over the same page with only its own dimension set aside, and the rows facet sees the
            // whole filter. Skip on those is meaningless and costs a page of heavy rows nobody reads.
            var typeFacet = selectedTypes.Count == 0 ? string.Empty : $$"""

                    TypeFacet: Content(
                        limit: 1
                        locale: $locale
                        where: {{BuildWhere(scope, browse, [], selectedSections)}}
                    ) {
                        facets {
                            _concreteType(limit: {{Search.ContentTypeFacetLimit}}) { name count }
                        }
                    }
                """.TrimEnd();

            var sectionFacet = selectedSections.Count == 0 ? string.Empty : $$"""

                    SectionFacet: Content(
                        limit: 1
                        locale: $locale
                        where: {{BuildWhere(scope, browse, selectedTypes, [])}}
                    ) {
                        facets {
                            Ancestors(limit: {{Search.SectionFacetLimit}}) { name count }
                        }
                    }
                """.TrimEnd();

            var languageFacet = $$"""

                    LanguageFacet: Content(
                        limit: 1
                        where: {{BuildWhere(scope, browse, selectedTypes, selectedSections)}}
                    ) {
                        facets {
                            Language { Name { name count } }
                        }
                    }
                """.TrimEnd();

            return $$"""
                query EditorSearch({{PhraseVariables(browse)}}$limit: Int!, $locale: [Locales!], $skip: Int!{{typesVariable}}{{sectionsVariable}}) {
                    Content(
                        limit: $limit
                        skip: $skip
                        locale: $locale
                        where: {{BuildWhere(scope, browse, selectedTypes, selectedSections)}}
                        orderBy: {{OrderBy(browse)}}
                    ) {
                        total
                        items {
                            Name
                            RouteSegment
                            ContentLink { GuidValue }
                            Language { Name }
                        }
                        facets {
                            _concreteType(limit: {{Search.ContentTypeFacetLimit}}) { name count }
                            Language { Name { name count } }
                            Ancestors(limit: {{Search.SectionFacetLimit}}) { name count }
                        }
                    }{{typeFacet}}{{sectionFacet}}{{languageFacet}}
                }
                """;
        }

        // -- variable parts ---------------------------------------------------------------------

        private static string PhraseVariables(bool browse) =>
            browse ? string.Empty : "$phrase: String!, $pattern: String!, ";

        private static string BuildWhere(
            GraphSearchScope scope,
            bool browse,
            IReadOnlyList<string> selectedTypes,
            IReadOnlyList<string> selectedSections)
        {
            // Types go through EnsureTypeNames, which admits nothing but identifier-shaped names,
            // so they are safe to splice.
            var types = string.Join(", ", scope.ContentTypes.Select(t => $"\"{t}\""));

            // A union, not an intersection.
            var ancestors = scope.AncestorGuids.Count == 0
                ? string.Empty
                : "\n{ _or: [" + string.Join(", ",
                    scope.AncestorGuids.Select(g => $"{{ Ancestors: {{ eq: \"{g:D}\" }} }}")) + "] }";

            var selectedType = selectedTypes.Count == 0
                ? string.Empty : "\n{ _concreteType: { in: $selectedTypes } }";
            var selectedSection = selectedSections.Count == 0
                ? string.Empty : "\n{ Ancestors: { in: $selectedSections } }";

            return $$"""
                {
                    _and: [
                        { ContentType: { in: [{{types}}] } }
                        { Status: { eq: "Published" } }{{ancestors}}{{selectedType}}{{selectedSection}}{{(browse ? string.Empty : RelevanceClause)}}
                    ]
                }
                """;
        }

        private static string OrderBy(bool browse) =>
            browse ? "{ Saved: DESC }" : "{ _ranking: RELEVANCE }";

        // -- reading ----------------------------------------------------------------------------

        private static List<GraphSearchHit> ReadHits(JsonElement data)
        {
            var hits = new List<GraphSearchHit>();

            if (data.ValueKind != JsonValueKind.Object
                || !data.TryGetProperty("Content", out var content)
                || !content.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return hits;
            }

            foreach (var item in items.EnumerateArray())
            {
                if (!item.TryGetProperty("ContentLink", out var link)
                    || !link.TryGetProperty("GuidValue", out var guidProperty)
                    || !Guid.TryParse(guidProperty.GetString(), out var guid))
                {
                    continue;
                }

                var name = item.TryGetProperty("Name", out var nameProperty)
                    ? nameProperty.GetString() ?? string.Empty
                    : string.Empty;

                var language = item.TryGetProperty("Language", out var languageObj)
                    && languageObj.TryGetProperty("Name", out var languageName)
                    ? languageName.GetString() ?? string.Empty
                    : string.Empty;

                hits.Add(new GraphSearchHit(guid, name, language));
            }

            return hits;
        }

        private static GraphFacets ReadFacets(JsonElement data)
        {
            if (!GraphQueryText.TryGet(data, out var content, "Content", "facets"))
            {
                return GraphFacets.Empty;
            }

            // Fan-out requests update one dimension at a time and leave the others untouched, so the
            // Content facet always rides along as the fallback.
            var types = GraphQueryText.ReadFacet(data, "TypeFacet", "facets", "_concreteType")
                        ?? GraphQueryText.ReadFacet(content, "_concreteType")
                        ?? Array.Empty<GraphFacetValue>();

            var languages = GraphQueryText.ReadFacet(data, "LanguageFacet", "facets", "Language", "Name")
                            ?? GraphQueryText.ReadFacet(content, "Language", "Name")
                            ?? Array.Empty<GraphFacetValue>();

            var sections = GraphQueryText.ReadFacet(data, "SectionFacet", "facets", "Ancestors")
                           ?? GraphQueryText.ReadFacet(content, "Ancestors")
                           ?? Array.Empty<GraphFacetValue>();

            return new GraphFacets(types, languages, sections);
        }
    }
}
