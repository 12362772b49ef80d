using System.Text;

namespace Brinobex.Game;

/// <summary>The storyteller: every prompt sent to a language model, in one
/// place. The engine decides what happens; the model narrates it. Building a
/// request is where a game and a storyteller meet, so it all lives together.</summary>
public static partial class Prompts
{
    /// <summary>All place lines for one turn's prompt: where they are and where
    /// they live, the other places they can go to on this map (the busy ones and
    /// home first when there are too many), then the other maps within reach of
    /// today's turns. Empty without a map or a place to be.</summary>
    public static string PlacesTurnBlock(GameState g, NpcUser u, int turnsLeft)
    {
        // Any missing link (no map, not placed on it, an unknown place or a place outside every
        // area) gives an empty block, and the callers treat that as "no places".
        if (g.Map is not { } map || !map.People.TryGetValue(u.Id, out var w)
            || map.Place(w.PlaceId) is not { } here || map.MapOf(here.Id) is not { } area)
            return "";
        var sb = new StringBuilder();
        sb.AppendLine($"WHERE YOU ARE: {here.Name}{(here.Kind.Length > 0 ? " (" + here.Kind + ")" : "")}, on {area.Name}. {HereWithLine(g, u.Id)}");
        if (map.Place(w.HomeId) is { } home)
            sb.AppendLine($"You live at {home.Name}; you wake up there every morning.");
        // The current place is left out because staying put is already the default goTo choice.
        // Places this person can't enter are never named.
        var places = area.Places.Where(p => p.Id != here.Id && GameService.CanEnter(g, u.Id, p)).ToList();
        int hidden = 0;
        if (places.Count > PlacesListed)
        {
            // Sorting on a bool, descending, puts places with someone else there, and home, ahead
            // of the rest. OrderByDescending is stable, so within each group the map's own order
            // holds.
            var keep = places.OrderByDescending(p => GameService.PeopleAt(g, p.Id).Any(id => id != u.Id)
                                                     || p.Id == w.HomeId)
                             .Take(PlacesListed).ToHashSet();
            // Computed from the set rather than as Count minus PlacesListed, so it stays right
            // even if Take returns fewer.
            hidden = places.Count - keep.Count;
            // Filters the original list through the kept set instead of using the sorted one, so
            // the listed places stay in map order. Example: 14 places and PlacesListed 10 gives 10
            // names and "and 4 quieter places".
            places = places.Where(keep.Contains).ToList();
        }
        if (places.Count > 0)
            sb.AppendLine($"OTHER PLACES ON {area.Name.ToUpperInvariant()} (EVERY TURN, say in goTo where you spend it: stay put or go to one of these, which is free and doesn't use your turn. People move around during the day, to where their plans, their friends or their mood take them; where you are when night falls is where you are for the night): {string.Join(", ", places.Select(p => p.Name))}{(hidden > 0 ? $" (and {hidden} quieter place{(hidden == 1 ? "" : "s")} on this map)" : "")}.");
        // Other maps the day could be spent on, if they can get there and know a way in.
        var elsewhere = map.Maps
            .Where(m => m.Id != area.Id && m.Places.Any(p => GameService.CanEnter(g, u.Id, p)))
            .Select(m => (m, cost: map.TravelCost(area.Id, m.Id)))
            .Where(x => x.cost is > 0 && x.cost <= Math.Max(1, turnsLeft))
            .ToList();
        int cut = 0;
        if (elsewhere.Count > MapsListed)
        {
            // The six cheapest maps stay, and the rest are only counted. Example: 9 reachable maps
            // list 6 and end with "and 3 more maps further away".
            var keep = elsewhere.OrderBy(x => x.cost).Take(MapsListed).ToHashSet();
            cut = elsewhere.Count - keep.Count;
            // Filtering through the set keeps the maps in map.Maps order, not in cost order.
            elsewhere = elsewhere.Where(keep.Contains).ToList();
        }
        if (elsewhere.Count > 0)
            sb.AppendLine("ELSEWHERE (going there is the \"travel\" action: target = the place's name; it uses the turns shown): "
                + string.Join("; ", elsewhere.Select(x => $"{x.m.Name} ({x.cost} turn{(x.cost == 1 ? "" : "s")}): {string.Join(", ", x.m.Places.Where(p => GameService.CanEnter(g, u.Id, p)).Take(5).Select(p => p.Name))}"))
                + (cut > 0 ? $"; and {cut} more map{(cut == 1 ? "" : "s")} further away" : "") + ".");
        return sb.ToString();
    }

