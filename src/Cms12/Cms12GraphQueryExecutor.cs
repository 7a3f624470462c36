/*
 * Runs a prepared Graph query through the CMS's registered IClient and returns the reply's data
 * element. The client is looked up from the service provider on every use, and each request
 * carries access headers built from the current HTTP user. Transport failures become
 * GraphQueryException, while cancellation passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Search;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.ContentGraph.Core;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Cms12
{
    /// <summary>
    /// Runs Graph queries through the CMS 12 client, which is resolved on each use.
    /// </summary>
    internal sealed class Cms12GraphQueryExecutor : IGraphQueryExecutor
    {
        private readonly IServiceProvider _services;
        private readonly IHttpContextAccessor _http;

        public Cms12GraphQueryExecutor(IServiceProvider services, IHttpContextAccessor http)
        {
            _services = services;
            _http = http;
        }

        /// <summary>
        /// Resolved on each access, so IsClientAvailable and ExecuteAsync each do their own lookup;
        /// null when no client is registered.
        /// </summary>
        private IClient? Client => _services.GetService<IClient>();

        public bool IsClientAvailable => Client is not null;

        public async Task<System.Text.Json.JsonElement> ExecuteAsync(GraphRequest request, CancellationToken cancellationToken)
        {
            // Fails before any request is sent when no client is registered.
            var client = Client ?? throw new GraphQueryException("Optimizely Graph client is not registered.");

            string json;
            try
            {
                // Outside an HTTP request the user passed to GraphAccessHeaders.Build is null.
                json = await client.QueryAsync(
                    request.Query,
                    request.Variables,
                    GraphAccessHeaders.Build(_http.HttpContext?.User),
                    new Dictionary<string, string>(),
                    cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The filter lets OperationCanceledException reach the caller as is; any other
                // failure is wrapped with the original as its inner exception.
                throw new GraphQueryException("Graph request failed.", exception);
            }

            // Reading the reply sits outside the try, so errors from ReadData are not rewrapped
            // here.
            return GraphResponseReader.ReadData(json);
        }
    }
}
