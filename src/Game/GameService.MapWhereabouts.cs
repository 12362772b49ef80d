using Microsoft.Extensions.Logging;
using Brinobex.Game.Packs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinobex.Game;

public partial class GameService
{
    // ---------------- the world map ----------------
    // Towns and rooms (WorldMap.cs): where people are spread over the map, who can go where, and
    // what travel costs in actions. A world without a map is served as it always was.

    internal static Place StationOf(GameState g, string id)
    {
        // People not located on the map, and who haven't left, stand at today's side place; anyone
        // located, or unknown, gets null here.
        if (g.Map != null && !Located(g, id) && g.Users.TryGetValue(id, out var u) && !u.Left)
            return SidePlaceToday(g, id);
        return null;
    }

    /// <summary>Where a character is on today's map, or null when they're nowhere on it.</summary>
    internal static string MeetingPlaceId(GameState g, string id)
        => g.Map == null ? null
            : !Located(g, id) ? StationOf(g, id)?.Id
            : g.Map.People.TryGetValue(id, out var at) ? at.PlaceId : null;

    internal static Place PlaceOf(GameState g, string id)
        => WhereOf(g, id) is { } w ? g.Map.Place(w.PlaceId) : null;

    /// <summary>Everyone currently at a place, whoever they are.</summary>
    internal static List<string> PeopleAt(GameState g, string placeId)
        => g.Map == null || placeId.Length == 0 ? [] :
            g.Map.People.Where(kv => kv.Value.PlaceId == placeId && Located(g, kv.Key))
                .Select(kv => kv.Key).ToList();

    /// <summary>Anyone else at this character's place today: the rest of the cast, plus the
    /// side characters there today.</summary>
    internal static List<string> HereWith(GameState g, string id)
    {
        // A person whose recorded place no longer exists on the map is with no one, rather than
        // with others holding the same stale id.
        if (g.Map == null || !g.Map.People.TryGetValue(id, out var at) || g.Map.Place(at.PlaceId) == null)
            return [];
        return PeopleAt(g, at.PlaceId).Where(x => x != id)
            .Concat(SideCharactersAt(g, at.PlaceId)).ToList();
    }

    /// <summary>Everyone out on a map today, whatever their place.</summary>
    internal static List<string> PeopleOnMap(GameState g, string mapId)
    {
        var map = g.Map?.Area(mapId);
        if (map == null) return [];
        var ids = map.Places.Select(p => p.Id).ToHashSet();
        return g.Map.People.Where(kv => ids.Contains(kv.Value.PlaceId) && Located(g, kv.Key))
            .Select(kv => kv.Key).ToList();
    }

    /// <summary>Everyone whose home wasn't given yet takes the one the story gives them, if any.</summary>
    internal static void PlaceEveryone(GameState g)
    {
        if (g.Map == null) return;
        foreach (var id in g.Players.Values.Where(p => !p.Left).Select(p => p.Id)
                     .Concat(g.MainCharacters.Select(u => u.Id)).ToList())
        {
            var w = WhereOf(g, id);
            if (w is { HomeGiven: false } && GivenHome(g, id) is { } gh)
            {
                w.HomeId = gh.Id;
                w.HomeGiven = true;
            }
        }
    }

    static void Rehome(GameState g, string id, Whereabouts w)
    {
        // the given home when the person has one, else a home they can enter, else any home
        if (GivenHome(g, id) is { } home)
        {
            w.HomeId = home.Id;
            w.HomeGiven = true;
            return;
        }
        var homes = g.Map.Homes;
        var places = homes.Where(p => CanEnter(g, id, p)).ToList();
        // Only when at least one home is enterable does the choice narrow to those; if none is,
        // any home is picked rather than leaving the person homeless.
        if (places is [{ } _, ..]) homes = places;
        // An empty HomeId means no home on the map, and HomeGiven stays false so a later story
        // home can still replace it.
        w.HomeId = homes.Count == 0 ? "" : homes[StableIndex(id, homes.Count)].Id;
        w.HomeGiven = false;
    }

