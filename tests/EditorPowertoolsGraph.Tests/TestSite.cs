/*
 * Builds the add-on as AddEditorPowertoolsGraph registers it over the stand-in CMS, on a small site
 * made here, with a signed-in request whose user and roles each test chooses.
 */
using System.Security.Claims;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Infrastructure;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.StandIn;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.Graph.Core.Client;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EditorPowertoolsGraph.Tests;

/// <summary>
/// Builds a fresh service provider for each test, with the add-on registered over an in-memory CMS
/// holding a small site, a fixed clock and a request whose user and roles the test chooses. Site
/// lists content types and dated versions made with V: each version's date is Now minus the given
/// days, and G turns ids into predictable GUIDs. Callers can append extra versions. Build takes
/// settings, an optional Graph registration, option changes and late overrides, then installs the
/// provider in the global ServiceLocator and sets the HttpContext. Because that global is shared,
/// the assembly disables parallel tests.
/// </summary>
internal sealed class FixedTime(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Every call returns the same instant, so the day windows and sort orders in tests are exact.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => now;

    /// <summary>
    /// The local zone is the machine's, so SavedLocal compares against ToLocalTime in that same
    /// zone.
    /// </summary>
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Local;
}

/// <summary>A Graph client that always fails with a GraphQL error.</summary>
internal sealed class FailingGraphClient : IGraphClient
{
    /// <summary>
    /// Answers with only an errors array, which the response reader turns into a
    /// GraphQueryException.
    /// </summary>
    public Task<string> QueryAsync(string query, IReadOnlyDictionary<string, object?>? variables, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken) =>
        Task.FromResult("""{"errors":[{"message":"index down"}]}""");
}

