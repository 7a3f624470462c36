/*
 * The rules the search jobs rest on: the Graph dialect's query building and parsing, the
 * response reader, the query text helpers and the search service's normalizing.
 */
using System.Text.Json;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Cms13;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;
using EPiServer.StandIn;
using Microsoft.Extensions.Options;
using Xunit;

namespace EditorPowertoolsGraph.Tests;

/// <summary>
/// Tests the rules under the search path without a host: Cms13GraphQueryDialect built from default
/// options, GraphResponseReader, GraphQueryText, and GraphSearchService fed by a recording executor
/// and a fixed availability state. Request builds a GraphSearchRequest that searches PageData when
/// no types are given, uses English, and has facets on unless asked otherwise. The dialect is
/// shared as a static field because no test here changes it.
/// </summary>
public class RuleTests
{
    private static readonly Cms13GraphQueryDialect Dialect = new(Options.Create(new EditorPowertoolsGraphOptions()));

    private static GraphSearchRequest Request(string phrase, GraphSearchFilters? filters = null, bool facets = true, int limit = 10, int skip = 0, params string[] types) =>
        new(phrase, new GraphSearchScope(types.Length > 0 ? types : ["PageData"], [], false), "en", filters ?? GraphSearchFilters.None, limit, skip, facets);

    /// <summary>
    /// Records the last request the service sends and answers with an empty JSON object, so tests
    /// can inspect variables and query text after the service has normalized them.
    /// </summary>
    private sealed class RecordingExecutor : IGraphQueryExecutor
    {
        public GraphRequest? Last { get; private set; }
        public bool IsClientAvailable => true;

        public Task<JsonElement> ExecuteAsync(GraphRequest request, CancellationToken cancellationToken)
        {
            Last = request;
            // The JsonDocument is left undisposed so the returned element stays readable.
            return Task.FromResult(JsonDocument.Parse("{}").RootElement);
        }
    }

    /// <summary>
    /// Availability fixed at construction, letting a test switch the service between Available and
    /// NotConfigured.
    /// </summary>
    private sealed class Availability(GraphAvailabilityState state) : IGraphAvailability
    {
        public GraphAvailabilityState State => state;
    }

    [Fact]
    public void BuildSearchBrowsesByDateAndRanksAPhrase()
    {
        // A blank phrase browses, newest first by lastModified, with no phrase variable. A real
        // phrase ranks by relevance, and its pattern escapes % and _ with a backslash and wraps
        // the result in %, so 50%_off becomes %50\%\_off%.
        var browse = Dialect.BuildSearch(Request(" "));
        var phrase = Dialect.BuildSearch(Request("50%_off"));

        Assert.DoesNotContain("phrase", browse.Variables.Keys);
        Assert.Contains("lastModified: DESC", browse.Query);
        Assert.Contains("_ranking: RELEVANCE", phrase.Query);
        Assert.Equal("%50\\%\\_off%", phrase.Variables["pattern"]);
    }

    [Fact]
    public void BuildSearchRunsAFacetPassOnlyForASelectedDimensionAndWithoutItsOwnSelection()
    {
        // With no filter there is no TypeFacet pass. Selecting NewsPage adds one, while the main
        // query filters on $selectedTypes.
        var plain = Dialect.BuildSearch(Request("a"));
        var typed = Dialect.BuildSearch(Request("a", new GraphSearchFilters(["NewsPage"], [], [])));
        // Cuts out the text between the TypeFacet and LanguageFacet labels; both labels must be
        // present, or the range throws.
        var typePass = typed.Query[typed.Query.IndexOf("TypeFacet:", StringComparison.Ordinal)..typed.Query.IndexOf("LanguageFacet:", StringComparison.Ordinal)];

        Assert.DoesNotContain("TypeFacet:", plain.Query);
        Assert.DoesNotContain("SectionFacet:", typed.Query);
        // The type pass omits its own selection, so the other types keep their counts.
        Assert.DoesNotContain("$selectedTypes", typePass);
        Assert.Contains("type: { in: $selectedTypes }", typed.Query);
        // A type name with a hyphen is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => Dialect.BuildSearch(Request("a", types: "Block-Data")));
    }

