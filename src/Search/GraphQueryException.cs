/*
 * Signals a failed Graph call. GraphResponseReader throws it, and the health check catches it by
 * this type.
 */
using System;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

/// <summary>
/// A Graph operation failed: graphql errors came back, or the response could not be read.
/// </summary>
public class GraphQueryException : Exception
{
    public GraphQueryException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying parse error as the inner exception.
    /// </summary>
    public GraphQueryException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
