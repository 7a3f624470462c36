/*
 * Stand-in for the Graph service's client interface, which no registry here serves. GraphService.cs
 * answers it in memory.
 */
namespace Optimizely.Graph.Core.Client;

public interface IGraphClient
{
    /// <summary>Runs a GraphQL query and returns the response body, {"data": …} or {"errors": […]}.</summary>
    Task<string> QueryAsync(string query, IReadOnlyDictionary<string, object?>? variables, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken);
}
