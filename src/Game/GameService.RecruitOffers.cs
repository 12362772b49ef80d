namespace Brinobex.Game;

public partial class GameService
{
    // ─── recruiting ──────────────────────────────────────────────────────────
    // Finds someone for a leader, in this order: a person from their win-over pool, then the
    // pack's next scripted character, then someone newly drawn. Always an offer to consider,
    // never an automatic seat.
    //
    // `finder` is who went looking, or null when the leader asks from the profile; a finder's
    // scouting adds extra stats to the offer.
    private void FindRecruit(GameState g, string leaderId, string how, NpcUser? finder)
    {
        var extra = finder == null ? 0 : FinderStats(StatsFor(finder));
        // 1) someone from the win-over pool. "Turn up on their own" means
        //    someone the leader already likes.
        var pool = WinOverPool(g, leaderId);
        // A turn-up needs a liking above zero; other ways also accept a neutral relationship of
        // zero.
        if (pool.FirstOrDefault(u => how == "turnup" ? u.RelationshipWith(leaderId) > 0
                                                     : u.RelationshipWith(leaderId) >= 0) is { } known)
        {
            AddOffer(g, leaderId, how, finder, extra, known.Id, null);
            return;
        }
        // 2) the pack's next scripted character, with their first post.
        if (g.Pack is { } pack && pack.MainQueue is { Count: > 0 })
        {
            var intro = pack.MainQueue[0];
            // The scripted character is taken off the queue at once, so each one is offered only
            // once even if the offer lapses.
            pack.MainQueue.RemoveAt(0);
            var scripted = PackCandidate(g, intro, null);
            // Removed from the general candidate list so the same person can't also appear as an
            // ordinary candidate while offered here.
            g.Candidates.Remove(scripted);
            if (intro.FirstPost.Length > 0)
                AddNpcPost(g, new GenPost { Handle = scripted.Handle, Name = scripted.Name,
                                            Bio = scripted.Bio, Text = intro.FirstPost });
            AddOffer(g, leaderId, how, finder, extra, "", scripted);
            return;
        }
        // 3) nobody ready — someone new.
        if (!_findingFor.Add(leaderId)) return;
        var system = Prompts.SystemNarrator(g.World);
        var prompt = Prompts.Newcomers(g, g.PlayerById(leaderId)!, 1);
        // Only the finder's id is captured; the user is looked up again under the lock, so a
        // finder gone by then gives a plain offer, though the extra stats are kept.
        var finderId = finder?.Id;
        Enqueue("Someone new is on their way…",
            async () =>
            {
                try
                {
                    var gen = await _llm.ChatJsonAsync<NewcomersResult>(system, prompt);
                    // The generation runs after an await; if another game was loaded meanwhile,
                    // State no longer points at g and the result is dropped rather than written
                    // into a stale game.
                    if (!ReferenceEquals(State, g)) return;
                    lock (Sync)
                    {
                        // Snapshot of candidates before adding, so the one newly added can be told
                        // apart by reference; if AddNewcomers adds nobody, no offer is made.
                        var before = g.Candidates.ToHashSet();
                        AddNewcomers(g, gen.Characters, 1);   // one at a time
                        var fresh = g.Candidates.FirstOrDefault(c => !before.Contains(c));
                        if (fresh == null) return;
                        g.Candidates.Remove(fresh);
                        AddOffer(g, leaderId, how,
                                 finderId == null ? null : g.Users.GetValueOrDefault(finderId), extra, "", fresh);
                    }
                    Notify();
                }
                finally
                {
                    // Cleared both on completion and in the failure callback, so a failed or
                    // dropped generation never leaves the leader stuck unable to find anyone new.
                    lock (Sync) { _findingFor.Remove(leaderId); }
                }
            },
            _ => { lock (Sync) { _findingFor.Remove(leaderId); } });
    }

    private void AddStats(NpcUser u, int points)
    {
        // When the level rules set stats itself, extra points are ignored.
        if (State is { } g && LevelRules.Of(g).RulesStats) return;
        var sp = ProgressOf(u);
        for (int i = 0; i < points; i++)
        {
            // Each point goes to a random stat still under 40; e.g. 5 points with all stats at 39
            // raise five picks to 40, after which those stats take no more. Points stop once every
            // stat is at 40.
            var low = Enum.GetValues<StatKind>().Where(k => sp.Stats.Get(k) < MaxStat).ToList();
            if (low.Count == 0) return;
            var stat = low[_rng.Next(low.Count)];
            sp.Stats.Add(stat, 1);
        }
    }

