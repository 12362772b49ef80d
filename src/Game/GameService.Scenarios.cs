using System.Text.Json;

namespace Brinobex.Game;

// =====================================================================
//  SCENARIOS — game-rule plugins
//
//  A scenario is data, not code: roles, stats, actions, automatic
//  rules and a win condition, run by a rules engine. AI writes one
//  from the user's words; here it's tested, reviewed against what was
//  asked and repaired, then run: people join, roles are told, moves
//  are made.
// =====================================================================

public partial class GameService
{
    /// <summary>
    /// Fixes a freshly made scenario: test play, then repair whatever
    /// came out wrong, a few rounds, keeping a version only when fixing
    /// didn't raise the problem count.
    /// </summary>
    private async Task<ScenarioDraft> FixScenarioAsync(ScenarioSpec spec, ScenarioTestReport report, string description, int round, int maxRounds, IProgress<string>? progress, CancellationToken ct)
    {
        // Repair stops when the report is clean of both problems and warnings, or when the round
        // budget runs out. `round` counts rounds already spent, so a caller passing round ==
        // maxRounds gets no repair at all.
        while ((!report.Passed || report.Warnings.Count > 0) && round < maxRounds)
        {
            _log.LogInformation("Scenario \"{Name}\" needs fixing (round {Round}): {Problems}", spec.Name, round,
                string.Join(" | ", report.Problems.Concat(report.Warnings)));
            progress?.Report($"Test play found {report.Problems.Count + report.Warnings.Count} thing(s) to fix: fixing them…");
            round++;

            ScenarioSpec fixedSpec;
            try
            {
                var raw = await _llm.ChatJsonAsync<ScenarioGenResult>(Prompts.ScenarioDesignSystem,
                    Prompts.RepairScenario(spec, description, report.Problems.Concat(report.Warnings)), ct);
                // The reply is cloned before it is normalized, so normalizing never mutates the
                // object the LLM client returned.
                fixedSpec = ScenarioEngine.Normalize(ScenarioEngine.Clone(raw));
                // The fix may drop choices, progression or spots it was
                // given: carry the choices over, and keep the previous
                // progression/spots when the fix-pass returned none.
                ScenarioEngine.CarryChoices(spec, fixedSpec);
                // An all-empty progression from the fix pass is read as "dropped", not
                // "deliberately removed", so the previous one is copied back. A real intent to
                // remove progression can't survive this step.
                if (fixedSpec.Progression is { Stats.Count: 0, RulesXp: false, RulesStats: false, PointsPerLevel: 0 })
                    fixedSpec.Progression = ScenarioEngine.Copy(spec.Progression);
                // Spots are deep-copied one by one, so the old spec and the fixed spec never share
                // spot objects.
                if ((fixedSpec.Spots ?? new()).Count <= 0)
                    fixedSpec.Spots = spec.Spots.Select(ScenarioEngine.Copy).ToList();
            }
            catch (LlmException ex)
            {
                _log.LogWarning(ex, "Fixing scenario \"{Name}\" failed; keeping the last version", spec.Name);
                // A failed LLM call ends the loop but not the method. The last accepted spec and
                // report are still returned, with the round count including the failed round.
                break;
            }
            var fixedReport = await CheckScenarioAsync(fixedSpec, description, progress, ct);
            // The comparison uses problems only, not warnings. A fix that trades a warning for
            // nothing, or adds warnings with no new problems, is still kept. A tie also keeps the
            // fixed version, so a repair that only reshapes things is accepted.
            if (fixedReport.Problems.Count <= report.Problems.Count) { spec = fixedSpec; report = fixedReport; }
        }
        progress?.Report(report.Passed ? "Test play passed." : "Test play still finds problems.");
        return new(spec, report, round);
    }

