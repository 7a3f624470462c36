/*
 * Base of the content slices: a CMS content query whose display name is localized, which lists
 * nothing without slice access, and which orders GetContent's items by the "sort" query
 * parameter. An absent or unknown sort, or one the slice does not offer, means the slice's first
 * SortOption.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSlice;

using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using Microsoft.AspNetCore.Http;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;

/// <summary>
/// Base of every power slice: localized name, slice access check and sorting by the "sort" parameter.
/// </summary>
public abstract class PowerSliceBase : ContentQueryBase
{
    private readonly GraphFeatureAccessChecker _access;
    private readonly IHttpContextAccessor _http;
    private readonly LocalizationService _localization;

    protected PowerSliceBase(
        IContentRepository contentRepository,
        IContentQueryHelper queryHelper,
        GraphFeatureAccessChecker access,
        IHttpContextAccessor http,
        LocalizationService localization)
        : base(contentRepository, queryHelper)
    {
        this._access = access;
        this._http = http;
        this._localization = localization;
    }

    /// <summary>Localization key of the slice's name.</summary>
    protected abstract string DisplayNamePath { get; }

    public override string DisplayName => this._localization.GetString(this.DisplayNamePath);

    /// <summary>The orders offered; the first is the default.</summary>
    public abstract IReadOnlyList<SliceSortOption> SortOptions { get; }

    /// <summary>The request user's name; null when anonymous.</summary>
    protected string? CurrentUserName =>
        this._http.HttpContext?.User?.Identity is { IsAuthenticated: true, Name: { } name } ? name : null;

    protected bool HasSliceAccess() =>
        this._access.HasUiAccess(this._http.HttpContext, "PowerSlice", EditorPowertoolsGraphPermissions.PowerSlice);

    public override IEnumerable<IContent> ExecuteQuery(ContentQueryParameters parameters)
    {
        if (!this.HasSliceAccess())
        {
            return [];
        }

        var sort = Enum.TryParse<SliceSortOption>(parameters.AllParameters["sort"], true, out var requested) && this.SortOptions.Contains(requested)
            ? requested
            : this.SortOptions[0];
        var items = base.ExecuteQuery(parameters);
        return sort switch
        {
            SliceSortOption.Newest => items.OrderByDescending(Saved),
            SliceSortOption.Oldest => items.OrderBy(Saved),
            _ => items.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase),
        };
    }

    private static DateTime Saved(IContent content) => (content as IChangeTrackable)?.Saved ?? DateTime.MinValue;
}
