using System.Text;
using System.Text.RegularExpressions;
using Brinobex.Game.Packs;

namespace Brinobex.Game;

// Writes the pieces a setting pack needs with the language model, and turns
// what it returns into the pack's own records.
public sealed class PackWriter(LlmClient llm)
{
    /// <summary>
    /// Shared instruction for every pack piece; the JSON-only rule is what lets each reply
    /// deserialise into its result type.
    /// </summary>
    const string System = Prompts.PackWriterSystem;

    public static string Context(SettingPack p) => Prompts.PackContext(p);

    public Task<WorldGenResult> WorldAsync(SettingPack p, CancellationToken ct) =>
        llm.ChatJsonAsync<WorldGenResult>(Prompts.PackWorldSystem, Prompts.WorldGen(Prompts.PackWorldSetup(p)), ct);

    // A date whose title is already on the calendar adds nothing, not a
    // second line for the same day.
    public static void AddCalendarDates(SettingPack p,
        IEnumerable<GenCalendarDate> dates)
    {
        // At most two dates are added per call, counting entries later skipped as duplicates.
        foreach (var g in (dates ?? Array.Empty<GenCalendarDate>()).Where(d => d != null &&
                     !string.IsNullOrWhiteSpace(d.Title)).Take(Prompts.WorldGenDates))
        {
            var title = Prompts.Clip(Prompts.CleanGenerated(g.Title), 80);
            if (title.Length == 0 || p.Calendar.Any(c => string.Equals(c.Title,
                    title, StringComparison.OrdinalIgnoreCase))) continue;
            // InDays is held to 1..365, so the day lands between 2 and 366; day 1 is never
            // produced here.
            p.Calendar.Add(new PackCalendarEntry { Day = 1 + Math.Clamp(g.InDays, 1, 365), Title = title });
        }
    }

    public async Task<string> LoreAsync(SettingPack p, CancellationToken ct)
        => (await llm.ChatJsonAsync<PackLoreResult>(System, Prompts.PackLore(p), ct)).Lore;

    public async Task<List<GenNewcomer>> CharactersAsync(SettingPack p, int count, bool main, CancellationToken ct)
        => (await llm.ChatJsonAsync<NewcomersResult>(System, Prompts.PackCharacters(p, count, main), ct)).Characters;

    public async Task<List<GenPackMilestone>> MilestonesAsync(SettingPack p, PackCharacter who, int count, CancellationToken ct)
        => (await llm.ChatJsonAsync<PackMilestonesResult>(System, Prompts.PackMilestones(p, who, count), ct)).Milestones;

    public async Task<List<GenPackEvent>> NightEventsAsync(SettingPack p, int count, CancellationToken ct)
        => (await llm.ChatJsonAsync<PackEventsResult>(System, Prompts.PackNightEvents(p, count), ct)).Events;

    public async Task<List<GenPackBeat>> BeatsAsync(SettingPack p, int count, CancellationToken ct)
        => (await llm.ChatJsonAsync<PackBeatsResult>(System, Prompts.PackBeats(p, count), ct)).Beats;

    public async Task<List<PackPost>> PostsAsync(SettingPack p, int count, CancellationToken ct)
        => (await llm.ChatJsonAsync<PackPostsResult>(System, Prompts.PackPosts(p, count), ct)).Posts;

    public async Task<List<PackRelationship>> RelationshipsAsync(SettingPack p, int count, CancellationToken ct)
        => (await llm.ChatJsonAsync<PackRelationshipsResult>(System, Prompts.PackRelationships(p, count), ct)).Relationships;

    // A colour scheme for the pack, light or dark.
    public Task<PackPaletteResult> PaletteAsync(SettingPack p, bool light, CancellationToken ct)
        => llm.ChatJsonAsync<PackPaletteResult>(System, Prompts.PackPalette(p, light), ct);

    public static PackCharacter Character(GenCharacter c) => new()
    {
        Handle = Handle(c.Handle, c.Name),
        Name = c.Name.Trim(),
        Bio = Prompts.CleanGenerated(c.Bio),
        Personality = c.Personality.Trim(),
        Storyline = c.Storyline.Trim(),
        Appearance = c.Appearance.Trim(),
        FirstPost = c is GenNewcomer nc ? nc.FirstPost.Trim() : ""
    };

    // The handle a written character gets, from its own handle or its name.
    static string Handle(string handle, string name) => Prompts.PackWriterHandle(handle, name);

    public static PackMilestone Milestone(GenPackMilestone m) => new()
    {
        Title = Prompts.CleanGenerated(m.Title),
        Description = Prompts.CleanGenerated(m.Description),
        Objectives = m.Objectives.Select(Prompts.CleanGenerated)
                                 .Where(o => o.Length > 0).Take(4).ToList()
    };

    public static PackEvent Event(string title, string description,
        IEnumerable<string> people = null) =>
        new() { Title = Prompts.CleanGenerated(title),
                Description = Prompts.CleanGenerated(description),
                People = (people ?? Array.Empty<string>()).Select(GameService.CleanHandle)
                    .Where(h => h.Length > 0).Distinct().ToList() };

