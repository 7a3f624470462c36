/*
 * Adds the PowerSearch entry to the CMS global menu. The entry is shown per request according to
 * the feature toggle.
 */
using System.Collections.Generic;
using System.Globalization;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Menu;

[MenuProvider]
public class EditorPowertoolsGraphMenuProvider : IMenuProvider
{
    private static readonly string BaseMenuPath = "/global/cms/editorpowertools";

    private readonly LocalizationService _localization;

    public EditorPowertoolsGraphMenuProvider()
    {
        // The constructor takes no arguments, so localization is resolved through the service
        // locator.
        _localization = ServiceLocator.Current.GetInstance<LocalizationService>();
    }

    private string L(string path, string fallback)
    {
        return _localization.GetStringByCulture(path, fallback, CultureInfo.CurrentUICulture);
    }

    public IEnumerable<MenuItem> GetMenuItems()
    {
        yield return new UrlMenuItem(
            L("/editorpowertools/menu/powersearch", "PowerSearch"),
            BaseMenuPath + "/powersearch",
            GetResourcePath("EditorPowertoolsGraph/PowerSearch"))
        {
            SortIndex = 370,
            IsAvailable = ctx => IsFeatureEnabled(ctx, "PowerSearch"),
        };
    }

    private static string GetResourcePath(string resourcePath)
        => Paths.ToResource(typeof(EditorPowertoolsGraphMenuProvider), resourcePath);

    private static bool IsFeatureEnabled(HttpContext context, string featureName)
    {
        var checker = context.RequestServices.GetService<GraphFeatureAccessChecker>();
        // If no checker is registered, the item is shown.
        return checker?.IsFeatureEnabled(featureName) ?? true;
    }
}
