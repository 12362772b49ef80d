using System.Text.Json;

namespace Brinobex.Game;

/// <summary>
/// Runs a ScenarioSpec: the content of a GameRule. Standing stats that hold numbers (followers,
/// relationship, reputation, influence, charisma...), roles people hold, the actions anyone can
/// take on whatever is happening on their profile, goals shown in a tab, the things that happen
/// on their own, a story going on the sidebar, and the ways to win.
/// </summary>
public static partial class ScenarioEngine
{
    public static ScenarioTestReport Test(ScenarioSpec spec, int seed = 7, int games = 5,
        int people = 6, IReadOnlyList<string>? handles = null, WorldMap? map = null, bool places = true)
    {
        handles ??= [];
        // The spec is cloned before it is normalized, so the caller's spec is never changed by
        // test play.
        spec = Normalize(Clone(spec));
        var problems = Validate(spec);
        var suggestions = new List<string>();
        // With rule mistakes, no game is played at all, and the report carries no suggestions.
        if (problems.Count > 0) return new ScenarioTestReport(problems, suggestions, "It has mistakes in its rules.");

        // Cast is how many people the admin asks for and roles need; in the real app the cast
        // fills out with the rest of the activated population, so test play runs at least that many.
        int needed = spec.Roles.Sum(r => r.Count) + (spec.Roles.Count > 0 ? 1 : 0);
        // The requested people count is only ever raised, never lowered, to cover the cast and
        // every role slot.
        people = Math.Max(people, Math.Max(spec.Cast, needed));
        // Play runs at least 12 days and always 5 past the victory day, so a day-based win has
        // room to happen.
        int days = Math.Max(12, spec.Victory.Day + 5);
        var used = new HashSet<string>();
        var winDays = new List<int>();
        var earlyWins = 0;
        // In the world every post reaches everybody, so a titled event's goal can run no matter which
        // event it is; test play keeps just this scenario's own events, and a setting pack carries
        // the rest, so their success/failure rules stay quiet here.
        var own = spec.Triggers.Where(t => t.When == "post").SelectMany(t => t.Requires).Select(c => c.Text).Where(x => x.Length > 0).Distinct().ToList();
        var circles = spec.Triggers.Any(t => t.When == "circle");
        // A scenario can be winnable through its victory kind or through any "win" effect. If
        // neither exists, the empty-win checks and summary are skipped.
        var wins = spec.Victory.Kind != "none" || spec.Actions.SelectMany(a => a.Effects).Concat(spec.Triggers.SelectMany(t => t.Effects)).Any(e => e.Kind == "win");
        try
        {
            for (int game = 0; game < games; game++)
            {
                // Each game gets its own seed, seed + game, so a report can be reproduced exactly.
                var rng = new Random(seed + game);
                var world = new NullScenarioWorld();
                var run = ScenarioRun.Begin(spec);
                for (int i = 0; i < people; i++)
                    Join(run, $"p{i}", $"Person {i}", i < handles.Count ? CleanHandle(handles[i]) : $"person{i}", i % 2 == 0, rng);
                foreach (var (h, i) in spec.SideCharacters.Select((h, i) => (h, i)))
                    JoinSide(run, $"s{i}", h, h);
                var where = places ? TestPlaces.Of(spec, map) : null;
                if (where != null) { where.Run = run; where.World = world; world.Places = where; }
                // Between moves the test world catches up the way the game does: newcomers get a
                // bed, level-ups run the level rules, and the scenes the rules set up play out once
                // their night has passed (the world is on a later day), each person picking at
                // random and achieving a goal or not at random.
                var scenes = new List<(int Day, ScenarioCommand Command)>();
                void Settle()
                {
                    foreach (var p in run.People.Values) where?.Place(p.Id, run.RoleOf(p.Id)?.Home, rng);
                    for (int i = 0; i < world.LevelUps.Count && i < 60 && !run.Over; i++)
                    {
                        world.LevelOf = world.LevelUps[i];
                        LevelledUp(run, world.LevelUps[i].personId, world.Day, rng, world);
                    }
                    world.LevelUps.Clear();
                    world.LevelOf = null;
                    scenes.AddRange(world.Commands.Where(c => c.Kind == "event").Select(c => (world.Day + c.Delay, c)));
                    world.Commands.Clear();
                    var due = scenes.Where(x => x.Day < world.Day).ToList();
                    scenes.RemoveAll(due.Contains);
                    foreach (var (_, c) in due.TakeWhile(_ => !run.Over))
                    {
                        var settled = new List<(string Id, bool Achieved, string? TargetId)>();
                        foreach (var id in c.Subjects)
                        {
                            var other = c.Subjects.FirstOrDefault(x => x != id);
                            bool? achieved = null;
                            for (var choices = c.Choices; choices.Count > 0 && !run.Over;)
                            {
                                var pick = choices[rng.Next(choices.Count)];
                                Happen(run, pick.Effects, id, other, world.Day, rng, world);
                                achieved = pick.Achieved ?? achieved;
                                choices = pick.Choices;
                            }
                            settled.Add((id, achieved ?? rng.Next(2) == 0, other));
                        }
                        if (c.Goal.Length > 0) Settled(run, c.EventName, c.Settle, settled, world.Day, rng, world);
                    }
                }
                Start(run, rng);
                Settle();

                for (int day = 1; day <= days && !run.Over; day++)
                {
                    world.Day = day;
                    // The latecomer joins only on day 2, and only when a late role exists.
                    if (day == 2 && spec.LateRole.Length > 0)
                    {
                        Join(run, "late", "Latecomer", "latecomer", false, rng);
                        Settle();
                    }
                    // A sorted snapshot keeps the turn order stable across runs and lets people
                    // leave mid-loop.
                    foreach (var p in run.Living.OrderBy(PersonKey).ToList())
                    {
                        for (int move = 0; move < 3 && !run.Over && !p.Out; move++)
                        {
                            if (where != null && rng.Next(3) == 0)
                                where.Wander(p.Id, rng, Wanted(spec, run, p.Id));
                            if (circles && rng.Next(6) == 0)
                            {
                                var others = run.Living.Where(x => x != p).ToList();
                                if (others.Count > 0) Circled(run, p.Id, others[rng.Next(others.Count)].Id, day, rng, world);
                                Settle();
                                // A game can end on day 1 through any move, so each branch checks
                                // this. If every game ends this way, that is reported as a rule
                                // mistake.
                                if (run.Over && day == 1) earlyWins++;
                                continue;
                            }
                            if (rng.Next(3) == 0)
                            {
                                // A freeform post still carries an advertised result: title it so a
                                // success/failure rule in this scenario can catch it, the way it catches
                                // any titled event.
                                string title = own.Count > 0 && rng.Next(2) == 0 ? own[rng.Next(own.Count)] : "";
                                Posted(run, p.Id, "Just a post " + title, day, rng, world); // reactions can end the run mid-post
                                Settle();
                                if (run.Over && day == 1) earlyWins++;
                            }
                            else
                            {
                                var ways = Available(run, p.Id, day, world);
                                if (ways.Count == 0) continue;
                                var way = ways[rng.Next(ways.Count)];
                                var target = way.Targets.Count > 0 ? way.Targets[rng.Next(way.Targets.Count)].Id : null;
                                var performed = Perform(run, p.Id, way.Action.Id, target, day, rng, world);
                                Settle();
                                // An action that Available offered but Perform refused means the
                                // two checks disagree. The action still counts as used.
                                if (!performed.Ok) problems.Add($"Action \"{way.Action.Id}\" was offered but then refused ({performed.Error}).");
                                used.Add(way.Action.Id);
                                if (run.Over && day == 1) earlyWins++;
                            }
                        }
                    }
                    if (!run.Over) { Night(run, day, rng, world); Settle(); }
                    // The world moves to the next day before Dawn runs, so dawn rules see the new
                    // date.
                    if (!run.Over) { world.Day = day + 1; where?.WakeUp(); Dawn(run, day, day + 1, rng, world); Settle(); }
                    // The win day recorded by the run is preferred over the loop day, because the
                    // run may have ended on a different day.
                    if (run.Over) winDays.Add(run.WonDay ?? day);
                }
            }
        }
        catch (Exception ex) { problems.Add($"The rules broke during test play: {ex.Message}"); }

        foreach (var a in spec.Actions.Where(a => !used.Contains(a.Id)))
            suggestions.Add($"Nobody could ever use \"{a.Id}\" in test play: check its roles and requirements.");
        var named = EventNames(spec);
        foreach (var t in spec.Triggers.Where(t => (t.When == "success" || t.When == "failure") && t.Event.Length > 0 && !named.Contains(t.Event)).Select(t => t.Event).Distinct())
            suggestions.Add($"A success/failure rule follows \"{t}\", but no event in these rules has that title: it only ever runs if a setting pack's event (by its id or title) has a goal.");
        foreach (var f in spec.Actions.SelectMany(a => a.Effects).Concat(spec.Triggers.SelectMany(t => t.Effects)).Where(e => e.Kind == "set" && e.Stat is "game.followers" or "game.xp" or "game.reputation").DistinctBy(e => e.Stat))
            suggestions.Add($"A rule sets {f.Stat} to {f.Value}, wiping what people built up: use \"add\" (a negative value to take some away).");
        foreach (var r in spec.Roles.Where(r => r.Secret && r.Count > 0 && r.Who == "players"))
            suggestions.Add($"Only players can have the secret role \"{r.Name}\": in a world with one player they'd always get it, so it's no secret. Use who \"anyone\".");
        if (wins)
        {
            if (earlyWins == games) problems.Add("It was always won on day 1, before the first night: make winning take longer.");
            if (winDays.Count == 0) suggestions.Add($"Nobody won in {days} days of test play: make the way to win reachable.");
        }

        // The same mistake usually repeats in every game, so duplicates are collapsed.
        problems = problems.Distinct().ToList();
        string summary = !wins
            ? $"Played {games} test games of {days} days: no way to win (it never ends)."
            : winDays.Count > 0
                ? $"Played {games} test games: won in {winDays.Count} of them, on day {winDays.Min()}-{winDays.Max()}."
                : $"Played {games} test games: nobody won.";
        return new ScenarioTestReport(problems, suggestions, summary);
    }

