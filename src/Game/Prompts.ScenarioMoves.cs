using System.Text;

namespace Brinobex.Game;

public static partial class Prompts
{
    /// <summary>Everything a scenario holds about one person: their role (if they may know it), their own numbers, the pairs
    /// involving them, and what only they know. Empty when they're in none (an unstarted scenario holds nothing yet).</summary>
    public static string ScenarioBlock(GameState g, string personId)
    {
        var sb = new StringBuilder();
        // Unstarted runs are skipped, but finished ones are not, so a person still sees their role
        // and record in a scenario that has ended.
        foreach (var run in g.Scenarios.Where(r => r.Started))
        {
            var f = run.Spec;
            // A started scenario the person isn't in still yields a line saying so. That way the
            // model doesn't assume a part it doesn't have.
            if (!run.People.TryGetValue(personId, out var me)) { sb.AppendLine($"You aren't taking part in \"{f.Name}\"."); continue; }
            // A role is stated in full, with secrecy and allies, only when the engine says the
            // person knows it. Otherwise only a role they have merely seen is given, without the
            // ally list.
            if (run.RoleOf(personId) is { } role && ScenarioEngine.KnowsRole(run, personId, personId))
            {
                sb.Append($"YOUR ROLE IN \"{f.Name}\": {role.Name}. {role.Description}");
                if (role.Secret) sb.Append(" It's a SECRET: nobody else knows unless they find out, so think before you give it away.");
                // An ally here is anyone on the same team whose role this person knows. Being on
                // the same team without that knowledge doesn't make someone an ally.
                var ally = run.People.Values.Where(p => p.Id != personId && ScenarioRun.TeamOf(run.RoleOf(p.Id)) == ScenarioRun.TeamOf(role) && ScenarioEngine.KnowsRole(run, personId, p.Id)).ToList();
                if (ally.Count > 0) sb.Append($" On your side: {string.Join(", ", ally.Select(p => "@" + p.Handle))}.");
                sb.AppendLine();
            }
            else if (ScenarioEngine.SeenRole(run, personId, personId) is { } known)
                sb.AppendLine($"YOUR ROLE IN \"{f.Name}\": {known.Name}. {known.Description}");
            if (me.Out) sb.AppendLine($"YOU ARE OUT of {f.Name}: {me.OutReason}");

            // Panel ids open to the person today. A stat tied to a panel shows only while that
            // panel is open, and a stat with no panel always shows.
            var open = ScenarioEngine.PanelsFor(run, personId, g.Day, new GameScenarioReader(g)).Select(x => x.Item1.Id).ToHashSet();
            // Hidden stats and pair stats are left out here. Pair values appear in the
            // direction-marked line below instead.
            var stats = f.Stats.Where(s => s.Visibility != "hidden" && !s.Pair && (s.Panel.Length == 0 || open.Contains(s.Panel)))
                               .Select(s => $"{s.Name} {me.Stat(s.Id)}").ToList();
            if (stats.Count > 0) sb.AppendLine($"YOUR NUMBERS IN \"{f.Name}\": " + string.Join(", ", stats));

            // the pairs that involve them, with direction
            var pairs = ScenarioEngine.PairLines(run, personId, me);
            if (pairs.Count > 0) sb.AppendLine($"YOU AND OTHERS IN \"{f.Name}\" (→ yours toward them, ← theirs toward you, ↔ both): " + string.Join(", ", pairs));

            // others' secret roles that aren't public but that this person knows
            var knownSecretRoles = run.People.Values.Where(p => p.Id != personId && !run.PublicRoles.Contains(p.Id) && run.RoleOf(p.Id) is { Secret: true } r && ScenarioEngine.KnowsRole(run, personId, p.Id)).ToList();
            if (knownSecretRoles.Count > 0) sb.AppendLine($"SECRET ROLES YOU KNOW: " + string.Join(", ", knownSecretRoles.Select(p => "@" + p.Handle + " is the " + run.RoleOf(p.Id).Name)));

            // the private record: what happened that only you (or a few others) know, the most recent six
            var priv = run.Log.Where(l => !l.Public && l.KnownTo(personId)).TakeLast(6).ToList();
            if (priv.Count > 0) sb.AppendLine("WHAT ONLY YOU (AND FEW OTHERS) KNOW: " + string.Join(" | ", priv.Select(l => $"day {l.Day}: {Clip(l.Text, 120)}")));
        }
        return sb.ToString();
    }

