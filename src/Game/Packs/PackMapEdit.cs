
namespace Brinobex.Game.Packs;

/// <summary>
/// The Packs editor's small rules, kept out of the pages so they can be tested: a pack's Map
/// comes straight from the file, so a page must make sure it exists (Prepare), tidy it away
/// when it's empty (BeforeSave), and check what a writer has written so far (Issues).
/// </summary>
public static class PackMapEdit
{
    /// <summary>Make sure the editor can work with the pack: a Map exists, every beat's
    /// morning note and day event exist. Missing ones are created empty.</summary>
    public static void Prepare(SettingPack p)
    {
        foreach (PackBeat b in p.Beats)
        {
            b.Post ??= new PackPost();
            b.Event ??= new PackEvent();
        }
        p.Map ??= new WorldMap();
    }

    /// <summary>On save: a morning note with no text and a day event with no description
    /// carry nothing, so they're removed rather than written as empty objects in the file.</summary>
    public static void BeforeSave(SettingPack p)
    {
        foreach (PackBeat b in p.Beats)
        {
            if (b.Post is { Text.Length: 0 }) b.Post = null;
            if (b.Event is { Description.Length: 0 }) b.Event = null;
        }
        // A map nobody added anything to is left out of the pack altogether.
        if (p.Map is { Maps.Count: 0 }) p.Map = null;
    }

    /// <summary>The id a map is known by outside its file: its own Id, else its name
    /// (ScenarioEngine.Slug of either).</summary>
    public static string IdOf(MapArea m) => ScenarioEngine.Slug(m.Id.Length > 0 ? m.Id : m.Name);
    public static string IdOf(Place p) => ScenarioEngine.Slug(p.Id.Length > 0 ? p.Id : p.Name);

    /// <summary>An id none of the taken ones has: the given one (the fallback when it's empty),
    /// else with _2, _3 and so on appended.</summary>
    private static string Unique(string id, IEnumerable<string> taken, string fallback)
    {
        // Taken ids are copied once into a set so each candidate check is a lookup; an empty taken
        // list returns the id, or the fallback, unchanged.
        HashSet<string> have = taken.ToHashSet();
        if (id.Length == 0) id = fallback;
        string candidate = id;
        // The suffix is added to the base id each time, so "hall" taken with "hall_2" taken gives
        // "hall_3", never "hall_2_2".
        for (int n = 2; have.Contains(candidate); n++) candidate = $"{id}_{n}";
        return candidate;
    }

    public static MapArea AddMap(WorldMap map)
    {
        MapArea m = new();
        map.Maps.Add(m);
        return m;
    }

    public static Place AddPlace(MapArea m)
    {
        Place p = new();
        m.Places.Add(p);
        return p;
    }

    /// <summary>Setting a map's name also fills its id from it while it has none (the id can
    /// still be changed after by hand).</summary>
    public static void SetMapName(WorldMap map, MapArea m, string name)
    {
        m.Name = (name ?? "").Trim();
        if (m.Id.Length == 0 && m.Name.Length > 0)
            m.Id = Unique(ScenarioEngine.Slug(m.Name), map.Maps.Where(x => x != m).Select(IdOf), "map");
    }

    public static void SetPlaceName(WorldMap map, Place p, string name)
    {
        p.Name = (name ?? "").Trim();
        if (p.Id.Length == 0 && p.Name.Length > 0)
            p.Id = Unique(ScenarioEngine.Slug(p.Name), map.AllPlaces.Where(x => x != p).Select(IdOf), "place");
    }

