/*
 * The PowerSearch page and its results, over HTTP through the example host.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace EditorPowertoolsGraph.Tests;

/// <summary>
/// Drives the example host end to end through WebApplicationFactory: it fetches the PowerSearch
/// page, its script and the results endpoint, then repeats a results call with no signed-in user.
/// The factory is a class fixture, so every fact in the class shares one host. The anonymous client
/// comes from WithWebHostBuilder, which builds a separate host with the user setting emptied.
/// </summary>
public class PageTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Route prefix of the add-on's controller; the page and results actions are appended to it.
    /// </summary>
    private const string Base = "/EPiServer/EditorPowertoolsGraph/EditorPowertoolsGraph/";

    [Fact]
    public async Task PowerSearchPageRendersInTheLayoutAndItsResultsAnswerForEditorsOnly()
    {
        var client = factory.CreateClient();

        var page = await client.GetStringAsync(Base + "PowerSearch");
        // The page must carry the root element the script mounts on, the base URL and strings the
        // script reads, and the script tag.
        Assert.Contains("<div id=\"ept-powersearch-root\"></div>", page);
        Assert.Contains("window.EPT_GRAPH_BASE_URL = '/EPiServer/EditorPowertoolsGraph/'", page);
        Assert.Contains("window.EPT_STRINGS = {\"powersearch\":{\"placeholder\":", page);
        Assert.Contains("/EPiServer/EditorPowertoolsGraph/ClientResources/js/powersearch.js", page);
        // The script is fetched too, to confirm it is served and refers to the same root element.
        Assert.Contains("ept-powersearch-root", await client.GetStringAsync("/EPiServer/EditorPowertoolsGraph/ClientResources/js/powersearch.js"));

        // tab=Pages and types=ArticlePage narrow the query; the JSON answer holds state, hits and
        // per-tab totals.
        using var results = JsonDocument.Parse(await client.GetStringAsync(Base + "PowerSearchResults?q=graph&tab=Pages&types=ArticlePage"));
        Assert.Equal("ok", results.RootElement.GetProperty("state").GetString());
        Assert.Equal("Graph search launched", results.RootElement.GetProperty("hits")[0].GetProperty("name").GetString());
        Assert.Equal("Pages", results.RootElement.GetProperty("tabs")[0].GetProperty("tab").GetString());
        Assert.True(results.RootElement.GetProperty("tabs")[0].GetProperty("total").GetInt32() > 0);

        // With the user setting emptied, the results endpoint must answer 403 Forbidden.
        var anonymous = factory.WithWebHostBuilder(b => b.UseSetting("StandIn:User", "")).CreateClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync(Base + "PowerSearchResults?q=graph")).StatusCode);
    }
}
