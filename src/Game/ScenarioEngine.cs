using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

/// <summary>Helpers that evaluate and tidy a <see cref="ScenarioSpec"/>: matching statuses,
/// cloning a spec so the editor mutates a draft, and turning the names in a spec into
/// their canonical ids.</summary>
public static partial class ScenarioEngine
{
    /// <summary>Where a condition or an action means the people it applies to.</summary>
    public const string Here = "here";

    /// <summary>Marks a name as a person's.</summary>
    public const char PersonMark = '@';

    /// <summary>Marks a place said the other way round: "you're NOT at the office".</summary>
    public const string NoPlace = "!";

    /// <summary>The scenario's place ids.</summary>
    [ThreadStatic] private static HashSet<string> _places;
    /// <summary>The scenario's spot ids.</summary>
    [ThreadStatic] private static HashSet<string> _spots;
    /// <summary>
    /// The scenario's team ids.
    /// </summary>
    [ThreadStatic] private static HashSet<string> _teams;
    /// <summary>The ids of the spots the scenario marks per-person — the ones a word can possess.</summary>
    [ThreadStatic] private static HashSet<string> _personSpots;

    /// <summary>Renames the rule makers made: a stat still spoken of as <c>game.&lt;old></c>
    /// means whatever it's been renamed to (<c>game.&lt;Name></c>).</summary>
    [ThreadStatic] private static Dictionary<string, string> _renames;

    // ---------------------------------------------------------------- evaluation

    /// <returns>Whether a status line carrying this tag (and, failing a tag, containing
    /// these words) answers a "solve it" check.</returns>
    public static bool StatusMatches(string statusTag, string statusText, string tag, string words)
        => tag.Length > 0 ? string.Equals(statusTag, tag, StringComparison.OrdinalIgnoreCase)
            : words.Length > 0 && statusText.Contains(words, StringComparison.OrdinalIgnoreCase);

    /// <returns>Whether a condition is about <i>whoever's in the scene</i> rather than
    /// someone by name.</returns>
    public static bool AboutEveryone(ScenarioCondition c) => Array.Exists(EveryoneWho, w => w == c.Who);

    // ------------------------------------------------------------------ statuses

    /// <summary>
    /// Works out which of a scenario's statuses a <c>"solve it"</c> check points at: the
    /// status whose id is the check's slug. Anything else counts as no status, with the
    /// check's own trimmed text.
    /// </summary>
    public static (string Id, string Text) StatusCheck(ScenarioSpec s, string check)
    {
        // A status matches only when its id equals the check's slug exactly; a check that slugs to
        // "" matches a status with an empty id.
        var id = Slug(check);
        var byId = s.Statuses.FirstOrDefault(x => x.Id == id);
        // With no matching status the id is empty, so callers fall back to matching the check's
        // own text.
        return byId is null ? ("", check.Trim()) : (byId.Id, byId.Text);
    }

    // ------------------------------------------------------------------- dates

    /// <summary>
    /// The number a "when the year is N" rule asks of: weekday is 1–7 (Mon–Sun),
    /// monthday is the day of month, month is 1–12, year is the year, and date — the
    /// whole thing at once — is the year times ten thousand, plus the month times a
    /// hundred, plus the day. Any other key is 0.</summary>
    public static int DateValue(DateOnly d, string key) => key switch
    {
        "weekday" => d.DayOfWeek == 0 ? 7 : (int)d.DayOfWeek,
        "monthday" => d.Day,
        "month" => d.Month,
        "year" => d.Year,
        "date" => d.Year * 10000 + d.Month * 100 + d.Day,
        _ => 0,
    };

    // -------------------------------------------------------------- cloning
    // A deep copy through JSON — the one way to hand the editor a draft it can mutate freely.

    /// <summary>A deep copy through JSON — the one way to hand the editor a draft it can mutate freely.</summary>
    public static ScenarioSpec Clone(ScenarioSpec s)
        => JsonSerializer.Deserialize<ScenarioSpec>(JsonSerializer.Serialize(s, CloneOpts), CloneOpts);

