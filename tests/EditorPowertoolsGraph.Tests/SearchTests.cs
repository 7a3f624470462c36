/*
 * PowerSearch, the three editor search providers and the content picker, through the add-on's
 * services over the stand-in CMS and Graph service.
 */
using BeldaVan.Optimizely.EditorPowerTools.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Cms12;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSearch;
using EPiServer.Core;
using EPiServer.Shell.Search;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Optimizely.Graph.Core.Client;
using Xunit;
using static EditorPowertoolsGraph.Tests.TestSite;

namespace EditorPowertoolsGraph.Tests;

/// <summary>
/// Exercises the search features through resolved services over TestSite's in-memory site:
/// PowerSearch through IPowerSearchService, the cms/pages, cms/blocks and cms/files editor
/// providers through ISearchProvider, and the content picker through IContentSearchProvider. Power
/// and Editor call synchronously and pick the service or the provider by area. Several tests add
/// versions to the site to create unpublished drafts or items outside the asset folders. The
/// default user is anna with WebEditors, so content limited to WebAdmins is never listed.
/// </summary>
public class SearchTests
{
    private static PowerSearchResponseDto Power(IServiceProvider services, PowerSearchQuery query) =>
        services.GetRequiredService<IPowerSearchService>().SearchAsync(query, CancellationToken.None).GetAwaiter().GetResult();

    private static List<SearchResult> Editor(IServiceProvider services, string area, Query query) =>
        services.GetServices<ISearchProvider>().Single(p => p.Area == area).Search(query).ToList();

    /// <summary>
    /// A title joins the name and its extra detail with two spaces, an em dash and two spaces; the
    /// part before that separator is the name.
    /// </summary>
    private static string Name(SearchResult result) => result.Title.Split("  —  ")[0];

    [Fact]
    public void PowerSearchGivesTabTotalsFacetsAndTheDraftFirst()
    {
        var response = Power(Build(), new PowerSearchQuery { Q = "alpha" });

        Assert.Equal("ok", response.State);
        // "Alpha secret" needs WebAdmins: the Graph service neither counts nor returns it.
        Assert.Equal([3, 3, 1, 0], response.Tabs.Select(t => t.Total));
        Assert.Equal(3, response.Total);
        // The guide's checked-out draft leads as a draft hit, and the guide still appears only
        // once among the three names.
        Assert.True(response.Hits[0] is { Name: "Alpha guide", IsDraft: true });
        Assert.Equal(["Alpha guide", "Alpha news", "Alpha sv"], response.Hits.Select(h => h.Name).Order());
        // Type counts: Alpha guide and Alpha sv are StandardPage, Alpha news is NewsPage. Language
        // counts: en 2 (guide, news) and sv 1.
        Assert.Equal([("NewsPage", 1), ("StandardPage", 2)], response.Facets.Types.Select(t => (t.Value, t.Count)).Order());
        Assert.Equal([("en", 2), ("sv", 1)], response.Facets.Languages.Select(t => (t.Value, t.Count)).Order());
    }

    [Fact]
    public void PowerSearchTypeFilterKeepsTheTypeAlternativesAndSectionFilterNarrows()
    {
        var services = Build();
        // The type filter narrows to the one NewsPage hit but keeps StandardPage's count of 2 in
        // the facet. The section filter on G(10), Alpha news, keeps its child Alpha sv and drops
        // Alpha guide, which sits under the start page.
        var typed = Power(services, new PowerSearchQuery { Q = "alpha", Types = ["NewsPage"] });
        var sectioned = Power(services, new PowerSearchQuery { Q = "alpha", Sections = [G(10)] });

        Assert.Equal(1, typed.Total);
        Assert.Contains(typed.Facets.Types, t => t is { Value: "StandardPage", Count: 2, Selected: false });
        Assert.Contains(typed.Facets.Types, t => t is { Value: "NewsPage", Selected: true });
        Assert.Contains(sectioned.Hits, h => h.Name == "Alpha sv");
        Assert.DoesNotContain(sectioned.Hits, h => h.Name is "Alpha guide");
        // A selected section is labelled with its content's name.
        Assert.Contains(sectioned.Facets.Sections, s => s is { Label: "Alpha news", Selected: true });
    }

    [Fact]
    public void PowerSearchPagesOnWithDraftsOnlyOnTheFirstPage()
    {
        var services = Build();
        // Take 2 with three matches: the first page leads with the draft and returns NextSkip, and
        // the page fetched from that skip is non-empty and holds no drafts.
        var first = Power(services, new PowerSearchQuery { Q = "alpha", Take = 2 });
        var second = Power(services, new PowerSearchQuery { Q = "alpha", Take = 2, Skip = first.NextSkip!.Value });

        Assert.True(first.Hits[0].IsDraft);
        Assert.True(first.NextSkip > 0);
        Assert.DoesNotContain(second.Hits, h => h.IsDraft);
        Assert.NotEmpty(second.Hits);
    }