    /// <summary>The "travel" row of the action list, when it says something
    /// (only when another map is within reach).</summary>
    public static string TravelOption(GameState g, NpcUser u, int turnsLeft)
    {
        // Asks the places block for its text and looks for the ELSEWHERE header, so the travel row
        // appears exactly when that block lists another map. Renaming that header breaks this
        // check.
        if (!PlacesTurnBlock(g, u, turnsLeft).Contains("ELSEWHERE"))
            return ""; // no map block to name targets from: show nothing rather than inventing them
        return "- \"travel\": go to a place on another map (target = the place's name). It's your turn (and more, if it costs more), and you arrive there.\n";
    }

    /// <summary>One turn's prompt block: the scenarios' moves at other places, so
    /// the player names the right place and moves on the right turn. Empty when
    /// none of them is within reach today.</summary>
    public static string MovesElsewhereBlock(GameState g, NpcUser u, int turnsLeft, int movesLeftToday)
    {
        // MovesElsewhere gets a new reader on the same state for each run it asks about.
        // WithinReach then drops moves too far away for today's turns and moves.
        var moves = GameService.MovesElsewhere(g, u.Id, run => new GameScenarioReader(g))
                               .Where(m => GameService.WithinReach(m, turnsLeft, movesLeftToday))
                               .ToList();
        if (moves.Count == 0) return "";
        var sb = new StringBuilder("SCENARIO MOVES AT OTHER PLACES (you can't make these where you are, only at the place named; going there is how you make them):\n");
        foreach (var m in moves)
        {
            var a = m.Action;
            // The where value is matched as a literal "home" or as a prefix "anywhere on ".
            // Anything else is treated as a fixed place.
            string where = m.Where == "home" ? $"At your home, {m.Place.Name}"
                         : m.Where.StartsWith("anywhere on ") ? $"Anywhere on {m.Map.Name} (e.g. {m.Place.Name})"
                         : $"At {m.Place.Name}";
            string distance = m.Cost == 0 ? "on this map, free to go to" : $"on {m.Map.Name}, {m.Cost} turn{(m.Cost == 1 ? "" : "s")} away";
            // A cost of zero means the place is on this map and going there is free, so the move
            // can be made this turn. Whether it goes in "scenario" or "scenarioFree" follows
            // UsesAction. A move on another map costs the travel now, and the move is made on the
            // next turn.
            string how = m.Cost == 0
                ? (a.UsesAction ? $"To make it THIS turn: goTo \"{m.Place.Name}\" and choose \"scenario\" with scenarioAction \"{a.Id}\"."
                                : $"To make it THIS turn: goTo \"{m.Place.Name}\" and put action \"{a.Id}\" in scenarioFree (it doesn't use your turn).")
                : $"Choose \"travel\" with target \"{m.Place.Name}\" now; there, make the move on your next turn.";
            string text = a.Description.Trim().Length > 0 ? " " + Clip(a.Description, 120) : "";
            // Names the people already there when With has any. Otherwise a target other than
            // "none" is shown only as "on someone", without naming anyone.
            sb.AppendLine($"- {where} ({distance}){(a.Critical ? " ⚠ CRITICAL" : "")}: \"{a.Id}\" ({a.Label}){(m.With is { Count: > 0 } w ? $" (with {string.Join(", ", w)}, there now)" : a.Target != "none" ? " (on someone)" : "")}:{text} {how}");
        }
        return sb.ToString();
    }

    /// <summary>Where someone's word is from, so the audience and any replies
    /// know. " (at the Cafe)", or nothing at home or where there are no places.</summary>
    public static string PostAt(GameState g, Post p, string format = " (at {0})")
    {
        // An empty PlaceId, no map, or a place id the map doesn't know all give "", so posts
        // without a place carry no suffix.
        if (p.PlaceId.Length == 0 || g.Map?.Place(p.PlaceId) is not { } place) return "";
        return string.Format(format, place.Name);
    }

    /// <summary>The "place" field a post may carry, with the places named for
    /// the model (empty when there is no public place). The public places,
    /// not the secret ones.</summary>
    public static string PostPlaceField(GameState g)
    {
        WorldMap? map = g.Map;
        // Secret places are left out of both the check and the list, so a map with only secret
        // places adds no field at all.
        if (map is null || !map.AllPlaces.Any(p => !GameService.Secret(g, p))) return "";
        return ", place (where they're posting from: one of "
               + string.Join(", ", map.AllPlaces.Where(p => !GameService.Secret(g, p)).Take(24).Select(p => p.Name))
               + "; empty if it doesn't matter)";
    }