    /// <summary>The YOUR TURN paragraph appended to the other system prompts: the scenario moves a turn may be spent on. Empty
    /// when the person has no such move available.</summary>
    public static string ScenarioTurnOptions(GameState g, string personId, Func<ScenarioRun, IScenarioWorld>? world = null)
    {
        // With no turn-spending move, the whole paragraph is omitted rather than printed with an
        // empty list.
        var choices = TurnMoves(g, personId, world); if (choices.Count == 0) return "";
        var sb = MoveLines(g, choices, "scenarioAction");
        return "- \"scenario\": play the SCENARIO: one of these (scenarioAction, and target = their handle when it needs one). These are real moves in this world, as much as posting or messaging: use them to win, to protect yourself and to pursue your goal:\n" + sb;
    }

    /// <summary>The free moves this turn: they don't spend the turn. The moves that are new since this person's scenario
    /// decision are offered first, and marked so, since they have to be weighed afresh. Empty when the person has nothing free
    /// this turn.</summary>
    public static string ScenarioFreeOptions(GameState g, string personId, Func<ScenarioRun, IScenarioWorld>? world = null)
    {
        var free = FreeMoves(g, personId, world);
        // New moves are split from the rest so they can carry the stronger "decide now" wording.
        // Critical moves among them are not flagged in the ALSO FREE text, because that only
        // checks rest.
        var fresh = NewSinceDecision(g, personId, free);            // brand new: weigh them before anything else this turn
        var rest = free.Except(fresh).ToList();
        var sb = MoveLines(g, fresh, "action");
        var sbRest = MoveLines(g, rest, "action");
        // With no decision today, fresh is empty, so every free move falls under the ALSO FREE
        // heading.
        var text = sb.Length > 0 ? "NEW IN THE SCENARIO SINCE YOUR DECISION TODAY: free moves you haven't weighed yet (they don't use your turn: make any of them whatever else you choose; they're real moves, as much as any other, and the game only goes forward for you through the moves you make). Decide now, as the person you are and for your goal and your side, whether to make each one: the ones you make go in scenarioFree, a list of {action, target}:\n" + sb : "";
        if (sbRest.Length > 0)
            text += "ALSO FREE THIS TURN, IN THE SCENARIO (these don't use your turn: make them whatever else you choose, now or on a later turn): scenarioFree, a list of {action, target} - usually empty, but when one of these is what the person you are would do today, do it" + (rest.Any(c => c.Action.Critical) ? "; and any marked ⚠ CRITICAL goes in scenarioFree NOW, this turn" : "") + ":\n" + sbRest;
        return text;
    }

    /// <summary>The ids of the free moves that are new in the scenario since this person's scenario decision.</summary>
    public static List<string> NewFreeMoveIds(GameState g, string personId)
        => NewSinceDecision(g, personId, FreeMoves(g, personId)).Select(c => c.Action.Id).Distinct().ToList();

    /// <summary>The free moves that are new in the scenario since this person's scenario decision.</summary>
    private static List<ScenarioChoice> NewSinceDecision(GameState g, string personId, List<ScenarioChoice> free)
    {
        // A decision counts only when made today in a started, unfinished run. A decision from an
        // earlier day leaves nothing weighed.
        var decided = g.Scenarios.Where(r => r.Started && !r.Over && r.People.TryGetValue(personId, out var me) && me.DecidedDay == g.Day)
                                 .Select(r => r.People[personId]).ToList();
        if (decided.Count == 0) return [];                          // not decided today: nothing has been weighed yet, so none is new
        // Move ids are pooled across all decided runs. A move weighed in one scenario therefore
        // isn't "new" in another that shares its id.
        var weighed = decided.SelectMany(p => p.DecidedMoves).ToHashSet();
        return free.Where(c => !weighed.Contains(c.Action.Id)).ToList();
    }

