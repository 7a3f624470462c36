/*
 * Lists content saved within the last RecentlyChangedDays days, for every user, as the slice with
 * sort order 20. It takes the recent saves from SliceVersionHelper.RecentlySaved with MaxVersions
 * and keeps those whose SavedLocal falls on or after a cut-off taken from the injected clock. It
 * then returns only the content of each.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSlice;

using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;

/// <summary>
/// "Recently changed" — pages saved within the configured window (<see cref="PowerSliceOptions.RecentlyChangedDays"/>),
/// measured in server-local time.
/// </summary>
public class RecentlyChangedSlice : VersionBackedSlice
{
    public RecentlyChangedSlice(
        IContentRepository contentRepository,
        IContentQueryHelper queryHelper,
        GraphFeatureAccessChecker access,
        IHttpContextAccessor http,
        LocalizationService localization,
        IContentVersionRepository versions,
        IContentLoader loader,
        IOptions<EditorPowertoolsGraphOptions> options,
        TimeProvider time)
        : base(contentRepository, queryHelper, access, http, localization, versions, loader, options, time)
    {
    }

    public override string Name => "ept-slice-recentlychanged";

    public override int SortOrder => 20;

    protected override string DisplayNamePath => "/editorpowertools/graph/powerslice/slices/recentlychanged";

    public override IReadOnlyList<SliceSortOption> SortOptions =>
    [
        SliceSortOption.Newest,
        SliceSortOption.ByName,
    ];

    protected override IEnumerable<IContent> GetContent(ContentQueryParameters parameters)
    {
        // Example: with RecentlyChangedDays 7 and Now at 14:00, the cut-off is 14:00 seven days
        // earlier. That is a rolling window, not whole calendar days. A value of 0 keeps only
        // saves at or after Now.
        var cutoff = this.Now.AddDays(-this.Options.RecentlyChangedDays);
        return SliceVersionHelper
            .RecentlySaved(this.Versions, this.Loader, this.Options.MaxVersions)
            .Where(x => x.SavedLocal >= cutoff)
            .Select(x => x.Content);
    }
}
