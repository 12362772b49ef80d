using System.Globalization;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

public static partial class ScenarioEngine
{
    /// <summary>
    /// Rewrites the spec in place and returns that same instance, so callers may use either. Each
    /// section is handled independently, except that actions, triggers, recruiting entries and
    /// effect choices all pass through NormalizeConditions, and action and trigger effects through
    /// NormalizeEffects, so condition and effect rules stay the same wherever they appear.
    /// </summary>
    private static ScenarioSpec NormalizeSpec(ScenarioSpec s)
    {
        s.Name = (s.Name ?? "").Trim();
        // Name is trimmed first, so an Id derived from it is slugged from the trimmed text; an
        // explicit Id always wins over the name.
        s.Id = Slug(string.IsNullOrEmpty(s.Id) ? s.Name : s.Id);
        s.Summary = (s.Summary ?? "").Trim();
        s.Rules = (s.Rules ?? "").Trim();
        s.Notes = (s.Notes ?? "").Trim();
        s.MenuLabel = (s.MenuLabel ?? "").Trim();
        s.MenuIcon = (s.MenuIcon ?? "").Trim();
        // Null entries are dropped before the loop so the loop can dereference each panel without
        // checks.
        s.Panels = (s.Panels ?? []).Where(p => p != null).ToList();
        foreach (var p in s.Panels)
        {
            // The Id is derived from the raw Label before the label is trimmed, and the label
            // fallback then reads this new Id, so the two assignments must stay in this order.
            p.Id = Slug(string.IsNullOrEmpty(p.Id) ? p.Label : p.Id);
            // A blank label is rebuilt from the Id with underscores turned into spaces.
            p.Label = string.IsNullOrWhiteSpace(p.Label) ? p.Id.Replace('_', ' ') : (p.Label ?? "").Trim();
            p.Icon = (p.Icon ?? "").Trim();
            p.Description = (p.Description ?? "").Trim();
            p.Requires ??= [];
            NormalizeConditions(p.Requires);
        }
        s.Cast = Math.Max(0, s.Cast);
        s.LateRole = Slug(s.LateRole ?? "");
        // Handles that clean to an empty string are dropped, and duplicates are removed after
        // cleaning, so two spellings that clean to the same handle count once.
        s.SideCharacters = (s.SideCharacters ?? []).Select(CleanHandle)
            .Where(h => h.Length > 0).Distinct().ToList();
        s.Availability = (s.Availability ?? []).Where(a => a != null).ToList();
        foreach (var a in s.Availability)
        {
            a.Handle = CleanHandle(a.Handle);
            // Only weekday numbers 1 through 7 survive, deduplicated and sorted; for example [7,
            // 0, 3, 3] becomes [3, 7].
            a.Weekdays = (a.Weekdays ?? []).Where(d => d >= 1 && d <= 7)
                .Distinct().OrderBy(d => d).ToList();
            a.From = (a.From ?? "").Trim();
            a.To = (a.To ?? "").Trim();
            a.Note = (a.Note ?? "").Trim();
        }
        // These lists are only replaced when null; unlike Panels and Places, null entries inside
        // them are kept as they are.
        s.Roles ??= [];
        s.Stats ??= [];
        s.Actions ??= [];
        s.Triggers ??= [];
        s.Victory ??= new ScenarioVictory();
        s.Statuses ??= [];
        s.Places = (s.Places ?? []).Where(p => p != null).ToList();
        foreach (var p in s.Places)
        {
            p.Name = (p.Name ?? "").Trim();
            // Places and spots use PlaceId rather than Slug, and a spot's Place at 63 goes through
            // the same PlaceId so it can be compared with place ids.
            p.Id = PlaceId(string.IsNullOrEmpty(p.Id) ? p.Name : p.Id);
            // A place with no name takes its Id with underscores shown as spaces.
            if (p.Name.Length == 0) p.Name = p.Id.Replace('_', ' ');
            p.Map = (p.Map ?? "").Trim();
            p.Description = (p.Description ?? "").Trim();
        }
        s.Spots = (s.Spots ?? []).Where(x => x != null).ToList();
        foreach (var sp in s.Spots)
        {
            sp.Name = (sp.Name ?? "").Trim();
            sp.Id = PlaceId(string.IsNullOrEmpty(sp.Id) ? sp.Name : sp.Id);
            if (sp.Name.Length == 0) sp.Name = sp.Id.Replace('_', ' ');
            sp.Place = PlaceId(sp.Place);
        }
        foreach (var f in s.Statuses)
        {
            f.Text = (f.Text ?? "").Trim();
            f.Visibility = Word(f.Visibility, "private");
            f.Icon = PersonProperty.CleanIcon(f.Icon);
            f.Id = Slug(string.IsNullOrEmpty(f.Id) ? f.Text : f.Id);
            // Handles, not person names.
            f.Only = (f.Only ?? []).Select(CleanHandle).Where(h => h.Length > 0).Distinct().ToList();
        }
        foreach (var r in s.Roles)
        {
            r.Id = Slug(string.IsNullOrEmpty(r.Id) ? r.Name : r.Id);
            r.Name = string.IsNullOrWhiteSpace(r.Name) ? r.Id : (r.Name ?? "").Trim();
            r.Description ??= "";
            r.Team = Slug(r.Team);
            r.TeamName = (r.TeamName ?? "").Trim();
            r.Cover = Slug(r.Cover ?? "");
            r.Count = Math.Max(0, r.Count);
            r.Who = Word(r.Who, "anyone");
            r.Home = PlaceId(r.Home);
        }
        foreach (var st in s.Stats)
        {
            st.Id = Slug(string.IsNullOrEmpty(st.Id) ? st.Name : st.Id);
            st.Name = string.IsNullOrWhiteSpace(st.Name) ? st.Id : (st.Name ?? "").Trim();
            st.Visibility = Word(st.Visibility, "public");
            st.Panel = Slug(st.Panel ?? "");
            // Synonyms collapse to three sharing modes: "team", "everyone", or the empty string
            // for unshared; any other word passes through unchanged.
            st.Shared = Word(st.Shared,"") switch
            {
                "teams" or "team_wide" or "per_team" => "team",
                "world" or "all" or "global" => "everyone",
                "none" or "each" or "no" => "",
                var x => x,
            };
            // Min and Max both zero is read as an unset range and widened to -100..100; a range
            // such as 0..10 is left alone.
            if (st.Min == 0 && st.Max == 0) { st.Min = -100; st.Max = 100; }
        }
        foreach (var a in s.Actions)
        {
            a.Id = Slug(string.IsNullOrEmpty(a.Id) ? a.Label : a.Id);
            a.Label = string.IsNullOrWhiteSpace(a.Label) ? a.Id.Replace('_', ' ') : (a.Label ?? "").Trim();
            a.Icon = (a.Icon ?? "").Trim();
            a.Panel = Slug(a.Panel ?? "");
            a.Description ??= "";
            a.Announce = (a.Announce ?? "").Trim();
            a.Target = Word(a.Target, "none");
            a.Timing = Word(a.Timing, "now");
            a.Priority = Math.Clamp(a.Priority, -100, 100);
            // Role ids are slugged, empties removed and duplicates dropped, in that order.
            a.Roles = (a.Roles ?? []).Select(Slug).Where(x => x.Length > 0).Distinct().ToList();
            a.Place = (a.Place ?? []).Select(p => Word(p, ""))
                .Where(x => x.Length > 0).Distinct().ToList();
            // An action with no target has no place restriction, so any listed places are
            // discarded.
            if (a.Target == "none") a.Place.Clear();
            a.PerDay = Math.Max(0, a.PerDay);
            a.PerTargetPerDay = Math.Max(0, a.PerTargetPerDay);
            a.Total = Math.Max(0, a.Total);
            // Cooldowns in days are held between 0 and 365 inclusive.
            a.Every = Math.Clamp(a.Every, 0, 365);
            a.PerTargetEvery = Math.Clamp(a.PerTargetEvery, 0, 365);
            a.Requires ??= [];
            NormalizeConditions(a.Requires);
            a.Effects ??= [];
            NormalizeEffects(a.Effects);
        }
        foreach (var t in s.Triggers)
        {
            t.When = Word(t.When,"dawn");
            t.Priority = Math.Clamp(t.Priority, -100, 100);
            t.For = Word(t.For,"each");
            t.Event = (t.Event ?? "").Trim();
            // Outcome and threshold triggers always fire per participant, whatever For was set to.
            if (t.When is "success" or "failure" or "reached" or "level") t.For = "each";
            t.Stat = StatId(t.Stat);
            t.Total = Math.Max(0, t.Total);
            t.Requires ??= [];
            NormalizeConditions(t.Requires);
            t.Effects ??= [];
            NormalizeEffects(t.Effects);
            // For per-participant, post and level triggers, except circle, success, failure and
            // reached ones, every reference to the target in conditions, nested effect conditions
            // and effects is rewritten to the actor; "both" on an effect's Who also becomes
            // "actor".
            if (t.When is not ("circle" or "success" or "failure" or "reached") &&
                (t.For == "each" || t.When is "post" or "level"))
            {
                foreach (var c in t.Requires.Concat(t.Effects.SelectMany(e => e.Requires))
                    .Where(c => c.Who == "target")) c.Who = "actor";
                foreach (var e in t.Effects)
                {
                    if (e.Who is "target" or "both") e.Who = "actor";
                    if (e.To == "target") e.To = "actor";
                    if (e.ScaleWho == "target") e.ScaleWho = "actor";
                    if (e.Circle == "target") e.Circle = "actor";
                }
            }
        }
        s.Recruiting = (s.Recruiting ?? []).Where(r => r != null).ToList();
        foreach (var r in s.Recruiting)
        {
            r.Handles = (r.Handles ?? []).Select(CleanHandle)
                .Where(h => h.Length > 0).Distinct().ToList();
            r.Text = (r.Text ?? "").Trim();
            r.Requires ??= [];
            NormalizeConditions(r.Requires);
        }
        // Victory was defaulted at 46, so it is never null here.
        var v = s.Victory;
        v.Kind = Word(v.Kind,"none");
        v.Stat = StatId(v.Stat);
        v.ParityTeam = Slug(v.ParityTeam);
        v.Text = (v.Text ?? "").Trim();
        v.Day = Math.Max(0, v.Day);
        return s;
    }