    /// <summary>The order people take their turns in test play: by id.</summary>
    private static string PersonKey(ScenarioPerson p) => p.Id;

    /// <summary>Where someone is drawn to in test play: the places their role's actions and the
    /// pages ask them to be at (a spot where it is now).</summary>
    private static List<string> Wanted(ScenarioSpec spec, ScenarioRun run, string id)
    {
        var role = run.RoleOf(id)?.Id;
        return spec.Actions.Where(a => a.Roles.Count == 0 || role != null && a.Roles.Contains(role)).SelectMany(a => a.Requires)
            .Concat(spec.Panels.SelectMany(p => p.Requires))
            .SelectMany(c => PlacesIn(c.At)).Where(p => !IsPersonPlace(p))
            .Select(p => run.PlaceNow(p, id)).Distinct().ToList();
    }

    /// <summary>What each effect kind does, for the editor's pickers and help.</summary>
    public static readonly string[] ScenarioKinds = ["add", "set", "eliminate", "reveal_role", "set_role", "tell", "win", "set_spot"];
    public static readonly string[] WorldKinds = ["post", "dm", "event", "leave", "goal_objective", "goal_progress", "complete_goal", "new_goal", "trend", "story", "give_status", "remove_status", "set_bio", "lock_bio", "unlock_bio", "join_circle", "leave_circle", "release_circle", "make_full", "make_ally", "arrive", "pack_event", "story_dates", "move", "unlock", "lock", "set_home"];
    /// The locked-zone effects: they edit WorldMap.Locations (the map the admin drew) rather than
    /// anything a person did; they need a map, and during test play there isn't one.
    public static readonly string[] AccessKinds = ["unlock", "lock"];
    public static readonly string[] NoScenarioKinds = ["unlock", "lock", "story_dates", "set_home"];
    public static readonly string[] CircleKinds = ["join_circle", "leave_circle", "release_circle", "make_full", "make_ally", "arrive"];
    public static readonly string[] EffectKinds = [.. ScenarioKinds, .. WorldKinds];
    public static readonly string[] EffectWho = ["actor", "target", "both", "everyone", "others"];
    /// Who a post is shown to the people in: `everyone`, the person who did it (`actor`), the
    /// person it's about (`target`), just its `self` (drama only they know), or `none` (nobody's
    /// log; the consequences carry the story instead). Narration passes are always everyone's.
    public static readonly string[] Audiences = ["everyone", "actor", "target", "self", "none"];
    /// Who a "when" box is about: the person it's about (the default), the person doing it, or
    /// one of the admin's named roles ("Role Name") with the filter to pick from it.
    public static readonly string[] ConditionWho = ["actor", "target", "self"];
    public static readonly string[] EveryoneWho = ["anyone", "nobody"];
    public static readonly string[] Ops = [">=", "<=", ">", "<", "==", "!=", "top"];
    public static readonly string[] Targets = ["none", "other", "anyone"];
    public static readonly string[] Places = ["profile", "post"];
    public static readonly string[] Whens = ["dawn", "night", "post", "circle", "success", "failure", "reached", "level"];
    public static readonly string[] Visibilities = ["public", "private", "hidden"];
    public static readonly string[] VictoryKinds = ["none", "highest", "reaches", "last_team", "last_person"];
    /// The numeric stats a rule may write: the game's own, plus each player's levelling stats.
    public static readonly string[] WritableGameStats = ["followers", "reputation", "relationship", "actions_left", "xp", "stat_points", "charisma", "wit", "empathy", "influence", "resilience"];
    public static readonly string[] GameStats = [.. WritableGameStats, "level", "day", "milestones", "goal_progress", "weekday", "monthday", "month", "year", "date"];
    /// The date stats: fixed to day_started (date_game_start in the database) and day (date_now):
    /// not adjusted by a rule. weekday is the day's weekday (0=Monday), monthday/month/year are
    /// the 1-based month day, month (0=January) and year, date is all three sortable as
    /// YYYYMMDD.
    public static readonly string[] DateStats = ["day", "weekday", "monthday", "month", "year", "date"];

