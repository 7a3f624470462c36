/*
 * Stand-in for the CMS host and the host package around the add-on: AddCmsStandIn registers the
 * in-memory CMS, localization, the sign-in scheme and the host package's services; MapCmsStandIn
 * maps JSON endpoints that call each registered part the way the CMS UI or the host package does,
 * and serves each module's embedded ClientResources.
 */
using System.Collections.Specialized;
using System.Reflection;
using System.Security.Claims;
using System.Text.Encodings.Web;
using BeldaVan.Optimizely.EditorPowerTools.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Menu;
using BeldaVan.Optimizely.EditorPowerTools.Permissions;
using BeldaVan.Optimizely.EditorPowerTools.Tools.CmsDoctor.Models;
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.ContentQuery;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.Search;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.StandIn;

public static class StandInHost
{
    public const string Scheme = "StandIn";

    /// <summary>Registers the in-memory CMS (unless one is registered already) and the host package's services.</summary>
    public static IServiceCollection AddCmsStandIn(this IServiceCollection services, IConfiguration configuration, params Assembly[] localizationAssemblies)
    {
        services.TryAddSingleton(s => new InMemoryCms(StandInContent.Load(Path.Combine(s.GetService<IHostEnvironment>()?.ContentRootPath ?? string.Empty, configuration["StandIn:Content"] ?? "content.json"))));
        services.AddSingleton<IContentLoader>(s => s.GetRequiredService<InMemoryCms>());
        services.AddSingleton<IContentRepository>(s => s.GetRequiredService<InMemoryCms>());
        services.AddSingleton<IContentVersionRepository>(s => s.GetRequiredService<InMemoryCms>());
        services.AddSingleton<IContentTypeRepository>(s => s.GetRequiredService<InMemoryCms>());
        services.AddSingleton(new LocalizationService(localizationAssemblies));
        services.AddSingleton<IContentQueryHelper, ContentQueryHelper>();
        services.AddSingleton<UIDescriptorRegistry>();
        services.AddSingleton<FeatureAccessChecker>();
        services.AddHttpContextAccessor();
        services.AddLogging();
        services.AddSingleton(configuration);
        services.AddAuthentication(Scheme).AddScheme<AuthenticationSchemeOptions, StandInSignIn>(Scheme, null);
        services.AddAuthorizationBuilder().AddPolicy("evnebex:editorpowertools", p => p.RequireRole("WebEditors", "WebAdmins"));
        return services;
    }