    [Fact]
    public async Task GraphSearchWithoutFacetsPagesOnAndCounts()
    {
        var services = Build();
        // Each call asks for one hit at the given skip, with facets off and a null language.
        GraphSearchRequest Page(int skip) => new("alpha", new GraphSearchScope(["PageData"], [], false), null!, GraphSearchFilters.None, 1, skip, IncludeFacets: false);
        var graph = services.GetRequiredService<IGraphSearchService>();
        var first = await graph.SearchAsync(Page(0), CancellationToken.None);
        var second = await graph.SearchAsync(Page(1), CancellationToken.None);
        // The CMS 12 dialect is built against the same options to check that it, too, passes skip
        // as a variable and asks for total.
        var cms12 = new Cms12GraphQueryDialect(services.GetRequiredService<IOptions<EditorPowertoolsGraphOptions>>()).BuildSearch(Page(1));

        // Total still counts all 3 matches, although each call returns one hit, and skip 1 returns
        // a different hit than skip 0.
        Assert.Equal(3, second.Total);
        Assert.NotEqual(first.Hits[0].ContentGuid, second.Hits[0].ContentGuid);
        Assert.Equal(1, cms12.Variables["skip"]);
        Assert.Contains("skip: $skip", cms12.Query);
        Assert.Contains("total", cms12.Query);
    }

    [Fact]
    public void PowerSearchReportsUnavailableAndError()
    {
        // Empty configuration gives the unavailable state; a client answering with a GraphQL error
        // gives the error state.
        var unavailable = Power(Build(settings: []), new PowerSearchQuery { Q = "alpha" });
        var error = Power(Build(graph: false, after: s => s.AddSingleton<IGraphClient, FailingGraphClient>()), new PowerSearchQuery { Q = "alpha" });

        Assert.Equal("unavailable", unavailable.State);
        Assert.Equal("error", error.State);
        // In both failure cases, every tab total is -1 rather than 0.
        Assert.All(unavailable.Tabs.Concat(error.Tabs), t => Assert.Equal(-1, t.Total));
    }

    [Fact]
    public void PageSearchPutsDraftsFirstTrimsByAccessAndFollowsRootsAndLanguage()
    {
        // Page 19 has never been published: only the draft lookup finds it.
        var services = Build(content: Site(V(19, 34, 2, 2, "Alpha fresh", VersionStatus.CheckedOut, 0)));
        // Runs three queries: unscoped, under page 10, and Swedish only through FilterOnCulture
        // with the language parameter.
        var all = Editor(services, "cms/pages", new Query { SearchQuery = "alpha" });
        var rooted = Editor(services, "cms/pages", new Query { SearchQuery = "alpha", SearchRoots = ["10"] });
        var swedish = Editor(services, "cms/pages", new Query { SearchQuery = "alpha", FilterOnCulture = true, Parameters = new Dictionary<string, object> { ["language"] = "sv" } });

        // The never-published draft of page 19 comes first, with its title marked Unpublished
        // draft. Alpha secret is trimmed because anna lacks WebAdmins.
        Assert.Contains("Unpublished draft", all[0].Title);
        Assert.Equal("Alpha fresh", Name(all[0]));
        Assert.DoesNotContain(all, r => Name(r) == "Alpha secret");
        // Root 10 keeps page 10 and its published child Alpha sv; the pending and rejected items
        // under 10 do not appear.
        Assert.Equal(["Alpha news", "Alpha sv"], rooted.Select(Name).Order());
        Assert.Equal(["Alpha sv"], swedish.Select(Name));
        // A hit carries its language branch in its metadata.
        Assert.Equal("sv", swedish[0].Metadata["LanguageBranch"]);
    }

    [Fact]
    public void BlockSearchDefaultsToTheAssetRootsAndMediaSearchFindsMedia()
    {
        // Adds item 24, a teaser block under start page 2 rather than under an asset folder. Block
        // search without roots must leave it out.
        var services = Build(content: Site(V(24, 33, 4, 2, "Alpha stray teaser", VersionStatus.Published, 10)));

        Assert.Equal(["Alpha site teaser", "Alpha unused teaser", "Alpha used teaser"], Editor(services, "cms/blocks", new Query { SearchQuery = "alpha" }).Select(Name).Order());
        // Root 4, the site assets folder, holds only the site teaser.
        Assert.Equal(["Alpha site teaser"], Editor(services, "cms/blocks", new Query { SearchQuery = "alpha", SearchRoots = ["4"] }).Select(Name));
        // File search returns the single image file.
        Assert.Equal(["Alpha photo"], Editor(services, "cms/files", new Query { SearchQuery = "alpha" }).Select(Name));
    }

    [Fact]
    public void ContentPickerSearchesUnderTheRootWithFallbackAndMarksChildren()
    {
        var picker = Build().GetRequiredService<IContentSearchProvider>();

        // Under root 10 the picker returns 10 itself and its child 16. Item 10 is marked as having
        // children, and 16 is not.
        var rooted = picker.Search("alpha", new ContentReference(10), 10).ToList();
        Assert.Equal([10, 16], rooted.Select(h => h.ContentId).Order());
        Assert.True(rooted.Single(h => h.ContentId == 10).HasChildren);
        Assert.False(rooted.Single(h => h.ContentId == 16).HasChildren);
        // Nothing under the site assets matches "news": the unscoped retry runs and its hits are trimmed to the root.
        Assert.Empty(picker.Search("news", new ContentReference(4), 10));
        // An empty reference means no root, and both items come back for news.
        Assert.Equal(["Alpha news", "Alpha sv"], picker.Search("news", ContentReference.EmptyReference, 10).Select(h => h.Name).Order());
    }
}
