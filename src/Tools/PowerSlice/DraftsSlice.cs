/*
 * Lists page versions whose status is in Statuses as the slice with sort order 30, with no filter
 * on who saved them or when. The status set and a true flag go to SliceVersionHelper.Window. Load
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

/// <summary>Every page version in draft, authored or untranslated. Carries no user/date filter by design.</summary>
public class DraftsSlice : VersionBackedSlice
{
    /// <summary>
    /// The status set handed to Window. Adding a status here widens the slice with no other change,
    /// since nothing else in the class reads statuses.
    /// </summary>
    private static readonly VersionStatus[] Statuses =
    [
        VersionStatus.CheckedIn,
        VersionStatus.NotCreated,
        VersionStatus.CheckedOut,
    ];

    public DraftsSlice(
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

    public override string Name => "ept-slice-drafts";

    public override int SortOrder => 30;

    protected override string DisplayNamePath => "/editorpowertools/graph/powerslice/slices/drafts";

    /// <summary>
    /// Newest comes first here, while AwaitingApprovalSlice puts Oldest first.
    /// </summary>
    public override IReadOnlyList<SliceSortOption> SortOptions =>
    [
        SliceSortOption.Newest,
        SliceSortOption.Oldest,
        SliceSortOption.ByName,
    ];

    /// <summary>
    /// The call matches AwaitingApprovalSlice except for the status set and the second Window
    /// argument, which is true here and false there.
    /// </summary>
    protected override IEnumerable<IContent> GetContent(ContentQueryParameters parameters) =>
        SliceVersionHelper
            .Load(this.Versions, this.Loader, SliceVersionHelper.Window(Statuses, true), this.Options.MaxVersions)
            .Select(x => x.Content);
}