    /// <summary>Every event the spec can fire, named the way the engine looks them up
    /// (case-insensitively), in no particular order — actions and triggers both.</summary>
    public static HashSet<string> EventNames(ScenarioSpec s)
        => s.Actions.SelectMany(a => a.Effects)
            .Concat(s.Triggers.SelectMany(t => t.Effects))
            .Where(e => e.Kind is "event" or "pack_event")
            .Select(e => e.Kind == "event" ? e.Title : e.Event)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Deep-copies anything the engine round-trips as JSON (plain data only).</summary>
    public static T Copy<T>(T x) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(x, CloneOpts), CloneOpts)!;

    // ------------------------------------------------------------ game stats

    /// <returns>Whether a stat id names a built-in game stat</returns>
    public static bool IsGameStat(string id) => id.StartsWith("game.") && Array.Exists(GameStats, g => g == id[5..]);


    // ----------------------------------------------------------------- names

    /// <summary>A short lookup key from free text — lower-cased, runs of anything but
    /// letters and digits turned into one underscore, at most 30 characters.</summary>
    public static string Slug(string s)
    {
        // Runs of other characters become one underscore and edge underscores are trimmed, so "
        // Big Room! " becomes "big_room"; null gives "".
        s = Regex.Replace((s ?? "").Trim().ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        // Text longer than 30 characters is cut, which can leave a trailing underscore.
        return s.Length <= 30 ? s : s[..30];
    }

    /// <summary>Canonical place id from any author's spelling: a trailing <c>.actor</c>,
    /// <c>.target</c> or <c>.self</c> is kept after the place's own id, the words for
    /// someone's home all become "home", and anything else is slugged.</summary>
    public static string PlaceId(string s)
    {
        var t = (s ?? "").Trim();
        var dot = t.LastIndexOf('.');
        // Only when the part after the last dot slugs to actor, target or self is it a whose half;
        // "moms.house" falls through and is slugged whole as "moms_house".
        if (dot > 0 && Slug(t[(dot + 1)..]) is "actor" or "target" or "self")
        {
            // A trailing .actor / .target / .self says whose place it is — the
            // place half goes through the normal rule, the who half is kept.
            var p = PlaceId(t[..dot]);
            // If the place half slugs to nothing, as in ".actor" with text before the dot being
            // only symbols, the suffix is not kept and the whole text is slugged instead.
            if (!string.IsNullOrEmpty(p)) return p + "." + Slug(t[(dot + 1)..]);
        }
        // All these spellings of someone's home collapse to the single id "home", which PlacesOf
        // always includes.
        if (Slug(t) is "home" or "their_home" or "own_home" or "your_home")
            return "home";
        return Slug(t);
    }

    /// <summary>A place reference split into its place and its WHOSE half — <c>outside.target</c> is
    /// <c>("outside", "target")</c>; with no such half it's the whole reference and "". Only
    /// <c>.actor</c> and <c>.target</c> count as a whose half: anything else after a dot is part of a
    /// place name (<c>moms.house</c> stays one place).</summary>
    public static (string Name, string Who) SpotRef(string at)
    {
        var dot = at.LastIndexOf('.');
        // A dot at position 0 or not at all means no place half, so the whole reference is
        // returned with an empty whose half.
        if (dot <= 0 || !Array.Exists(Whose, h => h == at[(dot + 1)..])) return (at, "");
        return (at[..dot], at[(dot + 1)..]);
    }
    /// <summary>A list of places from free text, canonicalised and deduped.</summary>
    public static string PlaceList(string s) =>
        string.Join(",", (s ?? "").Split(',', ';', '|').Select(PlaceId).Where(p => p.Length > 0).Distinct());

    /// <summary>The comma-separated entries of a place field. Empty = anywhere.</summary>
    public static string[] PlacesIn(string at) => (at ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Only the bare words "actor" and "target" stand for a person's location in a place field.
    /// </summary>
    public static bool IsPersonPlace(string place) => place is "actor" or "target";

    /// <summary>What the field reads as in the author's own words — "kitchen or where the
    /// target is".</summary>
    public static string PlaceWords(string at)
        => string.Join(" or ", PlacesIn(at).Select(p => IsPersonPlace(p) ? "where the " + p + " is" : p));

    /// <summary>The per-person spots the scenario declares — the ids words can put a
    /// place on (<c>at.actor</c> / <c>at.target</c>).</summary>
    private static HashSet<string> PersonSpotsOf(ScenarioSpec s)
        => (s.Spots ?? []).Where(x => x is { PerPerson: true }).Select(x => PlaceId((string.IsNullOrEmpty(x.Id) ? x.Name : x.Id))).ToHashSet();

    /// <returns>Every place id the scenario knows: its places, the maps they're on, its
    /// spots, and "home".</returns>
    private static HashSet<string> PlacesOf(ScenarioSpec s)
    {
        // Places and spots with an empty id are filtered out before the set is built.
        return s.Places.Select(p => p.Id)
            // a map is spoken of by its slug, so the set holds the name the rules use.
            .Concat(s.Places.Where(p => p.Map.Length > 0).Select(p => Slug(p.Map)))
            .Concat(s.Spots.Select(x => x.Id))
            .Append("home").Where(x => x.Length > 0)
            .ToHashSet();
    }

    private static void PlaceProblem(List<string> bad, string where, string at, string what)
    {
        // Only a per-person spot may be named with a whose half (.actor / .target).
        var (log, who) = SpotRef(at);
        // A whose half is only checked when per-person spots have been collected; outside
        // Normalize the field is null and this check is skipped.
        if (who.Length > 0 && _personSpots != null && !_personSpots.Contains(log))
        {
            bad.Add($"{where}: {what} names \"{at}\": only a per-person spot (perPerson: true) can say whose it is (.{who}).");
            return;
        }

        // From here on only the place half is checked, so "kitchen.actor" is looked up as
        // "kitchen".
        at = log;
        // An empty place means anywhere and is never reported; with no collected places the check
        // is skipped.
        if (at.Length > 0 && _places != null && !_places.Contains(at))
            bad.Add($"{where}: {what} names the place \"{at}\", which isn't one of the scenario's places (add it to places, with the map it's on if it matters).");
    }

    /// <summary>A stat id for comparison: lowercased and slugged, with a leading "game." or "game_"
    /// kept as "game.". A rename the rule makes wins: "game.life" is the renamed stat.</summary>
    private static string StatId(string s)
    {
        var t = (s ?? "").Trim().ToLowerInvariant();
        // A leading "game." or "game_" is five characters, so t[5..] is the bare stat name;
        // "Game_Life" and "game.life" both become "game.life" before any rename is applied.
        var key = t.StartsWith("game.") || t.StartsWith("game_") ? "game." + Slug(t[5..]) : Slug(t);
        // A rename replaces the computed key, so a stat still named by its old spelling compares
        // equal to the built-in stat it was renamed to.
        return _renames?.GetValueOrDefault(key) ?? key;
    }

    /// <summary>A handle from free text — leading '@' dropped, lower-cased, only letters,
    /// digits and underscores kept, at most 20 characters.</summary>
    public static string CleanHandle(string s)
    {
        // Only leading '@' signs are dropped; any other '@' is removed with the other characters
        // outside letters, digits and underscore.
        s = Regex.Replace((s ?? "").Trim().TrimStart('@').ToLowerInvariant(), "[^a-z0-9_]", "");
        return s.Length <= 20 ? s : s[..20];
    }

    /// <summary>Lower-cased, space-trimmed words for a machine field like a place.</summary>
    private static string Word(string s, string fallback)
    {
        var t = (s ?? "").Trim().ToLowerInvariant();
        return t.Length == 0 ? fallback : t;
    }

    // --------------------------------------------------------- normalization

    /// <summary>
    /// Tidies a scenario's progression stats and renames, then normalizes the rest of the
    /// spec. Mutates the spec you give it, so call it on your own copy.
    /// </summary>
    public static ScenarioSpec Normalize(ScenarioSpec s)
    {
        // Stats first: rules name them, so their names must be settled before the
        // rules are walked.
        var prog = s.Progression ??= new ScenarioProgression();
        // Null entries are dropped before the cap, and at most one stat per LevelRules key is
        // kept; later entries beyond that count are discarded.
        prog.Stats = (prog.Stats ?? []).Where(x => x != null)
            .Take(LevelRules.Keys.Length).ToList();
        foreach (var st in prog.Stats)
        {
            // A stat spoken of behind "game." is stored by its bare name.
            var stat = StatId(st.Stat);
            // StatId may return a "game." key through a rename, so the prefix is stripped here to
            // keep stored stats by their bare name.
            st.Stat = stat.StartsWith("game.") ? stat[5..] : stat;
            st.Name = ClipText((st.Name ?? "").Trim(), 24);
            st.Description = (st.Description ?? "").Trim();
        }
        // PointsPerLevel is forced into -1 to 5; a value of 9 is stored as 5, and -3 as -1.
        prog.PointsPerLevel = Math.Clamp(prog.PointsPerLevel, -1, 5);

        // A renamed game stat: what reads it by its new name is pointed at
        // the pile the engine manages.
        _renames = RenamesOf(s.Progression, (s.Stats ?? []).Where(x => x != null)
            .Select(x => Slug(!string.IsNullOrEmpty(x.Id) ? x.Id : x.Name)).ToHashSet());
        // The renames and per-person spots live in thread-static fields so NormalizeSpec can reach
        // them without passing them down; they must be set before that call.
        _personSpots = PersonSpotsOf(s);
        // The finally clears both fields even when NormalizeSpec throws, so a later StatId or
        // PlaceProblem on this thread never sees this spec's renames or spots.
        try { s = NormalizeSpec(s); }
        finally { _renames = null; _personSpots = null; }
        return s;
    }

    /// The engine's own game stats reached by the names their editor gave them —
    /// new name → "game." + the stat's id; null when none was renamed.
    private static Dictionary<string, string> RenamesOf(ScenarioProgression prog, HashSet<string> own)
    {
        var map = new Dictionary<string, string>();
        foreach (var st in prog?.Stats ?? [])
        {
            // Only stats whose id is a LevelRules key are built-ins that can be renamed; any other
            // progression stat is skipped.
            if (!Array.Exists(LevelRules.Keys, k => k == st.Stat)) continue;
            var old = Slug(st.Name);
            // An empty name, or one equal to a built-in stat's own id, would shadow a real game
            // stat, so neither becomes a rename.
            if (old is not { Length: > 0 } || Array.Exists(GameStats, g => g == old)) continue;
            // TryAdd keeps the first stat to claim a name; a later stat with the same display name
            // does not take it over.
            map.TryAdd("game." + old, "game." + st.Stat);
            // The bare name too — only when no stat of the scenario holds that
            // name: its own stat always wins.
            if (!own.Contains(old)) map.TryAdd(old, "game." + st.Stat);
        }
        // Null rather than an empty map lets StatId and RenamedKey skip lookups through the
        // null-conditional.
        return map.Count > 0 ? map : null;
    }

    /// The engine's stat id that the current renames map a name to, or null.
    private static string RenamedKey(string name)
    {
        var old = _renames?.GetValueOrDefault("game." + Slug(name));
        // Renames always map to "game." plus the id, so dropping five characters leaves the bare
        // stat id.
        return old is null ? null : old[5..];
    }

    /// <summary>Maps the names authors gave the engine's game stats, across all the given
    /// specs, to the stats' keys; a name nobody gave maps to null.</summary>
    public static Func<string, string> StatNames(IEnumerable<ScenarioSpec> specs)
    {
        var map = new Dictionary<string, string>();
        foreach (var st in (specs ?? []).SelectMany(s => s?.Progression?.Stats ?? []))
        {
            if (st == null) continue;
            var key = SceneChoice.StatKey(st.Stat);
            if (string.IsNullOrEmpty(key)) continue;
            var name = Slug(st.Name);
            // The first spec to give a name wins; names that slug to nothing are ignored.
            if (name is { Length: > 0 }) map.TryAdd(name, key);
        }
        // Lookups slug the name too, so "Life Points" finds the entry stored as "life_points".
        return name => map.GetValueOrDefault(Slug(name));
    }
}
