/*
 * Reads page versions for the slices: a version filter for a set of statuses ordered by change
 * time, and loading of the listed versions as one row per content item, holding the item's
 * current content and that version's save time in server-local time.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSlice;

using EPiServer;
using EPiServer.Core;

/// <summary>
/// Version filters and version-to-content loading shared by the version-backed slices.
/// </summary>
public static class SliceVersionHelper
{
    /// <summary>Versions in the given statuses, deleted content left out, newest or oldest change first.</summary>
    public static VersionFilter Window(IEnumerable<VersionStatus> statuses, bool newestFirst) => new()
    {
        Statuses = statuses.ToList(),
        ExcludeDeleted = true,
        SortColumn = VersionSortColumn.Changed,
        SortDirection = newestFirst ? VersionSortDirection.Descending : VersionSortDirection.Ascending,
    };

    /// <summary>
    /// At most <paramref name="max"/> versions, one row per content item in the list's order; the
    /// content is loaded through its version-less reference, and only pages are kept.
    /// </summary>
    public static IEnumerable<(IContent Content, DateTime SavedLocal)> Load(IContentVersionRepository versions, IContentLoader loader, VersionFilter filter, int max)
    {
        HashSet<int> seen = [];
        foreach (var version in versions.List(filter, 0, max, out _))
        {
            if (seen.Add(version.ContentLink.ID) && loader.TryGet(version.ContentLink.ToReferenceWithoutVersion(), out PageData? page))
            {
                yield return (page, version.Saved.ToLocalTime());
            }
        }
    }

    /// <summary>Saves in every status, only that user's when a name is given, newest first.</summary>
    public static IEnumerable<(IContent Content, DateTime SavedLocal)> RecentlySaved(IContentVersionRepository versions, IContentLoader loader, int max, string? userName = null)
    {
        var filter = Window([], newestFirst: true);
        filter.ChangedBy = userName;
        return Load(versions, loader, filter, max);
    }

    /// <summary>Saves in every status, oldest first.</summary>
    public static IEnumerable<(IContent Content, DateTime SavedLocal)> LeastRecentlySaved(IContentVersionRepository versions, IContentLoader loader, int max) =>
        Load(versions, loader, Window([], newestFirst: false), max);
}
