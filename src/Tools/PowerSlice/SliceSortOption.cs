/*
 * Names the orders a slice can list its content in: by save time either way, or by name.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSlice;

public enum SliceSortOption
{
    Newest,
    Oldest,
    ByName,
}
