/*
 * Turns the current user into the two header values sent with each index query: the username and a
 * comma-joined list of distinct role names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

/// <summary>
/// Builds the per-request access context sent to Graph: the caller's username and roles.
/// </summary>
public static class GraphAccessHeaders
{
    public const string UsernameHeader = "cg-username";
    public const string RolesHeader = "cg-roles";

    /// <summary>
    /// Both headers are always present; a null or unnamed user gives an empty username, and no
    /// roles give an empty string.
    /// </summary>
    public static Dictionary<string, string> Build(ClaimsPrincipal? user) => new()
    {
        [UsernameHeader] = user?.Identity?.Name ?? string.Empty,
        [RolesHeader] = string.Join(",", ResolveRoles(user)),
    };

    private static IEnumerable<string> ResolveRoles(ClaimsPrincipal? user)
    {
        if (user is null)
        {
            return [];
        }

        // "role" is the short claim type; each identity's own role claim type may be a fully-qualified URI.
        HashSet<string> roleTypes = new(StringComparer.Ordinal) { "role" };
        foreach (ClaimsIdentity identity in user.Identities)
        {
            if (!string.IsNullOrEmpty(identity.RoleClaimType))
            {
                roleTypes.Add(identity.RoleClaimType);
            }
        }

        // Claims from every identity count when their type is "role" or any identity's role claim
        // type; blank values are dropped and repeats kept once, so Editors, Editors, Admins
        // becomes "Editors,Admins".
        return user.Claims
            .Where(c => roleTypes.Contains(c.Type) && !string.IsNullOrWhiteSpace(c.Value))
            .Select(c => c.Value)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
