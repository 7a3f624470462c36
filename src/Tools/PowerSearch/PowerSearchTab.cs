/*
 * Lists the search tabs, which JSON writes and reads by name rather than by number.
 */
using System.Text.Json.Serialization;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSearch;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PowerSearchTab
{
    Pages = 0,
    Blocks = 1,
    Media = 2,
    Other = 3
}
