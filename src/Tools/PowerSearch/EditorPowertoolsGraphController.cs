/*
 * Serves the PowerSearch page and its JSON results under the module's route. Both actions answer
 * 403 unless the user passes the PowerSearch UI access check.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSearch;

public class EditorPowertoolsGraphController : Controller
{
    private readonly GraphFeatureAccessChecker _access;
    private readonly IPowerSearchService _search;

    public EditorPowertoolsGraphController(GraphFeatureAccessChecker access, IPowerSearchService search)
    {
        _access = access;
        _search = search;
    }

    [HttpGet]
    public IActionResult PowerSearch() =>
        HasAccess() ? View("/Views/PowerSearch/Index.cshtml") : StatusCode(403);

    [HttpGet]
    public async Task<IActionResult> PowerSearchResults([FromQuery] PowerSearchQuery query, CancellationToken ct) =>
        HasAccess() ? Json(await _search.SearchAsync(query, ct)) : StatusCode(403);

    private bool HasAccess() =>
        _access.HasUiAccess(HttpContext, "PowerSearch", EditorPowertoolsGraphPermissions.PowerSearch);
}
