/*
 * The six content slices, each executed as the CMS executes a content query, and the sort and
 * access rules of their base class.
 */
using System.Collections.Specialized;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSlice;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.Shell.ContentQuery;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static EditorPowertoolsGraph.Tests.TestSite;

namespace EditorPowertoolsGraph.Tests;

/// <summary>
/// Runs each content slice the way the CMS does: it finds the IContentQuery by name, executes it
/// with only a sort parameter, and compares the names in order. The fixed clock from Build and the
/// dated versions from TestSite decide which items fall in each window and how they sort; some
/// tests add versions to make extra drafts or pending items. The last test calls SliceVersionHelper
/// directly to check the row shape the slices share.
/// </summary>
public class SliceTests
{
    /// <summary>
    /// A null sort leaves the slice on its default order.
    /// </summary>
    private static List<string> Run(IServiceProvider services, string name, string? sort = null) =>
        services.GetServices<IContentQuery>().First(q => q.Name == name)
            .ExecuteQuery(new ContentQueryParameters { AllParameters = new NameValueCollection { ["sort"] = sort } })
            .Select(c => c.Name).ToList();

    [Fact]
    public void MyContentListsOnlyTheSignedInUsersSavesAndNothingForAnonymous()
    {
        // Order is newest first by each item's current content save time. The guide, reached
        // through anna's day-old draft, sorts by its 30-day-old published version and comes last.
        // Alpha secret is missing because it is not readable, and blocks saved by anna are not
        // pages.
        Assert.Equal(["Alpha rejected", "Alpha news", "Alpha sv", "Alpha guide"], Run(Build("anna"), "ept-slice-mycontent"));
        Assert.Equal(["Alpha pending", "Alpha guide", "Old archive"], Run(Build("bob"), "ept-slice-mycontent"));
        Assert.Empty(Run(Build(user: null), "ept-slice-mycontent"));
    }

    [Fact]
    public void RecentlyChangedKeepsSavesInsideTheWindowFromTheClock()
    {
        // The window is 4 days back from the fixed clock.
        var services = Build(options: o => o.PowerSlice.RecentlyChangedDays = 4);

        // The guide's draft (a day old) brings the guide in; the secret page is not readable.
        Assert.Equal(["Alpha rejected", "Alpha news", "Alpha guide"], Run(services, "ept-slice-recentlychanged"));
    }

    [Fact]
    public void DraftsListsCheckedOutAndCheckedInPagesNewestFirstButNotRejectedOnes() =>
        Assert.Equal(["Alpha ready", "Alpha guide"], Run(Build(content: Site(V(17, 30, 2, 2, "Alpha ready", VersionStatus.CheckedIn, 2))), "ept-slice-drafts"));

    [Fact]
    public void AwaitingApprovalListsOldestFirst()
    {
        // Beta pending is 9 days old and Alpha pending 5, so oldest first puts Beta first.
        var services = Build(content: Site(V(17, 30, 2, 2, "Beta pending", VersionStatus.AwaitingApproval, 9)));

        Assert.Equal(["Beta pending", "Alpha pending"], Run(services, "ept-slice-awaitingapproval"));
    }

    [Fact]
    public void StaleContentGoesByTheCurrentContentsOwnSaveTime()
    {
        // Page 18 was first published long ago, but its current version is recent.
        var services = Build(content: Site(
            V(18, 31, 2, 2, "Renewed page", VersionStatus.PreviouslyPublished, 900),
            V(18, 32, 2, 2, "Renewed page", VersionStatus.Published, 10)));

        // Page 18 is judged by its current version, saved 10 days ago, not by its 900-day-old
        // earlier one, so only Old archive, at 1000 days, is listed.
        Assert.Equal(["Old archive"], Run(services, "ept-slice-stalecontent"));
    }

    [Fact]
    public void UnusedBlocksLeavesReferencedBlocksOutAndStopsAtTheScanBudget()
    {
        // The reference from 10 to 20 marks the used teaser. With a scan budget of one block, the
        // slice lists nothing.
        Assert.Equal(["Alpha unused teaser"], Run(Build(), "ept-slice-unusedblocks"));
        Assert.Empty(Run(Build(options: o => o.PowerSlice.MaxUnusedBlocksScanned = 1), "ept-slice-unusedblocks"));
    }

    [Fact]
    public void SliceSortFollowsTheSortParameterAmongTheOfferedOptions()
    {
        // The guide's current content was saved 30 days ago, the new draft 10, the checked-in page 2.
        var services = Build(content: Site(V(17, 30, 2, 2, "Beta draft", VersionStatus.CheckedOut, 10), V(19, 34, 2, 2, "Alpha ready", VersionStatus.CheckedIn, 2)));

        // byname sorts alphabetically, and Oldest ascends by current save time (30, 10, 2 days).
        // An unrecognized value such as sideways falls back to the default newest first.
        Assert.Equal(["Alpha guide", "Alpha ready", "Beta draft"], Run(services, "ept-slice-drafts", "byname"));
        Assert.Equal(["Alpha guide", "Beta draft", "Alpha ready"], Run(services, "ept-slice-drafts", "Oldest"));
        Assert.Equal(["Alpha ready", "Beta draft", "Alpha guide"], Run(services, "ept-slice-drafts", "sideways"));
        // Recently changed does not offer Oldest, so its first option, Newest, applies.
        Assert.Equal(Run(services, "ept-slice-recentlychanged"), Run(services, "ept-slice-recentlychanged", "Oldest"));
    }

    [Fact]
    public void SlicesListNothingWithoutTheEditorRoleOrWithTheToggleOff()
    {
        // Readers lack the editor role, and a disabled PowerSlice toggle gives an empty list too.
        // The slice is still registered under the display name Drafts.
        Assert.Empty(Run(Build(roles: "Readers"), "ept-slice-drafts"));
        Assert.Empty(Run(Build(options: o => o.Features.PowerSlice = false), "ept-slice-drafts"));
        Assert.Equal("Drafts", Build().GetServices<IContentQuery>().First(q => q.Name == "ept-slice-drafts").DisplayName);
    }

    [Fact]
    public void VersionLoadGivesOneRowPerItemWithItsCurrentContentAndOnlyPages()
    {
        var services = Build();
        // Loads every version status with a cap of 100 rows.
        var rows = SliceVersionHelper.Load(
            services.GetRequiredService<IContentVersionRepository>(), services.GetRequiredService<EPiServer.IContentLoader>(),
            SliceVersionHelper.Window(Enum.GetValues<VersionStatus>(), true), 100).ToList();

        // There is one row per content id, and only PageData, even though blocks and media have
        // versions.
        Assert.Equal(rows.Count, rows.Select(r => r.Content.ContentLink.ID).Distinct().Count());
        Assert.All(rows, r => Assert.IsType<PageData>(r.Content));
        // The guide's newest version is a draft; the row holds its current, published content.
        var guide = Assert.Single(rows, r => r.Content.ContentLink.ID == 11);
        Assert.Equal("Alpha guide", guide.Content.Name);
        // SavedLocal is the draft's save time, one day before the clock, converted to local time,
        // while Content is the published guide.
        Assert.Equal(Now.AddDays(-1).ToLocalTime(), guide.SavedLocal);
    }
}