    /// <summary>Changing a map's id: every link that named it before is pointed at the new id,
    /// and so is a start map that names it. Returns the id the map goes by afterwards (its
    /// name's when the text gives none).</summary>
    public static string SetMapId(SettingPack pack, MapArea m, string id)
    {
        WorldMap map = pack.Map!;
        string old = IdOf(m);
        string slug = ScenarioEngine.Slug(id);
        // An id that slugs to nothing is cleared, so the map falls back to its name's slug rather
        // than getting "map".
        m.Id = slug.Length == 0 ? "" : Unique(slug, map.Maps.Where(x => x != m).Select(IdOf), "map");
        string now = IdOf(m);
        // A map with no id and no name had nothing pointing at it, and an unchanged id needs no
        // renaming, so links are left alone in both cases.
        if (old.Length == 0 || old == now) return now;
        foreach (MapLink l in map.Links)
        {
            if (Same(l.From, old)) l.From = now;
            if (Same(l.To, old)) l.To = now;
        }
        if (Same(map.Start, old)) map.Start = now;
        // A home that named this map follows it, unless a place still goes by the old id.
        if (!map.AllPlaces.Any(p => IdOf(p) == old || ScenarioEngine.Slug(p.Name) == old))
        {
            foreach (PackCharacter c in pack.MainCharacters.Concat(pack.SideCharacters).Where(c => Same(c.Home, old)))
                c.Home = now;
        }
        return now;
    }

    /// <summary>Changing a place's id: characters' homes and events that named it follow it.</summary>
    public static string SetPlaceId(SettingPack pack, Place p, string id)
    {
        WorldMap map = pack.Map!;
        string old = IdOf(p);
        string slug = ScenarioEngine.Slug(id);
        p.Id = slug.Length == 0 ? "" : Unique(slug, map.AllPlaces.Where(x => x != p).Select(IdOf), "place");
        string now = IdOf(p);
        // As with maps, an empty old id or an unchanged one leaves homes and events as they are.
        if (old.Length == 0 || old == now) return now;
        foreach (PackCharacter c in pack.MainCharacters.Concat(pack.SideCharacters).Where(c => Same(c.Home, old)))
            c.Home = now;
        // Events are matched by slug through Same, so an "At" written as "Old Mill" follows a
        // place whose id was "old_mill".
        foreach (PackEvent ev in Events(pack).Where(e => Same(e.At, old)))
            ev.At = now;
        return now;
    }

    /// <summary>Removing a map takes the links that named it, too (they'd have nothing to join).</summary>
    public static void RemoveMap(WorldMap map, MapArea m)
    {
        // The id is read before removal; links and the start are also matched by the raw name,
        // since a link may have been written with the name instead of the id.
        string old = IdOf(m);
        map.Maps.Remove(m);
        if (old.Length == 0) return;
        map.Links.RemoveAll(l => Same(l.From, old) || Same(l.To, old) || Same(l.From, m.Name) || Same(l.To, m.Name));
        if (Same(map.Start, old) || Same(map.Start, m.Name)) map.Start = "";
    }

    /// <summary>
    /// An empty or blank first text never matches, so a blank link end or start is never counted as
    /// naming anything, even a map whose id is also empty.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        (a ?? "").Trim().Length > 0 && ScenarioEngine.Slug(a!) == ScenarioEngine.Slug(b!);

    /// <summary>Every event in the pack, night ones and the ones on each day's card.</summary>
    private static IEnumerable<PackEvent> Events(SettingPack p) =>
        p.NightEvents.Concat(p.Beats.Where(b => b.Event != null).Select(b => b.Event!));

    /// <summary>One thing worth pointing out: the item it's about and what to say.</summary>
    public sealed record Issue(object Item, string Message);

