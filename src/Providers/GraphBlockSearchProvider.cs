/*
 * Configures the shared Graph search provider base for shared blocks. The overrides give BlockData
 * as the scope type, the built-in area name, localized category, icon and key suffix. They also
 * turn locale filtering on, accept only BlockData instances, and supply the global and site asset
 * folders as default roots.
 */
using System.Collections.Generic;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Providers;

public sealed class GraphBlockSearchProvider : GraphSearchProviderBase
{
    /// <summary>
    /// BlockData is one of GraphSearchService's base types, so this scope is never filtered away.
    /// </summary>
    protected override IReadOnlyList<string> ScopeTypes { get; } = ["BlockData"];

    public GraphBlockSearchProvider(IGraphSearchService search, IGraphAvailability availability, DraftSearch drafts, SearchResultFactory results, GraphFeatureAccessChecker access, IHttpContextAccessor http, IContentLoader loader, IContentRepository repository, IOptions<EditorPowertoolsGraphOptions> options, LocalizationService localization, ILogger<GraphBlockSearchProvider> logger)
        : base(search, availability, drafts, results, access, http, loader, repository, options, localization, logger)
    {
    }

    protected override string BuiltInArea => "CMS/blocks";
    protected override string CategoryPath => "/editorpowertools/graph/search/category/blocks";
    protected override string CategoryFallback => "Blocks (Graph)";
    protected override string IconCssClass => "epi-iconObjectSharedBlock";
    protected override bool FilterByLocale => true;
    protected override bool IsInScope(IContent content) => content is BlockData;
    protected override string KeySuffix => "blocks";

    /// <summary>
    /// Collects the current site's asset roots. Because the set holds version-less references, a
    /// folder that is both roots is stored only once.
    /// </summary>
    protected override IReadOnlySet<ContentReference> DefaultRoots()
    {
        var roots = new HashSet<ContentReference>();
        // Any exception while reading SiteDefinition.Current leaves the set empty instead of
        // failing the caller.
        try
        {
            var site = SiteDefinition.Current;
            AddRoot(roots, site?.GlobalAssetsRoot);
            AddRoot(roots, site?.SiteAssetsRoot);
        }
        catch
        {
            // No current site: no default roots.
        }

        return roots;
    }

    private static void AddRoot(HashSet<ContentReference> roots, ContentReference? root)
    {
        // Null or empty roots are skipped.
        if (!ContentReference.IsNullOrEmpty(root))
        {
            roots.Add(root!.ToReferenceWithoutVersion());
        }
    }
}
