/*
 * Declares three permission types in the EditorPowertools group, marked with PermissionTypes so
 * the CMS offers them for assignment.
 */
using EPiServer.DataAnnotations;
using EPiServer.Security;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;

[PermissionTypes]
public static class EditorPowertoolsGraphPermissions
{
    public static PermissionType PowerSearch { get; } = new("EditorPowertools", "PowerSearch");
    public static PermissionType PowerSlice { get; } = new("EditorPowertools", "PowerSlice");
    public static PermissionType SearchProviders { get; } = new("EditorPowertools", "SearchProviders");
}
