/*
 * Carries one PowerSearch request as bound from the query string: the phrase, the selected tab,
 * the type, language and section filters and the paging values. The filter lists start empty, so a
 * query string without them binds.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSearch;

public sealed class PowerSearchQuery
{
    public string? Q { get; set; }

    public PowerSearchTab Tab { get; set; }

    /// <summary>CMS content type names.</summary>
    public List<string> Types { get; set; } = [];

    /// <summary>CMS culture names, such as sv or en-US.</summary>
    public List<string> Languages { get; set; } = [];

    /// <summary>Content Guids of the sections that the hits must lie under.</summary>
    public List<Guid> Sections { get; set; } = [];

    public int Skip { get; set; }

    /// <summary>Zero or less means the configured page size.</summary>
    public int Take { get; set; }
}
