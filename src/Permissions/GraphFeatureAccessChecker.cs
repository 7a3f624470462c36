/*
 * Combines feature toggles read from options with the shared permission checker. HasUiAccess also
 * requires an authorization policy, so there are three levels: toggle only, toggle plus
 * permission, and policy plus toggle plus permission.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using EPiServer.Security;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Permissions;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;

public class GraphFeatureAccessChecker
{
    private readonly IOptions<EditorPowertoolsGraphOptions> _options;
    private readonly FeatureAccessChecker _baseChecker;

    public GraphFeatureAccessChecker(
        IOptions<EditorPowertoolsGraphOptions> options,
        FeatureAccessChecker baseChecker)
    {
        _options = options;
        _baseChecker = baseChecker;
    }

    public virtual bool IsFeatureEnabled(string featureName)
    {
        var features = _options.Value.Features;
        // The feature name must exactly match a property name on GraphFeatureToggles. An unknown
        // name or a null value counts as disabled.
        var property = typeof(GraphFeatureToggles).GetProperty(featureName);
        if (property == null) return false;
        return (bool)(property.GetValue(features) ?? false);
    }

    public virtual bool HasAccess(HttpContext? context, string featureName, PermissionType permissionType)
    {
        // A disabled toggle denies access before the permission check runs.
        if (!IsFeatureEnabled(featureName)) return false;
        return _baseChecker.HasPermission(context, permissionType);
    }

    /// <summary>
    /// UI/menu check: authorize against the <c>evnebex:editorpowertools</c> policy
    /// AND require the feature permission.
    /// </summary>
    public virtual bool HasUiAccess(HttpContext? context, string featureName, PermissionType permissionType)
    {
        // Anonymous users, or a missing authorization service, are always denied.
        if (context?.User?.Identity?.IsAuthenticated != true) return false;

        var authz = context.RequestServices.GetService<IAuthorizationService>();
        if (authz == null) return false;

        // The policy is evaluated synchronously against the current user.
        var result = authz.AuthorizeAsync(context.User, "evnebex:editorpowertools").GetAwaiter().GetResult();
        if (!result.Succeeded) return false;

        return HasAccess(context, featureName, permissionType);
    }
}
