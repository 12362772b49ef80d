// Part of the stand-in for an OpenAI-style chat completions server (e.g. LM Studio, llama.cpp's
// llama-server): makes replies, and JSON values that fit a schema, out of the request's own words.

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ChatStandIn;

/// <summary>
/// Builds one reply from the prompt's words and @handles (user message first, then system).
/// Choices hash the property path with the call number, so two calls give different values.
/// </summary>
sealed partial class Filler
{
    static readonly HashSet<string> Short = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "title", "label", "icon", "emoji", "kind", "type", "status", "state", "op", "mood", "stance",
        "verdict", "place", "location", "at", "when", "stat", "action", "tone", "tag", "tags", "role", "mode",
        "category", "topic", "color", "id", "key",
    };

    static readonly HashSet<string> People = new(StringComparer.OrdinalIgnoreCase)
    {
        "handle", "handles", "by", "to", "who", "from", "toward", "target", "author", "postBy", "for", "invite",
        "people", "participants", "extras", "involvedHandles", "repostedBy", "joiningCircle", "members",
        "callTarget", "agent", "except", "guests",
    };

    static readonly string[] Emoji = ["✨", "🔥", "🌙", "🎭", "🌿", "⚡", "🎲", "💬", "🌊", "🍀", "🎯", "🕯️"];

    const int MaxDepth = 6;

    readonly List<string> _words;
    readonly List<string> _handles;
    readonly HashSet<string> _fresh = [];
    readonly int _call;
    JsonNode? _root;

    public Filler(string user, string system, string fallback, int call)
    {
        _call = call;
        _words = [.. Words(user), .. Words(system)];
        if (_words.Count == 0) _words = Words(fallback);
        _handles = [.. HandleRx().Matches($"{user}\n{system}").Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Plain text: one or two sentences of the prompt's words.</summary>
    public string Text()
    {
        var first = Sentence(Run("$text1", 6 + Pick("$text1", 8)));
        return Pick("$text", 2) == 0 ? first : $"{first} {Sentence(Run("$text2", 4 + Pick("$text2", 8)))}";
    }

    /// <summary>A value that fits <paramref name="schema"/>.</summary>
    public JsonNode? Fill(JsonNode schema)
    {
        _root = schema;
        return Value(schema, "$", "", 0);
    }

    JsonNode? Value(JsonNode? schema, string path, string name, int depth)
    {
        if (schema is JsonValue b && b.GetValueKind() == JsonValueKind.False) return null;
        if (schema is not JsonObject s) return Str(path, name);

        if (s["$ref"]?.GetValueKind() == JsonValueKind.String)
            return depth > MaxDepth ? null : Value(Resolve(s["$ref"]!.GetValue<string>()), path, name, depth + 1);
        if (s["enum"] is JsonArray choices && choices.Where(c => c is not null).ToList() is { Count: > 0 } options)
            return options[Pick(path, options.Count)]!.DeepClone();
        if ((s["anyOf"] ?? s["oneOf"]) is JsonArray branches)
            return Value(branches.FirstOrDefault(x => x is not JsonObject o || o["type"]?.ToString() != "null"), path, name, depth + 1);

        var types = s["type"] switch
        {
            JsonArray a => a.Select(t => t?.ToString()).Where(t => t is not null and not "null").ToList(),
            JsonValue v => [v.ToString()],
            _ => [],
        };
        var nullable = s["type"] is JsonArray all && all.Any(t => t?.ToString() == "null");
        // Lenient number handling exports ["string","integer"]: the non-string type is the real one.
        var type = types.FirstOrDefault(t => t != "string") ?? types.FirstOrDefault()
            ?? (s["properties"] is not null ? "object" : s["items"] is not null ? "array" : "string");

        switch (type)
        {
            case "object":
                if (depth > MaxDepth) return nullable ? null : new JsonObject();
                var obj = new JsonObject();
                var props = s["properties"] as JsonObject ?? new JsonObject();
                // A handle together with a name or bio describes a new person.
                var newPerson = props.ContainsKey("handle") && (props.ContainsKey("name") || props.ContainsKey("bio"));
                var keys = props.Select(p => p.Key)
                    .Concat((s["required"] as JsonArray ?? new JsonArray()).Select(r => r?.ToString() ?? "")).Distinct();
                foreach (var key in keys)
                {
                    var sub = $"{path}.{key}";
                    obj[key] = newPerson && key == "handle" ? FreshHandle(sub)
                        : newPerson && key == "name" ? PersonName(sub)
                        : Value(props[key] ?? true, sub, key, depth + 1);
                }
                return obj;
            case "array":
                var arr = new JsonArray();
                if (depth > MaxDepth) return arr;
                var min = Int(s["minItems"]) ?? 0;
                var count = (int)Math.Clamp(Math.Max(1 + Pick(path, 2), min), min, Int(s["maxItems"]) ?? long.MaxValue);
                if (People.Contains(name) && (s["items"] as JsonObject)?["type"]?.ToString() is string it && it.Contains("string"))
                    return new JsonArray([.. Handles(path, count).Select(h => (JsonNode)h)]);
                // An item cut off by the depth limit is left out rather than sent as null.
                for (var i = 0; i < count; i++)
                    if (Value(s["items"] ?? true, $"{path}[{i}]", name, depth + 1) is { } item) arr.Add(item);
                return arr;
            case "integer":
                long? lo = Int(s["minimum"]) ?? Int(s["exclusiveMinimum"]) + 1;
                long? hi = Int(s["maximum"], up: true) ?? Int(s["exclusiveMaximum"], up: true) - 1;
                long from = lo ?? Math.Min(1, (hi ?? 5) - 4), to = hi ?? from + 4;
                return to <= from ? from : from + Pick(path, (int)Math.Min(to - from + 1, 1000));
            case "number":
                double? dlo = Num(s["minimum"]) ?? Num(s["exclusiveMinimum"]), dhi = Num(s["maximum"]) ?? Num(s["exclusiveMaximum"]);
                var frac = 0.35 + Pick(path, 31) / 100.0;
                double x = (dlo, dhi) switch
                {
                    ({ } l, { } h) => l + (h - l) * frac,
                    ({ } l, null) => l + frac,
                    (null, { } h) => h - frac,
                    _ => frac,
                };
                return Math.Round(x, 2);
            case "boolean":
                return Pick(path, 2) == 0;
            case "null":
                return null;
            default:
                return People.Contains(name) ? Handles(path, 1)[0] : Str(path, name);
        }
    }

    /// <summary>Resolves "#", "#/properties/x/items", "#/$defs/X" and the like inside the root schema.</summary>
    JsonNode? Resolve(string pointer)
    {
        var node = _root;
        foreach (var part in pointer.TrimStart('#').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var key = part.Replace("~1", "/").Replace("~0", "~");
            node = node switch
            {
                JsonObject o => o[key],
                JsonArray a when int.TryParse(key, out var i) && i < a.Count => a[i],
                _ => null,
            };
        }
        return node;
    }

    JsonNode Str(string path, string name)
    {
        if (name.Equals("icon", StringComparison.OrdinalIgnoreCase) || name.Equals("emoji", StringComparison.OrdinalIgnoreCase))
            return Emoji[Pick(path, Emoji.Length)];
        var last = LastWordRx().Match(name).Value;
        return Short.Contains(name) || Short.Contains(last)
            ? string.Join(' ', Run(path, 1 + Pick(path, 3))).TrimEnd('.', ',', '!', '?')
            : Sentence(Run(path, 3 + Pick(path, 10)));
    }

    /// <summary>One or more different @handles from the prompt, or fresh ones when it names none.</summary>
    List<string> Handles(string path, int count)
    {
        if (_handles.Count == 0)
            return [.. Enumerable.Range(0, count).Select(i => "@" + FreshHandle($"{path}#{i}"))];
        var start = Pick(path, _handles.Count);
        return [.. Enumerable.Range(0, Math.Min(count, _handles.Count)).Select(i => _handles[(start + i) % _handles.Count])];
    }

    /// <summary>A new handle of the prompt's words: lowercase letters, at most 14, plus two digits.</summary>
    string FreshHandle(string path)
    {
        var letters = Letters();
        for (var salt = 0; ; salt++)
        {
            var key = $"{path}~{salt}";
            var stem = string.Concat(Run(key, 1 + Pick(key + "n", 2), letters)).ToLowerInvariant();
            var handle = (stem.Length > 14 ? stem[..14] : stem) + (10 + Pick(key + "d", 90));
            if (_fresh.Add(handle)) return handle;
        }
    }

    string PersonName(string path) =>
        string.Join(' ', Run(path, 2, Letters()).Select(w => char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));

    List<string> Letters()
    {
        var letters = _words.Select(w => new string([.. w.Where(char.IsAsciiLetter)])).Where(w => w.Length >= 3).ToList();
        return letters.Count > 0 ? letters : ["someone", "new"];
    }

    /// <summary>A run of <paramref name="n"/> neighbouring words, placed by the path's hash.</summary>
    List<string> Run(string path, int n, List<string>? pool = null)
    {
        pool ??= _words.Count > 0 ? _words : Words(path);
        var start = Math.Max(0, Math.Min(Pick(path + "@", pool.Count), pool.Count - n));
        return [.. pool.Skip(start).Take(n)];
    }

    static string Sentence(List<string> words)
    {
        var text = string.Join(' ', words).TrimEnd(',');
        if (text.Length == 0) return text;
        text = char.ToUpperInvariant(text[0]) + text[1..];
        return text[^1] is '.' or '!' or '?' ? text : text + ".";
    }

    /// <summary>A number in [0, n) from an FNV-1a hash of the path and this call's number.</summary>
    int Pick(string path, int n)
    {
        if (n <= 1) return 0;
        var h = 2166136261u;
        foreach (var c in $"{_call}|{path}") h = (h ^ c) * 16777619u;
        return (int)(h % (uint)n);
    }

    static List<string> Words(string text) => [.. WordRx().Matches(text).Select(m => m.Value)];
    static long? Int(JsonNode? n, bool up = false) => Num(n) is { } d ? (long)(up ? Math.Ceiling(d) : Math.Floor(d)) : null;
    static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : null;

    [GeneratedRegex(@"@[A-Za-z0-9_]{2,20}")] private static partial Regex HandleRx();
    [GeneratedRegex(@"@?[\p{L}\p{N}_][\p{L}\p{N}_'’\-]*[.,!?]?")] private static partial Regex WordRx();
    [GeneratedRegex(@"[A-Z]?[a-z0-9]+$")] private static partial Regex LastWordRx();
}
