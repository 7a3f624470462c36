/*
 * Pairs a query string with its named variables as one immutable request value.
 */
using System.Collections.Generic;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Abstractions;

public sealed record GraphRequest(string Query, IReadOnlyDictionary<string, object> Variables);
