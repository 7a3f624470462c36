/*
 * Lists published pages whose last save is on or before a cut-off StaleContentMonths back from
 * Now, as the slice with sort order 50. It takes saves from SliceVersionHelper.LeastRecentlySaved
 * with MaxVersions and filters on the helper's SavedLocal. It then keeps only content that is
 * PageData with Published status and whose own Saved time also meets the cut-off.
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
/// Published pages untouched since before a cut-off calculated as today
/// minus <see cref="PowerSliceOptions.StaleContentMonths"/>.
/// </summary>
public class StaleContentSlice : VersionBackedSlice
{
    public StaleContentSlice(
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

    public override string Name => "ept-slice-stalecontent";

    public override int SortOrder => 50;

    protected override string DisplayNamePath => "/editorpowertools/graph/powerslice/slices/stalecontent";

    public override IReadOnlyList<SliceSortOption> SortOptions =>
    [
        SliceSortOption.Oldest,
        SliceSortOption.ByName,
    ];

    protected override IEnumerable<IContent> GetContent(ContentQueryParameters parameters)
    {
        // AddMonths keeps the time of day and clamps the day to the target month's length: with 6
        // months, the 31st of a month lands on the last day of a shorter month rather than rolling
        // over. Zero puts the cut-off at Now.
        var cutoff = this.Now.AddMonths(-this.Options.StaleContentMonths);
        return SliceVersionHelper
            .LeastRecentlySaved(this.Versions, this.Loader, this.Options.MaxVersions)
            .Where(x => x.SavedLocal <= cutoff)
            .Select(x => x.Content)
            .Where(c => c is PageData { Status: VersionStatus.Published } page
                        && page.Saved <= cutoff);
    }
}