    /// <summary>The home a person is given: one a story set, the pack's home for their handle,
    /// or the home a running scenario's role names.</summary>
    static Place GivenHome(GameState g, string id)
    {
        var map = g.Map!;
        // A home a story set wins over a pack or scenario home, but only while that place still
        // exists on the map.
        if (map.StoryHomes.TryGetValue(id, out var kept) && map.Place(kept) is { } rehome) return rehome;
        var handle = g.PlayerById(id)?.Handle ?? g.Users.GetValueOrDefault(id)?.Handle ?? "";
        if (g.Pack is { } pack && handle.Length > 0)
            foreach (var (name, home) in pack.Homes)
                if (SameHandle(PackHandle(g, name), handle) && HomeAt(map, home, id) is { } named)
                    return named;
        // or the home a scenario role names
        foreach (var run in g.Scenarios)
            if (run.RoleOf(id) is { Home: { Length: > 0 } home} role)
                if ((NamedPlace(g, role.Home) ?? HomeAt(map, role.Home, id)) is { } at)
                    return at;
        return null;
    }

    /// <summary>The map place a scenario's word names: where a running story has that spot now,
    /// a scenario place by its id or name, or else any place on the map by that word.</summary>
    internal static Place NamedPlace(GameState g, string where)
    {
        var map = g.Map;
        if (map == null || string.IsNullOrWhiteSpace(where)) return null;
        var slug = ScenarioEngine.PlaceId(where);
        // a running story's spot is wherever the story has put it now
        if (g.Scenarios.FirstOrDefault(r => !r.Over && r.Spec.Spots.Any(s => s.Id == slug)) is { } running)
        {
            var now = running.PlaceNow(slug);
            // "!" or an empty spot means the story has the spot nowhere on the map now, and a spot
            // still at its own id isn't placed yet; both give null rather than a same-named map
            // place. Otherwise the lookup recurses on where the story has moved it.
            return now is not ("!" or "") and not null && now != slug ? NamedPlace(g, now) : null;
        }
        foreach (var place in g.Scenarios.SelectMany(r => r.Spec.Places).Where(p => p.Id == slug))
            if ((map.FindPlace(place.Id) ?? map.FindPlace(place.Name)) is { } found) return found;
        return map.FindPlace(where);
    }

    /// <summary>Whether someone is at the place a word names; null when the world has no map,
    /// false when they're nowhere on it.</summary>
    internal static bool? IsAtNamed(GameState g, string id, string where)
    {
        var map = g.Map;
        if (map == null) return null;
        if (!map.People.TryGetValue(id, out var w) || map.Place(w.PlaceId) == null) return false;
        return PlaceFits(g, w.PlaceId, w.HomeId, where);
    }

    /// <summary>The real map place a place description means: the place by that word, or else
    /// a home on the map by that name (picked the same for the same someone every time).</summary>
    static Place HomeAt(WorldMap map, string where, string id)
    {
        if (map.FindPlace(where) is { } direct) return direct;
        if (map.FindMap(where) is not { } area || area.Places.Count == 0) return null;
        var inside = area.Places.Where(p => p.Home).ToList();
        // Within a named map area, homes are picked stably per person; an area without homes falls
        // back to its first place.
        return inside.Count > 0 ? inside[StableIndex(id, inside.Count)] : area.Places[0];
    }

    /// <summary>
    /// Deterministic 32-bit FNV-1a hash of the id, so the same person always lands on the same home
    /// across saves and restarts; string.GetHashCode is randomized per process and would reshuffle
    /// homes. Count is floored at 1 so a zero count can't divide by zero.
    /// </summary>
    static int StableIndex(string id, int count)
    {
        uint h = 2166136261;
        // Unchecked uint arithmetic wraps on overflow, which the hash relies on; each UTF-16 char
        // is mixed in whole, not byte by byte.
        foreach (var c in id) h = (h ^ c) * 16777619u;
        return (int)(h % (uint)Math.Max(1, count));
    }

    /// <summary>A new day wakes everyone back at home, or where they may be when home is shut to them.</summary>
    internal static void WakeUpAtHome(GameState g)
    {
        if (g.Map == null) return;
        // Homes handed out by the story are settled first, so the wake-up below uses them.
        PlaceEveryone(g);
        foreach (var (id, w) in g.Map.People)
            if (g.Map.Place(w.HomeId) is { } home)
            {
                // With no access rules at all and an open home on an open map, the home is taken
                // without asking CanEnter. Otherwise someone shut out goes to a fallback place,
                // and stays put when there's none.
                w.PlaceId = g.Map.Access.Count == 0 && !home.Locked && !OnLockedMap(g, home) ? home.Id
                    : CanEnter(g, id, home) ? home.Id
                    : FallbackPlace(g, id)?.Id ?? w.PlaceId;
            }
    }