    [Fact]
    public void ParseSearchReadsHitsTotalAndFacetsFallingBackToTheMainQuery()
    {
        var own = Guid.NewGuid();
        var section = Guid.NewGuid();
        // The main query reports total 5 and two items, the second with a key that is not a GUID.
        // Its type facet says Main, while the separate TypeFacet pass says Pass.
        var data = JsonDocument.Parse($$"""
            {
              "_Content": {
                "total": 5,
                "items": [ { "_metadata": { "key": "{{own:N}}", "displayName": "A", "locale": "sv" } }, { "_metadata": { "key": "bad" } } ],
                "facets": {
                  "_itemMetadata": { "type": [ { "name": "Main", "count": 9 } ] },
                  "_metadata": { "locale": [ { "name": "sv", "count": 2 }, { "name": "en", "count": 0 } ],
                                 "path": [ { "name": "{{own:N}}", "count": 1 }, { "name": "{{section:N}}", "count": 1 } ] }
                }
              },
              "TypeFacet": { "facets": { "_itemMetadata": { "type": [ { "name": "Pass", "count": 3 } ] } } }
            }
            """).RootElement;

        var result = Dialect.ParseSearch(data, includeFacets: true);

        // The item with the unparsable key is dropped, while Total stays the reported 5 rather
        // than the hit count.
        Assert.Equal(new GraphSearchHit(own, "A", "sv"), Assert.Single(result.Hits));
        Assert.Equal(5, result.Total);
        // Types come from the TypeFacet pass. Languages and sections fall back to the main query's
        // facets: en, with count 0, is dropped, and the path entry equal to the hit's own key is
        // left out, leaving only the other section.
        Assert.Equal("Pass", Assert.Single(result.Facets.ContentTypes).Name);
        Assert.Equal("sv", Assert.Single(result.Facets.Languages).Name);
        Assert.Equal(section.ToString("N"), Assert.Single(result.Facets.Sections).Name);
        // With includeFacets false, the shared GraphFacets.Empty instance is returned.
        Assert.Same(GraphFacets.Empty, Dialect.ParseSearch(data, includeFacets: false).Facets);
    }

    [Fact]
    public void ResponseReaderRaisesOnErrorsAndNonJson()
    {
        // An errors array throws GraphQueryException with the message prefixed, even when data is
        // present. Non-JSON throws with the JsonException as inner exception. A JSON array has no
        // data member and yields an Undefined element instead of throwing.
        Assert.Equal("Graph query failed: index down", Assert.Throws<GraphQueryException>(() => GraphResponseReader.ReadData("""{"data":{},"errors":[{"message":"index down"}]}""")).Message);
        Assert.IsAssignableFrom<JsonException>(Assert.Throws<GraphQueryException>(() => GraphResponseReader.ReadData("<html>")).InnerException);
        Assert.Equal(JsonValueKind.Undefined, GraphResponseReader.ReadData("[]").ValueKind);
    }

    [Fact]
    public void ResolveLocalesPrefersFilterLanguagesThenTheLanguageUnderFilterByLocale()
    {
        // Filter languages win when given: sv-se and SV-SE collapse into one sv_SE, and the blank
        // entry is dropped. Without them, the request language en-us applies as en_US only while
        // FilterByLocale is on; otherwise the result is null.
        var scoped = new GraphSearchScope([], [], FilterByLocale: true);

        Assert.Equal(["sv_SE"], GraphQueryText.ResolveLocales(scoped, "en-us", new GraphSearchFilters([], ["sv-se", "SV-SE", " "], []))!);
        Assert.Equal(["en_US"], GraphQueryText.ResolveLocales(scoped, "en-us", GraphSearchFilters.None)!);
        Assert.Null(GraphQueryText.ResolveLocales(scoped with { FilterByLocale = false }, "en-us", GraphSearchFilters.None));
        // A backslash in the phrase is itself escaped, so it is doubled before the % wrap.
        Assert.Equal("%a\\\\b%", GraphQueryText.LikePattern("a\\b"));
    }

    [Fact]
    public void SearchServiceClampsPagingAndKeepsOnlyKnownTypes()
    {
        var executor = new RecordingExecutor();
        var cms = new InMemoryCms(TestSite.Site());
        var service = new GraphSearchService(Dialect, executor, new Availability(GraphAvailabilityState.Available), cms);

        // Sends limit 500 and skip -5, with an unknown name in both the scope types and the type
        // filter.
        service.SearchAsync(Request("a", new GraphSearchFilters(["NewsPage", "Nope"], [], []), limit: 500, skip: -5, types: ["PageData", "Unknown", "NewsPage"]), CancellationToken.None).GetAwaiter().GetResult();

        // Limit is clamped to 100, skip to 0, and the type filter keeps only NewsPage.
        Assert.Equal(100, executor.Last!.Variables["limit"]);
        Assert.Equal(0, executor.Last.Variables["skip"]);
        Assert.Equal(new[] { "NewsPage" }, executor.Last.Variables["selectedTypes"]);
        // PageData is written as _Page in the scope's in-list, next to the known NewsPage.
        Assert.Contains("in: [\"_Page\", \"NewsPage\"]", executor.Last.Query);
        // Only exact names known to the CMS are kept: blockdata differs in case and is dropped, as
        // is Unknown.
        Assert.Equal(["BlockData"], service.ValidateContentTypes(["BlockData", "blockdata", "Unknown"]));

        var off = new GraphSearchService(Dialect, new RecordingExecutor(), new Availability(GraphAvailabilityState.NotConfigured), cms);
        // While Graph is NotConfigured, the service returns the shared empty result.
        Assert.Same(GraphSearchResult.Empty, off.SearchAsync(Request("a"), CancellationToken.None).GetAwaiter().GetResult());
    }
}