    /// <summary>The "place" field an event may carry, with the places named for
    /// the model (empty when the game has none). With a person, only the places
    /// they know, nearest first; without one, the full map.</summary>
    public static string EventPlaceField(GameState g, string? personId = null)
    {
        WorldMap? map = g.Map;
        if (map is null || !map.AllPlaces.Any()) return "";
        return ", place (where it happens, usually where the player is: one of "
               + string.Join(", ", NearFirst(g, map, personId).Take(24).Select(p => p.Name))
               + "; anyone else there sees it, and people elsewhere on that map see something going on; empty only for something private or nowhere in particular, like a phone call)";
    }

    /// <summary>The places a person knows (all of them without a person); when
    /// there are more than a prompt lists, the one they're at comes first, then
    /// the rest of its map.</summary>
    static IEnumerable<Place> NearFirst(GameState g, WorldMap map, string? personId)
    {
        var known = map.AllPlaces.Where(p => personId is null || GameService.Knows(g, personId, p)).ToList();
        // With 24 or fewer known places, or no person with a current place, the map's own order is
        // kept. Only when the list would be cut does the nearest-first order matter.
        if (known.Count <= 24 || personId is null || !map.People.TryGetValue(personId, out var w)
            || map.Place(w.PlaceId) is not { } here || map.MapOf(here.Id) is not { } area)
            return known;
        // The current place sorts first, then the rest of its area, then everything else. Each
        // tier keeps map order because the sort is stable.
        return known.OrderByDescending(p => p.Id == here.Id).ThenByDescending(p => area.Places.Contains(p));
    }

    /// <summary>Where an event happens and who else is around: whoever else is
    /// at the place, watching, and whoever is elsewhere on its map and could
    /// get there, close enough to have seen something. Empty when the event
    /// has no place.</summary>
    public static string SceneWhere(GameState g, DayEvent s)
    {
        if (g.Map is not { } map || map.Place(s.PlaceId) is not { } place) return "";
        MapArea? area = map.MapOf(place.Id);
        // Participants and involved users are excluded, so the scene lists only people who aren't
        // taking part.
        var watchers = GameService.PeopleAt(g, place.Id)
            .Where(id => !s.ParticipantIds.Contains(id) && !s.InvolvedUserIds.Contains(id))
            .Select(id => "@" + HandleOf(g, id)).ToList();
        // A private event (phone call, meeting) is between the people in it
        // only, wherever it is: nobody else hears it and nobody comes over.
        if (s.Unseen)
            return $"WHERE IT HAPPENS: {place.Name}{(area is not null && map.Maps.Count > 1 ? $" ({area.Name})" : "")}{(place.Description.Length > 0 ? $" - {Clip(place.Description, 120)}" : "")}. Nobody else there or nearby sees this; it stays between the people in it.\n";
        // Onlookers nearby: only those who could get there, and never at a
        // private place (only its own people are there; nobody walks in).
        var nearby = area is not null && !place.Private
            ? GameService.PeopleOnMap(g, area.Id)
                .Where(id => !s.ParticipantIds.Contains(id) && !s.InvolvedUserIds.Contains(id)
                             && GameService.PlaceOf(g, id)?.Id != place.Id
                             && GameService.CanEnter(g, id, place))
                .Select(id => "@" + HandleOf(g, id)).ToList()
            : null;
        return $"WHERE IT HAPPENS: {place.Name}{(area is not null && map.Maps.Count > 1 ? $" ({area.Name})" : "")}{(place.Description.Length > 0 ? $" - {Clip(place.Description, 120)}" : "")}{(watchers.Count > 0 ? ". Also there, watching (not taking part): " + string.Join(", ", watchers) : "")}{(nearby is { Count: > 0 } ? ". Nearby on " + area!.Name + ", close enough to see that something is happening (not taking part): " + string.Join(", ", nearby) : "")}.\n";
    }

