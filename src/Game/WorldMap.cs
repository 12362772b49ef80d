namespace Brinobex.Game;

/// <summary>
/// A world's maps (districts) of places, how the maps link up, and where everyone is. Saved in
/// game saves and setting packs.
/// </summary>
public class WorldMap
{
    /// <summary>The map new arrivals start on.</summary>
    public string Start { get; set; } = "";
    public List<MapArea> Maps { get; set; } = [];
    public List<MapLink> Links { get; set; } = [];
    /// <summary>Where each person is and lives, by person id.</summary>
    public Dictionary<string, Whereabouts> People { get; set; } = [];
    /// <summary>Who may go into each place beyond what the place itself says, by place id.</summary>
    public Dictionary<string, PlaceAccess> Access { get; set; } = [];
    /// <summary>Homes the story gave people, by person id.</summary>
    public Dictionary<string, string> StoryHomes { get; set; } = [];

    public IEnumerable<Place> AllPlaces => Maps.SelectMany(m => m.Places);

    /// <summary>The places people live, on maps where people may live.</summary>
    public List<Place> Homes => [.. Maps.Where(m => !m.NoHomes).SelectMany(m => m.Places).Where(p => p.Home)];

    public MapArea? StartMap => Area(Start) ?? Maps.FirstOrDefault();

    public Place? Place(string? id) => string.IsNullOrEmpty(id) ? null : AllPlaces.FirstOrDefault(p => p.Id == id);

    public MapArea? MapOf(string? placeId) =>
        string.IsNullOrEmpty(placeId) ? null : Maps.FirstOrDefault(m => m.Places.Any(p => p.Id == placeId));

    public MapArea? Area(string? mapId) => string.IsNullOrEmpty(mapId) ? null : Maps.FirstOrDefault(m => m.Id == mapId);

    /// <summary>A place by its id, or by its id or name written any way.</summary>
    public Place? FindPlace(string? idOrName) =>
        Find(AllPlaces, idOrName, p => p.Id, p => p.Name);

    /// <summary>A map by its id, or by its id or name written any way.</summary>
    public MapArea? FindMap(string? idOrName) =>
        Find(Maps, idOrName, m => m.Id, m => m.Name);

