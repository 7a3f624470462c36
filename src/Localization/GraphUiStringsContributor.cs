/*
 * Lists the interface text keys, grouped under the powersearch section, that this contributor
 * supplies to the shared UI strings. A key missing from the list is not contributed here.
 */
using System.Collections.Generic;
using BeldaVan.Optimizely.EditorPowerTools.Localization;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Localization;

internal sealed class GraphUiStringsContributor : IUiStringsContributor
{
    public string Section => "powersearch";

    public IEnumerable<string> Keys { get; } = new[]
    {
        "placeholder", "search",
        "tab_pages", "tab_blocks", "tab_media", "tab_other",
        "facet_type", "facet_language", "facet_section", "show_more", "show_less", "clear_filters",
        "load_more", "no_results", "browsing", "unavailable", "unavailable_link", "error", "index_lag",
        "draft", "by", "results_count"
    };
}