    /// <summary>Where the night ends for each of these people ("where they
    /// sleep" on flat maps), one line per place, for a model that was never
    /// told about each person's turns: who is with whom when a meeting or a
    /// call is written. Empty without a map.</summary>
    public static string NightWhereabouts(GameState g, IEnumerable<string> people)
    {
        if (g.Map is null) return "";
        // People with no whereabouts text are left out. Grouping on the text puts everyone at the
        // same place on one line, in the order each place is first met.
        var lines = people.Select(id => (id, p: Whereabouts(g, id))).Where(x => x.p.Length > 0)
                          .GroupBy(x => x.p)
                          .Select(gr => "- at " + gr.Key + ": " + string.Join(", ", gr.Select(x => "@" + HandleOf(g, x.id))))
                          .ToList();
        return lines.Count == 0 ? ""
            : "WHERE EVERYONE IS AS NIGHT FALLS (people at the same place are the likeliest to share an event. Give an event a place whenever it happens somewhere (most do): everyone else there sees it, and people elsewhere on the same map see from a distance that something is happening. Leave it empty only for something private or nowhere in particular, like a phone call):\n"
              + string.Join("\n", lines) + "\n";
    }

    /// <summary>The part of someone's properties the storyteller may edit
    /// (neither fixed nor hidden): the numbers update/remove in propertyChanges
    /// point at count these only.</summary>
    internal static List<PersonProperty> Editable(IEnumerable<PersonProperty> list)
        => list.Where(p => !p.Locked && !p.Hidden).ToList();

    /// <summary>Everything true about one person, the editable part numbered so
    /// the storyteller's update/remove points at the right one; fixed things
    /// are noted as such (true for as long as they're true, never removed).</summary>
    internal static string PropertyList(GameState g, string id)
    {
        var all = g.PropertiesOf(id);
        // Numbering starts at 1 and counts only editable properties, matching Editable, so the
        // update/remove numbers the storyteller sends must index into that same filtered list.
        var editable = string.Join("; ", Editable(all).Select((p, i) => $"{i + 1}. {p.Text}{(p.Fades ? " (wearing off)" : "")}"));
        // Locked properties are shown even when hidden, but they are never numbered, so they can't
        // be edited through the list.
        var fixedPart = string.Join("; ", all.Where(p => p.Locked).Select(p => p.Text));
        // If nothing is fixed, only the numbered part is returned. If nothing is editable, it
        // reads "and, fixed: ..." on its own.
        return fixedPart.Length == 0 ? editable : (editable.Length > 0 ? editable + "; " : "") + "and, fixed: " + fixedPart;
    }

    /// <summary>Everything about one person that one viewer knows: what's
    /// public or what they were seen doing.</summary>
    internal static string KnownAbout(GameState g, string viewerId, string id)
        => string.Join("; ", g.PropertiesOf(id).Where(p => p.Public || p.KnownBy.Contains(viewerId)).Select(p => p.Text));

    /// <summary>A player's own state, one prompt's worth.</summary>
    public static string OwnPropertiesBlock(GameState g, string id)
    {
        string list = PropertyList(g, id);
        return list.Length == 0 ? ""
            : "WHAT'S TRUE ABOUT YOU RIGHT NOW (it shapes what you can do and how you feel; act like it): " + list + "\n";
    }

    /// <summary>What one viewer knows is true of each of these people: what's
    /// public or what they were there for, one line per person.</summary>
    public static string KnownPropertiesBlock(GameState g, NpcUser viewer, IEnumerable<string> others)
    {
        var sb = new StringBuilder();
        // Distinct keeps someone named twice to one line, and the viewer is skipped because their
        // own state comes from OwnPropertiesBlock.
        foreach (string id in others.Distinct().Where(id => id != viewer.Id))
        {
            string known = KnownAbout(g, viewer.Id, id);
            if (known.Length > 0)
                sb.AppendLine($"What you know is true about @{HandleOf(g, id)} right now (you saw it): {known}");
        }
        return sb.ToString();
    }

    /// <summary>Property changes a review of one person's own day may record,
    /// with their current list and what to keep in mind (tracking off: the
    /// empty block).</summary>
    internal static string ReviewPropertiesBlock(GameState g, string ownerId, string who)
    {
        if (!g.TrackProperties) return "";
        string list = PropertyList(g, ownerId);
        // With tracking on, the rule line is always returned, even when the list is empty, so the
        // review can still record new properties.
        return (list.Length > 0 ? $"WHAT'S TRUE ABOUT {who} NOW: {list}\n" : "")
             + $"Also {PropertyRule} Only about {who} (handle {HandleOf(g, ownerId)}), and only from what really happened today.\n";
    }