    // Where a night's events could happen: every named place on the pack's
    // map plus the spots its scenarios name.
    public static List<string> ScenePlaces(SettingPack p)
    {
        // The map is copied before Tidy so the pack's own map is not altered.
        var m = p.Map is { Maps.Count: > 0 } ? GameService.CopyMap(p.Map).Tidy() : null;
        return (m?.AllPlaces.Select(x => x.Name) ?? Enumerable.Empty<string>())
            .Concat(Spots(p)).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Puts an event at a place the world has -- a place or map on the pack's
    // map, or a scenario spot; a place it does not have leaves the event where
    // it was. Who gathers is kept to the players, the pack's characters and
    // their groups.
    public static PackEvent Placed(SettingPack p, PackEvent e, string at,
        string gather, bool missable = false, bool unseen = false)
    {
        var m = p.Map is { Maps.Count: > 0 } ? GameService.CopyMap(p.Map).Tidy() : null;
        at = (at ?? "").Trim();
        // A map place resolves to its canonical name; a map or scenario spot keeps the text as
        // given.
        var named = at.Length > 0 ? m?.FindPlace(at)?.Name ??
            (m?.FindMap(at) != null || Spots(p).Contains(ScenarioEngine.PlaceId(at)) ? at : null) : null;
        // Names are cut to 60 characters.
        if (named != null) e.At = named.Length > 60 ? named[..60].TrimEnd() : named;
        var people = p.MainCharacters.Concat(p.SideCharacters).Select(c => GameService.CleanHandle(c.Handle))
            .Where(h => h.Length > 0).ToHashSet();
        var groups = Groups(p).Select(GameService.CleanHandle).ToHashSet();
        // Keeps only the words player, people, players, and the handles of pack characters or
        // groups; anything else, including handles of unlisted people, is dropped silently.
        e.Gather = string.Join(",", (gather ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.TrimStart('@'))
            .Select(x => x.ToLowerInvariant() is "player" or "people" or "players"
                ? x.ToLowerInvariant() : GameService.CleanHandle(x))
            .Where(x => x == "player" || x == "people" || x == "players" || people.Contains(x) || groups.Contains(x))
            .Distinct());
        // An event with no place can be neither missable nor unseen, whatever was asked.
        e.Missable = missable && e.At.Length > 0;
        e.Unseen = unseen && e.At.Length > 0;
        return e;
    }


    // The places a pack's scenarios name, by their place ids.
    static IEnumerable<string> Spots(SettingPack p) => p.Scenarios
        .Where(s => s != null).SelectMany(s => s.Spots ?? new List<ScenarioSpot>())
        .Where(x => x != null).Select(x => ScenarioEngine.PlaceId(x.Id is { Length: > 0 } ? x.Id : x.Name));

    // The groups a pack's characters belong to, each once.
    public static List<string> Groups(SettingPack p) =>
        p.MainCharacters.Concat(p.SideCharacters)
            .Select(c => c.Group.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // Sets the palette's colours as CSS variables: a variable the stylesheet
    // already declares gets the new value, and any it lacks are added in a
    // :root block. A colour that is not a six-digit hex value is left out.
    public static string WithPalette(string css, PackPaletteResult pal)
    {
        // Assumes a value already passed Hex, so "#1a2b3c" gives "26, 43, 60".
        string Rgb(string hex) =>
            $"{Convert.ToInt32(hex[1..3], 16)}, {Convert.ToInt32(hex[3..5], 16)}, {Convert.ToInt32(hex[5..7], 16)}";
        var vars = new Dictionary<string, string>
        {
            ["--bg"] = Hex(pal.Background),
            ["--panel"] = Hex(pal.Panel),
            ["--panel-2"] = Hex(pal.PanelRaised),
            ["--line"] = Hex(pal.Lines),
            ["--border"] = Hex(pal.Lines),
            ["--text"] = Hex(pal.Text),
            ["--muted"] = Hex(pal.MutedText),
            ["--accent"] = Hex(pal.Accent),
            ["--accent-2"] = Hex(pal.AccentLight)
        };
        // The derived RGB and header variables exist only when their source colour was valid.
        if (vars["--accent"] is { } acc) vars["--accent-rgb"] = Rgb(acc);
        if (vars["--bg"] is { } bg) vars["--head-bg"] = "rgba(" + Rgb(bg) + ", .88)";
        var missing = new StringBuilder();
        foreach (var (name, value) in vars)
        {
            if (value == null) continue;
            // The lookbehind keeps "--bg" from matching inside "--head-bg" and similar longer
            // names; only the first declaration is replaced.
            var decl = new Regex(@"(?<=^|[\s;{])" + Regex.Escape(name) + @"\s*:\s*[^;}]*");
            if (decl.IsMatch(css)) css = decl.Replace(css, name + ": " + value, 1);
            else missing.Append($"    {name}: {value};\n");
        }
        // Undeclared variables go in a new :root block appended at the end, so they apply after
        // the existing rules.
        if (missing.Length > 0) css += $"\n:root {{\n{missing}}}\n";
        return css;
    }

    internal static string Hex(string s) =>
        Regex.IsMatch(s?.Trim() ?? "", "^#[0-9a-fA-F]{6}$") ? s.Trim().ToLowerInvariant() : null;

}