    // ─── an offer comes into being ──────────────────────────────────────────
    // Records the offer and tells the leader who it is and until which day they'll wait.
    private static void AddOffer(GameState g, string leaderId, string how, NpcUser? finder,
                                 int extra, string userId, CharacterCandidate? cand)
    {
        var o = new RecruitOffer { ForId = leaderId, UserId = userId, Candidate = cand, How = how,
                                   ById = finder?.Id ?? "", Day = g.Day,
                                   UntilDay = g.Day + OfferDays, ExtraStats = extra };
        g.RecruitOffers.Add(o);
        var who = OfferName(g, o);
        TellLeaderOf(g, leaderId, how == "scout"
            ? $"🧭 @{finder!.Handle} found someone who'd join you: {who}. They'll wait until day {o.UntilDay}."
            : $"✨ {who} would like to join your circle. They'll wait until day {o.UntilDay}.");
    }

    internal static string OfferName(GameState g, RecruitOffer o) =>
        o.Candidate != null ? $"{o.Candidate.Name} (@{o.Candidate.Handle})"
        : g.Users.TryGetValue(o.UserId, out var u) ? $"{u.Name} (@{u.Handle})" : "someone";

    // ─── long waits lapse ───────────────────────────────────────────────────
    // A candidate nobody knows yet becomes a user in the world; a made-up one is kept for the
    // leader. Either way the leader is barred from being offered that user again.
    private void ExpireOffers(GameState g)
    {
        // Copied to a list first because offers are removed from the collection inside the loop.
        foreach (var o in g.RecruitOffers.Where(o => o.UntilDay < g.Day).ToList())
        {
            g.RecruitOffers.Remove(o);
            // A candidate is turned into a real user only if no user holds that handle yet and it
            // isn't custom; otherwise UserId stays as it was, empty for a candidate.
            if (o.Candidate is { } c && FindUser(g, c.Handle) == null && !c.Custom)
            {
                var u = NamedUser(g, c.Handle, c.Name, c.Bio);
                u.AvatarSeed = c.Id;
                u.Personality = c.Personality; u.Storyline = c.Storyline; u.Appearance = c.Appearance;
                if (c.CircleMode.Length > 0) u.CircleMode = c.CircleMode;
                // Setting UserId lets the bar below and the farewell message refer to the new
                // user.
                o.UserId = u.Id;
            }
            else if (o.Candidate is { Custom: true } m)
                g.MadeUp.Add(new MadeUpPerson { OwnerId = o.ForId, Person = m });
            // The bar never expires, so the leader can't be offered this user again; candidates
            // with no user get no bar.
            if (o.UserId.Length > 0)
                g.SchemeBars.Add(new SchemeBar { LeaderId = o.ForId, TargetId = o.UserId,
                                                 Kind = "offer", UntilDay = int.MaxValue });
            TellLeaderOf(g, o.ForId, "👋 " + OfferName(g, o) + " didn't hear from you and moved on.");
        }
    }

    // ─── the day's developments ──────────────────────────────────────────────
    private void CharactersTakeOffers(GameState g)
    {
        foreach (var leader in g.MainCharacters.Where(u => u.Free).ToList())
        {
            foreach (var o in g.RecruitOffers.Where(o => o.ForId == leader.Id).ToList())
            {
                // Checked before each offer, since each join uses a slot; leftover offers stay for
                // a later day.
                if (FreeCircleSlotsLeft(g, leader) <= 0) break;
                g.RecruitOffers.Remove(o);
                if (o.Candidate is { } c)
                {
                    var nu = NewMainCharacter(g, c);
                    AddStats(nu, o.ExtraStats);
                    JoinFreeCircle(g, leader, nu, g.Day);
                }
                else if (g.Users.TryGetValue(o.UserId, out var npc) &&
                         !npc.Left && !npc.CircleOf.Any())
                {
                    if (!string.IsNullOrWhiteSpace(npc.Personality) && !string.IsNullOrWhiteSpace(npc.Storyline))
                    {
                        JoinFreeCircle(g, leader, npc, g.Day);   // already fleshed out
                        AddStats(npc, o.ExtraStats);
                    }
                    else
                    {
                        // Not fleshed out yet: they are written first, then join.
                        _recruiting[npc.Id] = leader.Id;
                        var lid = leader.Id; var tid = npc.Id; var extra = o.ExtraStats;
                        Enqueue(npc.Name + " is being drawn into @" + leader.Handle + "'s circle…",
                            async () =>
                            {
                                await FleshOutRecruitAsync(g, lid, tid);
                                lock (Sync)
                                    if (g.Users.TryGetValue(tid, out var u) && u.CircleOf.Contains(lid))
                                        AddStats(u, extra);
                            },
                            _ => { lock (Sync) _recruiting.Remove(tid); });
                    }
                }
            }
        }
    }