    /// <summary>What everyone may know about the scenarios in this world, for
    /// any prompt that will mention them: the rules, how it's won, each public
    /// stat's ranking and each public pair stat's standings, the known roles,
    /// who is out and the latest public log, so a question or a post is
    /// answerable straight from what's shown. Empty without a started scenario.</summary>
    public static string ScenarioPublicBlock(GameState g)
    {
        var sb = new StringBuilder();
        foreach (var run in g.Scenarios.Where(r => r.Started))
        {
            var spec = run.Spec;
            sb.AppendLine($"SCENARIO \"{spec.Name}\" (special rules everyone in this world plays by{(run.Over ? "; it's over: " + (run.WinnerName.Length > 0 ? run.WinnerName + " won" : "nobody won") : "")}): {Clip(spec.Rules, 600)}");
            // Background notes for the storyteller only.
            if (spec.Notes.Length > 0)
                sb.AppendLine($"  HOW THINGS WORK HERE (background for you, the storyteller: never quote it, never treat it as news): {Clip(spec.Notes, 1000)}");
            // How it's won and how people are out, only while it's being
            // played: once it's over, repeating it keeps every prompt on a
            // game that's done.
            if (!run.Over && ScenarioExplainer.Stakes(spec) is { Count: > 0 } stakes)
                sb.AppendLine("  HOW IT'S WON AND HOW PEOPLE ARE OUT (exactly as the game plays it): " + Clip(string.Join(" | ", stakes), 700));
            foreach (var stat in spec.Stats.Where(s => s.Visibility == "public" && !s.Pair))
                sb.AppendLine($"  {stat.Name}: " + string.Join(", ", run.Living.Where(p => ScenarioEngine.Listed(run, "", p.Id)).OrderByDescending(p => p.Stat(stat.Id)).Take(10).Select(p => $"@{p.Handle} {p.Stat(stat.Id)}")));
            // The public pair stats: standings between people, spelled out
            // ("X to Y") so a Question or a post can answer from what's shown.
            foreach (var stat in spec.Stats.Where(s => s.Visibility == "public" && s.Pair))
            {
                string pairs = ScenarioEngine.PairSummary(run, stat, 10);
                if (pairs is { Length: > 0 })
                    sb.AppendLine($"  {stat.Name} (between people): {pairs}");
            }
            // A public role is shown only if RoleOf still resolves, which guards the
            // null-forgiving access in the line below.
            var published = run.People.Values.Where(p => run.PublicRoles.Contains(p.Id) && run.RoleOf(p.Id) is not null).ToList();
            if (published.Count > 0)
                sb.AppendLine("  Known roles: " + string.Join(", ", published.Select(p => $"@{p.Handle} {run.RoleOf(p.Id)!.Name}")));
            var outs = run.People.Values.Where(p => p.Out).ToList();
            if (outs.Count > 0)
                sb.AppendLine("  Out: " + string.Join("; ", outs.Select(p => Clip(p.OutReason, 70))));
            // The latest public facts from the rules mid-action: settled things
            // (the act, the badge) every player sees, so the storyteller
            // doesn't restate or contradict them. Moves get their own line
            // below: excluded here so they don't crowd the settled facts out.
            var settled = run.Log.Where(l => l.Public && !l.Move).TakeLast(10).ToList();
            if (settled.Count > 0)
                sb.AppendLine("  SETTLED SO FAR (what the rules have decided: facts everyone knows, whatever anyone said or did since): " + string.Join(" | ", settled.Select(l => $"day {l.Day}: {Clip(l.Text, 140)}")));
            // Today's latest public moves, apart from the settled facts above.
            var today = run.Log.Where(l => l.Public && l.Move && l.Day == g.Day).TakeLast(4).ToList();
            if (today.Count > 0)
                sb.AppendLine("  Today's latest moves: " + string.Join(" | ", today.Select(l => Clip(l.Text, 90))));
            // Once a run is over, the secret-role warning is skipped, but everything above is
            // still printed for it.
            if (run.Over) continue;
            // While it runs, secret roles stay secret in anything public.
            if (spec.Roles.Any(r => r.Secret))
                sb.AppendLine("  Who holds a secret role is unknown unless revealed above: never reveal, guess as fact or hint at it in anything public (posts, goals, news).");
        }
        return sb.ToString();
    }
}
