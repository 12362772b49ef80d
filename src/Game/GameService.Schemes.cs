using Brinobex.Game.Packs;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>The run-a-scheme choice, if this character makes one today.</summary>
    internal bool CharacterScheme(GameState g, NpcUser u, CharacterTurnResult r)
    {
        // Without scheming in this adventure, or with a kind the model named that SchemeKinds does
        // not know, the character simply makes no scheme today.
        if (!g.SchemesNow || SchemeKinds.Of(r.SchemeKind) is not { } kind)
            return false;
        var target = "";
        if (kind.Targeted)
        {
            // Winning over aims at a side character who is still in the story; every other
            // targeted kind aims at a present player by handle first, then at a main character
            // still in the story.
            var t = kind.Key == "winover"
                      ? FindUser(g, r.Target) is { IsMain: false, Left: false } own ? own.Id : ""
                      : g.Players.Values.FirstOrDefault(p => !p.Left && SameHandle(r.Target, p.Handle))?.Id
                        ?? (FindUser(g, r.Target) is { IsMain: true, Left: false } m ? m.Id : "");
            // An empty id means nobody the turn named could be found, so the scheme is dropped
            // rather than started without a target.
            if (t.Length == 0) return false;
            target = t;
        }

        // By default the character runs the scheme for themselves; the block below may hand the
        // agent role to someone whose circle they belong to.
        var agent = u.Id;
        // A character may back someone else with their help offside, if that
        // person is one of theirs — and take the side their person needs.
        if (!string.IsNullOrWhiteSpace(r.Agent) && !SameHandle(r.Agent, u.Handle))
        {
            var leader = FindUser(g, r.Agent);
            // Acting for someone needs that person present and the character inside their circle;
            // otherwise the whole choice is dropped.
            if (leader == null || leader.Left || !leader.CircleOf.Contains(u.Id))
                return false;
            // If the character's position does not suit the kind, it is changed for them, but
            // never while the leader is on a scheme, and never when the change is refused.
            if (leader.Positions.GetValueOrDefault(u.Id) != kind.Position
                && (OnAScheme(g, leader.Id) || !SetPositionOf(g, leader, u.Id, kind.Position)))
                return false;
            agent = leader.Id;
        }
        return StartScheme(g, u.Id, agent, kind.Key, target) != null;
    }

    /// <summary>A character who turns against a scheme they are running calls it off.</summary>
    internal static void CharacterDropsScheme(GameState g, NpcUser u)
    {
        // Only the first running scheme this character leads is called off; any others keep
        // running.
        if (g.SchemeList.FirstOrDefault(s => s.Running && s.LeaderId == u.Id) is { } own)
            CallOffScheme(g, own);
    }

    /// <summary>Whether this adventure has scheming in it.</summary>
    public bool SchemesOn { get { lock (Sync) return State is { } g && g.SchemesNow; } }

    /// <summary>What a scheme of this kind actually needs from the current player right now.</summary>
    public SchemeOffer? MySchemeOffer(string kind, string agentId, string targetId)
    {
        // Null when there is no game or the current player has left, so the form shows no offer at
        // all.
        lock (Sync)
            return State is not { } g || CurrentPlayer is not { Left: false } me
                ? null : OfferFor(g, me.Id, agentId, kind, targetId);
    }

    /// <summary>Start a scheme of your own.</summary>
    public string? StartMyScheme(string kind, string agentId, string targetId)
    {
        // Captured inside the lock so AfterAction can run outside it without holding Sync.
        Player? turned = null;
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { Left: false } me)
                return "You can't scheme now.";
            if (!CanAct) return "You have no actions left today.";
            // The same offer check the form shows is repeated here, because state may have changed
            // since the offer was read.
            var issue = OfferFor(g, me.Id, agentId, kind, targetId).Blocked;
            if (issue != null) return issue;
            if (StartScheme(g, me.Id, agentId, kind, targetId) == null) return "It couldn't be started.";
            // The action is counted and XP granted only after StartScheme succeeds, so a failed
            // start costs nothing.
            CountAction(me);
            GainXp(me, 0, 3);
            turned = me;
        }
        // AfterAction and Notify run outside the lock, after every state change is done.
        AfterAction(turned);
        Notify();
        return null;
    }

    /// <summary>Call off a running scheme of your own.</summary>
    public string? CallOffMyScheme(string schemeId)
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { Left: false } me)
                return "You can't do that now.";
            // Only the leader may call a scheme off, and only while it is running.
            if (SchemeById(g, schemeId) is not { Running: true } s || s.LeaderId != me.Id)
                return "That scheme isn't running.";
            CallOffScheme(g, s);
        }
        Notify();
        return null;
    }

    /// <summary>What calling off a scheme would cost, in plain words for the
    /// player's prompt.</summary>
    public string MyCallOffCost(string schemeId)
    {
        // An empty string means there is no game or no such scheme, so the prompt can show
        // nothing.
        lock (Sync)
            return State is { } g && SchemeById(g, schemeId) is { } s ? CallOffCost(g, s) : "";
    }

    /// <summary>Whoever holds a position in the current player's circle right now.</summary>
    public NpcUser? MyPositionHolder(string position)
    {
        lock (Sync)
            return State is { } g && CurrentPlayer is { } me ? HolderOf(g, me.Id, position) : null;
    }

    /// <summary>Give someone in your circle a position in it. Someone already on a
    /// scheme is left alone. An empty <paramref name="position"/> takes it away.</summary>
    public bool SetMyPosition(string userId, string position)
    {
        lock (Sync)
        {
            if (State is not { } g || !g.SchemesNow || CurrentPlayer is not { Left: false } me)
                return false;
            // Positions go only to characters present in the player's circle and not already on a
            // scheme.
            if (!g.Users.TryGetValue(userId, out var u) || u.Left
                || !u.CircleOf.Contains(me.Id) || OnAScheme(g, u.Id))
                return false;
            // An empty position clears it; any other value has to be one of the known positions.
            if (position.Length > 0 && !SchemeKinds.Positions.Contains(position)) return false;
            if (!SetPositionOf(g, u, me.Id, position)) return false;
        }
        Notify();
        return true;
    }

    /// <summary>Your own schemes, most recent first.</summary>
    public List<Scheme> MySchemes()
    {
        lock (Sync)
            return State is { } g && CurrentPlayer is { } me
                ? g.SchemeList.Where(s => s.LeaderId == me.Id).Reverse().ToList() : [];
    }

    /// <summary>Whether the player knows <paramref name="id"/>: has an opinion of
    /// them, follows them or has messages with them.</summary>
    internal static bool KnownTo(Player me, string id) =>
        me.Opinions.ContainsKey(id) || me.Following.Contains(id)
        || me.Dms.ContainsKey(id);

    /// <summary>What a kind of scheme can be turned toward, for a player's form.</summary>
    public List<(string Id, string Label, string Handle)> MySchemeTargets(string kind)
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } me || SchemeKinds.Of(kind) is not { Targeted: true } k)
                return [];
            // For winning over, the player's own made-up people are listed first, then at most 40
            // from the pool.
            if (k.Key == "winover")
                return [
                    .. g.MadeUp.Where(x => x.OwnerId == me.Id)
                          .Select(x => (x.Person.Id, x.Person.Name + " (your own)", x.Person.Handle)),
                    .. WinOverPool(g, me.Id).Take(40).Select(u => (u.Id, u.Name, u.Handle)),
                ];
            IEnumerable<(string, string, string)> people = [
                .. g.Players.Values.Where(p => !p.Left && p.Id != me.Id)
                    .Select(p => (p.Id, p.Name, p.Handle)),
                .. g.MainCharacters.Where(u => !u.CircleOf.Contains(me.Id) && KnownTo(me, u.Id) &&
                                               (k.Key != "poach" || u.CircleOf.Any(c => c != me.Id)))
                    .Select(u => (u.Id, u.Name, u.Handle)),
            ];
            // Uncovering is offered only against people who still have something left to uncover.
            if (k.Key == "uncover")
                people = people.Where(x => UncoverLeft(g, me.Id, x.Item1) > 0);
            return people.OrderBy(x => x.Item2).ToList();
        }
    }

    // ---- Day-to-day style in the open world -----------------------------------------
    //
    // Side characters have a home. Where side characters may move, some of them
    // drift between a few open places day by day. Where they are comes from the
    // game, the character and the day alone, so the same day gives the same place
    // every time it is asked.

    /// <summary>Where <paramref name="id"/> is at today in the open world: their home,
    /// or on some days one of their haunts. Places they may not enter are never
    /// chosen.</summary>
    private static Place? SidePlaceToday(GameState g, string id)
    {
        // Without a home there is nothing to place, so the caller gets null.
        if (GivenHome(g, id) is not { } home) return null;
        if (!MovesAbout(g, id)) return home;

        var haunts = HauntsOf(g, id, home);
        if (haunts.Count == 0) return home;

        // Home some of the time; otherwise where they are depends on the
        // day, and the same day lands in the same place.
        string seed = $"{g.Id}|{id}|{g.Day}";
        // StableIndex under 100 gives 0 to 99, so values under 40 keep the character home on about
        // 40% of days.
        if (StableIndex(seed + "|in", 100) < SideStaysInChance) return home;
        // A separate "|where" suffix keeps the choice of haunt independent of the stay-home roll
        // above.
        var place = haunts[StableIndex(seed + "|where", haunts.Count)];
        // A haunt they may not enter falls back to home instead of rolling again, so the answer
        // stays the same for the day.
        return CanEnter(g, id, place) ? place : home;
    }

    /// <summary>Whether a character may drift away from home: side characters move
    /// in this game, there is a map, the character is not placed, and the pack
    /// does not keep them at home.</summary>
    internal static bool MovesAbout(GameState g, string id)
    {
        // Located characters have an explicit place and never drift.
        if (!g.SideCharactersMove || g.Map == null || Located(g, id)) return false;
        var handle = g.Users.GetValueOrDefault(id)?.Handle ?? "";
        var pack = g.Pack;
        return pack == null || !pack.StaysHome.Any(h => SameHandle(PackHandle(g, h), handle));
    }

    /// <summary>Whether <see cref="MovesAbout"/> ever places the character anywhere
    /// else — false for the staying-home and pack-listed cases.</summary>
    internal static bool Roams(GameState g, string id) =>
        MovesAbout(g, id) && GivenHome(g, id) is { } home && HauntsOf(g, id, home).Count > 0;

    /// <summary>Places a character might be found in away from home. A pack can
    /// supply its own list; otherwise up to three open places in the same area
    /// as their home.</summary>
    private static List<Place> HauntsOf(GameState g, string id, Place home)
    {
        // Callers reach this only after MovesAbout has confirmed there is a map.
        var map = g.Map!;
        var handle = g.Users.GetValueOrDefault(id)?.Handle ?? "";
        var pack = g.Pack;
        if (pack != null)
        {
            // A pack list, when one matches the handle, replaces the map-derived haunts
            // completely, even when it holds no usable places.
            foreach (var (h, ids) in pack.Haunts)
                if (SameHandle(PackHandle(g, h), handle))
                    return ids.Select(p => NamedPlace(g, p)).OfType<Place>()
                              .Where(p => p.Id != home.Id).Distinct().ToList();
        }

        // Open places only, in an order fixed by the character.
        var area = map.MapOf(home.Id);
        // A home outside any map area leaves no haunts, so the character stays home.
        if (area == null) return [];
        return area.Places.Where(p => p.Id != home.Id && !p.Home && !p.Private && !p.Locked)
            .OrderBy(p => StableIndex(id + "|" + p.Id, int.MaxValue))
            .ThenBy(p => p.Id, StringComparer.Ordinal)
            .Take(SideHauntsDrawn)
            .ToList();
    }

    /// <summary>The side characters an adventurer might run into at <paramref name="placeId"/>.</summary>
    internal static List<string> SideCharactersAt(GameState g, string placeId) =>
        g.SideCharactersMove && g.Map != null && placeId.Length > 0
            ? [.. g.Users.Values
                    .Where(u => !u.IsMain && !u.Left && !Located(g, u.Id)
                                && StationOf(g, u.Id)?.Id == placeId)
                    .Select(u => u.Id)]
            : [];

}