    /// <summary>
    /// What the Map page should say about things that'd be dropped or point wrongly on save
    /// (a void link, a link to a map or place that isn't there), plus the small things worth
    /// saying before a play: a place or map nobody can reach, or a pack with no home at all.
    /// </summary>
    public static List<Issue> Issues(SettingPack pack)
    {
        List<Issue> issues = new();
        WorldMap map = pack.Map!;
        if (map is { Maps.Count: > 0 })
        {
            foreach (MapArea m in map.Maps)
            {
                string id = IdOf(m);
                if (id.Length == 0)
                    issues.Add(new Issue(m, "It needs a name: a map without one is left out when the pack is saved."));
                else if (map.Maps.TakeWhile(x => x != m).Any(x => IdOf(x) == id))
                    issues.Add(new Issue(m, $"Another map already has the id \"{id}\": this one becomes \"{id}_2\" when saved, so whatever names \"{id}\" means the other one."));
                if (m.Places.Count == 0)
                    issues.Add(new Issue(m, "It has no places yet: a map without places is left out when the pack is saved."));
            }
            List<Place> places = map.AllPlaces.ToList();
            foreach (Place p in places)
            {
                string id = IdOf(p);
                if (id.Length == 0)
                    issues.Add(new Issue(p, "It needs a name: a place without one is left out when the pack is saved."));
                else if (places.TakeWhile(x => x != p).Any(x => IdOf(x) == id))
                    issues.Add(new Issue(p, $"Another place (on this map or another) already has the id \"{id}\": this one becomes \"{id}_2\" when saved."));
                if (p.OpenTo.Count > 0 && !p.Locked)
                    issues.Add(new Issue(p, "\"Open to\" only counts for a locked place: tick Locked, or it's open to everyone."));
                foreach (string who in p.OpenTo.Where(w => !string.IsNullOrWhiteSpace(w)))
                {
                    string w = who.Trim();
                    if (OpenToProblem(pack, w) is string problem)
                        issues.Add(new Issue(p, problem));
                }
            }
            HashSet<(string, string)> seen = new();
            foreach (var l in map.Links)
            {
                string? a = MapEnd(map, l.From), b = MapEnd(map, l.To);
                if (a == null || b == null)
                    issues.Add(new Issue(l, "Pick a map at both ends: a link that doesn't join two maps is left out when the pack is saved."));
                else if (a == b)
                    issues.Add(new Issue(l, "A link joins two different maps: this one is left out when the pack is saved."));
                else if (!seen.Add(string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a)))
                    issues.Add(new Issue(l, "These two maps are already linked: only the first link between them is kept."));
            }
            string? start = MapEnd(map, map.Start);
            // A start that is set but unresolved is reported; a blank start is not, and both fall
            // back to the first map with an id.
            if (map.Start.Trim().Length > 0 && start == null)
                issues.Add(new Issue(map, "The start, \"" + map.Start + "\", isn't one of the maps: the first map is used."));
            // With no map having an id, start is empty, and Reached then finds only the empty
            // string, so every map is reported as unreachable from it.
            start ??= map.Maps.Select(IdOf).FirstOrDefault(x => x.Length > 0) ?? "";
            // Reachable from the start map, by the links as written.
            HashSet<string> seenIds = Reached(map, start);
            // The start map itself, maps without ids and maps without places are skipped, as those
            // are dropped or reported elsewhere.
            foreach (MapArea m in map.Maps.Where(m => IdOf(m).Length > 0 && IdOf(m) != start && m.Places.Count > 0))
                if (!seenIds.Contains(IdOf(m)))
                    issues.Add(new Issue(m, "No link leads here from the start map: when saved it's linked to the start, costing 1 to travel."));
            // Places on maps marked NoHomes don't count, even when ticked as a home.
            if (!map.Maps.Where(m => !m.NoHomes).SelectMany(m => m.Places).Any(p => p.Home))
                issues.Add(new Issue(map, "No place is a home: nobody is sent home in the morning, and characters given a home here have none."));
        }
        // What every step of the pack points at: a character's home, an event's place.
        // The named spots of the scenarios count as places for an event.
        HashSet<string> spots = pack.Scenarios
            .SelectMany(s => s.Spots ?? new List<ScenarioSpot>()).Where(x => x != null)
            .Select(x => ScenarioEngine.PlaceId(x.Id is { Length: > 0 } ? x.Id : x.Name)).ToHashSet();
        // Lookups run against a tidied copy, so references are judged by what the saved pack would
        // contain, and the writer's map is never changed by the check.
        WorldMap? tidied = map is { Maps.Count: > 0 } ? GameService.CopyMap(map).Tidy() : null;
        // Blank references are not reported; scenario spots count only for events, so a
        // character's home must be a real place or map.
        string? PointsAt(string? at, bool spotOk)
            => string.IsNullOrWhiteSpace(at) || (spotOk && spots.Contains(ScenarioEngine.PlaceId(at!)))
                ? null
                : tidied == null
                    ? $"\"{at!.Trim()}\" isn't anywhere: the pack has no map yet (add one on Maps & places)."
                    : tidied.FindPlace(at) != null || tidied.FindMap(at) != null
                        ? null
                        : $"\"{at!.Trim()}\" isn't a place or a map on the pack's map.";
        foreach (PackCharacter c in pack.MainCharacters.Concat(pack.SideCharacters))
            if (PointsAt(c.Home, false) is string w1) issues.Add(new Issue(c, w1));
        foreach (PackEvent e in Events(pack))
            if (PointsAt(e.At, true) is string w2) issues.Add(new Issue(e, w2));
        return issues;
    }

    /// <summary>Which map id a text from a pack's links (or picker) points at: a map's exact
    /// id, its name in any letter case, or its name's slug. Null when it's nowhere.</summary>
    public static string? MapEnd(WorldMap map, string? s)
    {
        string t = (s ?? "").Trim();
        if (t.Length == 0) return null;
        string slug = ScenarioEngine.Slug(t);
        MapArea? m = map.Maps.FirstOrDefault(m => IdOf(m) == slug)
                     ?? map.Maps.FirstOrDefault(m => string.Equals(m.Name.Trim(), t, StringComparison.OrdinalIgnoreCase))
                     ?? map.Maps.FirstOrDefault(m => ScenarioEngine.Slug(m.Name) == slug);
        // A map found by name whose id and name both slug to nothing resolves to null, the same as
        // no map.
        return m is { } ? IdOf(m).Length > 0 ? IdOf(m) : null : null;
    }

    /// <summary>What's wrong with one open-to entry, or null when nothing is: "players", a
    /// "role:" and the id of a role some scenario has, or the handle of one of the pack's people.</summary>
    private static string? OpenToProblem(SettingPack pack, string who)
    {
        // Only lower-case "players" is accepted; "Players" falls through to the handle check.
        if (who == "players") return null;
        if (who.StartsWith("role:", StringComparison.OrdinalIgnoreCase))
        {
            // The text after the five letters of "role:" is slugged, so "role: Night Guard" is
            // compared as a slug with each role's id.
            string role = ScenarioEngine.Slug(who[5..]);
            return pack.Scenarios.Any(s => s.Roles.Any(r => ScenarioEngine.Slug(r.Id) == role))
                ? null
                : "\"Open to\" names the role \"" + role + "\", which none of the pack's scenarios has.";
        }
        string h = GameService.CleanHandle(who);
        // A character with no handle is matched by its cleaned name.
        return pack.MainCharacters.Concat(pack.SideCharacters).Any(c => GameService.CleanHandle(c.Handle.Length > 0 ? c.Handle : c.Name) == h)
            ? null
            : "\"Open to\" names \"" + who + "\", who isn't one of the pack's people"
              + " (use a handle, \"players\" or \"role:\" and a role's id).";
    }

    /// <summary>Which map ids the links of a map make reachable from one start, walking the
    /// links undirected. Each end is resolved the way MapEnd does it.</summary>
    private static HashSet<string> Reached(WorldMap map, string from)
    {
        Dictionary<string, List<string>> adj = new();
        foreach (var l in map.Links)
        {
            string? a = MapEnd(map, l.From);
            if (a == null) continue;
            string? b = MapEnd(map, l.To);
            if (b == null || a == b) continue;
            (adj.GetValueOrDefault(a) ?? (adj[a] = new())).Add(b);
            (adj.GetValueOrDefault(b) ?? (adj[b] = new())).Add(a);
        }
        HashSet<string> seen = new() { from };
        Queue<string> queue = new(seen);
        while (queue.Count > 0)
            foreach (string n in adj.GetValueOrDefault(queue.Dequeue()) ?? new())
                if (seen.Add(n)) queue.Enqueue(n!);
        return seen;
    }
}