    /// <summary>
    /// Everything a scenario is checked for: the rules engine's test
    /// play (<see cref="ScenarioEngine.Test"/> — runs for errors), and,
    /// once that passes, a reading of whether the configuration is what
    /// the user asked for; mismatches come back as warnings.
    /// </summary>
    private async Task<ScenarioTestReport> CheckScenarioAsync(ScenarioSpec spec, string description, IProgress<string>? progress, CancellationToken ct)
    {
        // The engine's test play gates the LLM review. A spec that fails to run is returned
        // without spending a review call, and its report carries no "doesn't match" warnings.
        var report = ScenarioEngine.Test(spec);
        if (!report.Passed) return report;
        progress?.Report("Test play passed: checking it does what you asked…");
        try
        {
            var review = await _llm.ChatJsonAsync<ScenarioReviewResult>(Prompts.ScenarioDesignSystem, Prompts.ReviewScenario(spec, description), ct);
            // Empty findings are dropped, and a wall of findings can't
            // swamp a scenario that works — eight of them a round, at most.
            var mismatches = review.Mismatches.Select(m => Prompts.Clip((m ?? "").Trim(), 300))
                .Where(m => m.Length > 0).Take(8).Select(m => "Doesn't match what was asked: " + m).ToList();
            // The review adds warnings only. Passed stays whatever the engine decided, so a
            // mismatch alone can't fail a scenario; it only keeps the repair loop going.
            return mismatches.Count == 0 ? report : report with { Warnings = report.Warnings.Concat(mismatches).ToList() };
        }
        catch (LlmException ex)
        {
            _log.LogWarning(ex, "Reviewing scenario \"{Name}\" against its description failed", spec.Name);
            // A failed review is treated as no findings: the engine report stands as is.
            return report;
        }
    }

    /// <summary>A world's own scenario: validated and tested, but no AI.</summary>
    public static ScenarioDraft ImportScenario(string json)
    {
        try
        {
            var raw = JsonSerializer.Deserialize<ScenarioSpec>(json, LlmClient.JsonOpts);
            // A JSON literal null deserializes to null rather than throwing, so it gets its own
            // "empty" result with no spec.
            if (raw == null) return new(null, new ScenarioTestReport(new() { "That's empty." }, new(), ""), 0, "That's empty.");
            var spec = ScenarioEngine.Normalize(raw);
            return new(spec, ScenarioEngine.Test(spec), 0);
        }
        catch (JsonException ex)
        {
            // Only malformed JSON is caught here. Anything Normalize or Test throws reaches the
            // caller.
            var problem = "That isn't valid scenario JSON: " + ex.Message;
            return new(null, new ScenarioTestReport(new() { problem }, new(), ""), 0, problem);
        }
    }

    // ---------------------------------------------------------------
    //  Running them
    // ---------------------------------------------------------------

    /// <summary>The world's own scenarios, up to three: each normalized
    /// and validated (an invalid one is skipped), with ids made unique.</summary>
    internal static List<ScenarioRun> ScenariosFor(WorldSetup setup)
    {
        var runs = new List<ScenarioRun>();
        // At most three scenarios per world. Any beyond the third are ignored before validation,
        // so an invalid one among the first three isn't replaced by a later one.
        foreach (var given in (setup.Scenarios ?? new()).Take(MaxScenarios))
        {
            var spec = ScenarioEngine.Normalize(ScenarioEngine.Clone(given));
            if (ScenarioEngine.Validate(spec).Count > 0) continue;
            // Ids are matched only against scenarios already accepted in this call. For example,
            // three specs all with id "duel" become "duel", "duel_2" and "duel_3". An empty id is
            // saved as "scenario", but its retries are built from the empty id ("_2", "_3").
            var id = spec.Id.Length > 0 ? spec.Id : "scenario";
            for (var n = 2; runs.Any(r => r.Spec.Id == id); n++) id = $"{spec.Id}_{n}";
            spec.Id = id;
            runs.Add(ScenarioRun.Begin(spec));
        }
        return runs;
    }

