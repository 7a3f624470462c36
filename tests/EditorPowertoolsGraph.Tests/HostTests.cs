/*
 * Registration, the menu item and tile, the health check, access levels and UI strings, through
 * the add-on as AddEditorPowertoolsGraph registers it.
 */
using System.Text.Json;
using BeldaVan.Optimizely.EditorPowerTools.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Localization;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Menu;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Infrastructure;
using BeldaVan.Optimizely.EditorPowerTools.Tools.CmsDoctor.Models;
using EPiServer.Framework.Localization;
using EPiServer.Shell.Modules;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Optimizely.Graph.Core.Client;
using Xunit;
using static EditorPowertoolsGraph.Tests.TestSite;

namespace EditorPowertoolsGraph.Tests;

/// <summary>
/// Checks the add-on's host wiring by building a fresh provider with TestSite.Build for each case
/// and asserting on options, the menu item and tile, the doctor check, the access checker and the
/// localized UI strings. Each Build call replaces the global ServiceLocator, so these tests depend
/// on running one at a time, which TestSite's assembly attribute arranges. Check resolves the
/// single registered IDoctorCheck and runs it synchronously.
/// </summary>
public class HostTests
{
    /// <summary>
    /// Dialect that reports itself as unverified. It is registered after the add-on, so a single
    /// resolve of IGraphQueryDialect returns it. Only IsVerified matters to the health check, so
    /// its search members throw.
    /// </summary>
    private sealed class UnverifiedDialect : IGraphQueryDialect
    {
        public bool IsVerified => false;
        public string HealthQuery => string.Empty;
        public GraphRequest BuildSearch(GraphSearchRequest request) => throw new NotSupportedException();
        public GraphSearchResult ParseSearch(JsonElement data, bool includeFacets) => throw new NotSupportedException();
    }

    /// <summary>
    /// Single() fails the test if the add-on registers no doctor check or more than one.
    /// </summary>
    private static DoctorCheckResult Check(IServiceProvider services) => services.GetServices<IDoctorCheck>().Single().PerformCheck();

    [Fact]
    public void RegisteringTwiceKeepsOneModuleAndCodeOverridesWinOverConfiguration()
    {
        // Configuration turns PowerSlice off and sets a page size of 7, while the later code call
        // turns PowerSlice on.
        var settings = new Dictionary<string, string?>(GraphSettings)
        {
            ["EvneBex:EditorPowertools:Graph:Features:PowerSlice"] = "false",
            ["EvneBex:EditorPowertools:Graph:Search:PowerSearchPageSize"] = "7",
        };
        // Build already calls AddEditorPowertoolsGraph once, so the call in after is a second
        // registration.
        var services = Build(settings: settings, after: s => s.AddEditorPowertoolsGraph(o => o.Features.PowerSlice = true));

        var options = services.GetRequiredService<IOptions<EditorPowertoolsGraphOptions>>().Value;
        // The code delegate wins over the configured false. The page size, which the code leaves
        // alone, still comes from configuration as 7.
        Assert.True(options.Features.PowerSlice);
        Assert.Equal(7, options.Search.PowerSearchPageSize);
        // Despite the two registrations, the protected module is listed exactly once.
        Assert.Single(services.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value.Items, m => m.Name == "EditorPowertoolsGraph");
    }

    [Fact]
    public void MenuItemAndTileFollowThePowerSearchToggle()
    {
        // Each toggle state gets its own provider, because options are fixed once the provider is
        // built.
        foreach (var enabled in new[] { true, false })
        {
            var services = Build(options: o => o.Features.PowerSearch = enabled);
            // The menu provider is constructed directly rather than resolved, so its only link to
            // this provider's toggle is the HttpContext passed to IsAvailable.
            var item = Assert.Single(new EditorPowertoolsGraphMenuProvider().GetMenuItems());
            var tile = Assert.Single(services.GetServices<IPowertoolDescriptor>());

            // The menu item and the tile share the same PowerSearch URL in both states; only their
            // availability changes.
            Assert.Equal("/EPiServer/EditorPowertoolsGraph/EditorPowertoolsGraph/PowerSearch", item.Url);
            Assert.Equal(item.Url, tile.Url);
            Assert.Equal(enabled, item.IsAvailable(services.Http()));
            Assert.Equal(enabled, tile.AvailabilityCheck(services.Http()));
        }
    }

