/*
 * Turns the raw gateway body into the data element that callers read from. It fails with
 * GraphQueryException when the body reports errors or is not JSON.
 */
using System;
using System.Text.Json;

namespace BeldaVan.Optimizely.EditorPowerTools.Graph.Search;

/// <summary>
/// Unwraps the gateway JSON envelope into its data object, raising GraphQueryException on a graphql errors
/// array or a non-JSON body. Returns a default element when the root is not an object or has no data.
/// </summary>
internal static class GraphResponseReader
{
    public static JsonElement ReadData(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return default;
            }

            // Errors take precedence even when data is also present, and only the first error's
            // message is used. A message that is missing or not a string gives "unknown error".
            if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
            {
                var first = errors[0];
                var message = first.ValueKind == JsonValueKind.Object && first.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String
                    ? messageElement.GetString()
                    : "unknown error";
                throw new GraphQueryException("Graph query failed: " + message);
            }

            // Clone copies the element out of the document, which the using disposes on return.
            // Without the copy, the returned element would no longer be usable.
            return root.TryGetProperty("data", out var data) ? data.Clone() : default;
        }
        catch (JsonException ex)
        {
            // Parse failures are wrapped, so callers deal with a single exception type.
            throw new GraphQueryException("Graph returned a non-JSON response.", ex);
        }
    }
}