    /// <summary>
    /// Shared by every place that holds conditions, including those nested inside effects and
    /// choices.
    /// </summary>
    private static void NormalizeConditions(List<ScenarioCondition> list)
    {
        foreach (var c in list)
        {
            c.Who = Word(c.Who, "actor");
            c.Stat = StatId(c.Stat);
            // "=" and "<>" are mapped to "==" and "!=", with ">=" passed to Word as the fallback.
            c.Op = Word(c.Op, ">=") switch { "=" => "==", "<>" => "!=", var o => o };
            c.Role = Slug(c.Role);
            c.NotRole = Slug(c.NotRole);
            c.Text = (c.Text ?? "").Trim();
            c.Handle = HandleList(c.Handle);
            c.NotHandle = HandleList(c.NotHandle);
            c.EveryDays = Math.Max(0, c.EveryDays);
            c.EveryWeeks = Math.Max(0, c.EveryWeeks);
            c.FromDay = Math.Max(0, c.FromDay);
            c.FromDate = (c.FromDate ?? "").Trim();
            // Dates written as yyyy-MM-dd or yyyy-M-d are rewritten with two-digit month and day;
            // text that parses as neither format is kept, trimmed.
            if (DateOnly.TryParseExact(c.FromDate, ["yyyy-MM-dd", "yyyy-M-d"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var fromDate))
                c.FromDate = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            c.Status = (c.Status ?? "").Trim();
            c.NotStatus = (c.NotStatus ?? "").Trim();
            c.At = PlaceList(c.At);
            c.NotAt = PlaceList(c.NotAt);
            c.CanEnter = PlaceId(c.CanEnter);
            c.CannotEnter = PlaceId(c.CannotEnter);
            // Who aliases are folded after Word runs, so these comparisons see the normalized
            // word.
            if (c.Who is "someone" or "any") c.Who = "anyone";
            if (c.Who is "none" or "no_one" or "noone") c.Who = "nobody";
            // A "role" stat check with a Role or NotRole filter present is cleared, leaving the
            // check to those fields.
            if (c.Stat == "role" && (c.Role.Length > 0 || c.NotRole.Length > 0))
                c.Stat = "";
        }
    }

    private static void NormalizeEffects(List<ScenarioEffect> list)
    {
        foreach (var e in list)
        {
            // Spaces in the kind become underscores before the alias mapping below, so "give
            // status" and "give_status" reach the same branch.
            e.Kind = Word(e.Kind, "add").Replace(' ', '_');
            e.Who = Word(e.Who, "target");
            // Trend and story effects always apply to everyone.
            if (e.Kind is "trend" or "story" or "story_dates") e.Who = "everyone";
            // A set_spot whose spot is not in _personSpots, or when that set is null, applies to
            // everyone; the spot is run through PlaceId here because e.Spot itself is only
            // normalized on the next line.
            if (e.Kind == "set_spot"
                && _personSpots?.Contains(PlaceId(e.Spot)) != true) e.Who = "everyone";
            e.Spot = PlaceId(e.Spot);
            e.Stat = StatId(e.Stat);
            e.ScaleStat = StatId(e.ScaleStat);
            e.ScaleWho = Word(e.ScaleWho, "self");
            e.Role = Slug(e.Role);
            e.Event = Slug(e.Event ?? "");
            e.In = Math.Clamp(e.In, 0, 365);
            e.On = (e.On ?? "").Trim();
            e.Calendar = (e.Calendar ?? "").Trim();
            e.CalendarFor = Word(e.CalendarFor, "them");
            e.Notes = (e.Notes ?? "").Trim();
            e.Music = (e.Music ?? "").Trim().Replace('\\', '/');
            e.To = Word(e.To, "");
            e.Text = (e.Text ?? "").Trim();
            e.Title = (e.Title ?? "").Trim();
            e.Goal = (e.Goal ?? "").Trim();
            e.Status = Slug(e.Status);
            e.Icon = PersonProperty.CleanIcon(e.Icon);
            if (e.Kind is "give" or "status" or "add_status") e.Kind = "give_status";
            if (e.Kind is "take_status" or "clear_status") e.Kind = "remove_status";
            // set_spot accepts a list of places in At; every other kind keeps a single place id.
            e.At = e.Kind == "set_spot" ? PlaceList(e.At) : PlaceId(e.At);
            // This runs after At is normalized, so the "home" value is set directly and is not
            // passed through PlaceId.
            if (e.Kind is "send_home" or "go_home") { e.Kind = "move"; e.At = "home"; }
            if (e.Kind is "go" or "go_to" or "send" or "send_to"
                or "travel" or "teleport") e.Kind = "move";
            if (e.Kind is "move_home" or "move_house" or "rehome" or "new_home" or "change_home")
                e.Kind = "set_home";
            // For set_home, several words meaning the current location all become the Here
            // constant.
            if (e.Kind == "set_home" && e.At is Here or "where_they_are" or "there") e.At = Here;
            // "leave" becomes leave_circle only when Circle is non-empty; this reads Circle as
            // given, since Circle is normalized at 247.
            e.Kind = e.Kind switch
            {
                "join" => "join_circle", "release" => "release_circle",
                "leave" when e.Circle is { Length: > 0 } => "leave_circle", var k => k
            };
            // Handles may be separated by commas, semicolons or whitespace; they are cleaned,
            // empties dropped, deduplicated and joined with single commas, so "a; b a" becomes two
            // handles.
            e.Handle = string.Join(',', Regex.Split(e.Handle ?? "", "[,;\\s]+")
                .Select(CleanHandle).Where(h => h.Length > 0).Distinct());
            var circle = Word(e.Circle,"");
            // The keywords empty, actor, target and players are kept; any other circle value is
            // cleaned as a handle.
            e.Circle = circle is "" or "actor" or "target" or "players" ? circle : CleanHandle(circle);
            e.Mode = Word(e.Mode, "") switch { "passive" or "helper" => "ally", "main" => "full", var m => m };
            e.Chance = Math.Clamp(e.Chance, 0, 100);
            // Gather is a comma list whose items are trimmed, empties removed, and each passed
            // through PersonList.
            e.Gather = string.Join(',', (e.Gather ?? "")
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(PersonList));
            e.Except = (e.Except ?? []).Select(x => PersonList(x ?? ""))
                .Where(x => x.Length > 0).Distinct().ToList();
            // "once" maps to "any" and "each" to the empty string; other words are kept.
            e.Settle = Word(e.Settle, "") switch { "once" => "any", "each" => "", var s => s };
            e.Requires ??= [];
            NormalizeConditions(e.Requires);
            e.Rounds = Math.Clamp(e.Rounds, 0, DayEvent.MaxRounds);          e.Choices = SceneChoice.Tidy(e.Choices, ClipText, "", 1, RenamedKey);  // max 3
            // Choice effects and conditions are normalized recursively, so choices nested in
            // choices are reached too.
            foreach (var c in SceneChoice.All(e.Choices)) { NormalizeEffects(c.Effects); NormalizeConditions(c.Requires); }
        }
    }

    /// <summary>Carry the choices of the event effects in one spec over to
    /// the event effects of another, matching by title.  Only events that
    /// have no choices of their own receive them, and their rounds are
    /// reset.</summary>
    public static void CarryChoices(ScenarioSpec from, ScenarioSpec to)
    {
        // Only effects of kind "event" on actions and triggers are considered.
        IEnumerable<ScenarioEffect> Events(ScenarioSpec s) => s.Actions.SelectMany(f => f.Effects)
            .Concat(s.Triggers.SelectMany(t => t.Effects)).Where(e => e.Kind == "event");
        // Events from the source are keyed by title; when several share a title, the first one's
        // choices are used.
        var played = Events(from).Where(e => e.Choices.Count > 0)
            .GroupBy(e => e.Title).ToDictionary(g => g.Key, g => g.First().Choices);
        // Only target events that still have zero choices are filled, and their Rounds is reset to
        // 0; choices pass through Copy rather than being assigned directly.
        foreach (var e in Events(to).Where(e => e.Choices.Count == 0))
            if (played.TryGetValue(e.Title, out var choices)) { e.Choices = Copy(choices); e.Rounds = 0; }
    }

    /// <summary>
    /// Returns the text unchanged when within max, otherwise cuts at max and trims trailing
    /// whitespace; "abc def" with max 4 gives "abc".
    /// </summary>
    private static string ClipText(string s, int max) => s.Length <= max ? s : s[..max].TrimEnd();
}
