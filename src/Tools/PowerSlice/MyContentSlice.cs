/*
 * Lists what the signed-in user has recently saved, as the "My content" slice with sort order 10.
 * The current user name from the base class decides the result. Without a name the list is empty;
 * otherwise the name and MaxVersions go to SliceVersionHelper.RecentlySaved, and only the content
 * of each result is kept.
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

/// <summary>"My content" — pages the signed-in user has recently saved.</summary>
public class MyContentSlice : VersionBackedSlice
{
    public MyContentSlice(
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

    public override string Name => "ept-slice-mycontent";

    public override int SortOrder => 10;

    protected override string DisplayNamePath => "/editorpowertools/graph/powerslice/slices/mycontent";

    /// <summary>
    /// Only these three orders are offered; RecentlyChangedSlice leaves out Oldest.
    /// </summary>
    public override IReadOnlyList<SliceSortOption> SortOptions =>
    [
        SliceSortOption.Newest,
        SliceSortOption.ByName,
        SliceSortOption.Oldest,
    ];

    protected override IEnumerable<IContent> GetContent(ContentQueryParameters parameters)
    {
        // Anonymous users have no "my" content — empty, not every recent save.
        var userName = this.CurrentUserName;
        if (userName is null)
        {
            return [];
        }

        // Select is deferred, so each result is projected to its Content only when the caller
        // enumerates; the SavedLocal of each result is dropped.
        return SliceVersionHelper
            .RecentlySaved(this.Versions, this.Loader, this.Options.MaxVersions, userName)
            .Select(x => x.Content);
    }
}