    static T? Find<T>(IEnumerable<T> all, string? key, Func<T, string> id, Func<T, string> name) where T : class
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var slug = ScenarioEngine.Slug(key);
        return all.FirstOrDefault(x => id(x) == key)
            ?? all.FirstOrDefault(x => slug.Length > 0 && (ScenarioEngine.Slug(id(x)) == slug || ScenarioEngine.Slug(name(x)) == slug));
    }

    /// <summary>How many turns it takes to get from one map to another: 0 on the same map, else the
    /// cheapest way along the links. Null when either map is unknown or there is no way.</summary>
    public int? TravelCost(string? fromMapId, string? toMapId)
    {
        if (Area(fromMapId) is null || Area(toMapId) is null) return null;
        var best = new Dictionary<string, int> { [fromMapId!] = 0 };
        var open = new PriorityQueue<string, int>();
        open.Enqueue(fromMapId!, 0);
        while (open.TryDequeue(out var at, out var cost))
        {
            if (at == toMapId) return cost;
            if (cost > best[at]) continue;
            foreach (var l in Links.Where(l => l.From == at || l.To == at))
            {
                var next = l.From == at ? l.To : l.From;
                var c = cost + Math.Max(1, l.Cost);
                if (best.TryGetValue(next, out var had) && had <= c) continue;
                best[next] = c;
                open.Enqueue(next, c);
            }
        }
        return null;
    }

    /// <summary>
    /// Puts the map in order: every map and place gets an id of its own (from its name when it has
    /// none), links name map ids (found by id or name), join two different maps once, and cost 1 to
    /// 5; the start names a map. Returns the same map.
    /// </summary>
    public WorldMap Tidy()
    {
        Maps = [.. Maps.Where(m => m is not null)];
        var mapIds = new HashSet<string>();
        var placeIds = new HashSet<string>();
        foreach (var m in Maps)
        {
            m.Name = (m.Name ?? "").Trim();
            m.Id = Unique(ScenarioEngine.Slug(string.IsNullOrEmpty(m.Id) ? m.Name : m.Id), mapIds, "map");
            m.Places = [.. (m.Places ?? []).Where(p => p is not null)];
            foreach (var p in m.Places)
            {
                p.Name = (p.Name ?? "").Trim();
                p.Id = Unique(ScenarioEngine.Slug(string.IsNullOrEmpty(p.Id) ? p.Name : p.Id), placeIds, "place");
                if (p.Name.Length == 0) p.Name = p.Id.Replace('_', ' ');
            }
            if (m.Name.Length == 0) m.Name = m.Id.Replace('_', ' ');
        }
        var links = new List<MapLink>();
        foreach (var l in Links.Where(l => l is not null))
        {
            var from = FindMap(l.From)?.Id;
            var to = FindMap(l.To)?.Id;
            if (from is null || to is null || from == to
                || links.Any(x => (x.From == from && x.To == to) || (x.From == to && x.To == from))) continue;
            links.Add(new MapLink { From = from, To = to, Cost = Math.Clamp(l.Cost, 1, 5) });
        }
        Links = links;
        Start = FindMap(Start)?.Id ?? Maps.FirstOrDefault()?.Id ?? "";
        return this;

        static string Unique(string id, HashSet<string> taken, string fallback)
        {
            if (id.Length == 0) id = fallback;
            var candidate = id;
            for (int n = 2; taken.Contains(candidate); n++) candidate = $"{id}_{n}";
            taken.Add(candidate);
            return candidate;
        }
    }

    /// <summary>The small town a new setting pack starts from.</summary>
    public static WorldMap Chirpington() => new WorldMap
    {
        Start = "old_town",
        Maps =
        [
            new() { Id = "old_town", Name = "Old Town", Description = "Cobbled streets around the square.", Places =
            [
                new() { Name = "Homes", Kind = "homes", Description = "Where people live.", Home = true },
                new() { Name = "The Square", Kind = "square", Description = "The busy heart of town." },
                new() { Name = "Corner Café", Kind = "cafe", Description = "Coffee, cake and gossip." },
                new() { Name = "Town Hall", Kind = "hall", Description = "Where the council meets." },
            ]},
            new() { Id = "harbour", Name = "Harbour", Description = "Boats, nets and the smell of the sea.", NoHomes = true, Places =
            [
                new() { Name = "Fish Market", Kind = "market", Description = "Loud from first light." },
                new() { Name = "The Docks", Kind = "docks", Description = "Crates, cranes and quiet corners." },
                new() { Name = "Lighthouse", Kind = "lighthouse", Description = "Out on the rocks." },
            ]},
            new() { Id = "hilltop", Name = "Hilltop", Description = "Green and quiet, above the town.", Places =
            [
                new() { Name = "Hilltop Homes", Kind = "homes", Description = "Houses with a view.", Home = true },
                new() { Name = "The Park", Kind = "park", Description = "Paths, benches and a pond." },
                new() { Name = "Chirpington School", Kind = "school", Description = "Bells at eight and three." },
            ]},
        ],
        Links =
        [
            new() { From = "old_town", To = "harbour", Cost = 1 },
            new() { From = "old_town", To = "hilltop", Cost = 2 },
        ],
    }.Tidy();
}

/// <summary>One map: a district of places.</summary>
public class MapArea
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Nobody lives on this map.</summary>
    public bool NoHomes { get; set; }
    /// <summary>Every place on it is locked, open to OpenTo.</summary>
    public bool Locked { get; set; }
    public List<string> OpenTo { get; set; } = [];
    public List<Place> Places { get; set; } = [];
}

public class Place
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>People can live here.</summary>
    public bool Home { get; set; }
    /// <summary>A secret place: posts there don't say where.</summary>
    public bool Private { get; set; }
    /// <summary>Nobody goes in but who it's open to.</summary>
    public bool Locked { get; set; }
    /// <summary>Handles, "players", "role:…" or status keys let into a locked place.</summary>
    public List<string> OpenTo { get; set; } = [];
}

/// <summary>A way between two maps, and how many turns it takes (1 to 5).</summary>
public class MapLink
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public int Cost { get; set; } = 1;
}

/// <summary>Who the story has let into a place, or shut out of it.</summary>
public class PlaceAccess
{
    /// <summary>True: open to all; false: shut to all; null: as the place says.</summary>
    public bool? Everyone { get; set; }
    public HashSet<string> Allowed { get; set; } = [];
    public HashSet<string> Denied { get; set; } = [];
}

/// <summary>Where someone is now, and where they live.</summary>
public class Whereabouts
{
    public string PlaceId { get; set; } = "";
    public string HomeId { get; set; } = "";
    /// <summary>The home was given (by a pack, a role or the story) rather than picked.</summary>
    public bool HomeGiven { get; set; }
}