    // ─── missions ────────────────────────────────────────────────────────────
    // Sets what a circle member does for the player. The mission must fit the member's
    // position; a targeted one needs someone outside the player's circle to dig into.
    // Returns null when set, otherwise the reason it was refused.
    public string? SetMyMission(string userId, string mission, string? targetId = null)
    {
        lock (Sync)
        {
            if (State is not { SchemesNow: true } g || CurrentPlayer is not { Left: false } me)
                return "Positions aren't in play here.";
            if (!g.Users.TryGetValue(userId, out var u) || u.Left || !u.CircleOf.Contains(me.Id))
                return "They aren't in your circle.";
            var kind = SchemeKinds.MissionOf(mission);
            // The mission must match the member's position under this player; a member with no
            // position there only matches a mission whose position is the default.
            if (kind == null || kind.IsScheme || kind.Position != u.Positions.GetValueOrDefault(me.Id))
                return "That isn't one of their missions.";
            if (OnAScheme(g, u.Id)) return "They're busy on a scheme.";
            if (kind.Targeted)
            {
                var side = targetId is { } t ? SideOf(g, t) : null;
                // A target must exist, not be the player, and not be in the player's own circle.
                if (side == null || side.Id == me.Id || side.U?.CircleOf.Contains(me.Id) == true)
                    return "Choose who to dig into.";
                u.MissionTargets[me.Id] = side.Id;
            }
            else u.MissionTargets.Remove(me.Id);
            u.Missions[me.Id] = kind.Key;
        }
        // Notify runs outside the lock.
        Notify();
        return null;
    }

    // The recruits waiting on a yes.
    public List<RecruitOffer> MyOffers()
    {
        lock (Sync)
            return State is { } g && CurrentPlayer is { } me
                ? g.RecruitOffers.Where(o => o.ForId == me.Id).ToList() : new();
    }

    // the secrets gathered for this leader, newest first
    public List<SchemeSecret> MySecrets()
    {
        lock (Sync)
            return State is { } g && CurrentPlayer is { } me
                ? g.Secrets.Where(s => s.LeaderId == me.Id).Reverse().ToList() : new();
    }

    // the people this circle made up
    public List<MadeUpPerson> MyMadeUp()
    {
        lock (Sync)
            return State is { } g && CurrentPlayer is { } me
                ? g.MadeUp.Where(m => m.OwnerId == me.Id).ToList() : new();
    }