    /// <summary>Gives the people a scenario command names a home: where they are now ("here"),
    /// or the place it names. They keep it, and hear of it when it's new to them.</summary>
    internal static void StoryHome(GameState g, ScenarioCommand c)
    {
        var map = g.Map;
        if (map == null) return;
        var people = c.Subjects.ToList();
        foreach (var handle in c.Title.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (NamedPerson(g, handle.TrimStart('@')) is { } named) people.Add(named);
        foreach (var id in people.Distinct().Where(id => StillInWorld(g, id)))
        {
            var whence = c.At is "here"
                ? Located(g, id) ? PlaceOf(g, id) : StationOf(g, id)
                : NamedPlace(g, c.At) ?? HomeAt(map, c.At, id);
            if (whence is not { } place) continue;
            // The old given home is read before StoryHomes is overwritten, so the notice below
            // only goes out when the home actually changes.
            var moving = GivenHome(g, id);
            map.StoryHomes[id] = place.Id;
            // Only located people get their whereabouts updated now; others pick up the new home
            // from StoryHomes through GivenHome.
            if (Located(g, id) && WhereOf(g, id) is { } w) { w.HomeId = place.Id; w.HomeGiven = true; }
            if (moving?.Id != place.Id)
            {
                var area = map.MapOf(place.Id);
                var where = place.Name + (area != null && map.Maps.Count > 1 ? " (" + area.Name + ")" : "");
                var why = c.Text.Trim().Length > 0 ? " (" + Prompts.Clip(c.Text.Trim(), MaxJournal) + ")" : "";
                if (g.PlayerById(id) is { } soul)
                    soul.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, Text = $"🏠 You live at {where} now{why}." });
                else if (g.Users.TryGetValue(id, out var u))
                    Remember(u, $"Day {g.Day}: I live at {where} now{why}.", 200);
            }
        }
    }

    static string NamedPerson(GameState g, string handle)
        => handle.Length > 0
            ? PlayedBy(g, handle)?.Id
              ?? g.Players.Values.FirstOrDefault(p => SameHandle(p.Handle, handle))?.Id
              ?? PackUser(g, handle)?.Id
            : null;

    /// <summary>What it costs someone to go to `to` from the map they're on (WorldMap.TravelCost).
    /// Null when there's no map, they're nowhere on it, or there's no way there.</summary>
    internal static int? MoveCost(GameState g, string id, Place to)
        => g.Map is { } map && WhereOf(g, id) is { } w
            ? map.TravelCost(map.MapOf(w.PlaceId)?.Id, map.MapOf(to.Id)?.Id) : null;

    /// <summary>Puts someone at a place; a move onto another map goes into the chronicle and,
    /// for a character, into what they remember.</summary>
    internal static void MoveTo(GameState g, string id, Place to, string why = null)
    {
        // Moving to where someone already is does nothing, so no chronicle line or memory is made.
        if (g.Map is not { } map || WhereOf(g, id) is not { } w || w.PlaceId == to.Id) return;
        var from = map.MapOf(w.PlaceId);
        var toMap = map.MapOf(to.Id);
        w.PlaceId = to.Id;
        // Only a move onto another map is chronicled or remembered; moves within one map leave no
        // trace.
        if (from != toMap && toMap != null)
        {
            ChronicleMove(g, id, to, toMap, why);
            if (g.Users.TryGetValue(id, out var u))
                Remember(u, $"Day {g.Day}: I went to {to.Name} ({toMap.Name}).", BioLength);
        }
    }

    /// <summary>A day's travel in the chronicle: one line per person and day, naming each leg.</summary>
    static void ChronicleMove(GameState g, string id, Place to, MapArea toMap, string why)
    {
        // A secret destination hides both the place name and the reason, leaving only the map's
        // name.
        var inStory = Secret(g, to);
        // a secret place stays out of the chronicle, and so does the reason for going there
        var where = inStory ? "somewhere on " + toMap.Name : $"to {to.Name} ({toMap.Name})";
        var reason = why is { Length: > 0 } w && !inStory ? w.Trim() : "";
        var key = "move:" + id;
        // One chronicle entry per person per day, found by its "move:" key; later moves that day
        // extend its legs instead of adding a line.
        if (g.Chronicle.LastOrDefault(e => e.Day == g.Day && e.Key == key) is not { } open)
        {
            Chronicle(g, $"@{Prompts.HandleOf(g, id)} went {where}{(reason.Length > 0 ? ": " + reason : "")}.");
            // Chronicle appends the new entry last, so [^1] is the entry just written and takes
            // the key that later moves look up.
            g.Chronicle[^1].Key = key;
            open = g.Chronicle[^1];
            open.Legs.Add(new MoveLeg { Where = where, Why = reason });
        }
        else
        {
            // a stop passed through without a reason gives way to the next one
            if (open.Legs.Count > 1 && open.Legs[^1].Why.Length == 0) open.Legs.RemoveAt(open.Legs.Count - 1);
            open.Legs.Add(new MoveLeg { Where = where, Why = reason });
            // The rebuilt line is clipped to 300 characters, so a day of many legs may lose its
            // tail in the text while Legs keeps them all.
            open.Text = Prompts.Clip("@" + Prompts.HandleOf(g, id) + " went " + Leg(open.Legs[0])
                + string.Concat(open.Legs.Skip(1).Select(l => ", and later " + Leg(l)))
                + ".", 300);
        }

        // One leg as the line reads it: where, and why when there's a reason.
        static string Leg(MoveLeg l) => l.Where + (l.Why.Length > 0 ? ": " + l.Why : "");
    }

    /// <summary>The player goes to a place, spending the actions the trip takes. Null when they
    /// went, else why not.</summary>
    public string GoTo(string placeId)
    {
        Player player;
        int cost;
        lock (Sync)
        {
            var g = State;
            if (g is null || g.Map is not { } map || CurrentPlayer is not { Left: false } me)
                return "There's nowhere to go in this world.";
            player = me;
            if (map.Place(placeId) is not { } place || !CanEnter(g, me.Id, place))
                return "That place isn't on the map.";
            if (AnyEventPending(g) || player.ReadyForNight)
                return "Night has fallen: you can move again in the morning.";
            if (MoveCost(g, me.Id, place) is { } c) cost = c;
            else return "There's no way to " + place.Name + " from here.";
            // A free trip is always allowed, even with no actions left; the remaining count is
            // floored at 0 in the message because ActionsToday can exceed the daily allowance.
            if (cost > 0 && cost > State.ActionsPerDay - player.ActionsToday)
                return $"Going to {place.Name} takes {cost} action{(cost == 1 ? "" : "s")}, and you have {Math.Max(0, State.ActionsPerDay - player.ActionsToday)} left today.";
            MoveTo(g, me.Id, place);
            player.ActionsToday += cost;
        }
        // AfterAction runs outside the lock; a free move only saves and notifies, without spending
        // an action.
        if (cost > 0) AfterAction(player); else { SaveQuietly(); Notify(); }
        return null;
    }

    /// <summary>A character goes to the place a word names, but only where getting there
    /// costs nothing.</summary>
    internal static void CharacterGoesTo(GameState g, NpcUser u, string where)
    {
        if (g.Map is not { } map || string.IsNullOrWhiteSpace(where)
            || map.FindPlace(where) is not { } place || !CanEnter(g, u.Id, place)) return;
        // Characters only drift to places reachable at no cost here; paid trips go through
        // CharacterTravels.
        if (MoveCost(g, u.Id, place) is 0) MoveTo(g, u.Id, place);
    }

    /// <summary>A character travels to a place, paying for the trip in turns; true only when
    /// turns were spent on it, false when the place can't be reached or the turns left don't
    /// cover it.</summary>
    internal bool CharacterTravels(GameState g, NpcUser u, string where)
    {
        if (g.Map is not { } map || map.FindPlace(where) is not { } place || !CanEnter(g, u.Id, place)
            || MoveCost(g, u.Id, place) is not { } steps) return false;
        // A trip that costs nothing still moves the character, but returns false because no turns
        // were spent, so callers don't count it as the turn's action.
        if (steps == 0) { MoveTo(g, u.Id, place); return false; }        // free to reach; no turns spent
        // The first step of a trip is free, so a cost of 3 takes 2 turns; this differs from
        // players, who pay the full cost in actions.
        var hours = steps - 1;
        if (hours > TurnsLeft(g, u)) return false;
        u.TurnsUsed += hours;
        MoveTo(g, u.Id, place);
        return true;
    }

    /// <summary>Where the player is, their home, and the maps they can go to.</summary>
    public WhereView MyWhereabouts()
    {
        lock (Sync) { if (State is not { } g || g.Map is not { } map) return null;
        var id = PlayerId;
        var w = id is { } ? WhereOf(g, id) : null;
        var here = map.Place(w?.PlaceId);
        var hereMap = map.MapOf(here?.Id);
        var everyone = w == null;
        // Each map as the player sees it from here: what it costs to get there, and who is at
        // each of its places (apart from the player).
        MapView LeadsTo(MapArea area) => new(area, map.TravelCost(hereMap?.Id, area.Id),
            area.Places.Select(p => new PlaceView(p, p.Id == here?.Id, p.Id == w?.HomeId,
                PeopleAt(g, p.Id).Concat(SideCharactersAt(g, p.Id)).Where(x => x != id).Distinct()
                    .Select(x => (x, g.PlayerById(x)?.Handle ?? g.Users.GetValueOrDefault(x)?.Handle ?? x,
                        g.PlayerById(x)?.Name ?? g.Users.GetValueOrDefault(x)?.Name ?? x)).ToList())).ToList());
        // Maps with a single place are hidden unless that place is secret.
        var maps = map.Maps.Select(LeadsTo).Where(v => v.Places.Count > 1 || v.Places.Any(p => Secret(g, p.Place))).ToList();
        var me = id is { } ? g.PlayerById(id) : null;
        var actions = me is { } ? Math.Max(0, g.ActionsPerDay - me.ActionsToday) : 0;
        return new WhereView(here, hereMap, map.Place(w?.HomeId), maps, actions, me is { Left: false, ReadyForNight: false } && !AnyEventPending(g));
        } }

    /// <summary>Whether someone may enter a place; true when there's no game or no one to ask about.</summary>
    public bool CanEnterFor(string id, Place place) { lock (Sync) { return State is not { } g || id == null || CanEnter(g, id, place); } }

    /// <summary>The latest posts made anywhere on the player's map.</summary>
    public List<Post> Nearby(int max = 200)
    {
        HashSet<string> ids;
        lock (Sync) { if (State is not { } g || g.Map is not { } map || PlayerId is not { } id || PlaceOf(g, id) is not { } place || map.MapOf(place.Id) is not { } area)
            return [];
        ids = area.Places.Select(p => p.Id).ToHashSet(); }
        // Three times the wanted count is taken from the timeline before filtering by place, so a
        // map with few posts among many may return fewer than max.
        return Timeline(max * 3).Where(p => ids.Contains(p.PlaceId)).Take(max).ToList();
    }

    /// <summary>Stamps a post with where its author is, unless that place is secret.</summary>
    internal static Post TagPost(GameState g, Post p)
    {
        // A post from a secret place gets no place tag, so it stays out of Nearby and doesn't give
        // the place away.
        if (PlaceOf(g, p.AuthorId) is { } a && !Secret(g, a)) p.PlaceId = a.Id;
        return p;
    }

    /// <summary>Everyone at a scene's place sees it: characters remember it, players get a notice.
    /// Others on the same map see something going on, and who was in it only when distant
    /// witnesses may see that.</summary>
    internal static void WitnessScene(GameState g, DayEvent s)
    {
        if (s.Unseen || g.Map is not { } map || map.Place(s.PlaceId) is not { } place) return;
        var what = s.Outcome ?? s.Outcomes.Values.Select(o => o.Text).FirstOrDefault(t => t.Length > 0) ?? "";
        var people = (s.ParticipantIds.Count > 0 ? s.ParticipantIds : s.InvolvedUserIds)
            .Select(id => g.PlayerById(id)?.Handle ?? g.Users.GetValueOrDefault(id)?.Handle ?? id).ToList();
        var how = string.Join(", ", people);
        var title = Prompts.Clip(s.Title, 60);
        // those at the place see who was involved
        foreach (var id in PeopleAt(g, place.Id).Where(x => x != s.OrganizerId))
        {
            // Players are only notified the first time they witness a scene; characters remember
            // it each time this runs.
            var first = !s.Witnesses.ContainsKey(id);
            s.Witnesses[id] = true;
            if (g.Users.TryGetValue(id, out var u))
                Remember(u, $"Day {s.Day}, at {place.Name}, I saw {(how.Length > 0 ? how : "something happen")}: '{title}'. {Prompts.Clip(what, BioLength)}".TrimEnd(), RepostCommentMax);
            else if (first && g.PlayerById(id) is { } p)
                SeenNotice(g, s, p, SeenText(place, people));
        }
        // A private place's scene isn't seen from elsewhere on the map. Anyone counted at the place
        // itself is skipped here, so they stay up close (true).
        if (place.Private || map.MapOf(place.Id) is not { } area) return;
        foreach (var id in PeopleOnMap(g, area.Id).Where(x => x != s.OrganizerId && !s.Witnesses.GetValueOrDefault(x)))
        {
            var first = !s.Witnesses.ContainsKey(id);
            s.Witnesses[id] = false;   // on the same map, but not up close
            // The watcher's own place is named only when it isn't secret, otherwise just the map.
            var heard = PlaceOf(g, id) is { } hp && !Secret(g, hp) ? hp.Name : area.Name;
            if (!g.Users.TryGetValue(id, out var u)) { if (first && g.PlayerById(id) is { } p) SeenNotice(g, s, p, SeenText(place, g.DistantWitnessesSeeWho ? people : [])); continue; }
            Remember(u, g.DistantWitnessesSeeWho
                ? $"Day {s.Day}, from {heard} I could see something going on at {place.Name}: {(how.Length > 0 ? how + ", " : "")}'{title}'. I didn't see how it ended."
                : $"Day {s.Day}, from {heard} I could see something going on at {place.Name}. I was too far away to make out who, or what it was.", 220);
        }
    }

    /// <summary>A player's notice of a scene they saw, linking to it.</summary>
    static void SeenNotice(GameState g, DayEvent s, Player p, string text)
        => p.Notices.Add(new Notice { Day = s.Day, Kind = NoticeKind.Event, Link = SeenLink(s), Text = text });

    /// <summary>Who was seen there, in the watcher's words.</summary>
    internal static string SeenText(Place place, List<string> people) => people.Count switch
    {
        0 => $"👀 You saw something at {place.Name}",
        1 => $"👀 You saw something at {place.Name} involving {people[0]}",
        _ => $"👀 You saw something at {place.Name} between {string.Join(", ", people.Take(people.Count - 1))} and {people[^1]}",
    };

    /// <summary>The link to a seen scene.</summary>
    internal static string SeenLink(DayEvent s) => $"/seen/{s.Day}#scene-{s.Id}";

    internal static string SeenTitle(GameState g, DayEvent s, bool close)
        => close || g.DistantWitnessesSeeWho ? s.Title : "Something going on";

    /// <summary>Each player still in the game gets one notice for the night of the scenes they saw
    /// and have no notice of yet, naming up to three of them.</summary>
    internal static void NightRoundup(GameState g)
    {
        foreach (var p in g.Players.Values.Where(p => !p.Left))
        {
            // Scenes already linked in a notice are skipped, so each scene is rounded up at most
            // once per player.
            var missed = g.Scenes.Where(s => s.Witnesses.ContainsKey(p.Id)).ToList()
                .Where(s => !p.Notices.Any(n => n.Link == SeenLink(s))).ToList();
            if (missed.Count == 0) continue;
            var gone = string.Join("; ", missed.Take(3).Select(s =>
                Prompts.Clip(SeenTitle(g, s, s.Witnesses[p.Id]), 50) + AtPlace(g, s) + (s.Witnesses[p.Id] ? "" : " (from a distance)")));
            p.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Event, Link = $"/seen/{g.Day}",
                Text = $"👀 Last night you saw {(missed.Count == 1 ? "something" : $"{missed.Count} things")} happen: {gone}{(missed.Count > 3 ? "…" : "")}" });
        }
    }
}
