/*
 * Runs a Graph request through IGraphClient and returns the response's data element. The client is
 * resolved from the service provider on each call, and headers are built from the current
 * request's user. Failures other than cancellation are wrapped in GraphQueryException, while
 * cancellation passes through unchanged.
 */
using Optimizely.Graph.Core.Client;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;
using Microsoft.AspNetCore.Http;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Cms13;

/// <summary>
/// Graph Content CMS 13 / Graph Core 4.x executor: `IGraphClient.QueryAsync` with
/// headers built from `HttpContext.User` via <see cref="GraphAccessHeaders"/>.
/// </summary>
internal sealed class Cms13GraphQueryExecutor : IGraphQueryExecutor
{
    private readonly IServiceProvider serviceProvider;
    private readonly IHttpContextAccessor httpContextAccessor;

    public Cms13GraphQueryExecutor(IServiceProvider services, IHttpContextAccessor http)
    {
        serviceProvider = services;
        httpContextAccessor = http;
    }

    /// <summary>Resolved fresh each call.</summary>
    private IGraphClient? Client => serviceProvider.GetService<IGraphClient>();

    /// <summary>
    /// True only while an IGraphClient is registered; the client is resolved to test it.
    /// </summary>
    public bool IsClientAvailable => Client is not null;

    public async Task<JsonElement> ExecuteAsync(GraphRequest request, CancellationToken cancellationToken)
    {
        // Fails before any network call when no client is registered.
        var client = Client ?? throw new GraphQueryException("Optimizely Graph client is not registered.");
        string response;
        try
        {
            // Outside a request, HttpContext is null, so a null user is passed to the header
            // builder.
            response = await client.QueryAsync(
                request.Query,
                request.Variables,
                GraphAccessHeaders.Build(httpContextAccessor.HttpContext?.User),
                cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException through unwrapped, so callers can tell
            // cancellation apart from failure.
            throw new GraphQueryException("Graph request failed.", exception);
        }
        // Sits outside the try, so errors from reading the response are not wrapped here.
        return GraphResponseReader.ReadData(response);
    }
}