    /// <summary>The scenario's critical moves that are available for this person, if any, as a prompt note for the turn and
    /// for the scenario decision.</summary>
    private static string CriticalNote(List<ScenarioChoice> turnMoves, List<ScenarioChoice> freeMoves, bool decision)
    {
        var critical = turnMoves.Where(c => c.Action.Critical).Select(c => c.Action).ToList();
        var criticalFree = freeMoves.Where(c => c.Action.Critical).Select(c => c.Action).ToList();
        if (critical.Count == 0 && criticalFree.Count == 0) return "";
        var names = string.Join(", ", critical.Concat(criticalFree).Select(a => $"\"{a.Id}\" ({a.Label})"));
        // "S" and "these" change to the plural only when the turn and free criticals together
        // number more than one.
        var sb = new StringBuilder($"⚠ CRITICAL SCENARIO MOVE{(critical.Count + criticalFree.Count > 1 ? "S" : "")} AVAILABLE: {names}. The scenario's rules mark {(critical.Count + criticalFree.Count > 1 ? "these" : "this")} CRITICAL: making it comes FIRST, ahead of posting, messaging or anything else, whenever it's available.");
        if (critical.Count > 0)
            sb.Append(decision ? $" You MUST make {(critical.Count > 1 ? "one of the critical moves" : "it")} now (scenarioAction): holding off isn't allowed."
                               : $" Choose \"scenario\" with {(critical.Count > 1 ? "one of the critical moves" : "it")} this turn (scenarioAction).");
        if (criticalFree.Count > 0) sb.Append($" Include {(criticalFree.Count > 1 ? "each critical free move" : "the critical free move")} in scenarioFree {(decision ? "now" : "this turn")}: it doesn't use your turn.");
        // In the daily decision, a critical turn move has no escape clause: the decision may not
        // hold off. The turn prompt, and free-only criticals, keep the "against your own side"
        // exception.
        if (!decision || critical.Count == 0) sb.Append(" The only reason to skip it is that it would plainly work against your own side.");
        return sb.AppendLine().ToString();
    }

    /// <summary>The scenario moves that use the turn and are possible now, each with the targets it is offered for.</summary>
    public static List<ScenarioChoice> TurnMoves(GameState g, string personId, Func<ScenarioRun, IScenarioWorld>? world = null)
        => Moves(g, personId, world).Where(c => c.Action.UsesAction).ToList();

    /// <summary>The scenario moves that don't spend the turn and are possible now, each with the targets it is offered for.</summary>
    public static List<ScenarioChoice> FreeMoves(GameState g, string personId, Func<ScenarioRun, IScenarioWorld>? world = null)
        => Moves(g, personId, world).Where(c => !c.Action.UsesAction).ToList();

    private static IEnumerable<ScenarioChoice> Moves(GameState g, string personId, Func<ScenarioRun, IScenarioWorld>? world)
        => g.Scenarios.Where(r => r.Started && !r.Over).SelectMany(run => ScenarioEngine.Available(run, personId, g.Day, world?.Invoke(run) ?? new GameScenarioReader(g)));

