/*
 * Wires the module into the ASP.NET Core pipeline. Only controller routing under the module's
 * resource path is added.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Menu;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Infrastructure;

public static class ApplicationBuilderExtensions
{
    /// <summary>
    /// Returns the builder unchanged and adds no middleware.
    /// </summary>
    public static IApplicationBuilder UseEditorPowertoolsGraph(this IApplicationBuilder app) => app;

    public static IEndpointRouteBuilder MapEditorPowertoolsGraph(this IEndpointRouteBuilder endpoints)
    {
        // Slashes are trimmed from both ends so the route template is relative. For example,
        // "/x/y/" becomes "x/y/{controller}/{action}/{id?}".
        var basePath = EPiServer.Shell.Paths.ToResource(typeof(EditorPowertoolsGraphMenuProvider), "")
            .TrimStart('/').TrimEnd('/');
        endpoints.MapControllerRoute(
            "EditorPowertoolsGraph",
            basePath + "/{controller}/{action}/{id?}");
        return endpoints;
    }
}
