
namespace Brinobex.Game;

/// <summary>
/// The cast's world model for the scenario test runner: the places they can be at,
/// where each one sleeps, who is locked in (or out) of each, and the running answer
/// to "where is everyone *now*".
/// </summary>
public sealed class TestPlaces
{
    public ScenarioRun? Run { get; set; }
    public NullScenarioWorld? World { get; set; }

    /// <summary>place id → its map's id</summary>
    public Dictionary<string, string> MapOf { get; } = new();

    /// <summary>places where people are willing to sleep</summary>
    public HashSet<string> HomePlaces { get; } = new();

    /// <summary>person id → place they are at now</summary>
    public Dictionary<string, string> Where { get; } = new();

    /// <summary>person id → place they sleep at (absent until resolved)</summary>
    public Dictionary<string, string> Homes { get; } = new();

    /// <summary>per-place access records, accumulated as commands set them</summary>
    public Dictionary<string, PlaceAccess> Access { get; } = new();

    /// <summary>place id → its lock and who may come in</summary>
    private readonly Dictionary<string, (bool Locked, List<string> OpenTo)> _locks = new();

    /// <summary>folded map name or id → the map's id</summary>
    private readonly Dictionary<string, string> _maps = new();

    /// <summary>
    /// Folded place name or id → place id. Ids and names share one address space, so
    /// the same place can be named either way and both point at the same room. The
    /// first registration of a name wins.
    /// </summary>
    private readonly Dictionary<string, string> _names = new();

    /// <summary>
    /// Indexes the world's maps and places, then the scenario's own places, into the
    /// shape the tick works in. A scenario place that matches no known place gets its
    /// map (made up if needed). Returns <c>null</c> when there are no places at all.
    /// </summary>
    public static TestPlaces? Of(ScenarioSpec spec, WorldMap? map = null)
    {
        var tp = new TestPlaces();
        foreach (var a in map?.Maps ?? [])
        {
            if (a.Id.Length == 0) continue;
            tp._maps.TryAdd(ScenarioEngine.Slug(a.Id), a.Id);
            tp._maps.TryAdd(ScenarioEngine.Slug(a.Name), a.Id);
            // A locked map locks all its places, opening them to whoever the map is open to.
            foreach (var p in a.Places.Where(p => p.Id.Length > 0))
            {
                tp.MapOf[p.Id] = a.Id;
                tp._names.TryAdd(ScenarioEngine.Slug(p.Id), p.Id);
                tp._names.TryAdd(ScenarioEngine.Slug(p.Name), p.Id);
                if (p.Home && !a.NoHomes) tp.HomePlaces.Add(p.Id);
                var openTo = p.OpenTo.Concat(a.Locked ? a.OpenTo : []).ToList();
                if (p.Locked || a.Locked) tp._locks[p.Id] = (true, openTo);
            }
        }
        foreach (var p in spec.Places.Where(p => p.Id.Length > 0))
        {
            // A scenario place naming a known place joins it; otherwise it is added,
            // on its own map or — with none given — on the first known one.
            var id = tp.Resolve(p.Id) ?? tp.Resolve(p.Name);
            if (id is null)
            {
                id = p.Id;
                var mapId = p.Map.Length > 0
                    ? tp.ResolveMap(p.Map) ?? ScenarioEngine.Slug(p.Map)
                    : tp.MapOf.Values.FirstOrDefault() ?? "map";
                // Registers both the given map name and the id itself, so ResolveMap finds the new
                // map either way.
                tp._maps.TryAdd(ScenarioEngine.Slug(p.Map.Length > 0 ? p.Map : mapId), mapId);
                tp._maps.TryAdd(mapId, mapId);
                tp.MapOf[id] = mapId;
                tp._names.TryAdd(ScenarioEngine.Slug(p.Name), id);
            }
            // Runs for both joined and new places, so the scenario id always resolves to the place
            // it matched, overriding any earlier name registration.
            tp._names[ScenarioEngine.Slug(p.Id)] = id;
            if (p.Home) tp.HomePlaces.Add(id);
            if (p.Locked)
                tp._locks[id] = (true, (tp._locks.GetValueOrDefault(id).OpenTo ?? []).Concat(p.OpenTo).ToList());
        }
        // A world with no maps and a scenario with no places gives no model at all, so callers
        // must handle null.
        return tp.MapOf.Count > 0 ? tp : null;
    }

    /// <summary>Resolves a name or id to a known place, or null.</summary>
    public string? Resolve(string? name)
    {
        var key = ScenarioEngine.Slug(name);
        return key.Length > 0
            ? _names.GetValueOrDefault(key) ?? (MapOf.ContainsKey(key) ? key : null)
            : null;
    }

