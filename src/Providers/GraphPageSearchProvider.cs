/*
 * Configures the shared Graph search provider base for pages. It gives PageData as the scope type,
 * accepts only PageData instances, turns locale filtering on, and supplies the page area,
 * category, icon and key suffix.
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

public sealed class GraphPageSearchProvider : GraphSearchProviderBase
{
    /// <summary>
    /// PageData is one of GraphSearchService's base types, so this scope is never filtered away.
    /// </summary>
    protected override IReadOnlyList<string> ScopeTypes { get; } = ["PageData"];

    public GraphPageSearchProvider(IGraphSearchService search, IGraphAvailability availability, DraftSearch drafts, SearchResultFactory results, GraphFeatureAccessChecker access, IHttpContextAccessor http, IContentLoader loader, IContentRepository repository, IOptions<EditorPowertoolsGraphOptions> options, LocalizationService localization, ILogger<GraphPageSearchProvider> logger)
        : base(search, availability, drafts, results, access, http, loader, repository, options, localization, logger)
    {
    }

    protected override string BuiltInArea => "CMS/pages";
    protected override string CategoryPath => "/editorpowertools/graph/search/category/pages";
    protected override string CategoryFallback => "Pages (Graph)";
    protected override string IconCssClass => "epi-iconObjectPage";
    /// <summary>
    /// Matches the block provider, and differs from media, which returns false.
    /// </summary>
    protected override bool FilterByLocale => true;
    /// <summary>
    /// A hit that loads as anything other than PageData is treated as out of scope.
    /// </summary>
    protected override bool IsInScope(IContent content) => content is PageData;
    protected override string KeySuffix => "pages";
}
