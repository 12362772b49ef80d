// Part of the stand-in for an OpenAI-style chat completions server (e.g. LM Studio, llama.cpp's
// llama-server): makes replies, and JSON values that fit a schema, out of the request's own words.

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ChatStandIn;

/// <summary>
/// Builds one reply from the prompt's words and @handles (user message first, then system).
/// Choices hash the property path with the call number, so two calls give different values.
/// Where the prompt says what may go in a field, the value is taken from that: the options it
/// gives, its own @handles and #tags, web addresses in the form it shows, or #rrggbb colours.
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

    /// <summary>Fields that pick one of a list; they also take the names of the prompt's option lines.</summary>
    static readonly HashSet<string> Choice = new(StringComparer.OrdinalIgnoreCase)
    {
        "action", "status", "state", "verdict", "kind", "type", "mode", "op", "stance",
    };

    static readonly HashSet<string> Keys = new(StringComparer.OrdinalIgnoreCase) { "key", "tag", "tags", "hashtag" };

    static readonly HashSet<string> Web = new(StringComparer.OrdinalIgnoreCase) { "url", "link", "address", "href" };

    static readonly string[] Emoji = ["✨", "🔥", "🌙", "🎭", "🌿", "⚡", "🎲", "💬", "🌊", "🍀", "🎯", "🕯️"];

    const int MaxDepth = 6;

    readonly List<string> _words;
    readonly List<string> _handles;
    readonly List<string> _tags;
    readonly List<string> _listed;
    readonly List<string> _optionLines;
    readonly List<string> _colourLines;
    readonly List<string> _addresses;
    readonly string _prompt;
    readonly HashSet<string> _fresh = [];
    readonly Dictionary<string, List<string>> _options = [];
    readonly int _call;
    JsonNode? _root;
    Regex? _fields;

    public Filler(string user, string system, string fallback, int call)
    {
        _call = call;
        _words = [.. Words(user), .. Words(system)];
        if (_words.Count == 0) _words = Words(fallback);
        _prompt = $"{user}\n{system}";
        _handles = [.. HandleRx().Matches(_prompt).Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase)];
        _tags = [.. TagRx().Matches(_prompt).Select(m => m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')')).Distinct(StringComparer.OrdinalIgnoreCase)];
        // "- @handle (Name) …" and "- #tag …" lines list who and what the prompt asks about: they come first.
        _listed = [.. ListedRx().Matches(_prompt).Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase)];
        _optionLines = [.. OptionLineRx().Matches(_prompt).SelectMany(m => m.Groups["o"].Captures.Select(c => c.Value)).Distinct()];
        _colourLines = [.. ColourLineRx().Matches(_prompt).Select(m => m.Value)];
        _addresses = [.. AddressRx().Matches(_prompt).Select(m => m.Value).Distinct()];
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
        var names = FieldNames(schema).Distinct().Select(Regex.Escape).ToList();
        _fields = names.Count > 0 ? new Regex($@"\b(?:{string.Join('|', names)})\b") : null;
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
        if (AskedAsColour(name))
            return "#" + Pick($"{path}|{Run(path, 1).FirstOrDefault()}", 1 << 24).ToString("x6");
        if (Options(name, Choice.Contains(name)) is { Count: > 0 } options)
            return options[Pick(path, options.Count)];
        if ((Keys.Contains(name) || Keys.Contains(last)) && (_listed.Count > 0 ? _listed : [.. _handles, .. _tags]) is { Count: > 0 } keys)
            return keys[Pick(path, keys.Count)];
        if ((Web.Contains(name) || Web.Contains(last)) && Address(path) is { } address)
            return address;
        return Short.Contains(name) || Short.Contains(last)
            ? string.Join(' ', Run(path, 1 + Pick(path, 3))).TrimEnd('.', ',', '!', '?')
            : Sentence(Run(path, 3 + Pick(path, 10)));
    }

    /// <summary>One or more different @handles from the prompt (the people it lists, if any), or fresh ones when it names none.</summary>
    List<string> Handles(string path, int count)
    {
        var pool = _listed.Where(x => x[0] == '@').ToList() is { Count: > 0 } people ? people : _handles;
        if (pool.Count == 0)
            return [.. Enumerable.Range(0, count).Select(i => "@" + FreshHandle($"{path}#{i}"))];
        var start = Pick(path, pool.Count);
        return [.. Enumerable.Range(0, Math.Min(count, pool.Count)).Select(i => pool[(start + i) % pool.Count])];
    }

    /// <summary>
    /// The options the prompt gives for a field: the quoted words beside its name (<c>op ("add",
    /// "update" or "remove")</c>, <c>status:</c> then <c>- "completed" …</c> lines), read on until the
    /// sentence ends or another field is named; with <paramref name="lines"/>, also the names of its
    /// <c>- "name": …</c> option lines.
    /// </summary>
    List<string> Options(string name, bool lines)
    {
        if (_options.TryGetValue(name, out var found)) return found;
        found = [];
        foreach (Match at in new Regex($@"\b{Regex.Escape(name)}\b(?:\s+to\s+|[\s(:=\-]{{1,5}})(?="")").Matches(_prompt))
            for (var (from, q) = (at.Index + at.Length, QuotedRx().Match(_prompt, at.Index + at.Length)); q.Success; q = q.NextMatch())
            {
                var glue = _prompt[from..q.Index];
                if (SentenceEndRx().IsMatch(glue) || _fields?.Matches(glue).Any(f => f.Value != name) == true) break;
                if (TokenRx().IsMatch(q.Groups[1].Value)) found.Add(q.Groups[1].Value);
                from = q.Index + q.Length;
            }
        if (lines) found.AddRange(_optionLines);
        return _options[name] = [.. found.Distinct()];
    }

    /// <summary>Whether a line that asks for "#rrggbb" colours names this field.</summary>
    bool AskedAsColour(string name) =>
        _colourLines.Any(line => Regex.IsMatch(line, $@"(?<![\w#]){Regex.Escape(name)}\b"));

    /// <summary>
    /// A web address in the form of one the prompt shows ("/sport", "example.news/story"): its
    /// site's ending kept, every other name in it one of the prompt's words. Null when it shows none.
    /// </summary>
    string? Address(string path)
    {
        if (_addresses.Count == 0) return null;
        var form = _addresses[Pick(path + "~form", _addresses.Count)];
        var slash = form.IndexOf('/');
        var (host, page) = slash < 0 ? (form, "") : (form[..slash], form[slash..]);
        var ending = host.LastIndexOf('.');
        var letters = Letters();
        var n = 0;
        string Word(Match m) => letters[Pick($"{path}~{n++}", letters.Count)].ToLowerInvariant();
        return (ending < 0 ? host : NameRx().Replace(host[..ending], Word) + host[ending..]) + NameRx().Replace(page, Word);
    }

    /// <summary>Every property name in the schema.</summary>
    static IEnumerable<string> FieldNames(JsonNode? node) => node switch
    {
        JsonObject o => (o["properties"] as JsonObject ?? new JsonObject()).Select(p => p.Key)
            .Concat(o.SelectMany(p => FieldNames(p.Value))),
        JsonArray a => a.SelectMany(FieldNames),
        _ => [],
    };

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
    [GeneratedRegex(@"(?<![\w&#])#[\p{L}_][^\s""]*")] private static partial Regex TagRx();
    [GeneratedRegex(@"^[ \t]*- (@[A-Za-z0-9_]{2,20}(?= \()|#[\p{L}\p{N}_]\S*)", RegexOptions.Multiline)] private static partial Regex ListedRx();
    [GeneratedRegex(@"^- ""(?<o>[\w-]+)""(?:\s*/\s*""(?<o>[\w-]+)"")*", RegexOptions.Multiline)] private static partial Regex OptionLineRx();
    [GeneratedRegex(@"""([^""\n]*)""")] private static partial Regex QuotedRx();
    [GeneratedRegex(@"^[\w-]{1,40}$")] private static partial Regex TokenRx();
    [GeneratedRegex(@"[.!?][""')]*(\s*$|\s+[A-Z])|\n\s*\n")] private static partial Regex SentenceEndRx();
    [GeneratedRegex(@"^.*#rrggbb.*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)] private static partial Regex ColourLineRx();
    [GeneratedRegex(@"(?<![\w@#./-])(?:(?:[a-z0-9-]+\.)+[a-z]{2,}(?:/[\w-]+)*|(?<="")/[a-z0-9-]+(?:/[a-z0-9-]+)*(?=""))")] private static partial Regex AddressRx();
    [GeneratedRegex(@"[a-z0-9]+")] private static partial Regex NameRx();
}