    /// <summary>Resolves a name or id to a map, or null.</summary>
    public string? ResolveMap(string? name)
        => _maps.GetValueOrDefault(ScenarioEngine.Slug(name));

    private ScenarioPerson? Person(string id) => Run?.People.GetValueOrDefault(id);

    /// <summary>
    /// Gives a cast member their stable bed: their given home if it names a place or
    /// map, otherwise a random home place they can enter, falling back to the first
    /// place of all.
    /// </summary>
    public void Place(string id, string? home, Random rng)
    {
        // Placing is one-time; a second call never moves or rehomes someone already in Where.
        if (Where.ContainsKey(id)) return; // already placed
        // A home naming a map means the first place on that map, home places first.
        string? hint = string.IsNullOrEmpty(home) ? null : Resolve(home) ?? FirstOn(ResolveMap(home));
        // Sorting before the random pick keeps the choice repeatable for a seeded Random whatever
        // the HashSet order.
        var free = HomePlaces.Where(p => CanEnterPlace(id, p)).OrderBy(p => p, StringComparer.Ordinal).ToList();
        Homes[id] = hint ?? (free.Count > 0 ? free[rng.Next(free.Count)]
            : MapOf.Keys.OrderBy(p => p, StringComparer.Ordinal).First());
        // They start at home, unless they cannot enter it.
        Where[id] = CanEnterPlace(id, Homes[id]) ? Homes[id] : (Fallback(id) ?? Homes[id]);
    }

    /// <summary>The first place on a map (home places first), deterministic.</summary>
    private string? FirstOn(string? mapId)
        => mapId is null ? null
            : MapOf.Where(kv => kv.Value == mapId).Select(kv => kv.Key)
                .OrderBy(p => HomePlaces.Contains(p) ? 0 : 1).ThenBy(p => p, StringComparer.Ordinal).FirstOrDefault();

    private string? Fallback(string id)
    {
        var h = Homes.GetValueOrDefault(id);
        return h is not null && CanEnterPlace(id, h) ? h
            : HomePlaces.Concat(MapOf.Keys).FirstOrDefault(p => CanEnterPlace(id, p));
    }

    /// <summary>The small hours: everyone drifts home (or somewhere they can go).</summary>
    public void WakeUp()
    {
        // Copying the keys lets Where be written to during the loop; anyone with nowhere to go
        // stays put.
        foreach (var id in Where.Keys.ToList())
            if (Fallback(id) is { } h) Where[id] = h;
    }

    /// <summary>Daytime drift: toward one of the wanted places, else (or sometimes anyway) anywhere open.</summary>
    public void Wander(string id, Random rng, IReadOnlyList<string> wanted)
    {
        var hints = wanted.Select(w => Resolve(w) ?? FirstOn(ResolveMap(w)))
            .OfType<string>().Where(p => CanEnterPlace(id, p)).Distinct().ToList();
        // One tick in three ignores the wanted list, e.g. rng.Next(3) returning 0 of 0, 1 or 2.
        if (hints.Count == 0 || rng.Next(3) == 0)
            hints = MapOf.Keys.Where(p => CanEnterPlace(id, p)).OrderBy(p => p, StringComparer.Ordinal).ToList();
        // With no enterable place at all the person does not move.
        if (hints.Count > 0) Where[id] = hints[rng.Next(hints.Count)];
    }

