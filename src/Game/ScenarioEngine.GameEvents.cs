using System.Text.RegularExpressions;

namespace Brinobex.Game;

public static partial class ScenarioEngine
{
    /// <summary>Whether this person won the run: its winner, or on the team that won it.</summary>
    public static bool IsWinner(ScenarioRun run, string? personId) =>
        personId is not null && run.WinnerId is { } winner
        && (winner == personId || winner == "team:" + ScenarioRun.TeamOf(run.RoleOf(personId)));

    // ---------------------------------------------------------------- numbers

    /// <summary>
    /// A person's number now: a game stat ("game.x") as the world reads it, a pair stat toward
    /// the other person, or one of the scenario's own stats.
    /// </summary>
    public static int Value(ScenarioRun run, IScenarioWorld world, ScenarioPerson p, string stat, string? otherId = null)
    {
        if (stat.StartsWith("game.")) return world.Read(p.Id, stat[5..], otherId);
        if (run.Spec.Stats.FirstOrDefault(s => s.Id == stat) is { Pair: true } pair)
            return PairValue(pair, p, otherId ?? "");
        return p.Stat(stat);
    }

    /// <summary>What a person has toward another in a pair stat: what a rule set, else the stat's
    /// start.</summary>
    internal static int PairValue(ScenarioStat stat, ScenarioPerson p, string otherId) =>
        p.Pairs.TryGetValue(stat.Id + ">" + otherId, out var v) ? v : Math.Clamp(stat.Initial, stat.Min, stat.Max);

    /// <summary>
    /// A person's number as the day began (see <see cref="KeepPrevious"/>). Someone who came in
    /// during the day had nothing kept, so for them it's the number now; a pair nobody had touched
    /// as the day began stood at the stat's start.
    /// </summary>
    public static int PreviousValue(ScenarioRun run, IScenarioWorld world, ScenarioPerson p, string stat, string? otherId = null)
    {
        var pair = run.Spec.Stats.FirstOrDefault(s => s.Id == stat && s.Pair);
        if (p.Held.TryGetValue(pair is null ? stat : stat + ">" + otherId, out var v)) return v;
        return pair is not null && p.Held.Count > 0 ? Math.Clamp(pair.Initial, pair.Min, pair.Max)
            : Value(run, world, p, stat, otherId);
    }

    /// <summary>
    /// Keeps everyone's numbers as the day begins, for "previous" conditions: the scenario's own
    /// stats and pairs, and the game stats a previous condition (or a setting pack's scene, in
    /// lookBacks) compares. Game stats need the world; without one only the scenario's own are
    /// kept. Fresh: the run is only starting, so nothing held before is kept.
    /// </summary>
    private static void KeepPrevious(ScenarioRun run, IScenarioWorld? world, IEnumerable<string>? lookBacks, bool fresh)
    {
        var game = world is null ? [] : AllConditions(run.Spec).Where(c => c.Previous).Select(c => c.Stat)
            .Concat(lookBacks ?? []).Where(IsGameStat).Distinct().ToList();
        foreach (var p in run.People.Values)
        {
            if (fresh) p.Held.Clear();
            foreach (var (id, v) in p.Stats) p.Held[id] = v;
            foreach (var (key, v) in p.Pairs) p.Held[key] = v;
            foreach (var stat in game) p.Held[stat] = world!.Read(p.Id, stat[5..], null);
        }
    }

    /// <summary>Every condition in the scenario: its pages', actions', rules' and recruiting's,
    /// and those of every effect and scene choice.</summary>
    private static IEnumerable<ScenarioCondition> AllConditions(ScenarioSpec s) =>
        s.Panels.SelectMany(p => p.Requires)
            .Concat(s.Actions.SelectMany(a => a.Requires))
            .Concat(s.Triggers.SelectMany(t => t.Requires))
            .Concat(s.Recruiting.SelectMany(r => r.Requires))
            .Concat(AllEffects(s).SelectMany(e => e.Requires.Concat(SceneChoice.All(e.Choices).SelectMany(c => c.Requires))));

