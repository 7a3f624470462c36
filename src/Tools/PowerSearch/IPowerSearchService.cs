/*
 * Declares the entry point for tabbed search, where a query goes in and a response object comes
 * back asynchronously, cancellable by token.
 */
using System.Threading;
using System.Threading.Tasks;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Tools.PowerSearch;

public interface IPowerSearchService
{
    Task<PowerSearchResponseDto> SearchAsync(PowerSearchQuery query, CancellationToken ct);
}