    /// <summary>Lists the moves of choices, grouped under the panel each belongs to, each with its targets. The field is what
    /// the line names the id by (scenarioAction, move or action).</summary>
    private static StringBuilder MoveLines(GameState g, IEnumerable<ScenarioChoice> choices, string field)
    {
        var sb = new StringBuilder();
        // The panel-less group sorts first because false orders before true, so loose moves are
        // listed ahead of any panel heading.
        foreach (var group in choices.GroupBy(c => c.Action.Panel).OrderBy(gr => gr.Key.Length > 0))
        {
            var pre = "    ";
            if (group.Key.Length > 0)
            {
                // A panel id is looked up across every scenario's spec, and the first match wins.
                // When none matches, the raw id is printed as the heading.
                var panel = g.Scenarios.SelectMany(r => r.Spec.Panels).FirstOrDefault(p => p.Id == group.Key);
                sb.AppendLine($"    {(panel?.Icon.Length > 0 ? panel.Icon + " " : "")}{panel?.Label ?? group.Key}:");
                pre = "      ";
            }
            foreach (var choice in group)
            {
                var a = choice.Action;
                sb.Append($"{pre}- {field} \"{a.Id}\" ({a.Label}){(a.Critical ? " ⚠ CRITICAL" : "")}: {Clip(a.Description, 140)}");
                // Only the first PlacesListed targets are named, which keeps a long cast from
                // flooding the line.
                if (choice.Targets.Count > 0) sb.Append($" target = one of " + string.Join(", ", choice.Targets.Take(PlacesListed).Select(t => $"@{t.Handle}")));
                if (a.Secret) sb.Append(" (nobody learns it was you)");
                if (a.Timing == "dawn") sb.Append(" (happens at dawn)");
                sb.AppendLine();
            }
        }
        return sb;
    }

