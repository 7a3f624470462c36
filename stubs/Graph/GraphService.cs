/*
 * Stand-in for the hosted Graph search service, which can't be had here: an IGraphClient that
 * parses each query with the GraphQL-Parser package and answers it from the in-memory CMS's
 * published content. Every root field "_Content" (under its alias when it has one) runs over one
 * document per published content version: its arguments limit, skip, locale, where and orderBy
 * filter, rank and page the documents, and its selection projects total, items and facets. The
 * access headers cg-username and cg-roles drop, before any matching, every document that user may
 * not read, by the stand-in CMS's rule: no read roles, everyone; else a signed-in user in one of them.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using GraphQLParser;
using GraphQLParser.AST;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.Graph.Core.Client;

namespace EPiServer.StandIn;

public static class ContentGraphStandIn
{
    /// <summary>Registers the in-memory Graph client.</summary>
    public static IServiceCollection AddContentGraph(this IServiceCollection services) =>
        services.AddSingleton<IGraphClient, InMemoryGraphClient>();
}

public sealed class InMemoryGraphClient(IContentRepository content, IContentVersionRepository versions, IContentTypeRepository types) : IGraphClient
{
    private const string BaseKindPrefix = "_";

    public Task<string> QueryAsync(string query, IReadOnlyDictionary<string, object?>? variables, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken)
    {
        try
        {
            // Only the document's first operation runs, and no operation name is taken; a GraphQL
            // server picks the operation by name when a document holds more than one.
            var operation = Parser.Parse(query).Definitions.OfType<GraphQLOperationDefinition>().First();
            // Only the variables passed in are used. Default values declared on the operation's
            // variables are never applied here, whereas GraphQL falls back to them when a variable
            // is not given.
            var vars = (variables ?? new Dictionary<string, object?>()).ToDictionary(v => v.Key, v => JsonSerializer.SerializeToNode(v.Value));
            var documents = Documents(headers);
            var data = new JsonObject();
            // The GraphQLField filter drops fragment spreads and inline fragments, here and in
            // every nested selection below; GraphQL expands them into their fields.
            foreach (var field in operation.SelectionSet.Selections.OfType<GraphQLField>())
            {
                if (field.Name.StringValue != "_Content")
                {
                    return Errors("Unknown field '" + field.Name.StringValue + "' on type 'Query'.");
                }

                data[ResponseName(field)] = Content(field, documents, vars);
            }

            return Task.FromResult(new JsonObject { ["data"] = data }.ToJsonString());
        }
        catch (GraphQLParser.Exceptions.GraphQLParserException ex)
        {
            return Errors("Syntax error: " + ex.Message);
        }
    }

    private static Task<string> Errors(string message) =>
        Task.FromResult(new JsonObject { ["errors"] = new JsonArray(new JsonObject { ["message"] = message }) }.ToJsonString());

    // --- documents -----------------------------------------------------------

    /// <summary>One document per published version, in every language, that the headers' user may read.</summary>
    private List<JsonObject> Documents(IReadOnlyDictionary<string, string> headers)
    {
        var signedIn = !string.IsNullOrEmpty(headers.GetValueOrDefault("cg-username"));
        var roles = headers.GetValueOrDefault("cg-roles")?.Split(',') ?? [];
        var filter = new VersionFilter { Statuses = [VersionStatus.Published], ExcludeDeleted = true };
        var documents = new List<JsonObject>();
        foreach (var version in versions.List(filter, 0, int.MaxValue, out _))
        {
            if (!content.TryGet(version.ContentLink, out ContentBase? item) || (item.ReadRoles.Count > 0 && !(signedIn && item.ReadRoles.Any(roles.Contains))))
            {
                continue;
            }

            var type = types.Load(item.ContentTypeID);
            var ancestors = content.GetAncestors(item.ContentLink).Reverse().ToList();
            var locale = item.Language.Name.Replace('-', '_');
            var metadata = new JsonObject
            {
                ["key"] = item.ContentGuid.ToString("N"),
                ["displayName"] = item.Name,
                ["locale"] = locale,
                ["types"] = new JsonArray(type?.Name ?? string.Empty, BaseKindPrefix + BaseKind(type?.Base)),
                ["status"] = "Published",
                ["path"] = new JsonArray([.. ancestors.Select(a => (JsonNode)a.ContentGuid.ToString("N")), item.ContentGuid.ToString("N")]),
                ["lastModified"] = item.Saved.ToString("o"),
            };
            if (item is PageData)
            {
                var segments = ancestors.Where(a => a is PageData && !a.ContentLink.CompareToIgnoreWorkID(Web.SiteDefinition.Current.RootPage) && !a.ContentLink.CompareToIgnoreWorkID(Web.SiteDefinition.Current.StartPage)).Select(a => a.Name).Append(item.Name);
                metadata["url"] = new JsonObject { ["default"] = "/" + locale + "/" + string.Join("/", segments.Select(s => s.ToLowerInvariant().Replace(' ', '-'))) + "/" };
            }

            documents.Add(new JsonObject
            {
                ["_metadata"] = metadata,
                ["_itemMetadata"] = new JsonObject { ["type"] = type?.Name },
                ["_fulltext"] = item.Name + " " + item.Text,
            });
        }

        return documents;
    }

    private static string BaseKind(ContentTypeBase? kind) => kind switch
    {
        ContentTypeBase.Page => "Page",
        ContentTypeBase.Block => "Component",
        ContentTypeBase.Media => "Media",
        _ => "Folder",
    };

    // --- one _Content field ---------------------------------------------------

    private static JsonObject Content(GraphQLField field, List<JsonObject> documents, Dictionary<string, JsonNode?> vars)
    {
        JsonNode? Argument(string name) => field.Arguments?.ValueFor(name) is { } value ? Value(value, vars) : null;

        var locales = (Argument("locale") as JsonArray)?.Select(Text).ToHashSet();
        var where = Argument("where") as JsonObject;
        var matched = new List<(JsonObject Document, double Score)>();
        foreach (var document in documents)
        {
            double score = 0;
            if ((locales is null || locales.Contains(Text(document["_metadata"]!["locale"]))) && (where is null || Matches(where, document, ref score)))
            {
                matched.Add((document, score));
            }
        }

        var ordered = Order(matched, Argument("orderBy") as JsonObject).Select(m => m.Document);
        var page = ordered.Skip(Number(Argument("skip"), 0)).Take(Number(Argument("limit"), 20)).ToList();

        var result = new JsonObject();
        foreach (var selection in field.SelectionSet?.Selections.OfType<GraphQLField>() ?? [])
        {
            var name = ResponseName(selection);
            // A selected field other than total, items or facets gives null here, whether or not
            // the real schema has it; a GraphQL server either resolves it or rejects the query
            // with a validation error.
            result[name] = selection.Name.StringValue switch
            {
                "total" => matched.Count,
                "items" => new JsonArray([.. page.Select(d => Project(d, selection.SelectionSet))]),
                "facets" => Facets(selection.SelectionSet, matched.Select(m => (JsonNode?)m.Document).ToList(), vars),
                _ => null,
            };
        }

        return result;
    }

    private static IEnumerable<(JsonObject Document, double Score)> Order(List<(JsonObject Document, double Score)> matched, JsonObject? orderBy)
    {
        if (orderBy is null)
        {
            return matched;
        }

        if (orderBy.ContainsKey("_ranking"))
        {
            return matched.OrderByDescending(m => m.Score);
        }

        // A field path down to ASC or DESC.
        var path = new List<string>();
        JsonNode? node = orderBy;
        while (node is JsonObject next && next.Count > 0)
        {
            var (key, value) = next.First();
            path.Add(key);
            node = value;
        }

        string? Key((JsonObject Document, double Score) m) => path.Aggregate((JsonNode?)m.Document, (n, p) => n?[p]) is { } v ? Text(v) : null;
        return Text(node) == "DESC" ? matched.OrderByDescending(Key, StringComparer.Ordinal) : matched.OrderBy(Key, StringComparer.Ordinal);
    }

    // --- where ------------------------------------------------------------------

    private static readonly HashSet<string> Operators = ["eq", "in", "contains", "like", "fuzzy", "boost"];

    private static bool Matches(JsonObject clause, JsonNode document, ref double score)
    {
        foreach (var (key, value) in clause)
        {
            double local = 0;
            var matched = key switch
            {
                "_and" => value is JsonArray all && all.All(c => c is JsonObject o && Matches(o, document, ref local)),
                "_or" => value is JsonArray any && any.Count(c => c is JsonObject o && Matches(o, document, ref local)) > 0,
                "_fulltext" => value is JsonObject { } text && FullText(Text(text["match"]), Text(document["_fulltext"]), ref local),
                _ => value is JsonObject condition && Field(condition, document[key], ref local),
            };
            if (!matched)
            {
                return false;
            }

            score += local;
        }

        return true;
    }

    private static bool Field(JsonObject condition, JsonNode? node, ref double score)
    {
        if (!condition.Any(c => Operators.Contains(c.Key)))
        {
            foreach (var (key, value) in condition)
            {
                if (value is not JsonObject inner || node is not JsonObject o || !Field(inner, o[key], ref score))
                {
                    return false;
                }
            }

            return true;
        }

        // An array field matches when any element does.
        var values = node is JsonArray array ? array.Select(Text).ToList() : node is null ? [] : [Text(node)];
        var fuzzy = condition["fuzzy"]?.GetValue<bool>() == true;
        var matched = values.Any(v =>
            (condition["eq"] is not { } eq || v == Text(eq))
            && (condition["in"] is not JsonArray @in || @in.Any(i => Text(i) == v))
            && (condition["contains"] is not { } contains || Contains(v, Text(contains), fuzzy))
            && (condition["like"] is not { } like || Like(Text(like)).IsMatch(v)));
        if (matched)
        {
            score += 1 + (condition["boost"] is { } boost ? double.Parse(boost.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture) : 0);
        }

        return matched;
    }

    private static bool FullText(string phrase, string text, ref double score)
    {
        var words = Words(phrase);
        var matched = words.Length > 0 && words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
        score += matched ? 1 : 0;
        return matched;
    }

    /// <summary>Ignoring case; fuzzy also admits one edit in each word of the phrase.</summary>
    private static bool Contains(string value, string phrase, bool fuzzy) =>
        value.Contains(phrase, StringComparison.OrdinalIgnoreCase)
        || (fuzzy && Words(phrase) is { Length: > 0 } words && words.All(w => Words(value).Any(v => WithinOneEdit(v.ToLowerInvariant(), w.ToLowerInvariant()))));

    private static string[] Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    private static bool WithinOneEdit(string a, string b)
    {
        if (Math.Abs(a.Length - b.Length) > 1)
        {
            return false;
        }

        var i = 0;
        while (i < a.Length && i < b.Length && a[i] == b[i])
        {
            i++;
        }

        return a.AsSpan(i + (a.Length >= b.Length ? 1 : 0)).SequenceEqual(b.AsSpan(i + (b.Length >= a.Length ? 1 : 0)));
    }

    /// <summary>% any run, _ one character, a backslash escapes the next one; the whole value, ignoring case.</summary>
    private static Regex Like(string pattern)
    {
        var regex = new System.Text.StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
        {
            regex.Append(pattern[i] switch
            {
                '\\' when i + 1 < pattern.Length => Regex.Escape(pattern[++i].ToString()),
                '%' => ".*",
                '_' => ".",
                var c => Regex.Escape(c.ToString()),
            });
        }

        return new Regex(regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    // --- selection ----------------------------------------------------------------

    private static JsonNode? Project(JsonNode? node, GraphQLSelectionSet? selection)
    {
        if (selection is null || node is null)
        {
            return node?.DeepClone();
        }

        if (node is JsonArray array)
        {
            return new JsonArray([.. array.Select(e => Project(e, selection))]);
        }

        var result = new JsonObject();
        foreach (var field in selection.Selections.OfType<GraphQLField>())
        {
            result[ResponseName(field)] = Project(node[field.Name.StringValue], field.SelectionSet);
        }

        return result;
    }

    /// <summary>
    /// A leaf asking for { name count } counts the documents by that field's values (each array element
    /// counts), highest count first, cut to its limit argument.
    /// </summary>
    private static JsonObject Facets(GraphQLSelectionSet? selection, List<JsonNode?> nodes, Dictionary<string, JsonNode?> vars)
    {
        var result = new JsonObject();
        foreach (var field in selection?.Selections.OfType<GraphQLField>() ?? [])
        {
            var name = field.Name.StringValue;
            var children = nodes.Select(n => n?[name]).ToList();
            var inner = field.SelectionSet?.Selections.OfType<GraphQLField>().Select(f => f.Name.StringValue).ToList() ?? [];
            if (!inner.Contains("count"))
            {
                result[ResponseName(field)] = Facets(field.SelectionSet, children, vars);
                continue;
            }

            var limit = field.Arguments?.ValueFor("limit") is { } l ? Number(Value(l, vars), int.MaxValue) : int.MaxValue;
            var counts = children
                .SelectMany(c => c is JsonArray a ? a.Select(Text) : c is null ? [] : [Text(c)])
                .Where(v => v.Length > 0)
                .GroupBy(v => v)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Take(limit)
                .Select(g => (JsonNode)new JsonObject { ["name"] = g.Key, ["count"] = g.Count() });
            result[ResponseName(field)] = new JsonArray([.. counts]);
        }

        return result;
    }

    // --- values ---------------------------------------------------------------------

    private static JsonNode? Value(GraphQLValue value, Dictionary<string, JsonNode?> vars) => value switch
    {
        GraphQLVariable variable => vars.GetValueOrDefault(variable.Name.StringValue)?.DeepClone(),
        GraphQLObjectValue obj => new JsonObject((obj.Fields ?? []).Select(f => KeyValuePair.Create(f.Name.StringValue, Value(f.Value, vars)))),
        GraphQLListValue list => new JsonArray([.. (list.Values ?? []).Select(v => Value(v, vars))]),
        GraphQLStringValue text => text.Value.ToString(),
        GraphQLIntValue number => int.Parse(number.Value.Span),
        GraphQLBooleanValue flag => flag.BoolValue,
        GraphQLEnumValue name => name.Name.StringValue,
        _ => null,
    };

    /// <summary>The field's alias when it has one, else its name.</summary>
    private static string ResponseName(GraphQLField field) => (field.Alias?.Name ?? field.Name).StringValue;

    private static string Text(JsonNode? node) => node switch
    {
        null => string.Empty,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => node.ToJsonString(),
    };

    private static int Number(JsonNode? node, int fallback) => node is JsonValue v && v.TryGetValue<int>(out var n) ? n : fallback;
}
