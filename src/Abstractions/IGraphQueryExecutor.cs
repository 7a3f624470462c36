/*
 * Sends a built request to the search index and returns the response JSON asynchronously,
 * cancellable by token.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;

public interface IGraphQueryExecutor
{
    bool IsClientAvailable { get; }

    Task<JsonElement> ExecuteAsync(GraphRequest request, CancellationToken cancellationToken);
}
