/*
 * Holds the options tree for the Graph tools: feature switches, limits for Graph search queries
 * and limits for the content-slice queries. It is bound from configuration, and the delegate
 * passed to AddEditorPowertoolsGraph then runs on top of it. Every feature is on unless it is
 * switched off.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Configuration;

/// <summary>
/// Options for the Graph package. Bind from <c>EvneBex:EditorPowertools:Graph</c>:
/// <code>
/// { "EvneBex": { "EditorPowertools": { "Graph": { "Features": { "PowerSearch": false } } } } }
/// </code>
/// Overrides applied in <c>AddEditorPowertoolsGraph</c> take precedence over this section.
/// </summary>
public class EditorPowertoolsGraphOptions
{
    /// <summary>Toggles for the Graph-backed tools.</summary>
    public GraphFeatureToggles Features { get; set; } = new();

    /// <summary>Limits for Graph queries.</summary>
    public GraphSearchOptions Search { get; set; } = new();

    /// <summary>Options for the PowerSlice content queries.</summary>
    public PowerSliceOptions PowerSlice { get; set; } = new();
}

/// <summary>Per-feature switches.</summary>
public class GraphFeatureToggles
{
    /// <summary>PowerSearch's faceted result set.</summary>
    public bool PowerSearch { get; set; } = true;
    /// <summary>The PowerSlice content queries.</summary>
    public bool PowerSlice { get; set; } = true;
    /// <summary>Standard CMS search results, made Graph-backed.</summary>
    public bool SearchProviders { get; set; } = true;
}

/// <summary>
/// Cms13GraphQueryDialect reads these values fresh for every query, so changed options take effect
/// on the next search without a restart.
/// </summary>
public class GraphSearchOptions
{
    public bool IncludeDrafts { get; set; } = true;
    public bool DisableBuiltInProviders { get; set; }
    public int OverfetchFactor { get; set; } = 5;
    public int MaxOverfetch { get; set; } = 100;
    /// <summary>Per facet group.</summary>
    public int ContentTypeFacetLimit { get; set; } = 100;
    /// <summary>
    /// Interpolated as the limit argument of the path facet, both in the main query and in the
    /// separate SectionFacet pass.
    /// </summary>
    public int SectionFacetLimit { get; set; } = 200;
    public int PowerSearchPageSize { get; set; } = 20;
}

/// <summary>
/// Limits for the PowerSlice content queries.
/// </summary>
public class PowerSliceOptions
{
    public int RecentlyChangedDays { get; set; } = 14;
    public int StaleContentMonths { get; set; } = 18;
    public int MaxVersions { get; set; } = 2000;
    public int MaxUnusedBlocksScanned { get; set; } = 5000;
}
