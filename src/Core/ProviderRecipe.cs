/*
 * Turns a provider's JSON recipe into requests and reads text back from replies. Variant picks the
 * request format for a model name, Render copies a template with {{name}} placeholders filled from
 * a variable map, and Extract walks the reply along selector paths to collect text. Walk yields
 * each node reached by a path of object keys, "*" array wildcards and array indices, and skips
 * steps that do not apply. Unknown placeholders and unmatched models raise RewriteException.
 */
namespace AldaLio.Core;

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class ProviderRecipe
{
    /// <summary>
    /// Variants are tried in listed order, and one without a match object is a catch-all that
    /// returns at once; for example, model "x-mini" fits prefixes ["x-"].
    /// </summary>
    public static JsonObject Variant(JsonObject provider, string model)
    {
        foreach (var node in provider["variants"]!.AsArray())
        {
            var variant = node!.AsObject();
            if (variant["match"] is not JsonObject match)
                return variant;
            bool Test(string name, Func<string, bool> predicate) =>
                match[name] is JsonArray arr && arr.Any(v => predicate(v!.GetValue<string>()));
            if (Test("prefixes", p => model.StartsWith(p, StringComparison.Ordinal))
                || Test("suffixes", p => model.EndsWith(p, StringComparison.Ordinal))
                || Test("models", p => model == p))
                return variant;
        }
        throw new RewriteException("No request format is available for this model.", true);
    }

    /// <summary>
    /// Objects and arrays are rebuilt rather than changed in place, so the recipe can be reused,
    /// and other non-string values are deep-cloned.
    /// </summary>
    public static JsonNode? Render(JsonNode? value, IReadOnlyDictionary<string, string> variables) =>
        value switch
        {
            JsonObject obj => new JsonObject(obj.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Render(p.Value, variables))).ToArray()),
            JsonArray arr => new JsonArray(arr.Select(v => Render(v, variables)).ToArray()),
            JsonValue v when v.TryGetValue<string>(out var text) => JsonValue.Create(Regex.Replace(text, @"\{\{([a-zA-Z]+)\}\}",
                match => variables.TryGetValue(match.Groups[1].Value, out var replacement)
                    ? replacement
                    : throw new RewriteException("Unsupported provider configuration variable.", true))),
            _ => value?.DeepClone()
        };

    private static IEnumerable<JsonNode?> Walk(JsonNode? value, JsonArray path, int index = 0)
    {
        if (value is null) yield break;
        // A fully consumed path yields the current node, while a missing key or an out-of-range
        // index yields nothing.
        if (index == path.Count) { yield return value; yield break; }
        var step = path[index]!.AsValue();
        if (step.TryGetValue<string>(out var key))
        {
            // "*" fans out over array elements, but on an object it is an ordinary property name.
            if (key == "*" && value is JsonArray wildcard)
                foreach (var child in wildcard)
                    foreach (var result in Walk(child, path, index + 1)) yield return result;
            else if (value is JsonObject obj)
                foreach (var result in Walk(obj[key], path, index + 1)) yield return result;
        }
        else if (step.TryGetValue<int>(out var item) && value is JsonArray arr && item >= 0 && item < arr.Count)
        {
            foreach (var result in Walk(arr[item], path, index + 1)) yield return result;
        }
    }

    public static string Extract(JsonNode? payload, JsonObject response)
    {
        var pieces = new List<string>();
        foreach (var node in response["selectors"]!.AsArray())
        {
            var selector = node!.AsObject();
            foreach (var candidate in Walk(payload, selector["path"]!.AsArray()))
            {
                // A where filter keeps only objects whose listed properties deep-equal the given
                // values, and an exclude filter drops such objects.
                bool Matches(JsonObject filter) => candidate is JsonObject obj
                    && filter.All(pair => JsonNode.DeepEquals(obj[pair.Key], pair.Value));

                if (selector["where"] is JsonObject where && !Matches(where)) continue;
                if (selector["exclude"] is JsonObject exclude && Matches(exclude)) continue;

                // Without a field, the candidate itself is used, and a selected array contributes
                // the string "text" property of each element.
                var selected = (selector["field"] is JsonValue fieldName && candidate is JsonObject field
                    ? field[fieldName.GetValue<string>()] : candidate);
                if (selected is JsonValue plain && plain.TryGetValue<string>(out var text)) pieces.Add(text);
                else if (selected is JsonArray parts)
                    foreach (var part in parts)
                        if ((part?["text"] as JsonValue)?.TryGetValue<string>(out var value) == true) pieces.Add(value);
            }
        }
        // Pieces join in selector order, then path order, with the optional separator, and the
        // result is trimmed.
        return string.Join(response["separator"]?.GetValue<string>() ?? "", pieces).Trim();
    }
}