    /// <summary>What a team is called when it wins: the name one of its roles gives it, else
    /// "Team" and the team's own words.</summary>
    public static string TeamName(ScenarioSpec s, string team) =>
        s.Roles.FirstOrDefault(r => ScenarioRun.TeamOf(r) == team && r.TeamName.Length > 0)?.TeamName
        ?? "Team " + System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
            (s.Roles.FirstOrDefault(r => r.Id == team)?.Name ?? team.Replace('_', ' ')));

    /// <summary>
    /// A person's pair stats with the others, as this viewer may see them (null: everything): a
    /// public pair is everyone's to see, a private one only the two people's. "→" is theirs toward
    /// the other, "←" the other's toward them, "↔" the same both ways. A panel keeps only the stats
    /// shown on that page; null keeps them all.
    /// </summary>
    public static List<string> PairLines(ScenarioRun run, string? viewerId, ScenarioPerson p, string? panel = null)
    {
        var lines = new List<string>();
        foreach (var stat in run.Spec.Stats.Where(s => s.Pair && (panel == null || s.Panel == panel)))
            foreach (var other in run.People.Values.Where(o => o != p && Listed(run, viewerId, o.Id)))
            {
                if (!(viewerId == null || stat.Visibility == "public"
                      || stat.Visibility == "private" && (viewerId == p.Id || viewerId == other.Id))) continue;
                var mine = p.Pairs.ContainsKey(stat.Id + ">" + other.Id);
                var theirs = other.Pairs.ContainsKey(stat.Id + ">" + p.Id);
                // Only pairs a rule has touched are spoken of.
                if (!mine && !theirs) continue;
                int to = PairValue(stat, p, other.Id), from = PairValue(stat, other, p.Id);
                if (to == from) lines.Add($"{stat.Name} ↔ @{other.Handle} {to}");
                else
                {
                    lines.Add($"{stat.Name} → @{other.Handle} {to}");
                    lines.Add($"{stat.Name} ← @{other.Handle} {from}");
                }
            }
        return lines;
    }

    /// <summary>A pair stat's standings between the people still in and listed, highest first,
    /// at most max of them ("@a to @b 5"); empty when no rule has touched one yet.</summary>
    public static string PairSummary(ScenarioRun run, ScenarioStat stat, int max)
    {
        var living = run.Living.Where(p => Listed(run, "", p.Id)).ToList();
        return string.Join(", ", living
            .SelectMany(p => living.Where(o => o != p && p.Pairs.ContainsKey(stat.Id + ">" + o.Id))
                .Select(o => (From: p, To: o, Value: PairValue(stat, p, o.Id))))
            .OrderByDescending(x => x.Value).Take(max)
            .Select(x => $"@{x.From.Handle} to @{x.To.Handle} {x.Value}"));
    }

    /// <summary>
    /// Marks the announced moves in a run's log: a save from before moves were told apart from
    /// narration has every line as narration, and a line that reads as one of the actions'
    /// announcements is a move.
    /// </summary>
    public static void MarkMoves(ScenarioRun run)
    {
        var said = run.Spec.Actions.Where(a => a.Announce.Length > 0).Select(a => new Regex(
            "^" + (a.Icon.Length > 0 ? Regex.Escape(a.Icon + " ") : "")
                + string.Join(".*", Regex.Split(a.Announce, @"\{[a-z]+\}").Select(Regex.Escape)) + "$",
            RegexOptions.Singleline)).ToList();
        foreach (var line in run.Log.Where(l => !l.Move && said.Any(r => r.IsMatch(l.Text))))
            line.Move = true;
    }

    // ---------------------------------------------------------------- moments

    /// <summary>
    /// The new day begins: the dawn actions chosen on the day that ended and the dawn rules run
    /// in priority order, lowest first, the actions before the rules of the same priority; then
    /// the win is checked (a "highest" win on the day that ended), and everyone's numbers are
    /// kept as the day begins.
    /// </summary>
    public static ScenarioOutcome Dawn(ScenarioRun run, int endedDay, int day, Random rng, IScenarioWorld world, List<string>? lookBacks = null)
    {
        var o = new ScenarioOutcome { Ok = true };
        if (!run.Started || run.Over) return o;
        var ctx = new Ctx(run, world, day, rng, o);
        var due = run.Pending.Where(x => x.Day <= endedDay).ToList();
        run.Pending.RemoveAll(due.Contains);
        var moves = due.Select(x => (Pending: x, Action: run.Spec.Actions.FirstOrDefault(a => a.Id == x.ActionId)))
            .Where(x => x.Action is not null).ToList();
        var priorities = moves.Select(x => x.Action!.Priority)
            .Concat(run.Spec.Triggers.Where(t => t.When == "dawn").Select(t => t.Priority)).Distinct().OrderBy(p => p);
        foreach (var priority in priorities)
        {
            foreach (var (pending, action) in moves.Where(x => x.Action!.Priority == priority))
            {
                if (run.Over) break;
                // A move whose actor, or whose target, is out by now comes to nothing.
                if (!run.People.TryGetValue(pending.ActorId, out var actor) || actor.Out) continue;
                ScenarioPerson? target = null;
                if (pending.TargetId != null && (!run.People.TryGetValue(pending.TargetId, out target) || target.Out)) continue;
                ctx.Resolve(action!, actor, target);
            }
            if (run.Over) break;
            ctx.RunTriggers("dawn", null, null, priority: priority);
        }
        ctx.CheckVictory(endedDay);
        KeepPrevious(run, world, lookBacks, false);
        return o;
    }

    /// <summary>Night falls: the night rules run, and the win is checked.</summary>
    public static ScenarioOutcome Night(ScenarioRun run, int day, Random rng, IScenarioWorld world)
    {
        var o = new ScenarioOutcome { Ok = true };
        if (!run.Started || run.Over) return o;
        var ctx = new Ctx(run, world, day, rng, o);
        ctx.RunTriggers("night", null, null);
        ctx.CheckVictory();
        return o;
    }

    /// <summary>Someone in the run posted: the post rules run with them as the actor and the
    /// post's words as {text}.</summary>
    public static ScenarioOutcome Posted(ScenarioRun run, string personId, string text, int day, Random rng, IScenarioWorld world)
    {
        var o = new ScenarioOutcome { Ok = true };
        if (!run.Started || run.Over || !run.People.TryGetValue(personId, out var poster) || poster.Side) return o;
        var ctx = new Ctx(run, world, day, rng, o) { PostText = text };
        ctx.RunTriggers("post", poster, text);
        ctx.CheckVictory();
        return o;
    }

    /// <summary>Someone brought someone into their circle: the circle rules run, the one who
    /// brought them in as the actor and the one brought in (if they take part) as the target.</summary>
    public static ScenarioOutcome Circled(ScenarioRun run, string ownerId, string memberId, int day, Random rng, IScenarioWorld world)
    {
        var o = new ScenarioOutcome { Ok = true };
        if (!run.Started || run.Over || !run.People.TryGetValue(ownerId, out var owner) || owner.Side) return o;
        var member = run.People.TryGetValue(memberId, out var m) && !m.Out ? m : null;
        var ctx = new Ctx(run, world, day, rng, o);
        ctx.RunTriggers("circle", owner, null, member);
        ctx.CheckVictory();
        return o;
    }

    /// <summary>Someone reached a new level: the level rules run with them as the actor (the
    /// world reads game.level as the level reached).</summary>
    public static ScenarioOutcome LevelledUp(ScenarioRun run, string personId, int day, Random rng, IScenarioWorld world)
    {
        var o = new ScenarioOutcome { Ok = true };
        if (!run.Started || run.Over || !run.People.TryGetValue(personId, out var who) || who.Side) return o;
        var ctx = new Ctx(run, world, day, rng, o);
        ctx.RunTriggers("level", who, null);
        ctx.CheckVictory();
        return o;
    }

    /// <summary>
    /// A scene with a goal is over: for each person in it who takes part, the success rules
    /// following the event if they achieved it, the failure rules if not, with whoever else was
    /// there as the target. Settled "any" or "all", the rules run once for the scene, its first
    /// person as the actor: achieved if anyone (any) or everyone (all) did. The event name may
    /// hold several names, one a line.
    /// </summary>
    public static ScenarioOutcome Settled(ScenarioRun run, string eventName, string settle,
        List<(string Id, bool Achieved, string? TargetId)> people, int day, Random rng, IScenarioWorld world)
    {
        var o = new ScenarioOutcome { Ok = true };
        if (!run.Started || run.Over) return o;
        var ctx = new Ctx(run, world, day, rng, o);
        var inIt = people.Where(x => run.People.TryGetValue(x.Id, out var p) && !p.Out && !p.Side).ToList();
        if (inIt.Count == 0) return o;
        if (settle is "any" or "all")
        {
            var achieved = settle == "any" ? inIt.Any(x => x.Achieved) : inIt.All(x => x.Achieved);
            inIt = [(inIt[0].Id, achieved, inIt[0].TargetId)];
        }
        foreach (var (id, achieved, targetId) in inIt)
        {
            if (run.Over) break;
            var target = targetId != null && run.People.TryGetValue(targetId, out var t) && !t.Out ? t : null;
            ctx.RunTriggers(achieved ? "success" : "failure", run.People[id], null, target, eventName: eventName);
        }
        ctx.CheckVictory();
        return o;
    }

    /// <summary>
    /// Effects that come from outside the rules (a setting pack's beat or event, a scene's
    /// choice) happen in the run, the actor and target as named (either may be nobody); then the
    /// win is checked.
    /// </summary>
    public static ScenarioOutcome Happen(ScenarioRun run, List<ScenarioEffect> effects, string? actorId, string? targetId, int day, Random rng, IScenarioWorld world)
    {
        var o = new ScenarioOutcome { Ok = true };
        var actor = actorId != null && run.People.TryGetValue(actorId, out var a) && !a.Out ? a : null;
        var target = targetId != null && run.People.TryGetValue(targetId, out var t) && !t.Out ? t : null;
        var ctx = new Ctx(run, world, day, rng, o);
        var wasOver = run.Over;
        foreach (var e in effects)
        {
            // As in a rule, a win ends the effects that follow it.
            if (!wasOver && run.Over && run.WinEndsRule) break;
            ctx.ApplyEffect(e, actor, target);
        }
        ctx.CheckVictory();
        return o;
    }
}
