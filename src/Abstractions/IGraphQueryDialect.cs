/*
 * Defines how a search request becomes query text and variables, how returned JSON becomes
 * results, and a health query.
 */
using System.Text.Json;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;

public interface IGraphQueryDialect
{
    bool IsVerified { get; }

    string HealthQuery { get; }

    GraphRequest BuildSearch(GraphSearchRequest request);

    GraphSearchResult ParseSearch(JsonElement data, bool includeFacets);
}