internal static class TestSite
{
    /// <summary>
    /// The single UTC instant that FixedTime reports and that every version date in Site is offset
    /// from.
    /// </summary>
    public static readonly DateTime Now = new(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The Graph settings passed by default; settings: [] leaves them all out, which the health
    /// check and PowerSearch then report.
    /// </summary>
    public static readonly Dictionary<string, string?> GraphSettings = new()
    {
        ["Optimizely:ContentGraph:GatewayAddress"] = "http://localhost",
        ["Optimizely:ContentGraph:AppKey"] = "key",
        ["Optimizely:ContentGraph:Secret"] = "secret",
    };

    /// <summary>
    /// Builds the GUID from the id with every other part zero, so G(10) in a test equals the GUID
    /// of content 10.
    /// </summary>
    public static Guid G(int id) => new(id, 0, 0, new byte[8]);

    /// <summary>
    /// Takes, in order, the content id, version id, content type id, parent id, name, status and
    /// days before Now. The saver defaults to anna and the language to en; roles limit which users
    /// can read the item.
    /// </summary>
    public static StandInVersion V(int id, int work, int type, int parent, string name, VersionStatus status, int daysAgo, string by = "anna", string language = "en", string[]? roles = null, string text = "") =>
        new(id, work, G(id), type, parent, language, name, status, Now.AddDays(-daysAgo), by, false, roles, text);

    /// <summary>Root 1, start page 2 (en, sv), asset folders 3 and 4, pages, blocks and a media item.</summary>
    public static StandInContent Site(params StandInVersion[] extra) => new(
        new StandInSite(1, 2, 3, 4, "en"),
        [
            new(1, "SysRoot", ContentTypeBase.Folder), new(2, "StandardPage", ContentTypeBase.Page, "Standard page"),
            new(3, "NewsPage", ContentTypeBase.Page, "News page"), new(4, "TeaserBlock", ContentTypeBase.Block, "Teaser"),
            new(5, "ImageFile", ContentTypeBase.Media, "Image"), new(6, "SysContentFolder", ContentTypeBase.Folder),
        ],
        [
            V(1, 1, 1, 0, "Root", VersionStatus.Published, 2000, "admin"), V(2, 2, 2, 1, "Start", VersionStatus.Published, 100, "admin"),
            V(2, 3, 2, 1, "Start sv", VersionStatus.Published, 100, "admin", "sv"),
            V(3, 4, 6, 1, "Global assets", VersionStatus.Published, 2000, "admin"), V(4, 5, 6, 1, "Site assets", VersionStatus.Published, 2000, "admin"),
            V(10, 10, 3, 2, "Alpha news", VersionStatus.Published, 3, text: "alpha launch"),
            V(11, 11, 2, 2, "Alpha guide", VersionStatus.Published, 30, "bob"),
            V(11, 12, 2, 2, "Alpha guide draft", VersionStatus.CheckedOut, 1),
            V(12, 13, 2, 10, "Alpha pending", VersionStatus.AwaitingApproval, 5, "bob"),
            V(13, 14, 2, 10, "Alpha rejected", VersionStatus.Rejected, 2),
            V(14, 15, 2, 2, "Old archive", VersionStatus.Published, 1000, "bob"),
            V(15, 16, 2, 2, "Alpha secret", VersionStatus.Published, 4, roles: ["WebAdmins"]),
            V(16, 17, 2, 10, "Alpha sv", VersionStatus.Published, 6, language: "sv"),
            V(20, 20, 4, 3, "Alpha used teaser", VersionStatus.Published, 50),
            V(21, 21, 4, 3, "Alpha unused teaser", VersionStatus.Published, 60),
            V(22, 22, 4, 4, "Alpha site teaser", VersionStatus.Published, 70),
            V(23, 23, 5, 3, "Alpha photo", VersionStatus.Published, 80),
            .. extra,
        ],
        [new StandInReference(10, 20)]);

    /// <summary>
    /// The add-on over the stand-in, with the Graph stand-in unless told otherwise, and a request by
    /// the given user (null: anonymous).
    /// </summary>
    public static IServiceProvider Build(
        string? user = "anna",
        string roles = "WebEditors",
        bool graph = true,
        Dictionary<string, string?>? settings = null,
        Action<EditorPowertoolsGraphOptions>? options = null,
        Action<IServiceCollection>? after = null,
        StandInContent? content = null)
    {
        // Null settings fall back to GraphSettings, while an empty dictionary gives no Graph keys
        // at all.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? GraphSettings).Build();
        var services = new ServiceCollection();
        // Each provider gets its own content set, so versions one test adds never reach another
        // test.
        services.AddSingleton(new InMemoryCms(content ?? Site()));
        services.AddSingleton<TimeProvider>(new FixedTime(Now));
        services.AddCmsStandIn(configuration, typeof(ServiceCollectionExtensions).Assembly);
        // With graph false, AddContentGraph is skipped, so a test can supply its own IGraphClient
        // or none.
        if (graph)
        {
            services.AddContentGraph();
        }

        services.AddEditorPowertoolsGraph(options ?? (_ => { }));
        // after runs last, so its registrations are the last for each service and win single
        // resolves, as the dialect and client overrides rely on.
        after?.Invoke(services);
        var provider = services.BuildServiceProvider();
        // The global locator is replaced on every Build, and code resolving through ServiceLocator
        // sees the most recently built provider.
        ServiceLocator.SetServiceProvider(provider);

        // An identity with no authentication type is unauthenticated; the role claims below are
        // still added to it.
        var identity = user is null ? new ClaimsIdentity() : new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], "test");
        // roles is comma-separated, and empty entries are skipped.
        foreach (var role in roles.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            identity.AddClaim(new Claim(ClaimTypes.Role, role));
        }

        // RequestServices points at this provider, so code that reads services from the request
        // gets the same instances the test resolves.
        provider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(identity), RequestServices = provider };
        return provider;
    }

    /// <summary>
    /// Returns the context Build set; the null-forgiving operator holds only for providers made by
    /// Build.
    /// </summary>
    public static HttpContext Http(this IServiceProvider provider) => provider.GetRequiredService<IHttpContextAccessor>().HttpContext!;
}