    /// What's read back from the inside: described to the model in the review, checked for in Validate.
    public static readonly string[] Whose = ["actor", "target", "self"];

    /// <summary>
    /// The flattening is recursive: each effect comes before the effects of its nested choices, at
    /// any depth.
    /// </summary>
    internal static IEnumerable<ScenarioEffect> Flatten(IEnumerable<ScenarioEffect> l) =>
        l.SelectMany(e => new[] { e }.Concat(Flatten(SceneChoice.All(e.Choices).SelectMany(c => c.Effects))));
    /// <summary>
    /// Any text that isn't digits after the hyphens are removed yields 0.
    /// </summary>
    internal static int DateNumber(string d) => int.TryParse(d.Replace("-", ""), out var n) ? n : 0;

    private static readonly IScenarioWorld Nowhere = new NullScenarioWorld();
    private static readonly JsonSerializerOptions CloneOpts = new() { PropertyNameCaseInsensitive = true };

    private sealed partial class Ctx(ScenarioRun run, IScenarioWorld world, int day, Random rng, ScenarioOutcome o)
    {
        public string? PostText { get; init; }
        string _panel = "";
        int _reaching;
        public void Say(string text, List<string>? to = null, bool move = false)
        {
            text = text.Trim(); if (text.Length == 0) return;
            o.Messages.Add(new ScenarioMessage(text, to));
            run.Log.Add(new() { Day = day, Text = text, KnownBy = to?.Distinct().ToList(), Move = move, Panel = _panel });
            // The log is capped at 400 entries. Announced moves are dropped first, oldest first,
            // and only then are the oldest entries of any kind cut, so narration outlives action
            // announcements.
            if (run.Log.Count > 400)
            {
                foreach (var m in run.Log.Where(l => l.Move).Take(run.Log.Count - 400).ToList()) run.Log.Remove(m);
                if (run.Log.Count > 400) run.Log.RemoveRange(0, run.Log.Count - 400);
            }
        }
        public void Resolve(ScenarioAction a, ScenarioPerson actor, ScenarioPerson? target)
        {
            // The panel is restored in finally, so nested resolves and throwing effects don't
            // leave later messages tagged with the wrong panel.
            var was = _panel; _panel = a.Panel;
            try
            {
                // A secret action's announcement is known only by its actor.
                if (a.Announce.Length > 0) Say((a.Icon.Length > 0 ? a.Icon + " " : "") + Render(a.Announce, actor, target), a.Secret ? [actor.Id] : null, move: true);
                ApplyRule(a.Effects, actor, target);
            }
            finally { _panel = was; }
        }
        public bool Shows(ScenarioPanel p, ScenarioPerson person) => Holds(p.Requires, person, null, person);
        public void RunTriggers(string when, ScenarioPerson? poster, string? text, ScenarioPerson? target = null, int? priority = null, string? eventName = null)
        {
            // An event name may list several titles, one per line, matched without regard to case.
            // Rules run in priority order over a snapshot, and the loop stops as soon as one of
            // them ends the run.
            foreach (var t in run.Spec.Triggers.Where(t => t.When == when &&
                (priority == null || t.Priority == priority) &&
                (eventName == null || eventName.Split('\n').Any(n => string.Equals(t.Event, n.Trim(), StringComparison.OrdinalIgnoreCase)))).OrderBy(t => t.Priority).ToList()
                .TakeWhile(_ => !run.Over))
            {
                // These are the reaction kinds: they are checked and applied only for the person
                // who caused them, never for everyone living.
                if (when is "post" or "circle" or "success" or "failure" or "level")
                {
                    if (poster != null && !poster.Out && !Spent(t, poster) && Holds(t.Requires, poster, target, poster))
                        ApplyCounted(t, poster, target);
                }
                else if (t.For == "once")
                {
                    if (!Spent(t, null) && Holds(t.Requires, null, null, null)) ApplyCounted(t, null, null);
                }
                else
                    foreach (var p in run.Living.ToList().TakeWhile(_ => !run.Over))
                        if (!p.Out && !Spent(t, p) && Holds(t.Requires, p, null, p)) ApplyCounted(t, p, null);
            }
        }
        /// <summary>
        /// A Total of 0 means unlimited. Once-rules are counted on the run, and per-person rules
        /// are counted in each person's Uses under "rule:" plus the rule key.
        /// </summary>
        bool Spent(ScenarioTrigger t, ScenarioPerson? p) => t.Total > 0
            && (p == null ? run.RuleRuns.GetValueOrDefault(RuleKey(t)) : p.Uses.GetValueOrDefault("rule:" + RuleKey(t))) >= t.Total;
    }

    public record ScenarioThreat(ScenarioStat Stat, int Now, string Op, int Limit, string Outcome, int PerDay, List<string> Ways)
    {
        /// How far off the losing limit the stat is now.
        public int Distance => Op is ">=" or ">" ? Math.Max(0, Limit - Now + (Op == ">" ? 1 : 0)) : Math.Max(0, Now - Limit + (Op == "<" ? 1 : 0));
        /// Days until it'd lose at the current pace, none if it's drifting the other way.
        public int? DaysLeft => Distance == 0 ? 0 : (Op is ">=" or ">" ? PerDay : -PerDay) is var toward && toward > 0 ? (Distance + toward - 1) / toward : (int?)null;
        /// Close to the limit as a share of the stat's own room: 1 in 3 left is close, near is near.
        public bool Danger => DaysLeft is <= 3 || Distance * 3 <= Math.Max(1, Math.Abs(Limit - Stat.Initial));
    }
}