    /// <summary>
    /// Start the scenarios once the cast is settled: bring in candidates
    /// as free main characters, best-ranked first, until the biggest
    /// scenario's cast is met and no top-ranked candidate is left, then
    /// start each scenario and tell everyone their role. Side characters
    /// who already exist are enlisted now; the rest join when they come
    /// along (<see cref="SyncScenarioPeople"/>).
    /// </summary>
    private void StartScenarios(GameState g)
    {
        if (g.Scenarios.Count == 0) return;
        // Arrival places are held before anyone is added, ahead of the casting below.
        HoldArrivalPlaces(g);
        var want = g.Scenarios.Max(r => r.Spec.Cast);
        // Keep adding candidates while the largest cast isn't filled, and also while any candidate
        // has rank 2. Those candidates are always brought in, even past the cast size. Each pass
        // adds the best-ranked remaining candidate, so the loop ends when candidates run out or
        // the cast is full with no rank-2 candidate left.
        while (g.Candidates.Count > 0 && (Participants(g).Count() < want || g.Candidates.Any(c => PackRoleRank(g, c.Handle) == 2)))
            AddFreeMainCharacter(g, g.Candidates.OrderByDescending(c => PackRoleRank(g, c.Handle)).First());
        // People are synced before Start so each scenario is started with its full cast joined.
        SyncScenarioPeople(g);
        foreach (var run in g.Scenarios)
        {
            // A scenario that refuses to start tells no roles and isn't chronicled. Its people
            // stay joined, and a later sync tells them their roles once it has started.
            if (!ScenarioEngine.Start(run, _rng)) continue;
            foreach (var p in run.People.Values) TellRole(g, run, p);
            Chronicle(g, $"The scenario \"{run.Spec.Name}\" began: {run.Spec.Summary}");
        }
        // Effects are applied before the words.
        PackBeatEffects(g);
        PackBeatWords(g);
    }

    /// <summary>
    /// Everyone a scenario casts from: players still in the game, then
    /// the main characters, each with whether they're human.
    /// </summary>
    private static IEnumerable<(string Id, string Name, string Handle, bool Human)> Participants(GameState g) =>
        g.Players.Values.Where(p => !p.Left).Select(p => (p.Id, p.Name, p.Handle, true))
            .Concat(g.MainCharacters.Select(u => (u.Id, u.Name, u.Handle, false)));

    /// <summary>Matches people to the scenarios, idempotently: every
    /// participant joins (and, once the scenario has started, is told
    /// their role when new or when they were only a side character),
    /// side characters the scenario lists join as such, and anyone who
    /// left the game is marked out.</summary>
    private void SyncScenarioPeople(GameState g)
    {
        PackStartingStats(g);
        foreach (var run in g.Scenarios)
        {
            foreach (var (id, name, handle, human) in Participants(g))
            {
                // Both flags are read before Join, because Join changes the entry. Afterwards a
                // side character can no longer be told apart from a new main one.
                var fresh = !run.People.ContainsKey(id);
                var knownSide = run.People.GetValueOrDefault(id)?.Side == true;
                var joined = ScenarioEngine.Join(run, id, name, handle, human, _rng);
                if (fresh) PackScenarioPart(g, run, joined);
                // Roles are told only once the scenario has started. Before that, StartScenarios
                // tells everyone in one pass, so nobody is told twice.
                if ((fresh || knownSide) && run.Started) TellRole(g, run, joined);
            }
            if (run.Spec.SideCharacters.Count > 0)
            {
                var world = World(g, run);
                // Main characters are skipped here because they already join through Participants
                // above. Only people not yet in the scenario are considered, so repeated syncs
                // don't re-add them.
                foreach (var u in g.Users.Values.Where(u => !u.Left && !u.IsMain && !run.People.ContainsKey(u.Id) && ScenarioEngine.ListsSide(run.Spec, u.Handle, world)))
                    PackScenarioPart(g, run, ScenarioEngine.JoinSide(run, u.Id, u.Name, u.Handle));
            }
            foreach (var person in run.People.Values.Where(p => !p.Out
                && (!g.Users.TryGetValue(p.Id, out var u) ? g.PlayerById(p.Id)?.Left == true : u.Left)))
            {
                person.Out = true;
                person.OutDay = g.Day;
                // Out is set once. Later syncs skip people already out, so OutDay keeps the day
                // they were first seen gone.
                person.OutReason = "@" + person.Handle + " left Brinobex";
            }
        }
    }

