/*
 * Finds blocks that nothing references by walking the content tree breadth-first from ScanRoot, as
 * the slice with sort order 60. A queue holds the references still to visit, and each child is
 * counted, enqueued and, if it is a block, checked for inbound references. The walk stops once
 * MaxUnusedBlocksScanned children have been counted, so the list holds only the blocks met before
 * that point, in visiting order.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSlice;

using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;

/// <summary>
/// Blocks with no inbound references — the candidate, not confirmed, set for cleanup.
///
/// Walks the folder tree under <see cref="ScanRoot"/> breadth-first, bounded by
/// <see cref="PowerSliceOptions.MaxUnusedBlocksScanned"/>.
/// </summary>
public class UnusedBlocksSlice : PowerSliceBase
{
    /// <summary>
    /// Kept apart from the base class so GetContent can ask for references; it holds the same
    /// instance passed to the base constructor.
    /// </summary>
    private readonly IContentLoader _loader;
    private readonly IContentRepository _repository;
    private readonly PowerSliceOptions _options;

    public UnusedBlocksSlice(
        IContentRepository contentRepository,
        IContentQueryHelper queryHelper,
        GraphFeatureAccessChecker access,
        IHttpContextAccessor http,
        LocalizationService localization,
        IContentLoader loader,
        IOptions<EditorPowertoolsGraphOptions> options)
        : base(contentRepository, queryHelper, access, http, localization)
    {
        this._loader = loader;
        this._repository = contentRepository;
        this._options = options.Value.PowerSlice;
    }

    public override string Name => "ept-slice-unusedblocks";

    public override int SortOrder => 60;

    protected override string DisplayNamePath => "/editorpowertools/graph/powerslice/slices/unusedblocks";

    public override IReadOnlyList<SliceSortOption> SortOptions =>
    [
        SliceSortOption.Oldest,
        SliceSortOption.ByName,
        SliceSortOption.Newest,
    ];

    /// <summary>The folder tree to walk.</summary>
    protected virtual ContentReference ScanRoot => SiteDefinition.Current.GlobalAssetsRoot;

    protected override IEnumerable<IContent> GetContent(ContentQueryParameters parameters)
    {
        // Without slice access the result is empty before any content is loaded.
        if (!this.HasSliceAccess())
        {
            return [];
        }

        var root = this.ScanRoot;
        // A null or empty root gives an empty result rather than a walk from nowhere.
        if (ContentReference.IsNullOrEmpty(root))
        {
            return [];
        }

        // Cap on scanned objects, not returned matches, so a fully-referenced subtree
        // cannot drive the walk. False negatives — blocks past the cut — are accepted.
        var maxScanned = this._options.MaxUnusedBlocksScanned;

        // Collects matches in visiting order: a root child comes before any grandchild.
        var unused = new List<IContent>();

        var queue = new Queue<ContentReference>();
        queue.Enqueue(root);

        // Counts children visited, not folders dequeued, and the root itself is never counted. If
        // maxScanned is zero or less, the loop never runs and the list is empty.
        var scanned = 0;
        while (queue.Count > 0 && scanned < maxScanned)
        {
            foreach (var child in this._loader.GetChildren<IContent>(queue.Dequeue()))
            {
                // Needed alongside the while test because one folder can hold more children than
                // the budget left. Example: with maxScanned 3 and a root holding 5 children, the
                // first 3 are checked and the other 2 are never examined.
                if (scanned >= maxScanned)
                {
                    break;
                }

                scanned++;
                // Every child is queued, blocks included, so the walk also loads children of items
                // that are not folders.
                queue.Enqueue(child.ContentLink);

                // The false argument asks for references to this block alone, not its descendants.
                // Any() stops at the first reference found.
                if (child is BlockData && !this._repository.GetReferencesToContent(child.ContentLink, false).Any())
                {
                    unused.Add(child);
                }
            }
        }

        return unused;
    }
}
