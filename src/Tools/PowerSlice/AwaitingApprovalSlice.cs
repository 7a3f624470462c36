/*
 * Lists page versions whose status is AwaitingApproval as the slice with sort order 40, with no
 * filter on user or date. The one-status set goes with false to SliceVersionHelper.Window. Load
 * takes that window with MaxVersions, and only the content of each result is returned.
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

/// <summary>Page versions with pending workflow. Carries no user/date filter by design.</summary>
public class AwaitingApprovalSlice : VersionBackedSlice
{
    /// <summary>
    /// A single-status set; adding a status here widens the slice, since nothing else in the class
    /// reads statuses.
    /// </summary>
    private static readonly VersionStatus[] Statuses =
    [
        VersionStatus.AwaitingApproval,
    ];

    public AwaitingApprovalSlice(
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

    public override string Name => "ept-slice-awaitingapproval";

    public override int SortOrder => 40;

    protected override string DisplayNamePath => "/editorpowertools/graph/powerslice/slices/awaitingapproval";

    /// <summary>
    /// Oldest comes first in this list, where MyContentSlice and DraftsSlice put Newest first.
    /// </summary>
    public override IReadOnlyList<SliceSortOption> SortOptions =>
    [
        SliceSortOption.Oldest,
        SliceSortOption.Newest,
        SliceSortOption.ByName,
    ];

    /// <summary>
    /// Passes false to Window, unlike DraftsSlice, which passes true with its own statuses.
    /// </summary>
    protected override IEnumerable<IContent> GetContent(ContentQueryParameters parameters) =>
        SliceVersionHelper
            .Load(this.Versions, this.Loader, SliceVersionHelper.Window(Statuses, false), this.Options.MaxVersions)
            .Select(x => x.Content);
}
