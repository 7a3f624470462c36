/*
 * Holds the search tool icon as SVG shape elements with no enclosing svg element around them.
 */
namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Infrastructure;

internal static class GraphSvgIcons
{
    public const string PowerSearch = "<circle cx=\"10\" cy=\"10\" r=\"6.5\"/><line x1=\"15\" y1=\"15\" x2=\"21\" y2=\"21\"/><polyline points=\"7 8 13 8 11 10.5 11 13 9 12 9 10.5 7 8\"/>";
}