    /// <summary>
    /// Matches a location list against where someone is now: a place name, a map
    /// name, <c>home</c>, <c>@id</c> for wherever that person is, or <c>*</c>.
    /// </summary>
    public bool IsAt(string id, string where)
    {
        if (!Where.TryGetValue(id, out var at)) return false;
        foreach (var part in where.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "*") return true;
            // A bare "!" entry is skipped rather than matched.
            if (part == "!") continue;
            if (part[0] == '@')
            {
                // A part naming someone not placed yields null, which never equals a place they
                // are at.
                if (Where.GetValueOrDefault(part[1..]) == at) return true;
                continue;
            }
            if (part == "home")
            {
                if (Homes.GetValueOrDefault(id) == at) return true;
                continue;
            }
            // A map name matches anywhere on that map, e.g. "docks" matches every place whose
            // MapOf value is the docks map id.
            if (Resolve(part) == at || ResolveMap(part) is { } m && MapOf.GetValueOrDefault(at) == m)
                return true;
        }
        return false;
    }

    /// <summary>Whether a destination is somewhere this person can be.</summary>
    public bool CanEnter(string id, string where)
        => Resolve(where) is { } p && CanEnterPlace(id, p);

    /// <summary>
    /// The gate: per-place access first (<see cref="PlaceAccess"/>), else the place's
    /// own lock and who it opens to.
    /// </summary>
    private bool CanEnterPlace(string id, string place)
    {
        // Explicit per-person entries beat the place-wide default, and denial beats allowance;
        // only when neither decides does the world lock apply.
        if (Access.TryGetValue(place, out var pa))
        {
            if (pa.Denied.Contains(id)) return false;
            if (pa.Allowed.Contains(id)) return true;
            // A null Everyone means no place-wide ruling yet, so the world lock still decides.
            if (pa.Everyone is { } e) return e;
        }
        return !_locks.TryGetValue(place, out var l) || !l.Locked || OpenTo(id, l.OpenTo);
    }

    /// <summary>
    /// Whether an "Open to:" list covers this person: <c>players</c>, a
    /// <c>role:</c>, a <c>status:</c> tag the scenario gave them, or their handle.
    /// </summary>
    private bool OpenTo(string id, List<string> openTo)
    {
        var p = Person(id);
        foreach (var o in openTo)
        {
            var en = (o ?? "").Trim();
            if (en == "players" ? p?.IsPlayer == true
                : en.StartsWith("role:") ? p is { } && p.Role == ScenarioEngine.Slug(en[5..])
                : en.StartsWith("status:", StringComparison.OrdinalIgnoreCase)
                ? World?.HasStatus(id, ScenarioEngine.Slug(en[7..].Trim()), "") == true || World?.HasStatus(id, "", en[7..].Trim()) == true
                : p is { } && string.Equals(ScenarioEngine.CleanHandle(en), p.Handle, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The handles, folded into this cast's people; <c>players</c> names every player,
    /// unknown handles drop out.
    /// </summary>
    private IEnumerable<string> Named(string handles)
    {
        foreach (var h in handles.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (h == "players")
            {
                foreach (var player in Run?.People.Values.Where(p => p.IsPlayer) ?? Enumerable.Empty<ScenarioPerson>())
                    yield return player.Id;
                continue;
            }
            var clean = ScenarioEngine.CleanHandle(h);
            var person = Run?.People.Values.FirstOrDefault(p => string.Equals(p.Handle, clean,
                StringComparison.OrdinalIgnoreCase));
            if (person is not null) yield return person.Id;
        }
    }

    /// <summary>Applies a command to the model.</summary>
    public void Do(ScenarioCommand c)
    {
        switch (c.Kind)
        {
            case "move":
                // Only people already placed can be moved; unknown ids are ignored.
                foreach (var id in c.Subjects.Where(Where.ContainsKey))
                    if ((c.At == "home" ? Homes.GetValueOrDefault(id) : Resolve(c.At)) is { } at
                        && (!c.RespectLock || CanEnterPlace(id, at)))
                        Where[id] = at;
                break;
            case "set_home":
                // Subjects and handles listed in the title are merged, and Distinct stops one
                // person being handled twice.
                foreach (var id in c.Subjects.Concat(Named(c.Title)).Distinct().Where(Where.ContainsKey))
                    if ((c.At == "here" ? Where.GetValueOrDefault(id) : Resolve(c.At) ?? FirstOn(ResolveMap(c.At))) is { } h)
                        Homes[id] = h;
                break;
            case "unlock" or "lock":
                // "everyone" sets the place's default and clears the named lists;
                // otherwise only the named people change, and the latest command wins.
                if (Resolve(c.Key) is { } place)
                {
                    var unlock = c.Kind == "unlock";
                    // The entry is stored before editing, so later commands build on it.
                    if (!Access.TryGetValue(place, out var pa)) Access[place] = pa = new();
                    // "everyone" wipes the per-person lists, so earlier individual grants and bans
                    // no longer apply.
                    if (c.Text == "everyone") { pa.Everyone = unlock; pa.Allowed.Clear(); pa.Denied.Clear(); }
                    else foreach (var id in c.Subjects.Concat(Named(c.Title)).Distinct())
                    {
                        // Each person sits in at most one of Allowed and Denied, so the latest
                        // command about them decides.
                        if (unlock) { pa.Denied.Remove(id); pa.Allowed.Add(id); }
                        else { pa.Allowed.Remove(id); pa.Denied.Add(id); }
                    }
                    if (!unlock)
                        // A lock sends out whoever is there and may no longer be.
                        foreach (var id in Where.Where(kv => kv.Value == place && !CanEnterPlace(kv.Key, place))
                            .Select(kv => kv.Key).ToList())
                            if (Fallback(id) is { } h) Where[id] = h;
                }
                break;
        }
    }
}
