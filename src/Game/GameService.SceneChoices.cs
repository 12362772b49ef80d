using System.Threading.Channels;
using Brinobex.Game;
using Brinobex.Game.Compute;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>
    /// Lazily yields each place, with its label, that the conditions of the scenario's actions and
    /// panels point to from this map. Output comes in three passes: meeting places of people, then
    /// named places, then a catch-all that only applies when some condition has NotAt entries. A
    /// set of place-and-label keys stops the same pair from being yielded twice.
    /// </summary>
    static IEnumerable<(Place Place, string Label)> PlacesNamedBy(GameState g, ScenarioRun run, Whereabouts w, MapArea hereMap)
    {
        WorldMap map = g.Map;
        // Action conditions and panel conditions are merged, so a place named only by a panel
        // still shows up.
        List<ScenarioCondition> requires = [
            ..run.Spec.Actions.SelectMany(a => a.Requires),
            ..run.Spec.Panels.SelectMany(p => p.Requires)];
        // Per-person spots stand for each person's own place instead of naming one.
        var named = requires.SelectMany(c => ScenarioEngine.PlacesIn(c.At))
            .SelectMany(at => run.Spec.Spots.Any(s => s.PerPerson && s.Id == ScenarioEngine.SpotRef(at).Item1)
                ? run.People.Keys.Select(id => run.PlaceNow(at, id)) : [run.PlaceNow(at, null)])
            .Where(at => at != "!").Distinct().ToList();
        // Each key joins the place id with its label, so one place can still be yielded again
        // under a different label.
        HashSet<string> seen = new();
        // People with a meeting place on this map are reached there, under its name.
        if (named.Any(ScenarioEngine.IsPersonPlace))
        foreach (string id in run.People.Keys.Where(id =>
            MeetingPlaceId(g, id) is not null && !Roams(g, id)))
        {
            // Meeting places only count when they are public and lie on the map being viewed; the
            // key lets several people who share one meeting place produce it once.
            if (map.Place(MeetingPlaceId(g, id) ?? "") is { } meeting && !meeting.Private && map.MapOf(meeting.Id)?.Id == hereMap.Id
                && seen.Add($"{meeting.Id}|{meeting.Name}"))
            {
                yield return (meeting, meeting.Name);
            }
        }
        foreach (string at in named.Where(at => !ScenarioEngine.IsPersonPlace(at)))
        {
            // #home is the character's own place, and nothing else.
            if (ScenarioEngine.PlaceId(at) == "home")
            {
                // If the character's home id does not resolve to a place, nothing is yielded, and
                // the continue still keeps #home from being matched as a name.
                if (map.Place(w.HomeId) is { } home && seen.Add($"{home.Id}|home"))
                {
                    yield return (home, "home");
                }
                continue;
            }
            // A named place is itself; another map is reached through its first place.
            if (NamedPlace(g, at) is { } direct)
            {
                if (seen.Add($"{direct.Id}|{direct.Name}"))
                {
                    yield return (direct, direct.Name);
                }
                continue;
            }
            // A map name that refers to the current map yields nothing, because its places are
            // already reachable here; another map is offered through its first place.
            if (map.FindMap(at) is { } others && others.Id != hereMap.Id && others.Places.FirstOrDefault() is { } o
                && seen.Add($"{o.Id}|anywhere on {others.Name}"))
            {
                yield return (o, $"anywhere on {others.Name}");
            }
        }
        // A condition that rules places out opens every public place here, and one on each other map.
        if (requires.Any(c => c.NotAt.Length > 0))
        {
            // Every public place on this map is offered, and the one whose id is the character's
            // home is labelled "home".
            foreach (Place p in hereMap.Places.Where(p => !p.Private))
            {
                if (seen.Add($"{p.Id}|{p.Name}"))
                {
                    yield return (p, p.Id == w.HomeId ? "home" : p.Name);
                }
            }

            foreach (MapArea others in map.Maps.Where(m => m.Id != hereMap.Id))
            if (others.Places.FirstOrDefault(p => !p.Private) is { } o && seen.Add($"{o.Id}|anywhere"))
            {
                yield return (o, $"anywhere on {others.Name}");
            }
        }
    }

    /// <summary>Whether an action's conditions name a person's place, to be at or to stay away from.</summary>
    static bool NeedsSomeone(ScenarioAction action)
        => action.Requires.Any(c =>
                ScenarioEngine.PlacesIn(c.At).Any(ScenarioEngine.IsPersonPlace) ||
                ScenarioEngine.PlacesIn(c.NotAt).Any(ScenarioEngine.IsPersonPlace));

    /// <summary>Whether a place matches a condition's where: any entry of a comma list, anywhere,
    /// nowhere, a person's meeting place, home, a named place, or any place on a named map.</summary>
    internal static bool PlaceFits(GameState g, string placeId, string homeId, string where)
    {
        // The checks run in order: comma lists, then "*" and "!", then "@" people, then home, then
        // named places, then maps. A string like "home,@ann" therefore fits if either entry fits.
        WorldMap map = g.Map;
        if (map is null)
        {
            return true; // while a game has no world there is nowhere to be shut out of
        }
        if (where.Contains(','))
        {
            return ScenarioEngine.PlacesIn(where).Any(w => PlaceFits(g, placeId, homeId, w));
        }
        if (where == "*")
        {
            return true;
        }
        if (where == "!")
        {
            return false;
        }
        // The text after "@" is taken as the person's id, and the place fits only when it equals
        // that person's meeting place id.
        if (where.StartsWith('@'))
        {
            // A person's place is where they meet.
            return MeetingPlaceId(g, where.Substring(1)) == placeId;
        }
        if (ScenarioEngine.PlaceId(where) == "home")
        {
            // An empty homeId means the character has no home, so #home then fits nothing.
            return homeId.Length > 0 && placeId == homeId; // your own place, not anyone's
        }
        if (NamedPlace(g, where) is { } named)
        {
            return placeId == named.Id;
        }
        // A where that matches neither a place nor a map fits nothing.
        MapArea? there = map.FindMap(where);
        return there is not null && there.Places.Any(p => p.Id == placeId);
    }

    /// <summary>Every move elsewhere the character with this id could make.</summary>
    public List<ElsewhereMove> MovesElsewhereFor(string id)
    {
        // The lock is held so that the state cannot be swapped while the moves are being computed.
        lock (Sync)
        {
            GameState? G = State;
            if (G is null || id is null)
            {
                return [];
            }
            // Scenario people are synced first, so that per-person places and conditions see the
            // current cast.
            SyncScenarioPeople(G);
            // The world is passed as a function of the run, so it is built per scenario when
            // needed.
            return MovesElsewhere(G, id, run => World(G, run));
        }
    }

    /// <summary>Whether the move, and the action it leads to if that uses one, fit in the actions left.</summary>
    public static bool WithinReach(ElsewhereMove m, int actionsLeft)
        => m.Cost + (m.Action.UsesAction != false ? 1 : 0) <= actionsLeft;

    /// <summary>Whether there is room for a journey of that many turns, counting the turn the
    /// arriving costs before whatever is meant to happen there.</summary>
    public static bool WithinReach(ElsewhereMove m, int turnsLeft, int movesLeftToday)
        => m.Cost == 0 || (m.Cost - 1 <= turnsLeft && m.Cost <= movesLeftToday);

    /// <summary>
    /// A fetch is queued only for the current game, only outside the lobby, and only when none is
    /// already marked for that game. The error handler clears the mark so that a later call can try
    /// again.
    /// </summary>
    void QueueSpareNames(GameState g)
    {
        if (State != g || g.Lobby || _spareNamesFor == g)
        {
            return;
        }
        _spareNamesFor = g;
        Enqueue("Thinking up names…", () => SpareNamesAsync(g), ex =>
        {
            Done(g);
            _log.LogWarning(ex, "Spare names failed");
        }, null);
    }

    /// <summary>
    /// The mark is cleared only if it still points to this game, so a late job from an older game
    /// cannot clear a newer one's mark.
    /// </summary>
    void Done(GameState g)
    {
        if (_spareNamesFor == g)
        {
            _spareNamesFor = null;
        }
    }

    /// <summary>Queues spare names when a stand-in still waits for a real name.</summary>
    void SpareNamesForStandIns(GameState g)
    {
        // Users who have left and the main user are ignored, because RenamePendingUsers only
        // clears their flag.
        if (g.Users.Values.Any(u => u.RenamePending && !u.Left && !u.IsMain))
        {
            QueueSpareNames(g);
        }
    }

    /// <summary>Top up the spare-name pool and give each stand-in a real name while there is one to give.</summary>
    async Task SpareNamesAsync(GameState g)
    {
        string system, prompt;
        // The prompts are built under the lock, but the model call is awaited outside it, so Sync
        // is not held during the request.
        lock (Sync)
        {
            if (State != g)
            {
                Done(g);
                return;
            }
            system = Prompts.SystemNarrator(g.World);
            prompt = Prompts.SpareNames(g);
        }
        SpareNamesResult result = await _llm.ChatJsonAsync<SpareNamesResult>(system, prompt, default);
        // The state is checked again after the await, since the game may have been replaced while
        // the names were being fetched.
        lock (Sync)
        {
            Done(g);
            if (State != g)
            {
                return;
            }
            // Names that are already taken are passed in so that AddSpare can leave out clashes;
            // it returns how many names actually entered the pool.
            int added = Names.AddSpare(g.SpareNames, result.Names, Names.Taken(g));
            int renamed = RenamePendingUsers(g);
            _log.LogInformation("Spare names: {Added} added ({Pool} in the pool), {Renamed} stand-in name(s) replaced",
                added, g.SpareNames.Count, renamed);
        }
        Notify();
    }

    /// <summary>Renames stand-ins from the spare pool until it runs dry, keeping old handles as aliases.</summary>
    internal static int RenamePendingUsers(GameState g)
    {
        int renamed = 0;
        foreach (NpcUser u in g.Users.Values.Where(x => x.RenamePending).ToList())
        {
            // Users who left, and the main user, lose the pending flag without being renamed.
            if (u.Left || u.IsMain)
            {
                u.RenamePending = false;
                continue;
            }
            // The set of names in use is rebuilt for each user, so a name just given to an earlier
            // user in this loop counts as taken.
            var inUse = new Names.InUse();
            foreach (string taken in g.Users.Values.Where(x => x.Id != u.Id).Select(x => x.Name)
                .Concat(g.AllCandidates.Select(c => c.Name))
                .Concat(g.Players.Values.Select(p => p.Name)))
            {
                inUse.Add(taken);
            }
            string? fresh = Names.TakeSpare(g.SpareNames, u.Bio, inUse);
            if (fresh is null)
            {
                break;
            }
            string old = u.Handle;
            u.Name = fresh;
            u.RenamePending = false;
            // The handle changes only when the old one clashes with the new name or bio, or is
            // already an alias target. Aliases are then rerouted: with a→b, renaming b to c
            // records b→c and rewrites a to c.
            if (Names.HandleClashes(old, u.Bio, inUse) || g.HandleAliases.ContainsValue(old))
            {
                u.Handle = UniqueHandle(g, Names.HandleFor(fresh));
                g.HandleAliases[old] = u.Handle;
                foreach (string alias in g.HandleAliases.Where(kv => kv.Value == old).Select(kv => kv.Key).ToList())
                {
                    g.HandleAliases[alias] = u.Handle;
                }
            }
            renamed++;
        }
        return renamed;
    }

    /// <summary>
    /// Null when there is no game; the scene is looked up for PlayerId under the lock.
    /// </summary>
    public DayEvent? ActiveScene
    {
        get
        {
            lock (Sync)
            {
                GameState? g = State;
                return g is not null ? ActiveSceneFor(g, PlayerId) : null;
            }
        }
    }

    /// <summary>The first unseen scene the player is in tonight, unplanned ones before planned.</summary>
    static DayEvent? ActiveSceneFor(GameState g, string playerId)
    {
        // No scene is active until the night's events are ready.
        if (!g.NightEventsReady)
        {
            return null;
        }
        // OrderBy is stable, so unplanned scenes come first and each group keeps the order of
        // g.Scenes.
        return g.Scenes.Where(s => s.ParticipantIds.Contains(playerId) && !s.SeenBy.Contains(playerId))
            .OrderBy(s => s.Planned ? 1 : 0)
            .FirstOrDefault();
    }

    /// <summary>
    /// Free-text answers go only to unscripted scenes; scripted scenes take answers through
    /// ChooseInScene.
    /// </summary>
    public void RespondToEvent(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return;
        }
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } p || ActiveSceneFor(g, p.Id) is not { } scene)
            {
                return;
            }
            // Each player gets one answer per scene, and only while the scene is still open.
            if (!scene.HasScene || scene.Resolved || scene.Resolving || scene.Intents.ContainsKey(p.Id) || scene.Scripted)
            {
                return;
            }
            // The answer is trimmed and then clipped to 500 characters before it is stored as the
            // intent.
            scene.Intents[p.Id] = Prompts.Clip(response.Trim(), 500);
            AdvanceNight(g);
        }
        // Saving and notifying happen after the lock is released.
        SaveQuietly();
        Notify();
    }

    public void ChooseInScene(string choiceId)
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } p || ActiveSceneFor(g, p.Id) is not { Scripted: true } scene)
            {
                return;
            }
            if (scene.Resolved || scene.Resolving || scene.Intents.ContainsKey(p.Id))
            {
                return;
            }
            // The id must be among the choices open right now, with their conditions checked
            // again, so a stale or unknown id does nothing.
            SceneChoice? choice = ChoicesFor(g, scene, p.Id).FirstOrDefault(c => c.Id == choiceId);
            if (choice is null)
            {
                return;
            }
            Pick(g, scene, p.Id, choice);
            AdvanceNight(g);
        }
        SaveQuietly();
        Notify();
    }

    /// <summary>Records a pick, rolling for a checked choice; a failed roll marks the pick with "!".
    /// Once the path has nowhere further to go it becomes the character's intent.</summary>
    void Pick(GameState g, DayEvent s, string id, SceneChoice choice)
    {
        // The list of picks for this character is created on first use.
        if (!s.Picks.TryGetValue(id, out List<string>? picks))
        {
            s.Picks[id] = picks = new();
        }
        string pick = choice.Id;
        // A roll happens only for a checked choice whose stat maps to a known kind and whose
        // character has a roller.
        if (choice.Checked && LevelRules.KindOf(choice.Stat) is { } stat && RollerOf(g, id) is { } roller)
        {
            SceneRoll roll = new()
            {
                Die = Math.Clamp(NightDie?.Invoke() ?? _rng.Next(1, 21), 1, 20),
                Dc = choice.Dc,
                Bonus = NightBonuses(roller),
                Stat = stat
            };
            if (!roll.Success)
            {
                pick += SceneChoice.Missed;
            }
            if (!s.PickRolls.TryGetValue(id, out Dictionary<string, SceneRoll>? rolls))
            {
                s.PickRolls[id] = rolls = new();
            }
            // The roll is stored under the pick string, including the "!" marker when the roll
            // failed.
            rolls[pick] = roll;
        }
        picks.Add(pick);
        List<SceneChoice> path = SceneChoice.Path(s.Choices, picks);
        // The intent is fixed once the path is empty, the last choice has no sub-choices, or none
        // of the next choices hold. The chosen texts are joined, as in "Open the door Then: Step
        // inside".
        if (path.Count == 0 || path[^1].Choices.Count == 0 || ChoicesFor(g, s, id).Count == 0)
        {
            s.Intents[id] = string.Join(" Then: ", path.Select(c => c.Text));
        }
    }

    /// <summary>
    /// Keeps picking the first open choice until an intent exists. If no choices are open, it falls
    /// back to LetPass, and TryAdd leaves any intent that already exists unchanged.
    /// </summary>
    void PickFirst(GameState g, DayEvent s, string id)
    {
        while (!s.Intents.ContainsKey(id))
        {
            List<SceneChoice> choices = ChoicesFor(g, s, id);
            if (choices is null || choices.Count <= 0)
            {
                break;
            }
            Pick(g, s, id, choices[0]);
        }
        s.Intents.TryAdd(id, LetPass);
    }

    /// <summary>The choices open to a character, dropping those whose conditions do not hold.</summary>
    internal List<SceneChoice> ChoicesFor(GameState g, DayEvent s, string id)
    {
        List<SceneChoice> options = s.OptionsFor(id, null);
        // When no option has conditions, the list is returned without looking up the scenario.
        if (!options.Any(c => c.Requires.Count > 0))
        {
            return options;
        }
        ScenarioRun? run = g.Scenarios.FirstOrDefault(r => r.Spec.Id == s.ScenarioId);
        // Without a started run, conditions cannot be checked, so only choices without conditions
        // stay open.
        if (run is null || !run.Started)
        {
            return options.Where(c => c.Requires.Count == 0).ToList();
        }
        // The target is the first other participant, or else involved user, who is one of the
        // scenario's people; it may be null.
        string? target = SceneTarget(s, run, id);
        ScenarioWorld world = World(g, run);
        return options.Where(c => ScenarioEngine.Holds(run, c.Requires, id, target, g.Day, world)).ToList();
    }

    static string? SceneTarget(DayEvent s, ScenarioRun run, string id)
        => s.ParticipantIds.Concat(s.InvolvedUserIds).FirstOrDefault(x => x != id && run.People.ContainsKey(x));

    public List<SceneChoice> MyChoices()
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } p || ActiveSceneFor(g, p.Id) is not { Scripted: true } scene)
            {
                return [];
            }
            return ChoicesFor(g, scene, p.Id);
        }
    }

    /// <summary>
    /// Returns the stat and its chance of success, or null for choices that are not checked and for
    /// characters without a roller.
    /// </summary>
    internal static (StatKind, double)? ChoiceChance(GameState g, string id, SceneChoice c)
    {
        if (!c.Checked || LevelRules.KindOf(c.Stat) is not { } stat || RollerOf(g, id) is not { } roller)
        {
            return null;
        }
        return (stat, SceneRoll.Chance(NightBonus(roller, stat), c.Dc));
    }

    public (string, double)? MyChoiceChance(SceneChoice c)
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } p || ChoiceChance(g, p.Id, c) is not { } chance)
            {
                return null;
            }
            // The stat kind is turned into the name the game's level rules give it.
            return (LevelRules.Of(g).Name(chance.Item1), chance.Item2);
        }
    }

    public void AcknowledgeScene()
    {
        lock (Sync)
        {
            // Only a resolved scene can be acknowledged. Marking it seen lets ActiveSceneFor move
            // on to the next unseen scene.
            if (State is not { } g || CurrentPlayer is not { } p || ActiveSceneFor(g, p.Id) is not { Resolved: true } scene)
            {
                return;
            }
            scene.SeenBy.Add(p.Id);
            AdvanceNight(g);
        }
        SaveQuietly();
        Notify();
    }

    /// <summary>
    /// Drops queued scene jobs and in-flight marks, so work for a discarded state is not treated as
    /// pending. The counter is reset atomically.
    /// </summary>
    void ForgetQueuedWorldWork()
    {
        lock (Sync)
        {
            _sceneJobs.Clear();
            _generatingMilestoneFor.Clear();
            _spareNamesFor = null;
            System.Threading.Interlocked.Exchange(ref _characterTurnsUnderWay, 0);
        }
    }

    /// <summary>The host lets the moment pass for every player still owing an answer in the scene.</summary>
    public void DontWaitInScene()
    {
        lock (Sync)
        {
            // Acts only when the host's own client calls it in a multiplayer game and the host's
            // active scene is unresolved.
            if (!ByHost || State is not { } g || !g.Multiplayer || PlayerId != g.HostId
                || ActiveSceneFor(g, PlayerId) is not { Resolved: false } scene)
            {
                return;
            }
            // Only players are covered; non-player participants without intents are left as they
            // are.
            foreach (string waiting in scene.ParticipantIds.Where(id => g.IsPlayer(id) && !scene.Intents.ContainsKey(id)))
            {
                scene.Intents[waiting] = LetPass;
            }
            AdvanceNight(g);
        }
        SaveQuietly();
        Notify();
    }

    public void SkipScene()
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } p || ActiveSceneFor(g, p.Id) is not { } scene)
            {
                return;
            }
            // A resolved scene keeps its outcome, and an intent that already exists is never
            // overwritten; the scene is marked seen either way.
            if (!scene.Intents.ContainsKey(p.Id) && !scene.Resolved)
            {
                scene.Intents[p.Id] = LetPass;
            }
            scene.SeenBy.Add(p.Id);
            AdvanceNight(g);
        }
        SaveQuietly();
        Notify();
    }

    public void SkipEvent()
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } p)
            {
                return;
            }
            // The day is ended first when the player has neither a pending event nor readiness for
            // the night.
            if (!p.EventPending && !p.ReadyForNight)
            {
                EndDay(p);
            }
            // In single player the night always passes; in multiplayer it passes only for a player
            // with a pending event.
            if (p.EventPending || !g.Multiplayer)
            {
                LetNightPass(g, p, null);
            }
            AdvanceNight(g);
        }
        SaveQuietly();
        Notify();
    }

    public void RetryEventGeneration()
    {
        lock (Sync)
        {
            if (State is { } g)
            {
                // Night events are queued again only if they are not ready yet, and AdvanceNight
                // runs either way.
                if (!g.NightEventsReady)
                {
                    QueueNightEvents(g);
                }
                AdvanceNight(g);
            }
        }
        Notify();
    }

    static void LetNightPass(GameState g, Player p, string? note)
    {
        // Every scene the player takes part in gets a LetPass intent if it has none, and is marked
        // seen.
        foreach (DayEvent scene in g.Scenes.Where(s => s.ParticipantIds.Contains(p.Id)))
        {
            if (!scene.Intents.ContainsKey(p.Id))
            {
                scene.Intents[p.Id] = LetPass;
            }
            scene.SeenBy.Add(p.Id);
        }
        p.Plan = null;
        p.NightDone = true;
        if (note is not null)
        {
            p.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, Text = note });
        }
    }

    /// <summary>Begins the night once everyone is ready, or at once when forced. Players sitting out,
    /// and those who left, are done for the night before it starts.</summary>
    void StartNight(bool force, ISet<string>? sittingOut = null)
    {
        // Pending events block the start even when it is forced. Readiness and the hold for
        // characters are only checked when it is not forced.
        GameState g = State!;
        if (AnyEventPending(g))
        {
            return;
        }
        if (!force && g.Players.Values.Any(p => !p.ReadyForNight))
        {
            return;
        }
        if (!force && HoldForCharacters(g))
        {
            return;
        }
        _heldForCharactersOn = null;
        g.Night = true;
        // Players who left are added to those sitting out, so they are done for the night without
        // receiving a notice.
        sittingOut = (sittingOut ?? new HashSet<string>())
            .Union(g.Players.Values.Where(p => p.Left).Select(p => p.Id))
            .ToHashSet();
        // Every player is reset for the night, and those sitting out are immediately marked done
        // and lose their plan.
        foreach (Player player in g.Players.Values)
        {
            player.ReadyForNight = true;
            player.EventPending = true;
            player.NightDone = false;
            if (sittingOut.Contains(player.Id))
            {
                player.EventPending = false;
                player.NightDone = true;
                player.Plan = null;
                if (!player.Left)
                {
                    player.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, Text = "You were away, so the day ended without you." });
                }
            }
        }
        // Scenes are cleared and events marked not ready before the nightfall builders run. Events
        // are then queued and the night is advanced.
        g.Scenes.Clear();
        g.NightEventsReady = false;
        BuildPlanScenes(g, sittingOut);
        GoToPlans(g);
        ScenarioNightfall(g, sittingOut);
        StagedNightfall(g, sittingOut);
        ScheduledNightfall(g, sittingOut);
        PackNightfall(g, sittingOut);
        SchemeNightfall(g, sittingOut);
        QueueNightEvents(g);
        AdvanceNight(g);
    }

    /// <summary>
    /// Non-players count only as a main user who has not left. Players count when they are not
    /// sitting out and still have an event pending.
    /// </summary>
    static bool InTonight(GameState g, string id, ISet<string> sittingOut)
    {
        if (g.PlayerById(id) is not { } p)
        {
            return g.Users.TryGetValue(id, out NpcUser? u) && u.IsMain && !u.Left;
        }
        return !sittingOut.Contains(p.Id) && p.EventPending;
    }

    /// <summary>
    /// True when the character is already in an unplanned scene other than except; planned scenes
    /// do not count.
    /// </summary>
    internal static bool ClaimedTonight(GameState g, string id, DayEvent? except = null)
        => g.Scenes.Any(s => !s.Planned && s != except && s.ParticipantIds.Contains(id));
}
