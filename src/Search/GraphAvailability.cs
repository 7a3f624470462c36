/*
 * Decides whether editor search may query the index by checking, in order, that the index client
 * is registered, that the gateway address, app key and secret are configured, and that the query
 * dialect is verified. The first failing check names the returned state, so a caller can tell why
 * search is off.
 */
using Microsoft.Extensions.Configuration;
using BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

/// <summary>
/// Gate for Graph search: can we query the index and trust the answers?
/// </summary>
public interface IGraphAvailability
{
    GraphAvailabilityState State { get; }

    /// <summary>
    /// True only for Available, so SearchAsync treats every other state the same way.
    /// </summary>
    bool IsAvailable => State == GraphAvailabilityState.Available;
}

/// <inheritdoc />
public sealed class GraphAvailability : IGraphAvailability
{
    private const string Section = "Optimizely:ContentGraph:";

    private readonly IGraphQueryExecutor _executor;
    private readonly IGraphQueryDialect _dialect;
    private readonly IConfiguration _configuration;

    public GraphAvailability(
        IGraphQueryExecutor executor,
        IGraphQueryDialect dialect,
        IConfiguration configuration)
    {
        _executor = executor;
        _dialect = dialect;
        _configuration = configuration;
    }

    /// <summary>
    /// Worked out afresh on every read; nothing is cached.
    /// </summary>
    public GraphAvailabilityState State
    {
        get
        {
            if (!_executor.IsClientAvailable)
            {
                return GraphAvailabilityState.ClientNotRegistered;
            }

            if (IsEmpty("GatewayAddress") || IsEmpty("AppKey") || IsEmpty("Secret"))
            {
                return GraphAvailabilityState.NotConfigured;
            }

            if (!_dialect.IsVerified)
            {
                return GraphAvailabilityState.DialectNotVerified;
            }

            return GraphAvailabilityState.Available;
        }
    }

    /// <summary>
    /// Keys are read under the section prefix, so "AppKey" reads Optimizely:ContentGraph:AppKey; a
    /// missing or whitespace value counts as empty.
    /// </summary>
    private bool IsEmpty(string key) => string.IsNullOrWhiteSpace(_configuration[Section + key]);
}
