/*
 * Builds the hand-written Blazor form pieces of a pack editor: event fields, map and
 * starting-place selects, per-scenario presets, character handle suggestions and scenario import.
 * Every input writes its change straight into the objects held by `_pack`, so edits change that
 * shared pack in place rather than a copy. Values the form has no field for are collected into a
 * dictionary and shown read-only as JSON, serialized with the pack store's options. Scenarios
 * enter the pack only through `GameService.ImportScenario`, whether they are picked from existing
 * specs or pasted as JSON.
 */
using System.Text.Json;
using Brinobex.Game;
using Brinobex.Game.Packs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace Brinobex.Components.Pages;

public partial class PackEditor : GameComponent
{
    /// <summary>
    /// The pack being edited starts out with the map from `WorldMap.Chirpington()`, and every
    /// fragment below reads and changes this one instance.
    /// </summary>
    SettingPack? _pack = new() { Map = WorldMap.Chirpington() };
    /// <summary>
    /// Holds the last paste failure for display; `PasteScenario` sets it on a rejected import and
    /// clears it on a successful one.
    /// </summary>
    string? _scenarioError;

    /// <summary>
    /// Each input reads its value from `ev` and writes back to `ev` on change, so the event object
    /// is edited directly. When `issues` is given, only the problems whose item is this event are
    /// listed, between the Unseen checkbox and the circle field.
    /// </summary>
    RenderFragment EventFields(PackEvent ev, List<PackMapEdit.Issue>? issues = null) => __b =>
    {
        __b.OpenElement(0, "label");
        __b.AddContent(1, "Title ");
        __b.OpenElement(2, "input");
        __b.AddAttribute(3, "value", BindConverter.FormatValue(ev.Title));
        // `CreateBinder` together with `SetUpdatesAttributeName("value")` tells the renderer the
        // browser already changed `value`, so the next render doesn't treat the typed text as a
        // stale difference.
        __b.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, v => ev.Title = v, ev.Title));
        __b.SetUpdatesAttributeName("value");
        __b.CloseElement();
        __b.CloseElement();

        __b.OpenElement(5, "label");
        __b.AddContent(6, "What happens ");
        __b.AddMarkupContent(7, "<small>({name} becomes the name of whoever it happens to; with a focus, {focus} is the focus and {name} everyone else)</small>");
        __b.OpenElement(8, "textarea");
        __b.AddAttribute(9, "rows", "2");
        __b.AddAttribute(10, "value", BindConverter.FormatValue(ev.Description));
        __b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, v => ev.Description = v, ev.Description));
        __b.SetUpdatesAttributeName("value");
        __b.CloseElement();
        __b.CloseElement();

        __b.OpenElement(12, "label");
        __b.AddContent(13, "Who it happens to ");
        __b.AddMarkupContent(14, "<small>(handles, \"player\" and/or \"anyone\" (a player first, else a main character), comma-separated; empty: anyone, a player first)</small> ");
        __b.OpenElement(15, "input");
        // People is a list: it is shown joined by `Commas` and parsed back by `FromCommas` on
        // change, using a plain callback rather than a binder.
        __b.AddAttribute(16, "value", Commas(ev.People));
        __b.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ev.People = FromCommas(e)));
        __b.CloseElement();
        __b.CloseElement();

        __b.OpenElement(18, "label");
        __b.AddContent(19, "Focus ");
        __b.AddMarkupContent(20, "<small>(the handle of the one it's about, one of the people above: {focus} becomes their name; empty: none)</small> ");
        __b.OpenElement(21, "input");
        __b.AddAttribute(22, "value", BindConverter.FormatValue(ev.Focus));
        __b.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(this, v => ev.Focus = v, ev.Focus));
        __b.SetUpdatesAttributeName("value");
        __b.CloseElement();
        __b.CloseElement();

        __b.OpenElement(24, "label");
        __b.AddContent(25, "Never with ");
        __b.AddMarkupContent(26, "<small>(comma-separated: handles, \"players\", \"status:…\", \"role:…\" or \"team:…\"; they're never cast, gathered or pulled in by the place)</small> ");
        __b.OpenElement(27, "input");
        __b.AddAttribute(28, "value", Commas(ev.Except));
        __b.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ev.Except = FromCommas(e)));
        __b.CloseElement();
        __b.CloseElement();

        __b.OpenElement(30, "label");
        __b.AddContent(31, "Where ");
        __b.AddMarkupContent(32, "<small>(a place on the pack's map, by id or name; empty: wherever its people are)</small> ");
        __b.OpenElement(33, "input");
        // Points the input at the datalist with id `pack-places`, so known places are offered
        // while any free text is still accepted.
        __b.AddAttribute(34, "list", "pack-places");
        __b.AddAttribute(35, "value", BindConverter.FormatValue(ev.At));
        __b.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, v => ev.At = v, ev.At));
        __b.SetUpdatesAttributeName("value");
        __b.CloseElement();
        __b.CloseElement();

        __b.OpenElement(37, "label");
        __b.AddAttribute(38, "class", "check");
        __b.OpenElement(39, "input");
        __b.AddAttribute(40, "type", "checkbox");
        __b.AddAttribute(41, "checked", BindConverter.FormatValue(ev.Unseen));
        __b.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, v => ev.Unseen = v, ev.Unseen));
        __b.SetUpdatesAttributeName("checked");
        __b.CloseElement();
        __b.AddContent(43, " Unseen ");
        __b.AddMarkupContent(44, "<small>(with a place: only its own people are in it, and nobody else there or nearby sees it or hears of it)</small>");
        __b.CloseElement();

        // Issues are rendered only when a list was passed in, so callers without validation
        // results get no warning lines.
        if (issues != null) __b.AddContent(45, IssuesOf(issues, ev));

        __b.OpenElement(46, "label");
        __b.AddContent(47, "Gathers a circle ");
        __b.AddMarkupContent(48, "<small>(everyone still in this circle comes, and goes to the place for the night: \"player\", \"people\", a pack group's name, or the handle of someone in it; empty: nobody else)</small> ");
        __b.OpenElement(49, "input");
        __b.AddAttribute(50, "value", BindConverter.FormatValue(ev.Gather));
        __b.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, v => ev.Gather = v, ev.Gather));
        __b.SetUpdatesAttributeName("value");
        __b.CloseElement();
        __b.CloseElement();

        // Appends the read-only block for this event's fields that have no input here.
        __b.AddContent(52, Kept(EventKept(ev)));
    };

    /// <summary>
    /// Collects only the fields that differ from their empty state: non-empty strings and lists,
    /// true flags, and positive numbers. An event with none of these gives an empty dictionary, and
    /// `Kept` then renders nothing.
    /// </summary>
    static Dictionary<string, object?> EventKept(PackEvent ev)
    {
        var kept = new Dictionary<string, object?>();
        if (ev.Id.Length > 0) kept["id"] = ev.Id;
        if (ev.Reserved) kept["reserved"] = true;
        if (ev.Repeat) kept["repeat"] = true;
        if (ev.Watch) kept["watch"] = true;
        if (ev.Missable) kept["missable"] = true;
        if (ev.Also.Count > 0) kept["also"] = ev.Also;
        if (ev.Music.Length > 0) kept["music"] = ev.Music;
        if (ev.Notes.Length > 0) kept["notes"] = ev.Notes;
        if (ev.Goal.Length > 0) kept["goal"] = ev.Goal;
        if (ev.Settle.Length > 0) kept["settle"] = ev.Settle;
        // A zero or negative difficulty or round count is treated as unset and left out.
        if (ev.Difficulty > 0) kept["difficulty"] = ev.Difficulty;
        if (ev.Rounds > 0) kept["rounds"] = ev.Rounds;
        if (ev.Scenario.Length > 0) kept["scenario"] = ev.Scenario;
        if (ev.Effects.Count > 0) kept["effects"] = ev.Effects;
        if (ev.Choices.Count > 0) kept["choices"] = ev.Choices;
        return kept;
    }

    /// <summary>
    /// Does the same for a beat's fields that the form doesn't edit, and omits any that are empty,
    /// false or absent.
    /// </summary>
    static Dictionary<string, object?> BeatKept(PackBeat b)
    {
        var kept = new Dictionary<string, object?>();
        if (b.Date.Length > 0) kept["date"] = b.Date;
        if (b.Calendar.Length > 0) kept["calendar"] = b.Calendar;
        if (b.CalendarIcon.Length > 0) kept["calendarIcon"] = b.CalendarIcon;
        if (b.Scenario.Length > 0) kept["scenario"] = b.Scenario;
        if (b.Effects.Count > 0) kept["effects"] = b.Effects;
        if (b.Requires.Count > 0) kept["requires"] = b.Requires;
        if (b.Missable) kept["missable"] = true;
        return kept;
    }

    /// <summary>What the form doesn't edit (effects, choices…) is shown here, kept as written in the pack's file.</summary>
    RenderFragment Kept(Dictionary<string, object?> kept) => __b =>
    {
        // An empty dictionary yields no `details` element at all.
        if (kept.Count == 0) return;
        // Counts are taken through `ICollection`, so any collection type works; a missing key or a
        // non-collection value gives 0. For example, 3 effects and 1 choice make the summary read
        // " · 3 scenario effects · 1 scripted choice".
        var effects = (kept.GetValueOrDefault("effects") as System.Collections.ICollection)?.Count ?? 0;
        var choices = (kept.GetValueOrDefault("choices") as System.Collections.ICollection)?.Count ?? 0;
        __b.OpenElement(0, "details");
        __b.AddAttribute(1, "class", "pack-kept");
        __b.OpenElement(2, "summary");
        __b.AddMarkupContent(3, "⚙️ Also in pack.json, kept as written");
        __b.AddContent(4, effects > 0 ? $" · {effects} scenario {(effects == 1 ? "effect" : "effects")}" : "");
        __b.AddContent(5, choices > 0 ? $" · {choices} scripted {(choices == 1 ? "choice" : "choices")}" : "");
        __b.AddMarkupContent(6, " <small class=\"muted\">(not edited here: change them in the pack's file)</small>");
        __b.CloseElement();
        __b.OpenElement(7, "pre");
        __b.AddAttribute(8, "class", "mono");
        // Serializing with `PackStore.Json` makes the preview match the options the pack's file
        // uses.
        __b.AddContent(9, JsonSerializer.Serialize(kept, PackStore.Json));
        __b.CloseElement();
        __b.CloseElement();
    };

    /// <summary>
    /// Only issues whose `Item` equals the given object are shown, so one shared issue list can be
    /// passed to every item's fields.
    /// </summary>
    static RenderFragment IssuesOf(List<PackMapEdit.Issue> issues, object item) => __b =>
    {
        // One line per problem, straight under the field it's about, not only in the top banner.
        foreach (var issue in issues.Where(i => i.Item == item))
        {
            __b.OpenElement(0, "div");
            __b.AddAttribute(1, "class", "pack-issue");
            __b.AddMarkupContent(2, "⚠ ");
            __b.AddContent(3, issue.Message);
            __b.CloseElement();
        }
    };

    /// <summary>
    /// Falls back from name to id, and then to "Unnamed map" when both are empty.
    /// </summary>
    static string MapLabel(MapArea m) => m.Name.Length > 0 ? m.Name : m.Id.Length > 0 ? m.Id : "Unnamed map";

    /// <summary>The map the player starts on, as the select shows it: its end on the pack's maps, else nothing.</summary>
    static string StartChoice(WorldMap map) => PackMapEdit.MapEnd(map, map.Start) ?? string.Empty;

    /// <summary>
    /// A cleared select can hand over null; it is stored as an empty string so `Start` is never
    /// null.
    /// </summary>
    static void SetStart(WorldMap map, string? id) => map.Start = id ?? "";

    /// <summary>
    /// Resolves an endpoint to a map's id through `MapEnd`, and keeps the raw text when nothing
    /// matches.
    /// </summary>
    static string LinkEnd(WorldMap map, string end) => PackMapEdit.MapEnd(map, end) ?? end;

    /// <summary>The pack's maps as a select's choices — anything written as an endpoint that isn't one stays offered as written.</summary>
    RenderFragment MapOptions(WorldMap map, string current) => __b =>
    {
        // Lists the ids that already have their own option, so an unresolved endpoint can be
        // recognised below.
        var known = map.Maps.Select(PackMapEdit.IdOf).Where(x => x.Length > 0).ToList();
        __b.AddMarkupContent(0, "<option value=\"\">Pick a map</option>");
        foreach (var m in map.Maps.Where(m => PackMapEdit.IdOf(m).Length > 0))
        {
            __b.OpenElement(1, "option");
            __b.AddAttribute(2, "value", PackMapEdit.IdOf(m));
            __b.AddContent(3, MapLabel(m));
            __b.CloseElement();
        }
        // For example, a current value of "harbour" that resolves to no map's id gets an extra
        // "harbour (not a map)" option, so the select keeps showing what is written instead of
        // falling back to "Pick a map".
        var resolved = LinkEnd(map, current);
        if (resolved.Length > 0 && !known.Contains(resolved))
        {
            __b.OpenElement(4, "option");
            __b.AddAttribute(5, "value", resolved);
            __b.AddContent(6, resolved);
            __b.AddContent(7, " (not a map)");
            __b.CloseElement();
        }
    };

    /// <summary>The name the pack gives a statistic ("noise", "light", "surveillance"…), else its key.</summary>
    string StatLabel(string key) => _pack.Scenarios.SelectMany(s => s.Progression?.Stats ?? []).FirstOrDefault(x => x.Stat == key && x.Name.Length > 0)?.Name
        ?? char.ToUpperInvariant(key[0]) + key[1..];

    /// <summary>How high a character's starting statistic is, as written; empty when the pack doesn't set it.</summary>
    string? StartingStat(PackCharacter c, string key)
    {
        // Keys are compared after `StartingStatKey` normalizes them against the scenarios' stat
        // names, so a key spelled another way in the pack still matches.
        var names = ScenarioEngine.StatNames(_pack.Scenarios);
        // With no match, `FirstOrDefault` returns a default pair whose `Key` is null, which is how
        // absence is detected.
        var kv = c.Stats.FirstOrDefault(kv => GameService.StartingStatKey(kv.Key, names) == key);
        return kv.Key == null ? "" : kv.Value.ToString();
    }

    void SetStartingStat(PackCharacter c, string key, string? value)
    {
        var names = ScenarioEngine.StatNames(_pack.Scenarios);
        // Every key that normalizes to this stat is removed first, so alias spellings don't linger
        // beside the new value. The value is then stored under the normalized key and clamped to
        // 1..MaxStat, so "0" becomes 1. Non-numeric input just leaves the stat cleared.
        foreach (var k in c.Stats.Keys.Where(k => GameService.StartingStatKey(k, names) == key).ToList()) c.Stats.Remove(k);
        if (int.TryParse(value, out var n)) c.Stats[key] = Math.Clamp(n, 1, GameService.MaxStat);
    }

    /// <summary>Which place the player starts at: anywhere, any home on one of the pack's maps, or a place on it.</summary>
    RenderFragment HomeOptions(string current) => __b =>
    {
        __b.AddMarkupContent(0, "<option value=\"\">Anywhere (one of the map's homes)</option>");
        // Tracks whether `current` matched any map id or place id. If it matched nothing, it is
        // appended at the end as "(as written)" so the select can still show it.
        var any = false;
        foreach (var map in _pack.Map?.Maps ?? new List<MapArea>())
        {
            var mapId = PackMapEdit.IdOf(map);
            if (mapId.Length == 0) continue;
            any |= current == mapId;
            __b.OpenElement(1, "optgroup");
            __b.AddAttribute(2, "label", MapLabel(map));
            __b.OpenElement(3, "option");
            __b.AddAttribute(4, "value", mapId);
            __b.AddContent(5, "Any home on ");
            __b.AddContent(6, MapLabel(map));
            __b.CloseElement();
            foreach (var place in map.Places.Where(p => PackMapEdit.IdOf(p).Length > 0))
            {
                var placeId = PackMapEdit.IdOf(place);
                any |= current == placeId;
                __b.OpenElement(7, "option");
                __b.AddAttribute(8, "value", placeId);
                __b.AddContent(9, place.Name.Length > 0 ? place.Name : placeId);
                // The home marker appears only for home places on maps that don't set `NoHomes`.
                __b.AddContent(10, place.Home && !map.NoHomes ? " 🏠" : "");
                __b.CloseElement();
            }
            __b.CloseElement();
        }
        if (current.Length > 0 && !any)
        {
            __b.OpenElement(11, "option");
            __b.AddAttribute(12, "value", current);
            __b.AddContent(13, current);
            __b.AddContent(14, " (as written)");
            __b.CloseElement();
        }
    };

    /// <summary>
    /// Wraps the `PlaceOptions` method group as a render fragment.
    /// </summary>
    RenderFragment PlaceList() => new RenderFragment(PlaceOptions);

    /// <summary>The pack's scenarios, each with the role and the statistics this preset gives them.</summary>
    RenderFragment ScenarioPreset(PackScenarioPreset preset) => __b =>
    {
        // With no scenarios in the pack, the whole section, heading included, is omitted.
        if (_pack.Scenarios.Count == 0) return;
        __b.AddMarkupContent(0, "<h4>In the pack's scenarios</h4>");
        foreach (var s in _pack.Scenarios)
        {
            __b.OpenElement(1, "div");
            __b.AddAttribute(2, "class", "pack-preset");
            __b.OpenElement(3, "b");
            __b.AddContent(4, s.Name);
            __b.CloseElement();
            __b.OpenElement(5, "label");
            __b.AddAttribute(6, "class", "inline");
            __b.AddMarkupContent(7, "Role ");
            __b.OpenElement(8, "select");
            __b.AddAttribute(9, "value", preset.Roles.GetValueOrDefault(s.Id) ?? "");
            __b.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetRole(preset, s, e.Value?.ToString())));
            __b.OpenElement(11, "option");
            __b.AddAttribute(12, "value", "");
            __b.AddContent(13, "left to chance");
            __b.CloseElement();
            foreach (var role in s.Roles)
            {
                __b.OpenElement(14, "option");
                __b.AddAttribute(15, "value", role.Id);
                __b.AddContent(16, role.Name);
                __b.CloseElement();
            }
            __b.CloseElement();
            __b.CloseElement();
            // Stats marked `Pair` get no input here.
            foreach (var st in s.Stats.Where(j => !j.Pair))
            {
                __b.OpenElement(17, "label");
                __b.AddAttribute(18, "class", "inline");
                __b.AddContent(19, st.Name);
                __b.AddMarkupContent(20, " ");
                __b.OpenElement(21, "input");
                __b.AddAttribute(22, "type", "number");
                __b.AddAttribute(23, "min", st.Min);
                __b.AddAttribute(24, "max", st.Max);
                __b.AddAttribute(25, "placeholder", st.Initial);
                // `GetValueOrDefault` gives 0 for a missing stat, so `ContainsKey` separates a
                // stored value from an absent one. An absent stat shows empty, which lets the
                // placeholder show the stat's initial value.
                __b.AddAttribute(26, "value", preset.Stats.GetValueOrDefault(s.Id) is { } values && values.GetValueOrDefault(st.Id) is var n && preset.Stats[s.Id].ContainsKey(st.Id) ? n.ToString() : "");
                __b.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetStat(preset, s, st, e.Value?.ToString())));
                __b.CloseElement();
                __b.CloseElement();
            }
            __b.CloseElement();
        }
    };

    static void SetRole(PackScenarioPreset p, ScenarioSpec s, string? role)
    {
        // Choosing "left to chance" sends an empty value, which removes the role instead of
        // storing an empty string.
        if (string.IsNullOrEmpty(role)) p.Roles.Remove(s.Id);
        else p.Roles[s.Id] = role;
    }

    static void SetStat(PackScenarioPreset p, ScenarioSpec s, ScenarioStat st, string? value)
    {
        // The per-scenario dictionary is created only when first needed.
        if (!p.Stats.TryGetValue(s.Id, out var have)) p.Stats[s.Id] = have = new Dictionary<string, int>();
        // Input is clamped to the stat's own range: with min 1 and max 5, "9" is stored as 5.
        // Blank or non-numeric input removes the stat.
        if (int.TryParse(value, out var n)) have[st.Id] = Math.Clamp(n, st.Min, st.Max);
        else have.Remove(st.Id);
        // The scenario's entry is dropped once its last stat is removed, so a preset never keeps
        // empty inner dictionaries.
        if (have.Count == 0) p.Stats.Remove(s.Id);
    }

    /// <summary>The people's names (and handles — another part of the same pack can call them by their name or @handle).</summary>
    RenderFragment HandleOptions() => __b =>
    {
        // Main characters come first, then side characters. Anyone whose cleaned handle is empty
        // is skipped, because they couldn't be referred to.
        foreach (var c in _pack.MainCharacters.Concat(_pack.SideCharacters).Where(c => HandleOf(c).Length > 0))
        {
            __b.OpenElement(0, "option");
            __b.AddAttribute(1, "value", HandleOf(c));
            __b.AddContent(2, c.Name);
            __b.AddMarkupContent(3, " (@");
            __b.AddContent(4, HandleOf(c));
            __b.AddContent(5, ")");
            __b.CloseElement();
        }
    };

    /// <summary>A character's handle, as the pack call them by: their own, or (empty) their name.</summary>
    static string HandleOf(PackCharacter c) => GameService.CleanHandle(c.Handle.Length > 0 ? c.Handle : c.Name);

    void AddScenario(ScenarioSpec s)
    {
        // The spec is turned into JSON and imported again, so it goes through the same check as
        // pasted text; an unusable result is dropped without a message.
        var draft = GameService.ImportScenario(Prompts.ScenarioJson(s, false));
        if (draft.Spec != null && draft.Usable) _pack.Scenarios.Add(draft.Spec);
    }

    void PasteScenario()
    {
        // Imports the pasted JSON, whose import yields a spec, a usable flag and either an error
        // or a report of problems.
        var draft = GameService.ImportScenario(_scenarioJson);
        if (draft.Spec == null || !draft.Usable)
        {
            // A single import error is shown when there is one; otherwise the report's problems
            // are joined into one line.
            _scenarioError = draft.Error ?? string.Join(" ", draft.Report.Problems);
            return;
        }
        _pack.Scenarios.Add(draft.Spec);
        // The pasted text and the error are cleared only after the scenario was actually added.
        _scenarioJson = "";
        _scenarioError = null;
    }
}