    /// <summary>Tells a person their role (and, if the role knows it,
    /// their team): a log line only they can see, and a notice when
    /// they're a player.</summary>
    private void TellRole(GameState g, ScenarioRun run, ScenarioPerson p)
    {
        var role = run.RoleOf(p.Id);
        // A person who may not know their own role is told nothing, not even a partial notice.
        if (role == null || !ScenarioEngine.KnowsRole(run, p.Id, p.Id)) return;
        var text = $"{run.Spec.Name}: you are the {role.Name}{(role.Secret ? " (secret)" : "")}. {role.Description}";
        var team = run.People.Values
            .Where(x => x.Id != p.Id && ScenarioRun.TeamOf(run.RoleOf(x.Id)) == ScenarioRun.TeamOf(role)
                   && ScenarioEngine.KnowsRole(run, p.Id, x.Id) && role.KnowsTeam)
            .ToList();
        if (team.Count > 0) text += " On your side: " + string.Join(", ", team.Select(m => "@" + m.Handle)) + ".";
        // The log line is visible only to this person. Players also get a notice; characters see
        // only the log.
        run.Log.Add(new ScenarioLogEntry { Day = g.Day, Text = text, KnownBy = new() { p.Id } });
        var player = g.PlayerById(p.Id);
        player?.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, Text = "🎭 " + text });
    }

    /// <summary>Every scenario, with the moves open to the current
    /// player in each.</summary>
    public List<(ScenarioRun Run, List<ScenarioChoice> Choices)> MyScenarios()
        => ScenariosFor(CurrentPlayer?.Id);

    /// <summary>
    /// Every scenario, with the choices `id` could make right now in
    /// each one that has started — for a player or for a character.
    /// </summary>
    public List<(ScenarioRun Run, List<ScenarioChoice> Choices)> ScenariosFor(string? id)
    {
        lock (Sync)
        {
            var g = State; if (g == null) return new();
            // Syncing here means a view taken mid-game reflects people who joined or left since
            // the last step.
            SyncScenarioPeople(g);
            // A call attributed to someone who isn't here (gone, or a stale
            // id) is a view over the world, answered as one.
            if (id != null && g.PlayerById(id) == null && !g.Users.ContainsKey(id)) id = null;
            return g.Scenarios.Select(r => (r, Choices: r.Started && id != null
                ? ScenarioEngine.Available(r, id, g.Day, World(g, r))
                : new List<ScenarioChoice>())).ToList();
        }
    }

    /// <summary>Performs an available choice as the current player.</summary>
    public string? DoScenarioAction(string scenarioId, string actionId, string? targetId)
    {
        Player me;
        bool usesAction;
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } pForMe) return "There's no game.";
            me = pForMe;
            if (me.Left) return "You've left this world.";
            var run = g.Scenarios.FirstOrDefault(r => r.Spec.Id == scenarioId);
            var act = run?.Spec.Actions.FirstOrDefault(a => a.Id == actionId);
            if (run == null || act == null) return "There's no such action.";
            usesAction = act.UsesAction;
            // The action budget is checked before syncing and performing. A refused move spends
            // nothing, and a move that takes no action works even with none left.
            if (usesAction && !CanAct) return "You've no actions left today.";
            SyncScenarioPeople(g);
            var outcome = ScenarioEngine.Perform(run, me.Id, actionId, targetId, g.Day, _rng, World(g, run));
            if (!outcome.Ok) return outcome.Error;
            // The action is counted only after the engine accepted the move.
            if (usesAction) CountAction(me);
            DeliverScenario(g, run, outcome);
        }
        // The follow-up runs outside the lock, after the state change has been committed.
        if (usesAction) AfterAction(me);
        SaveQuietly(); Notify();
        return null;
    }

    /// <summary>A character's scenario move from their turn reply, as a
    /// turn's pick. Called under the lock.</summary>
    private bool CharacterScenarioAction(GameState g, NpcUser u, CharacterTurnResult r)
        => CharacterScenarioMove(g, u, r.ScenarioAction, r.Target, turn: true);

    /// <summary>One character's move through the engine — the turn's
    /// pick (`turn`: needs to be offered, may take an action) or a free
    /// one (only a move that takes no action), in the first scenario
    /// that offers it. The target handle is matched to a cast member,
    /// or there's no target.</summary>
    private bool CharacterScenarioMove(GameState g, NpcUser u, string? action, string? target, bool turn)
    {
        // The action id is normalized the same way NoMove reads it (trimmed, unquoted,
        // lower-case), so both agree on what counts as no move.
        var actionId = (action ?? "").Trim().Trim('"').ToLowerInvariant();
        if (actionId.Length == 0) return false;
        SyncScenarioPeople(g);
        var run = g.Scenarios.FirstOrDefault(x =>
            ScenarioEngine.Available(x, u.Id, g.Day, World(g, x)).Any(c => c.Action.Id == actionId && (turn || !c.Action.UsesAction)));
        if (run == null) { _log.LogInformation("Scenario: @{Handle} chose {Action}, which isn't one of their moves {Kind} right now", u.Handle, actionId, turn ? "for a turn" : "for free"); return false; }
        var handle = (target ?? "").Trim().TrimStart('@');
        // An unknown target handle becomes no target, not a refusal. The engine then decides
        // whether the move needs one.
        var targetId = handle.Length == 0 ? null : run.People.Values.FirstOrDefault(p => SameHandle(handle, p.Handle))?.Id;
        var outcome = ScenarioEngine.Perform(run, u.Id, actionId, targetId, g.Day, _rng, World(g, run));
        if (!outcome.Ok) { _log.LogInformation("Scenario: @{Handle}'s {Action} on {Target} was refused: {Error}", u.Handle, actionId, handle, outcome.Error); return false; }
        DeliverScenario(g, run, outcome);
        return true;
    }

    // ---------------------------------------------------------------
    //  The characters' scenario decisions: one per day for every
    //  ongoing scenario a character is in, free moves included.
    // ---------------------------------------------------------------

    /// <summary>Whether a character has a scenario decision to make
    /// today: an ongoing scenario they're in and haven't decided in
    /// today, with at least one move open to them.</summary>
    /// <returns>True when a decision is due; those scenarios are then
    /// marked decided for today, with the moves on offer.</returns>
    private bool ScenarioDecisionDue(GameState g, NpcUser u)
    {
        if (g.Scenarios.Count == 0) return false;
        SyncScenarioPeople(g);
        var runs = g.Scenarios.Where(r => r.Started && !r.Over && r.People.TryGetValue(u.Id, out var p)
                                          && !p.Out && p.DecidedDay != g.Day).ToList();
        if (runs.Count == 0) return false;
        var moves = Prompts.TurnMoves(g, u.Id, r => World(g, r)).Concat(Prompts.FreeMoves(g, u.Id, r => World(g, r)))
            .Select(c => c.Action.Id).Distinct().ToList();
        if (moves.Count == 0) return false;
        // Every due scenario is marked with the same move list, including when the LLM call later
        // fails, so a failed decision isn't retried that day.
        foreach (var run in runs) { run.People[u.Id].DecidedDay = g.Day; run.People[u.Id].DecidedMoves = moves; }
        return true;
    }

    /// <summary>
    /// Adds moves to what a character weighed today, in every ongoing
    /// scenario where they already decided today.
    /// </summary>
    private static void MarkMovesWeighed(GameState g, string id, List<string> moves)
    {
        if (moves.Count == 0) return;
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over && r.People.TryGetValue(id, out var p)
                                                   && p.DecidedDay == g.Day))
        {
            var p = run.People[id];
            p.DecidedMoves = p.DecidedMoves.Union(moves).ToList();
        }
    }

    /// <summary>
    /// A character's daily scenario decision: their free moves first,
    /// then one move for the turn — a critical one is forced when they
    /// hold off or their pick doesn't come off. Returns whether the
    /// turn's move came off; if so it goes into their journal.
    /// </summary>
    private async Task<bool> CharacterScenarioDecisionAsync(GameState g, string userId, string system, string prompt, CancellationToken ct)
    {
        ScenarioDecisionResult r;
        try { r = await _llm.ChatJsonAsync<ScenarioDecisionResult>(system, prompt, ct); }
        catch (LlmException ex) { _log.LogWarning(ex, "A scenario decision failed; the turn goes on as usual"); return false; }
        // The world may have been replaced or the call cancelled while awaiting the LLM. The stale
        // reply is then dropped without touching state.
        if (!ReferenceEquals(State, g) || ct.IsCancellationRequested) return false;
        lock (Sync)
        {
            var u = g.Users[userId];
            // Free moves go first, so a free move can change what the turn's move finds on offer.
            CharacterFreeScenarioMoves(g, u, r.ScenarioFree);
            var action = (r.ScenarioAction ?? "").Trim().Trim('"').ToLowerInvariant();
            var target = r.Target;
            // A critical move on offer isn't optional: if she holds off,
            // one is chosen for her.
            var critical = Prompts.TurnMoves(g, u.Id, run => World(g, run)).Where(c => c.Action.Critical).ToList();
            if (NoMove(action) && critical.Count > 0) (action, target) = ForcedCritical(critical, r);
            if (NoMove(action)) { _log.LogInformation("Scenario decision: @{Handle} holds off ({Why})", u.Handle, Prompts.Clip(r.Why ?? "", MaxJournal)); return false; }
            var moved = CharacterScenarioMove(g, u, action, target, turn: true);
            // If her pick didn't come off, the critical move is tried instead.
            if (!moved && critical.Count > 0)
            {
                var (a2, t2) = ForcedCritical(critical, r);
                // The critical move is retried only if it differs from the pick, so a failed
                // critical pick isn't tried twice.
                if (a2 != action || t2 != target) { action = a2; target = t2; moved = CharacterScenarioMove(g, u, action, target, turn: true); }
            }
            _log.LogInformation("Turn: @{Handle} chose scenario {Action} {Target}{Acted} (the day's scenario decision)", u.Handle, action, target, moved ? "" : " (didn't come off)");
            if (!moved) return false;
            WriteJournal(u, g.Day, TurnSummary(g, new CharacterTurnResult { Action = "scenario", ScenarioAction = action, Target = target ?? "" }, "", true), r.Why);
            if (!string.IsNullOrWhiteSpace(r.Memory)) Remember(u, r.Memory, MaxJournal);
        }
        return true;
    }

    /// <summary>The critical move to make for her: the first one on
    /// offer, aimed at the first person she named that it can reach,
    /// else at a random one it can.</summary>
    private (string Action, string? Target) ForcedCritical(List<ScenarioChoice> critical, ScenarioDecisionResult r)
    {
        var choice = critical[0];
        // A critical move with no targets is made without one.
        if (choice.Targets.Count == 0) return (choice.Action.Id, null);
        var chosen = new[] { r.Target }.Concat((r.ScenarioFree ?? new()).Select(m => m?.Target))
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => CleanHandle(h!))
            .Select(h => choice.Targets.FirstOrDefault(t => t.Handle == h))
            .FirstOrDefault(t => t != null)
            ?? choice.Targets[_rng.Next(choice.Targets.Count)];
        return (choice.Action.Id, chosen.Handle);
    }

    /// <summary>Whether a picked action means "no move".</summary>
    private static bool NoMove(string? action) =>
        (action ?? "").Trim().Trim('"').ToLowerInvariant() is "none" or "hold" or "wait" or "pass" or "skip" or "hold_off" or "hold off" or "";

    /// <summary>A character's free moves, at most three, each journaled
    /// when it comes off.</summary>
    private void CharacterFreeScenarioMoves(GameState g, NpcUser u, List<GenScenarioMove>? moves)
    {
        foreach (var move in (moves ?? new()).Where(m => m != null && !NoMove(m.Action)).Take(3))
        {
            if (!CharacterScenarioMove(g, u, move.Action, move.Target, turn: false)) continue;
            _log.LogInformation("Scenario: @{Handle} also made the free move {Action} {Target}", u.Handle, move.Action, move.Target);
            WriteJournal(u, g.Day, TurnSummary(g, new CharacterTurnResult { Action = "scenario", ScenarioAction = move.Action.Trim(), Target = move.Target ?? "" }, "", true), null);
        }
    }

    /// <summary>The scenarios' dawn: each one's automatic step for the
    /// day that ended, with what the night left behind.</summary>
    private void ScenarioDawn(GameState g, int endedDay)
    {
        if (g.Scenarios.Count == 0) return;
        SyncScenarioPeople(g);
        // The look-backs are collected once, after syncing, and shared by every scenario's dawn.
        var lookBacks = PackLookBack(g);
        foreach (var run in g.Scenarios)
            DeliverScenario(g, run, ScenarioEngine.Dawn(run, endedDay, g.Day, _rng, World(g, run), lookBacks));
    }

    /// <summary>Passes on what a scenario step said (the log already holds it): each line reaches
    /// the players it's for as a notice, a line for everyone the players taking part; a win goes
    /// into the chronicle and, if the victory says so, gives the story its dates back. Then the
    /// level-ups the step caused are delivered.</summary>
    private void DeliverScenario(GameState g, ScenarioRun run, ScenarioOutcome outcome)
    {
        foreach (var m in outcome.Messages)
            foreach (var p in g.Players.Values.Where(p => !p.Left && (m.To == null ? run.People.ContainsKey(p.Id) : m.To.Contains(p.Id))))
                p.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, Link = "/scenario", Text = $"{run.Spec.Name}: {m.Text}" });
        if (outcome.Won && run.Over)
        {
            Chronicle(g, run.WinnerName is { Length: > 0 } winner
                ? $"The scenario \"{run.Spec.Name}\" is over: {winner} won it."
                : $"The scenario \"{run.Spec.Name}\" is over: nobody won it.");
            if (run.Spec.Victory.StoryDates) SetStoryDates(g, true);
            // The scenario's winner wins the world's game too (a team's id names the side).
            if (run.WinnerId is { } winnerId)
                DeclareWinner(g, winnerId, run.WinnerName ?? "", run.People.GetValueOrDefault(winnerId)?.Handle ?? "", g.Day, "by winning " + run.Spec.Name);
        }
        RunLevelUps(g);
    }

    /// <summary>Someone posted: the post rules of every scenario they're in. A post a scenario's
    /// own step made doesn't set them off again.</summary>
    private void ScenarioPosted(GameState g, string personId, string text)
    {
        if (_scenarioSteps > 0) return;
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over && r.People.ContainsKey(personId)).ToList())
            DeliverScenario(g, run, ScenarioEngine.Posted(run, personId, text, g.Day, _rng, World(g, run)));
    }

    /// <summary>Someone brought someone into their circle: the circle rules of every scenario
    /// the one who did it is in.</summary>
    private void ScenarioCircled(GameState g, string ownerId, string memberId)
    {
        if (_scenarioSteps > 0) return;
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over && r.People.ContainsKey(ownerId)).ToList())
            DeliverScenario(g, run, ScenarioEngine.Circled(run, ownerId, memberId, g.Day, _rng, World(g, run)));
    }

    /// <summary>A scene with a goal is over: every running scenario's success and failure rules
    /// following it (by the event's name or its title) run for the people in it, each achieving
    /// it or not as the scene went.</summary>
    private void ScenarioSceneSettled(GameState g, DayEvent s)
    {
        if (s.Goal.Length == 0) return;
        var names = string.Join("\n", new[] { s.EventName, s.Title }.Where(x => x.Length > 0).Distinct());
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over).ToList())
        {
            var people = s.ParticipantIds.Where(run.People.ContainsKey)
                .Select(id => (id, s.Outcomes.GetValueOrDefault(id)?.Achieved == true, SceneTarget(s, run, id))).ToList();
            if (people.Count > 0)
                DeliverScenario(g, run, ScenarioEngine.Settled(run, names, s.Settle, people, g.Day, _rng, World(g, run)));
        }
    }

    /// <summary>
    /// Night falls on the scenarios: each one's night rules, then the scenes its rules set up for
    /// tonight or earlier, each with whoever it's for that is in tonight and free (and not left
    /// out), the circles it gathers and the people also there, at its place. A scene nobody it's
    /// for can make waits for a later night, unless it's missable; one whose people are all gone
    /// is dropped.
    /// </summary>
    private void ScenarioNightfall(GameState g, ISet<string> sittingOut)
    {
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over).ToList())
        {
            DeliverScenario(g, run, ScenarioEngine.Night(run, g.Day, _rng, World(g, run)));
            foreach (var ev in run.PendingEvents.Where(e => e.Day <= g.Day).OrderBy(e => e.Day).ToList())
            {
                var cast = CastScripted(g, ev.PeopleIds, sittingOut);
                if (cast.People.Count == 0) { run.PendingEvents.Remove(ev); continue; }
                var who = cast.Free(g, sittingOut).Where(id => !Excluded(g, id, ev.Except)).ToList();
                if (who.Count == 0) { if (ev.Missable) run.PendingEvents.Remove(ev); continue; }
                run.PendingEvents.Remove(ev);
                var place = ev.At.Length > 0 ? NamedPlace(g, ev.At) : null;
                if (ev.Gather.Length > 0)
                    who.AddRange(GatherFree(g, GatherTeam(g, ev.Gather, who, who.Where(g.IsPlayer).ToList(), ev.Except),
                        id => InTonight(g, id, sittingOut) && !ClaimedTonight(g, id), place?.Id ?? "").Where(id => !who.Contains(id)));
                // The people also there, and those it's for who play no part tonight (side
                // characters), are in it without acting.
                var involved = ev.Also.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(h => Named(g, h, "meet")).OfType<NpcUser>().Select(u => u.Id)
                    .Concat(ev.PeopleIds.Where(id => g.Users.TryGetValue(id, out var u) && !u.IsMain && !u.Left))
                    .Where(id => !who.Contains(id)).Distinct().ToList();
                var text = ev.Text.TrimEnd();
                g.Scenes.Add(new DayEvent
                {
                    Shared = true, Custom = true, Day = g.Day, ParticipantIds = who, InvolvedUserIds = involved,
                    Title = Prompts.Clip(ev.Title.Length > 0 ? ev.Title : text, 80),
                    Description = text.EndsWith('?') || ev.Choices.Count > 0 ? text : text + " What do you do?",
                    Goal = Prompts.Clip(ev.Goal, 300), ScenarioId = run.Spec.Id, EventName = ev.Goal.Length > 0 ? ev.EventName : "",
                    Music = ev.Music, Notes = ev.Notes, Choices = ev.Choices,
                    Rounds = ev.Choices.Count > 0 ? 1 : Math.Clamp(ev.Rounds, 1, DayEvent.MaxRounds), Difficulty = ev.Difficulty,
                    PlaceId = place?.Id ?? "", Settle = ev.Goal.Length > 0 ? ev.Settle : "", Unseen = ev.Unseen && place != null,
                });
                if (involved.Count > 0) SyncScenarioPeople(g);
                GatherTo(g, g.Scenes[^1]);
            }
        }
    }
}