    public static WebApplication MapCmsStandIn(this WebApplication app)
    {
        // The CMS host sets the service locator during its own startup, but this stub sets it only
        // here. DoctorCheckBase.L resolves LocalizationService through it, so checks can localize
        // only after this call has run.
        ServiceLocator.SetServiceProvider(app.Services);

        app.MapGet("/EPiServer/shell/search", (HttpContext ctx, string area, string? q, int? max, string? roots, string? language, bool? culture) =>
        {
            var query = new Query
            {
                SearchQuery = q,
                MaxResults = max ?? 10,
                SearchRoots = roots?.Split(',', StringSplitOptions.RemoveEmptyEntries),
                FilterOnCulture = culture == true,
                Parameters = string.IsNullOrEmpty(language) ? null : new Dictionary<string, object> { ["language"] = language },
            };
            return ctx.RequestServices.GetServices<ISearchProvider>()
                .Where(p => p.Area.Equals(area, StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Search(query).Select(r => new { category = p.Category, r.Title, r.Url, r.PreviewText, r.Language, r.IconCssClass, r.Metadata }))
                .ToList();
        });

        app.MapGet("/EPiServer/EditorPowertools/picker", (HttpContext ctx, string? q, string? root, int? max) =>
            ctx.RequestServices.GetRequiredService<IContentSearchProvider>()
                .Search(q ?? string.Empty, ContentReference.TryParse(root, out var reference) ? reference : ContentReference.EmptyReference, max ?? 20));

        app.MapGet("/EPiServer/cms/contentquery/{name}", (HttpContext ctx, string name) =>
        {
            var query = ctx.RequestServices.GetServices<IContentQuery>().FirstOrDefault(q => q.Name == name);
            if (query is null)
            {
                return Results.NotFound();
            }

            var parameters = new ContentQueryParameters { AllParameters = new NameValueCollection() };
            foreach (var (key, value) in ctx.Request.Query)
            {
                parameters.AllParameters[key] = value.ToString();
            }

            var types = ctx.RequestServices.GetRequiredService<IContentTypeRepository>();
            return Results.Ok(new
            {
                query.Name,
                query.DisplayName,
                items = query.ExecuteQuery(parameters).Select(c => new
                {
                    id = c.ContentLink.ToString(),
                    name = c.Name,
                    type = types.Load(c.ContentTypeID)?.Name,
                    saved = (c as IChangeTrackable)?.Saved,
                }).ToList(),
            });
        });

        app.MapGet("/EPiServer/EditorPowertools/doctor", (HttpContext ctx) =>
            ctx.RequestServices.GetServices<IDoctorCheck>().OrderBy(c => c.SortOrder)
                .Select(c => (Check: c, Result: c.PerformCheck()))
                .Select(x => new { x.Check.Name, x.Check.Group, status = x.Result.Status.ToString(), x.Result.Message })
                .ToList());

        app.MapGet("/EPiServer/shell/menu", (HttpContext ctx) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IMenuProvider).IsAssignableFrom(t) && t.GetCustomAttribute<MenuProviderAttribute>() is not null)
                .SelectMany(t => ((IMenuProvider)ActivatorUtilities.CreateInstance(ctx.RequestServices, t)).GetMenuItems())
                .Where(item => item.IsAvailable(ctx))
                .OrderBy(item => item.SortIndex)
                .Select(item => new { item.Text, item.Path, item.Url, item.SortIndex })
                .ToList());

        Delegate tools = (HttpContext ctx) =>
        {
            var localization = ctx.RequestServices.GetRequiredService<LocalizationService>();
            return ctx.RequestServices.GetServices<IPowertoolDescriptor>()
                .Where(tool => tool.AvailabilityCheck(ctx))
                .OrderBy(tool => tool.SortIndex)
                .Select(tool => new { tool.Id, title = localization.GetString(tool.Title), description = localization.GetString(tool.Description), tool.Url, tool.Group, tool.IconSvgPath })
                .ToList();
        };
        app.MapGet("/EPiServer/EditorPowertools/tools", tools);
        // The tools listing is also the host package's overview, where the PowerSearch page links.
        app.MapGet(Paths.ToResource(typeof(EditorPowertoolsMenuProvider), "EditorPowertools/Overview"), tools);

        app.MapGet("/EPiServer/{module}/ClientResources/{**path}", (string module, string path) =>
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == module);
            var stream = assembly?.GetManifestResourceStream("ClientResources/" + path);
            return stream is null
                ? Results.NotFound()
                : Results.Stream(stream, new FileExtensionContentTypeProvider().TryGetContentType(path, out var type) ? type : "application/octet-stream");
        });

        return app;
    }

    /// <summary>
    /// The user from the X-User and X-Roles (comma-separated) headers, else from StandIn:User and
    /// StandIn:Roles; an empty name leaves the request anonymous.
    /// </summary>
    private sealed class StandInSignIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var fromHeaders = Request.Headers.ContainsKey("X-User");
            var user = fromHeaders ? Request.Headers["X-User"].ToString() : configuration["StandIn:User"];
            if (string.IsNullOrWhiteSpace(user))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            var roles = (fromHeaders ? Request.Headers["X-Roles"].ToString() : configuration["StandIn:Roles"]) ?? string.Empty;
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], StandInHost.Scheme);
            identity.AddClaims(roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(r => new Claim(ClaimTypes.Role, r)));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), StandInHost.Scheme)));
        }
    }
}
