/*
 * Configures the shared Graph search provider base for media. The scope is MediaData and only
 * MediaData instances count as in scope. The area, localized category, icon and key suffix
 * identify the media results.
 */
using System.Collections.Generic;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Permissions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Providers;

public sealed class GraphFileSearchProvider : GraphSearchProviderBase
{
    /// <summary>
    /// Unlike the block provider, this one does not override DefaultRoots.
    /// </summary>
    protected override IReadOnlyList<string> ScopeTypes { get; } = ["MediaData"];

    public GraphFileSearchProvider(IGraphSearchService search, IGraphAvailability availability, DraftSearch drafts, SearchResultFactory results, GraphFeatureAccessChecker access, IHttpContextAccessor http, IContentLoader loader, IContentRepository repository, IOptions<EditorPowertoolsGraphOptions> options, LocalizationService localization, ILogger<GraphFileSearchProvider> logger)
        : base(search, availability, drafts, results, access, http, loader, repository, options, localization, logger)
    {
    }

    protected override string BuiltInArea => "CMS/files";
    protected override string CategoryPath => "/editorpowertools/graph/search/category/media";
    protected override string CategoryFallback => "Media (Graph)";
    protected override string IconCssClass => "epi-iconObjectImage";
    /// <summary>
    /// Media returns false here, while the page and block providers return true.
    /// </summary>
    protected override bool FilterByLocale => false;
    /// <summary>
    /// A hit that loads as anything other than MediaData is treated as out of scope.
    /// </summary>
    protected override bool IsInScope(IContent content) => content is MediaData;
    protected override string KeySuffix => "files";
}
