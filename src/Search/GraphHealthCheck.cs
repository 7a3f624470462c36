/*
 * Reports whether Optimizely Graph can serve editor search, as one CMS Doctor check. PerformCheck
 * opens a DI scope and reads IGraphAvailability.State. The three not-ready states each map to a
 * localized Warning. Any other state resolves the executor and dialect from the same scope and
 * runs the dialect's health query synchronously. A completed query gives Ok, and a
 * GraphQueryException is logged and gives a Fault. Every message goes through L, which takes a
 * resource key and an English fallback.
 */
using System.Threading;
using EPiServer.Framework;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BeldaVan.Optimizely.EditorPowerTools;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Tools.CmsDoctor;
using BeldaVan.Optimizely.EditorPowerTools.Tools.CmsDoctor.Models;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

/// <summary>
/// CMS Doctor check for Optimizely Graph used as the editor search backend. Graph that is not installed,
/// not configured or not verified is a Warning; a failing smoke query is a Fault.
/// </summary>
public class GraphHealthCheck : DoctorCheckBase
{
    /// <summary>
    /// Services are resolved per run from this factory, so each PerformCheck uses its own scope,
    /// which is disposed when the method returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<GraphHealthCheck> _logger;

    public GraphHealthCheck(IServiceScopeFactory scopeFactory, ILogger<GraphHealthCheck> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public override string Name => L("/editorpowertools/cmsdoctor/checks/graphhealthcheck/name", "Optimizely Graph for editor search");

    public override string Description => L("/editorpowertools/cmsdoctor/checks/graphhealthcheck/description", "Checks that Optimizely Graph is installed, configured and answering, so editor search can use it.");

    public override string Group => L("/editorpowertools/cmsdoctor/groups/graph", "Graph");

    public override int SortOrder => 50;

    public override string[] Tags => ["Graph", "Search", "Configuration"];

    /// <summary>
    /// Shared key stem for the result messages. Name and Description spell out their keys in full
    /// instead.
    /// </summary>
    private const string Prefix = "/editorpowertools/cmsdoctor/checks/graphhealthcheck/";

    public override DoctorCheckResult PerformCheck()
    {
        using var scope = _scopeFactory.CreateScope();
        var availability = scope.ServiceProvider.GetRequiredService<IGraphAvailability>();

        switch (availability.State)
        {
            case GraphAvailabilityState.ClientNotRegistered:
                return Warning(L(Prefix + "notinstalled", "Optimizely Graph is not installed (call AddContentGraph())."), null);
            case GraphAvailabilityState.NotConfigured:
                return Warning(L(Prefix + "notconfigured", "Graph gateway, app key or secret is missing."), null);
            case GraphAvailabilityState.DialectNotVerified:
                return Warning(L(Prefix + "notverified", "Graph search is not yet verified for this CMS version."), null);
            // Reached for every state not listed above, and this is the only path that contacts
            // Graph.
            default:
                try
                {
                    var executor = scope.ServiceProvider.GetRequiredService<IGraphQueryExecutor>();
                    var dialect = scope.ServiceProvider.GetRequiredService<IGraphQueryDialect>();
                    // Blocks on the async call because PerformCheck is synchronous. The response
                    // is discarded, so success means only that the executor returned without
                    // throwing. The variables dictionary is empty because the health query is sent
                    // without variables.
                    executor.ExecuteAsync(new GraphRequest(dialect.HealthQuery, new Dictionary<string, object?>()), CancellationToken.None).GetAwaiter().GetResult();
                    return Ok(L(Prefix + "ok", "Optimizely Graph is configured and responding."), null);
                }
                catch (GraphQueryException ex)
                {
                    // Only GraphQueryException becomes a Fault; other exception types are not
                    // caught here. The exception detail goes to the log, while the editor sees
                    // only the short localized message.
                    _logger.LogWarning(ex, "Graph health check smoke query failed");
                    return Fault(L(Prefix + "noresponse", "Graph did not respond."), null);
                }
        }
    }
}
