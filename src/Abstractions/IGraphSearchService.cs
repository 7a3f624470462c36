/*
 * Exposes searching with a search request and checking a sequence of content type names, which
 * returns a read-only list of strings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;

public interface IGraphSearchService
{
    Task<GraphSearchResult> SearchAsync(GraphSearchRequest request, CancellationToken ct);

    IReadOnlyList<string> ValidateContentTypes(IEnumerable<string> names);
}