    // who they've worked out about the goal — the people, the revealed parts of this milestone
    public List<(string PersonId, string? MilestoneTitle, List<string> Pieces)> MyGoalFinds()
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } me) return new List<(string, string?, List<string>)>();
            var res = new List<(string, string?, List<string>)>();
            foreach (var grp in g.GoalReveals.Where(r => r.LeaderId == me.Id).GroupBy(r => r.TargetId))
            {
                // Only reveals for the target's current milestone count; those for earlier
                // milestones are hidden.
                var m = g.ActiveMilestoneOf(grp.Key); if (m == null) continue;
                var mine = grp.Where(r => r.MilestoneId == m.Id).ToList();
                if (mine.Count == 0) continue;
                res.Add((grp.Key,
                        mine.Any(r => r.Piece < 0) ? m.Title : null,
                        mine.Where(r => r.Piece >= 0 && r.Piece < m.Objectives.Count)
                            .Select(r => m.Objectives[r.Piece].Text).ToList()));
            }
            return res;
        }
    }

    // ─── the people you're watching ──────────────────────────────────────────
    // A plain interest list of people the player keeps an eye on.
    public bool IsFollowing(string id)
    {
        lock (Sync) return CurrentPlayer?.Following.Contains(id) == true;
    }

    public void SetFollowing(string id, bool follow)
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } me || id == me.Id) return;
            // Only ids of existing users or players can be added, and never twice; unfollowing
            // needs no check.
            if (follow) { if (!me.Following.Contains(id) && (g.Users.ContainsKey(id) || g.PlayerById(id) != null)) me.Following.Add(id); }
            else me.Following.Remove(id);
        }
        SaveQuietly();
        Notify();
    }

    public List<(string Id, string Name, string Handle, string Avatar, bool InWorld)> MyFollowing()
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } me) return new();
            var res = new List<(string, string, string, string, bool)>();
            foreach (var id in me.Following)
            {
                if (g.Users.TryGetValue(id, out var u)) res.Add((u.Id, u.Name, u.Handle, u.AvatarSeed, !u.Left));
                else if (g.PlayerById(id) is { } pl) res.Add((pl.Id, pl.Name, pl.Handle, pl.AvatarSeed, !pl.Left));
            }
            return res;
        }
    }

    // ─── actions that open up somewhere else ─────────────────────────────────
    // For each running scenario the person is in: the actions they would newly get by going
    // to another place they can enter. Critical actions come first, then the cheapest walk.
    internal static List<ElsewhereMove> MovesElsewhere(
        GameState g, string personId, Func<ScenarioRun, IScenarioWorld> world)
    {
        var found = new List<ElsewhereMove>();
        if (!g.MovesElsewhere || g.Map is not { } map || !Located(g, personId)
            || !map.People.TryGetValue(personId, out var at)
            || map.Place(at.PlaceId) is not { } here || map.MapOf(here.Id) is not { } hereMap)
            return found;
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over && r.People.ContainsKey(personId)))
        {
            var real = world(run);
            var offered = ScenarioEngine.Available(run, personId, g.Day, real);
            // Actions already available here; a target-free action found elsewhere only counts if
            // it isn't in this set.
            var onOffer = offered.Select(c => c.Action.Id).ToHashSet();
            // who each action can already reach from here
            var withHere = offered.ToDictionary(c => c.Action.Id,
                                                c => c.Targets.Select(t => t.Id).ToHashSet());
            // Target-free actions keep only the cheapest place; ties keep the first place seen.
            // Targeted actions get one entry per place.
            var gains = new Dictionary<string, ElsewhereMove>();   // one per action (cheapest walk), or per action and place
            foreach (var (place, where) in PlacesNamedBy(g, run, at, hereMap))
            {
                if (place.Id == here.Id || !CanEnter(g, personId, place)) continue;
                if (map.MapOf(place.Id) is not { } there) continue;
                if (map.TravelCost(hereMap.Id, there.Id) is not { } cost) continue;
                // as it would be with them at that place
                var then = new ScenarioWorldAt(real, personId,
                                               spot => PlaceFits(g, place.Id, at.HomeId, spot));
                foreach (var choice in ScenarioEngine.Available(run, personId, g.Day, then))
                {
                    // an action needing someone counts only within the same area, and only
                    // for the people it can't already reach from here
                    if (NeedsSomeone(choice.Action))
                    {
                        // Targeted actions are counted only for places on the current map.
                        if (there.Id != hereMap.Id) continue;
                        var withMe = choice.Targets.Where(
                                t => !withHere.TryGetValue(choice.Action.Id, out var cur) || !cur.Contains(t.Id))
                            .Select(t => t.Name).ToList();
                        if (withMe.Count == 0) continue;
                        gains[choice.Action.Id + "@" + place.Id]
                            = new ElsewhereMove(run, choice.Action, place, there, where, cost, withMe);
                        continue;
                    }
                    if (onOffer.Contains(choice.Action.Id)) continue;   // nothing gained
                    if (!gains.TryGetValue(choice.Action.Id, out var best) || cost < best.Cost)
                        gains[choice.Action.Id] = new ElsewhereMove(run, choice.Action, place, there, where, cost);
                }
            }
            found.AddRange(gains.Values);
        }
        // Critical actions first, then by travel cost, then by place name ignoring case.
        return found.OrderByDescending(m => m.Action.Critical).ThenBy(m => m.Cost)
                    .ThenBy(m => m.Where, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // The scenario panel's version: the moves the person would newly get at another place
    // they can enter, each with where it is.
    internal static List<(ScenarioAction Move, string Where)> PanelMovesElsewhere(
        GameState g, ScenarioRun run, string personId, IScenarioWorld real)
    {
        var found = new List<(ScenarioAction, string)>();
        if (!g.MovesElsewhere || g.Map is not { } map || !Located(g, personId)
            || !map.People.TryGetValue(personId, out var at)
            || map.Place(at.PlaceId) is not { } here || map.MapOf(here.Id) is not { } hereMap)
            return found;
        var movesHere = ScenarioEngine.MovesOf(run, personId, g.Day, real).Select(a => a.Id).ToHashSet();
        foreach (var (place, where) in PlacesNamedBy(g, run, at, hereMap))
        {
            if (place.Id == here.Id || !CanEnter(g, personId, place)) continue;
            // Unlike MovesElsewhere there is no same-map or travel-cost check here.
            if (map.MapOf(place.Id) == null) continue;
            var then = new ScenarioWorldAt(real, personId,
                                           at2 => PlaceFits(g, place.Id, at.HomeId, at2));
            foreach (var a in ScenarioEngine.MovesOf(run, personId, g.Day, then))
                if (movesHere.Add(a.Id)) found.Add((a, where));
        }
        return found;
    }
}