    [Fact]
    public void HealthCheckWarnsForEachMissingPart()
    {
        // Each provider lacks one piece: no AddContentGraph call, an empty configuration with no
        // gateway settings, or an unverified dialect.
        var noClient = Check(Build(graph: false));
        var noSettings = Check(Build(settings: []));
        var unverified = Check(Build(after: s => s.AddSingleton<IGraphQueryDialect, UnverifiedDialect>()));

        // Each gap yields a Warning rather than a Fault, and each message names the missing piece.
        Assert.All([noClient, noSettings, unverified], r => Assert.Equal(DoctorCheckStatus.Warning, r.Status));
        Assert.Contains("AddContentGraph()", noClient.Message);
        Assert.Contains("gateway", noSettings.Message);
        Assert.Contains("verified", unverified.Message);
    }

    [Fact]
    public void HealthCheckIsOkOnAnAnsweringSmokeQueryAndFaultOnAFailingOne()
    {
        // The default build includes the Graph service, so the smoke query answers and the check
        // is Ok. With FailingGraphClient in place of AddContentGraph, the query gets a GraphQL
        // error and the check reports Fault.
        Assert.Equal(DoctorCheckStatus.Ok, Check(Build()).Status);
        Assert.Equal(DoctorCheckStatus.Fault, Check(Build(graph: false, after: s => s.AddSingleton<IGraphClient, FailingGraphClient>())).Status);
    }

    [Fact]
    public void AccessLevelsAreToggleThenPermissionThenPolicy()
    {
        // The four providers walk the layers in order: first the feature toggle, then the named
        // permission, then the editor requirement for UI access.
        var permission = EditorPowertoolsGraphPermissions.PowerSearch;
        var editor = Build();
        var access = editor.GetRequiredService<GraphFeatureAccessChecker>();
        Assert.True(access.IsFeatureEnabled("PowerSearch"));
        // Feature names are matched case-sensitively, so the lowercase name is not enabled.
        Assert.False(access.IsFeatureEnabled("powersearch"));
        Assert.True(access.HasUiAccess(editor.Http(), "PowerSearch", permission));

        // A Readers user holds the permission, so HasAccess is true, but lacks UI access, which
        // also needs the editor role.
        var reader = Build(roles: "Readers");
        Assert.True(reader.GetRequiredService<GraphFeatureAccessChecker>().HasAccess(reader.Http(), "PowerSearch", permission));
        Assert.False(reader.GetRequiredService<GraphFeatureAccessChecker>().HasUiAccess(reader.Http(), "PowerSearch", permission));

        // With user null, Build makes an unauthenticated identity that still carries the default
        // WebEditors role claim, and access is still refused.
        var anonymous = Build(user: null);
        Assert.False(anonymous.GetRequiredService<GraphFeatureAccessChecker>().HasAccess(anonymous.Http(), "PowerSearch", permission));

        // Even WebAdmins lose UI access when the PowerSearch toggle is off.
        var off = Build(roles: "WebAdmins", options: o => o.Features.PowerSearch = false);
        Assert.False(off.GetRequiredService<GraphFeatureAccessChecker>().HasUiAccess(off.Http(), "PowerSearch", permission));
    }

    [Fact]
    public void EveryPowerSearchUiStringHasAnEnglishText()
    {
        var services = Build();
        var localization = services.GetRequiredService<LocalizationService>();
        // Exactly one UI strings contributor must be registered, and it must be the Graph one.
        var contributor = Assert.IsType<GraphUiStringsContributor>(Assert.Single(services.GetServices<BeldaVan.Optimizely.EditorPowerTools.Localization.IUiStringsContributor>()));

        // Each declared key must resolve under /editorpowertools/ui/{section}/{key} in the
        // invariant culture; the "-" fallback comes back only when the text is missing.
        Assert.All(contributor.Keys, key => Assert.NotEqual("-", localization.GetStringByCulture($"/editorpowertools/ui/{contributor.Section}/{key}", "-", System.Globalization.CultureInfo.InvariantCulture)));
    }
}