    /// <summary>The scenario part of the daily decision: where the person stands, and what they may do with the day (their move and their free moves). Empty when they have nothing to do.</summary>
    public static string ScenarioDecision(GameState g, string personId, Func<ScenarioRun, IScenarioWorld>? world = null)
    {
        var choices = TurnMoves(g, personId, world);
        var free = FreeMoves(g, personId, world);
        var turnLines = MoveLines(g, choices, "move");
        var freeLines = MoveLines(g, free, "action");
        if (turnLines.Length == 0 && freeLines.Length == 0) return "";
        // Only turn-spending criticals force the choice. Critical free moves are pressed by
        // CriticalNote, but they never make scenarioAction mandatory.
        var critical = choices.Any(c => c.Action.Critical);         // a critical move can't be held off: making one is today's whole move

        var standing = new StringBuilder();
        var threatLines = new StringBuilder();
        bool danger = false;
        // Threats are gathered across every running scenario, and danger is set if any one of them
        // is dangerous.
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over)) foreach (var t in ScenarioEngine.Threats(run, personId, world?.Invoke(run) ?? new GameScenarioReader(g)))
        { threatLines.AppendLine("  " + ThreatLine(t)); danger |= t.Danger; }
        if (threatLines.Length > 0) standing.Append("WHERE YOU STAND IN THE SCENARIO (worked out from its rules):\n").Append(threatLines);
        if (danger) standing.AppendLine("You're in DANGER in the scenario: unless you do something about it, it will soon put you out of it.");

        var move = new StringBuilder();
        // The hold-off wording appears only when there is a turn move to hold. A person with free
        // moves alone gets no turn sentence at all.
        move.AppendLine("THE SCENARIO, TODAY: this is your scenario decision for the day, apart from your posts and messages." + (critical ? " Making the move uses this turn; you post and message on your next ones." : turnLines.Length > 0 ? " Making one of the moves below uses this turn; if you hold off, you go on to post and message as usual." : ""));
        if (turnLines.Length > 0)
        {
            move.AppendLine(critical ? "One of these moves is CRITICAL, so holding off isn't an option today: decide, as the person you are and for your goal and your side, which critical move you make and on whom:" : "Decide, as the person you are and for your goal and your side, whether to make one of these moves now or hold off for a better moment:");
            move.Append(turnLines);
        }
        if (freeLines.Length > 0)
        {
            move.AppendLine("FREE MOVES (they don't use your turn: make any of them as well, whatever else you decide; they're real moves in the scenario, as much as any other, and the game only goes forward for you through the moves you make):");
            move.Append(freeLines);
        }
        move.Append(CriticalNote(choices, free, decision: true));
        // The JSON contract follows the same three cases as the text above: a critical move means
        // scenarioAction is required, other turn moves allow it to be empty, and with none it must
        // be empty. scenarioFree is asked for only when free moves exist.
        move.AppendLine("Return JSON with: " + (critical ? "scenarioAction (the id of the critical move you make: it can't be empty), target (their handle when the move needs one), " : turnLines.Length > 0 ? "scenarioAction (the move's id, or empty to hold off), target (their handle when the move needs one, or empty), " : "scenarioAction (empty), target (empty), ") + (freeLines.Length > 0 ? "scenarioFree (a list of {action, target}: the free moves you make now, or empty), " : "") + "why (one short sentence: your private reasoning), memory (under 15 words, what you'll remember about this, or empty).");

        return standing.Append(move).ToString();
    }

    /// <summary>The YOUR TURN paragraph from the person's point of view: what's stacked against them in a scenario they're in, whatever else there is to do.</summary>
    public static string ScenarioTurnBlock(GameState g, string personId, Func<ScenarioRun, IScenarioWorld>? world = null)
    {
        var threats = new StringBuilder();
        bool danger = false;
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over)) foreach (var t in ScenarioEngine.Threats(run, personId, world?.Invoke(run) ?? new GameScenarioReader(g)))
        { threats.AppendLine("  " + ThreatLine(t)); danger |= t.Danger; }
        var options = ScenarioTurnOptions(g, personId, world);
        var note = CriticalNote(TurnMoves(g, personId, world), FreeMoves(g, personId, world), decision: false);
        // Any one of threats, options or the critical note is enough to print the block. Danger is
        // only ever set when threats exist.
        if (threats.Length == 0 && options.Length == 0 && note.Length == 0) return "";
        var sb = new StringBuilder();
        if (threats.Length > 0) sb.Append("WHERE YOU STAND IN THE SCENARIO (worked out from its rules):\n").Append(threats);
        // The danger advice points to a scenario move only when a turn-spending one is on offer.
        if (danger) sb.AppendLine("You're in DANGER in the scenario: unless you do something about it, it will soon put you out of it. " + (options.Length > 0 ? "A scenario move is probably the most important thing you can do this turn." : "Act on it."));
        return sb.Append(note).Append(options).ToString();
    }

    /// <summary>A milestone can be pursued through a scenario move as well as an ordinary one: this lists the person's moves
    /// and names one as an example for the model.</summary>
    public static string ScenarioGoalBlock(GameState g, string personId)
    {
        var sb = new StringBuilder();
        // the example move: one that targets someone, preferring one tied to roles
        ScenarioAction? example = null;
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over))
        {
            // People who are out, or not in the run, get no move list, so the goal text never
            // suggests moves they can't make.
            if (!run.People.TryGetValue(personId, out var me) || me.Out) continue;
            var (acts, where) = MovesWithWhere(g, run, personId);
            if (acts.Count == 0) continue;
            // The example comes from the first run that has a targeted move. Among that run's
            // moves, role-tied ones are preferred, since false sorts after true when descending.
            example ??= acts.Where(a => a.Target != "none").OrderByDescending(a => a.Roles.Count > 0).FirstOrDefault();
            sb.AppendLine($"THEIR MOVES IN THE SCENARIO \"{run.Spec.Name}\" (as much a part of their life here as posting or messaging):");
            foreach (var a in acts)
                sb.AppendLine($"  - \"{a.Label}\"{(a.Target != "none" ? " (on someone)" : "")}{WhereNote(where, a, "their")}: {Clip(a.Description, 160)}");
            var role = run.RoleOf(personId);
            // The secrecy warning is given only when the person knows their own secret role.
            if (role is { Secret: true } && ScenarioEngine.KnowsRole(run, personId, personId))
                sb.AppendLine("Their role (" + role.Name + ") is SECRET, and a finished goal's title is announced to everyone: keep the title and description free of any hint of it. The scenario's moves belong in the objectives, which only they see.");
        }
        if (sb.Length == 0) return "";
        return sb.Append("The milestone can (and, when it fits who they are, should) be pursued through these scenario moves as well as ordinary ones: an objective may name a move and whom it's for" + (example != null ? $", e.g. \"@someone keeps getting in my way: use '{example.Label}' on them\"" : "") + ". The scenario's rules and their standing in it are part of their situation.\n").ToString();
    }

    /// <summary>The moves that belong to a person in each scenario they're still in, so no one claims a move the engine
    /// doesn't let them make.</summary>
    public static string ScenarioAbilities(GameState g, string personId)
    {
        var sb = new StringBuilder();
        foreach (var run in g.Scenarios.Where(r => r.Started && !r.Over))
        {
            if (!run.People.TryGetValue(personId, out var me) || me.Out) continue;
            var (mine, where) = MovesWithWhere(g, run, personId);
            // Runs where the person has no moves still get a line. That lets the model flatly
            // refuse abilities it lacks, instead of staying silent.
            sb.AppendLine(mine.Count == 0
                ? $"WHAT YOU CAN DO IN \"{run.Spec.Name}\": nothing beyond living your life; it gives you no moves of your own."
                : $"WHAT YOU CAN DO IN \"{run.Spec.Name}\" (all of it; you make these on your own turns, not in this chat): " + string.Join("; ", mine.Select(a => $"\"{a.Label}\"{(a.Target != "none" ? " (on someone)" : "")}{WhereNote(where, a, "your")}{(a.Critical ? " ⚠ CRITICAL" : "")}: {Clip(a.Description, 120)}")));
            if (mine.Any(a => a.Critical)) sb.AppendLine("Moves marked ⚠ CRITICAL must not be neglected: on your turns you make them first, ahead of anything else, whenever they're available.");
        }
        if (sb.Length == 0) return "";
        return sb.Append("In the scenario you can do only what's listed above, nothing more. If you're asked for a scenario ability or move that isn't there (one another role has, say), you can't do it: don't agree to it or promise it, and never claim you've done it or are doing it. Say so, offer what you really can do, or (if your role is secret) dodge the question in character. Promise a move only if it's listed, and then make it on a later turn.\n").ToString();
    }

    /// <summary>Their moves in a run: the ones the engine gives them, plus their panel moves elsewhere, with where each runs
    /// when that isn't where they are.</summary>
    private static (List<ScenarioAction> actions, Dictionary<string, string> where) MovesWithWhere(GameState g, ScenarioRun run, string personId)
    {
        var world = new GameScenarioReader(g);
        var mine = ScenarioEngine.MovesOf(run, personId, g.Day, world);
        var where = new Dictionary<string, string>();
        // Only solo moves made elsewhere (With is null) in this same run give a location. TryAdd
        // keeps the first place found for each id.
        foreach (var m in GameService.MovesElsewhere(g, personId, _ => world).Where(m => m.Run == run && m.With == null))
            where.TryAdd(m.Action.Id, m.Where);
        // Panel moves elsewhere are added to the move list as well as given a location. A move the
        // engine already lists keeps its earlier location.
        foreach (var (a, w) in GameService.PanelMovesElsewhere(g, run, personId, world))
        { mine.Add(a); where.TryAdd(a.Id, w); }
        return (mine, where);
    }

    private static string WhereNote(Dictionary<string, string> where, ScenarioAction a, string whose)
    {
        if (!where.TryGetValue(a.Id, out var w)) return "";
        // "anywhere on X" is cut to "on X" by dropping its first nine characters, so the note
        // reads "only on X"; "home" gets the speaker's possessive, and any other place is prefixed
        // with "at".
        return $" (only {(w == "home" ? "at " + whose + " home" : w.StartsWith("anywhere on ") ? w[9..] : "at " + w)}, not where {(whose == "your" ? "you are" : "they are")} now)";
    }
}
