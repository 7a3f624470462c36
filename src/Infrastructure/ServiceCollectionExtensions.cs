/*
 * Registers the Graph-backed editor tools in dependency injection: the options are bound from the
 * "EvneBex:EditorPowertools:Graph" configuration section, and then the code delegate runs, so
 * code overrides win. The method then wires the query executor, query dialect, availability check,
 * search services, editor search providers, content-slice queries, UI strings and a PowerSearch
 * tile. Last, it adds the module to the protected modules. The tile's availability goes through
 * FeatureEnabled, which asks GraphFeatureAccessChecker per request and treats a missing checker as
 * enabled.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BeldaVan.Optimizely.EditorPowerTools.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Cms13;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Localization;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Menu;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Providers;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSearch;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSlice;
using BeldaVan.Optimizely.EditorPowerTools.Localization;
using BeldaVan.Optimizely.EditorPowerTools.Tools.CmsDoctor.Models;
using EPiServer.Shell.ContentQuery;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Search;
using Microsoft.AspNetCore.Http;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Infrastructure;

/// <summary>DI wiring for the Graph package.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Registers the Graph integration with defaults from configuration.</summary>
    public static IServiceCollection AddEditorPowertoolsGraph(this IServiceCollection services) =>
        services.AddEditorPowertoolsGraph(_ => { });

    /// <summary>Registers the Graph integration and layers code-first option overrides on top.</summary>
    public static IServiceCollection AddEditorPowertoolsGraph(
        this IServiceCollection services,
        Action<EditorPowertoolsGraphOptions> configureOptions)
    {
        // Options last → wins over appsettings.
        services.AddOptions<EditorPowertoolsGraphOptions>()
            .Configure<IConfiguration>((options, configuration) =>
                configuration.GetSection("EvneBex:EditorPowertools:Graph").Bind(options))
            .Configure(configureOptions);

        // One shared instance, which FeatureEnabled resolves from the request's services; if this
        // registration were removed, the tile would always count as available.
        services.AddSingleton<GraphFeatureAccessChecker>();

        // The executor reads the current user from the HTTP context.
        services.AddHttpContextAccessor();

        // Scoped, and it resolves IGraphClient on every call rather than capturing it, so a client
        // registered or missing at runtime is picked up per request.
        services.AddScoped<IGraphQueryExecutor, Cms13GraphQueryExecutor>();
        // The dialect holds only IOptions and reads the search limits each time it builds a query,
        // so one instance can serve all requests.
        services.AddSingleton<IGraphQueryDialect, Cms13GraphQueryDialect>();
        services.AddScoped<IGraphAvailability, GraphAvailability>();

        // AddTransient appends, so this check is added alongside any other IDoctorCheck
        // registrations rather than replacing them.
        services.AddTransient<IDoctorCheck, GraphHealthCheck>();
        services.AddScoped<IGraphSearchService, GraphSearchService>();
        services.AddScoped<DraftSearch>();
        services.AddScoped<SearchResultFactory>();

        // TryAddEnumerable so a provider is not registered twice.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ISearchProvider, GraphPageSearchProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ISearchProvider, GraphBlockSearchProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ISearchProvider, GraphFileSearchProvider>());
        // Plain AddScoped: if another IContentSearchProvider is registered later, a single-service
        // resolve returns that later one.
        services.AddScoped<IContentSearchProvider, GraphContentPickerSearchProvider>();

        // TimeProvider so the "stale by months" cutoff is testable; never clobbers a fake already registered.
        services.TryAddSingleton(TimeProvider.System);

        // Unlike the search providers, these slices are added with AddTransient, which does not
        // look for existing entries, so each call to this method adds all six again.
        services.AddTransient<IContentQuery, MyContentSlice>();
        services.AddTransient<IContentQuery, RecentlyChangedSlice>();
        services.AddTransient<IContentQuery, DraftsSlice>();
        services.AddTransient<IContentQuery, AwaitingApprovalSlice>();
        services.AddTransient<IContentQuery, StaleContentSlice>();
        services.AddTransient<IContentQuery, UnusedBlocksSlice>();
        services.AddScoped<IPowerSearchService, PowerSearchService>();

        // Added as another IUiStringsContributor; resolving the enumerable yields it together with
        // any others.
        services.AddSingleton<IUiStringsContributor, GraphUiStringsContributor>();

        // Powertool tile for PowerSearch.
        services.AddSingleton<IPowertoolDescriptor>(_ => new PowertoolDescriptor
        {
            Id = "PowerSearch",
            Title = "/editorpowertools/tools/powersearch/title",
            Description = "/editorpowertools/tools/powersearch/description",
            Url = ResourcePath("EditorPowertoolsGraph/PowerSearch"),
            IconSvgPath = GraphSvgIcons.PowerSearch,
            Group = "Search",
            SortIndex = 370,
            AvailabilityCheck = ctx => FeatureEnabled(ctx, nameof(GraphFeatureToggles.PowerSearch)),
        });

        // Registers the module with the protected modules unless it is already there.
        services.Configure<ProtectedModuleOptions>(options =>
        {
            // Exact, case-sensitive name match; calling the method twice leaves a single entry.
            if (!options.Items.Any(m => m.Name == "EditorPowertoolsGraph"))
            {
                options.Items.Add(new ModuleDetails { Name = "EditorPowertoolsGraph" });
            }
        });

        // Returns the same collection so registrations can be chained.
        return services;
    }

    /// <summary>
    /// Builds a URL under the shell module that owns the assembly of
    /// EditorPowertoolsGraphMenuProvider, e.g. "EditorPowertoolsGraph/PowerSearch" for the tile.
    /// </summary>
    internal static string ResourcePath(string path) => EPiServer.Shell.Paths.ToResource(typeof(EditorPowertoolsGraphMenuProvider), path);
    /// <summary>
    /// Returns true when no checker is registered; otherwise the checker's answer for the feature
    /// name, e.g. "PowerSearch" from nameof.
    /// </summary>
    internal static bool FeatureEnabled(HttpContext ctx, string feature) =>
        ctx.RequestServices.GetService<GraphFeatureAccessChecker>()?.IsFeatureEnabled(feature) ?? true;
}
