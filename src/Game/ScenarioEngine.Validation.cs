/*
 * Validates a scenario spec and returns plain-language problem notes instead of throwing, so an
 * empty list means no check failed. Validate fills the static fields _places, _spots, _teams and
 * _personSpots from the spec, then runs ValidateSpec, and clears them in a finally block, so they
 * hold values only for the length of one call. ValidateSpec walks the sections in a fixed order:
 * places and spots, rules and actions, roles, stats and statuses, panels, availability, actions,
 * triggers, recruiting, progression and victory. It and its helpers (Dupes, Conditions,
 * ProgressionProblems) all append to one shared list, so the notes come out in that section order.
 */
using System.Globalization;
using System.Text.Json;

namespace Brinobex.Game;

public static partial class ScenarioEngine
{
    /// <summary>Checks the progression section: the game stats it renames, and whether rule-driven XP and stats can work.</summary>
    private static void ProgressionProblems(List<string> bad, ScenarioSpec s)
    {
        var progression = s.Progression;
        // Each renamed stat is tested in turn: its Stat must be a LevelRules key, then it needs a
        // name, then that name must not clash with one of the scenario's own stats, either by Slug
        // of the name against stat ids or case-insensitively against stat names; only the first
        // failing test is noted per entry.
        foreach (var name in progression.Stats)
        {
            if (!LevelRules.Keys.Contains(name.Stat))
                bad.Add($$"""progression.stats: "{{name.Stat}}" isn't one of the game's stats ({{string.Join(", ", LevelRules.Keys)}}).""");
            else if (name.Name.Length == 0)
                bad.Add($"progression.stats: {name.Stat} needs a name (what it's called here).");
            else if (s.Stats.Any(st => st.Id == Slug(name.Name) || st.Name.Equals(name.Name, StringComparison.OrdinalIgnoreCase)))
                bad.Add($$"""progression.stats: {{name.Stat}} is called "{{name.Name}}", the name of one of the scenario's own stats too; give one of them another name.""");
        }
        // Empty Stat values are filtered out, so Dupes here reports only repeated keys and never
        // its "needs an id" note.
        Dupes(bad, "renamed stat", progression.Stats.Select(x => x.Stat).Where(x => x.Length > 0));
        // Names are grouped case-insensitively, so "Wit" and "wit" count as two stats with one
        // name; empty names are left out because the loop above already noted them.
        foreach (var redo in progression.Stats.Where(x => x.Name.Length > 0)
                     .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            bad.Add($"""progression.stats: two stats are called "{redo.Key}".""");
        // Any flattened action or trigger effect of kind "add" on game.xp satisfies this, whatever
        // its amount or conditions.
        if (progression.RulesXp && !AllEffects(s).Any(e => e.Kind == "add" && e.Stat == "game.xp"))
            bad.Add("progression: rulesXp means XP comes only from the rules, but nothing adds game.xp, so nobody would ever level up.");
        if (progression.RulesStats && progression.PointsPerLevel > 0)
            bad.Add("progression: with rulesStats nobody spends stat points, so pointsPerLevel does nothing; leave it 0.");
    }

    /// <summary>Every effect of the scenario's actions and triggers, as Flatten unfolds them.</summary>
    internal static IEnumerable<ScenarioEffect> AllEffects(ScenarioSpec s) =>
        Flatten(s.Actions.SelectMany(a => a.Effects).Concat(s.Triggers.SelectMany(t => t.Effects)));

    /// <summary>The note for a check whose stat isn't one of the game's.</summary>
    public static string UnknownCheck(string at, string stat) =>
        $"{at}: its check's stat \"{stat}\" isn't one of the game's (charisma, wit, empathy, influence, resilience, or the name a scenario's progression gives one), so it has no check.";

    /// <summary>Checks every choice of a scripted scene (its outcome, its check's stat, no nested scene) and hands its effects
    /// and, if it has any, its requirements on to the given checks.</summary>
    private static void ChoiceProblems(List<string> bad, string where, List<SceneChoice> choices,
        Action<string, List<ScenarioEffect>> effects, Action<string, List<ScenarioCondition>>? requires = null)
    {
        // Every choice SceneChoice.All yields is checked in full: each rule below runs, so one
        // choice can add several notes.
        foreach (var choice in SceneChoice.All(choices))
        {
            // The label that prefixes every note for this choice shows its id and its text as
            // ClipText returns it for a limit of 40.
            var at = $"{where}, choice {choice.Id} (\"{ClipText(choice.Text, 40)}\")";
            // A choice whose id ends with SceneChoice.Missed gets the wording about a check's fail
            // outcome; any other gets the general wording.
            if (choice.Outcome.Length == 0)
                bad.Add(choice.Id.EndsWith(SceneChoice.Missed) ? $"{at}: its check needs a fail outcome (fail.outcome: what happens when the roll misses)." : $"{at}: it needs an outcome (what happens when someone picks it).");
            // An "event" effect that carries choices of its own would open a second scripted scene
            // from inside this one.
            if (choice.Effects.Any(e => e.Kind == "event" && e.Choices.Count > 0))
                bad.Add($"{at}: a choice can't set up another scripted scene (give it choices of its own instead).");
            if (choice.UnknownStat.Length > 0)
                bad.Add(UnknownCheck(at, choice.UnknownStat));
            // The effects callback runs for every choice, even one with no effects; the requires
            // callback runs only when the choice has requirements and a callback was passed, so
            // callers passing none skip requirement checks.
            effects(at, choice.Effects);
            if (choice.Requires.Count > 0 && requires != null)
                requires(at, choice.Requires);
        }
    }

    /// <summary>The shape a scripted scene must have: no rounds beside choices, at least two choices, and no choice that
    /// achieves a goal the scene doesn't have.</summary>
    public static List<string> SceneShapeProblems(string where, List<SceneChoice> choices, int rounds, bool hasGoal)
    {
        var bad = new List<string>();
        // Rounds of 0 or 1 may sit beside choices; only more than one round counts as a clash.
        if (choices.Count > 0 && rounds > 1)
            bad.Add($"{where}: a scripted scene (choices) can't have rounds too: give its choices choices of their own to go on.");
        // Example: a single top choice with no choices under it is noted, while a single top
        // choice with its own choices passes because the scene still branches below it; an empty
        // list passes this rule.
        if (choices.Count == 1 && choices[0].Choices.Count == 0)
            bad.Add($"{where}: a scripted scene needs at least two choices (one is no choice).");
        // Achieved.HasValue is true whether a choice says it achieves the goal or that it doesn't,
        // so either one needs the scene to have a goal.
        if (!hasGoal && SceneChoice.All(choices).Any(c => c.Achieved.HasValue))
            bad.Add($"{where}: a choice says whether it achieves the goal, but the scene has no goal.");
        return bad;
    }

    /// <summary>
    /// Entry point for validation: the finally resets the four static fields even if ValidateSpec
    /// throws, so a later call never sees an earlier spec's places, spots or teams.
    /// </summary>
    public static List<string> Validate(ScenarioSpec s)
    {
        _places = PlacesOf(s);
        _spots = s.Spots.Select(x => x.Id).ToHashSet();
        _teams = s.Roles.Select(r => ScenarioRun.TeamOf(r)).ToHashSet();
        _personSpots = PersonSpotsOf(s);
        try { return ValidateSpec(s); }
        finally { _places = null; _spots = null; _teams = null; _personSpots = null; }
    }

    /// <summary>
    /// Collects notes for the whole spec into one list; the sets built partway down are reused by
    /// every later section.
    /// </summary>
    private static List<string> ValidateSpec(ScenarioSpec s)
    {
        var bad = new List<string>();
        if (s.Name.Length == 0) bad.Add("The scenario needs a name.");

        Dupes(bad, "place", s.Places.Select(p => p.Id));
        // "home" is refused as a place id because that word already means someone's own home.
        foreach (var p in s.Places)
            if (p.Id.Length == 0 || p.Id == "home") bad.Add($"Place \"{p.Name}\": it needs an id (how the rules name it; \"home\" means someone's own home).");
        // Each role's home goes through PlaceProblem, labelled "its home", so a bad home is noted
        // per role.
        foreach (var role in s.Roles)
            PlaceProblem(bad, $"Role \"{role.Id}\"", role.Home, "its home");
        Dupes(bad, "spot", s.Spots.Select(x => x.Id));
        var realPlaces = s.Places.Select(p => p.Id).ToHashSet();
        foreach (var spot in s.Spots)
        {
            // A spot id may not equal "home", "actor", "target" or any place id, so none of those
            // names can mean two things.
            if (spot.Id.Length == 0 || spot.Id == "home" || realPlaces.Contains(spot.Id) || spot.Id is "actor" or "target")
                bad.Add($"Spot \"{spot.Name}\": it needs an id of its own (not \"home\", \"actor\", \"target\" or one of the places' ids).");
            // An empty Place is allowed; only a non-empty one must match a place id.
            if (spot.Place.Length > 0 && !realPlaces.Contains(spot.Place))
                bad.Add($"Spot \"{spot.Id}\": it starts at \"{spot.Place}\", which isn't one of the scenario's places.");
        }

        if (s.Rules.Length == 0)
            bad.Add("Write the rules in plain words (rules), for the players and the characters.");
        if (s.Actions.Count == 0)
            bad.Add("Add at least one action: that's how people take part.");

        Dupes(bad, "role", s.Roles.Select(r => r.Id));
        Dupes(bad, "stat", s.Stats.Select(x => x.Id));
        Dupes(bad, "action", s.Actions.Select(a => a.Id));
        Dupes(bad, "status", s.Statuses.Select(x => x.Id));
        // These lookup sets are built once here and handed to the action, trigger, recruiting and
        // victory checks below.
        var roles = s.Roles.Select(r => r.Id).ToHashSet();
        var stats = s.Stats.Select(x => x.Id).ToHashSet();
        var pairs = s.Stats.Where(x => x.Pair).Select(x => x.Id).ToHashSet();
        var teams = s.Roles.Select(r => ScenarioRun.TeamOf(r)).ToHashSet();
        var statuses = s.Statuses.Select(x => x.Id).ToHashSet();
        foreach (var x in s.Statuses.Where(x => x.Text.Length == 0))
            bad.Add($"Status \"{x.Id}\": it needs text (how it reads, e.g. \"has the vault key\").");
        foreach (var x in s.Statuses.Where(x => x.Visibility is not ("private" or "public" or "hidden")))
            bad.Add($"Status \"{x.Id}\": visibility must be private, public or hidden.");
        foreach (var role in s.Roles)
            if (role.Who is not ("anyone" or "players" or "characters"))
                bad.Add($"Role \"{role.Id}\": who must be anyone, players or characters.");
        // With no roles at all this rule is skipped; otherwise at least one role must be the
        // catch-all with count 0 and who "anyone".
        if (s.Roles.Count > 0 && !s.Roles.Any(r => r.Count == 0 && r.Who == "anyone"))
            bad.Add("One role needs count 0 and who \"anyone\": everyone not given another role (and anyone who joins later) gets it.");
        foreach (var role in s.Roles.Where(r => r.Cover.Length > 0))
            if (role.Cover == role.Id || !roles.Contains(role.Cover)) bad.Add($"Role \"{role.Id}\": cover must be another role's id.");
        if (s.LateRole.Length > 0 && !roles.Contains(s.LateRole))
            bad.Add($"lateRole: there is no role \"{s.LateRole}\".");

        Dupes(bad, "panel", s.Panels.Select(p => p.Id));
        var panels = s.Panels.Select(p => p.Id).ToHashSet();
        foreach (var a in s.Actions.Where(a => a.Panel.Length > 0 && !panels.Contains(a.Panel)))
            bad.Add($"Action \"{a.Id}\": there is no panel \"{a.Panel}\".");
        foreach (var st in s.Stats.Where(st => st.Panel.Length > 0 && !panels.Contains(st.Panel)))
            bad.Add($"Stat \"{st.Id}\": there is no panel \"{st.Panel}\".");
        foreach (var p in s.Panels)
            Conditions(bad, $"Panel \"{p.Id}\"", p.Requires, roles, stats, pairs, false, true);
        foreach (var item in s.Availability)
        {
            if (item.Handle.Length == 0) bad.Add("availability: each entry needs the handle of whose it is.");
            // From and To are each parsed exactly as yyyy-MM-dd with the invariant culture, so a
            // one-digit month or day fails; an empty value is skipped.
            foreach (var day in new[] { item.From, item.To }.Where(d => d.Length > 0 && !DateOnly.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
                bad.Add($"availability for @{item.Handle}: \"{day}\" isn't a date like 2009-07-20.");
        }

        foreach (var st in s.Stats)
        {
            // Any id that merely begins with "game" is refused, since that prefix is kept for the
            // game's own numbers.
            if (st.Id.StartsWith("game")) bad.Add($"Stat \"{st.Id}\": names starting with \"game\" are for the game's own numbers (game.followers...).");
            if (!Visibilities.Contains(st.Visibility)) bad.Add($"Stat \"{st.Id}\": visibility must be public, private or hidden.");
            // The else-if chain notes at most one sharing problem per stat: a bad shared value
            // first, then pair sharing, then team sharing with no roles.
            if (st.Shared is not ("" or "team" or "everyone")) bad.Add($"Stat \"{st.Id}\": shared must be team or everyone (or left out: one each).");
            else if (st.Shared.Length > 0 && st.Pair) bad.Add($"Stat \"{st.Id}\": a pair stat is between two people, so it can't be shared.");
            else if (st.Shared == "team" && s.Roles.Count == 0) bad.Add($"Stat \"{st.Id}\": shared by a team needs roles (a role's team, or the role itself).");
            // The initial range is only checked when min isn't above max; for example min 0, max
            // 10, initial 12 gives the initial note.
            if (st.Min > st.Max) bad.Add($"Stat \"{st.Id}\": min is more than max.");
            else if (st.Initial < st.Min || st.Initial > st.Max) bad.Add($"Stat \"{st.Id}\": initial must be between min and max.");
        }

        foreach (var action in s.Actions)
        {
            var where = $"Action \"{action.Id}\"";
            if (!Targets.Contains(action.Target)) bad.Add($"{where}: target must be none, other or anyone.");
            if (action.Timing is not ("now" or "dawn")) bad.Add($"{where}: timing must be now or dawn.");
            foreach (var p in action.Place.Where(p => !Places.Contains(p)))
                bad.Add($"{where}: place \"{p}\" isn't one of {string.Join(", ", Places)}.");
            // A placed action needs a target, so Place entries with target "none" are refused.
            if (action.Place.Count > 0 && action.Target == "none")
                bad.Add($"{where}: only an action with a target can be placed on profiles or posts.");
            foreach (var r in action.Roles.Where(r => !roles.Contains(r))) bad.Add($"{where}: there is no role \"{r}\".");
            if (action.Effects.Count == 0 && action.Announce.Length == 0) bad.Add($"{where}: it does nothing (no effects, nothing announced).");
            // Requirements get hasSelf false here, while the effects below get true in the
            // matching position; both get a target only when the action has one.
            Conditions(bad, where, action.Requires, roles, stats, pairs, action.Target != "none", false);
            Effects(bad, where, action.Effects, roles, stats, pairs, action.Target != "none", true, statuses);
        }

        // Triggers are numbered from 1 so the notes read "Trigger 1", "Trigger 2" and so on.
        foreach (var (trigger, i) in s.Triggers.Select((t, i) => (t, i + 1)))
        {
            var where = $"Trigger {i}";
            if (!Whens.Contains(trigger.When)) bad.Add($"{where}: when must be one of " + string.Join(", ", Whens) + ".");
            if (trigger.For is not ("each" or "once")) bad.Add($"{where}: for must be each or once.");
            if (trigger.Effects.Count == 0) bad.Add($"{where}: it has no effects.");
            if (trigger.When is "success" or "failure" && trigger.Event.Length == 0)
                bad.Add($"{where}: a {trigger.When} rule needs event: the title of the event (with a goal) it follows.");
            if (trigger.When == "reached" && !stats.Contains(trigger.Stat))
                bad.Add($"{where}: a reached rule needs stat: one of the scenario's own stats (there is no stat \"{trigger.Stat}\"), and value: the number it fires at.");
            // A trigger run for each person, or fired by post, circle, success, failure, reached
            // or level, has someone it runs for; that flag is passed as both self and actor, so a
            // "once" trigger of another kind can't name either.
            var lens = trigger.For == "each" || trigger.When is "post" or "circle" or "success" or "failure" or "reached" or "level";
            // Only circle, success and failure triggers, or a reached trigger on a pair stat, have
            // a target; a reached trigger on a plain stat has none.
            var hasTarget = trigger.When is "circle" or "success" or "failure" || (trigger.When == "reached" && pairs.Contains(trigger.Stat));
            Conditions(bad, where, trigger.Requires, roles, stats, pairs, hasTarget, lens, lens);
            Effects(bad, where, trigger.Effects, roles, stats, pairs, hasTarget, lens, statuses);
            if (trigger.When != "post" && trigger.Requires.Any(c => c.Text.Length > 0))
                bad.Add($"{where}: only \"post\" triggers can check a post's words.");
        }

        // Recruiting rules are numbered from 1 and checked with a target but no self.
        foreach (var (rule, i) in s.Recruiting.Select((r, i) => (r, i + 1)))
        {
            var where = $"Recruiting rule {i}";
            // Together these three rules require a rule to be exactly one of "never" with handles
            // or a non-never rule with requires.
            if (rule.Never && rule.Requires.Count > 0)
                bad.Add($"{where}: a \"never\" rule refuses outright, so it can't have requires too (drop one of them).");
            if (rule.Never && rule.Handles.Count == 0)
                bad.Add($"{where}: \"never\" with no handles would stop anyone joining any circle: name who it's about in handles.");
            if (!rule.Never && rule.Requires.Count == 0)
                bad.Add($"{where}: it neither refuses (never) nor sets a condition (requires), so it does nothing.");
            Conditions(bad, where, rule.Requires, roles, stats, pairs, true, false);
            if (rule.Requires.Any(c => c.Text.Length > 0))
                bad.Add($"{where}: only \"post\" triggers can check a post's words.");
        }
        ProgressionProblems(bad, s);

        // The victory block only adds notes; kinds other than highest and reaches skip the stat
        // checks.
        var v = s.Victory;
        if (!VictoryKinds.Contains(v.Kind)) bad.Add("victory.kind must be none, highest, reaches, last_team or last_person.");
        // highest and reaches may also name one of the game's own stats, which IsGameStat accepts.
        if (v.Kind is "highest" or "reaches" && !stats.Contains(v.Stat) && !IsGameStat(v.Stat))
            bad.Add($"victory: there is no stat \"{v.Stat}\".");
        if (v.Kind is "highest" or "reaches" && pairs.Contains(v.Stat))
            bad.Add($"victory: \"{v.Stat}\" is a pair stat (between two people), so nobody has a score in it.");
        if (v.Kind is "highest" or "reaches" && s.Stats.Any(x => x.Id == v.Stat && x.Shared == "everyone"))
            bad.Add($"victory: \"{v.Stat}\" is one number everyone shares, so it can't pick a winner: share it by team, or win with a win effect.");
        // A highest victory with day 0 or 1 is refused; day 2 is the first accepted.
        if (v.Kind == "highest" && v.Day < 2) bad.Add("victory: \"highest\" needs a day (2 or later) when it's decided.");
        if (v.Kind == "last_team" && teams.Count < 2) bad.Add("victory: \"last_team\" needs roles on at least two teams.");
        // A parity team is checked whatever the victory kind is.
        if (v.ParityTeam.Length > 0 && !teams.Contains(v.ParityTeam)) bad.Add($"victory: there is no team \"{v.ParityTeam}\".");

        return bad;
    }

    /// <summary>Notes every empty id and every id used more than once.</summary>
    private static void Dupes(List<string> bad, string what, IEnumerable<string> ids)
    {
        // Ids are grouped by exact, case-sensitive match; all empty ids together produce a single
        // note, and each repeated id one note however often it repeats.
        foreach (var group in ids.GroupBy(x => x))
            if (group.Key.Length == 0) bad.Add($"Every {what} needs an id.");
            else if (group.Count() > 1) bad.Add($"Two {what}s are called \"{group.Key}\".");
    }

    /// <summary>
    /// A stat is known if the scenario declares it or IsGameStat accepts it.
    /// </summary>
    private static bool KnownStat(string id, HashSet<string> stats) =>
        stats.Contains(id) || IsGameStat(id);

    /// <summary>Checks a list of requirements: who each is about, its stat and op, its roles, the places it names, and
    /// that it checks something at all.</summary>
    private static void Conditions(List<string> bad, string where, List<ScenarioCondition> list, HashSet<string> roles,
        HashSet<string> stats, HashSet<string> pairs, bool hasTarget, bool hasSelf, bool hasActor = true)
    {
        foreach (var c in list)
        {
            // When AboutEveryone is true, the who check below passes even if who isn't one of
            // ConditionWho.
            var everyone = AboutEveryone(c);
            if (!ConditionWho.Contains(c.Who) && !everyone)
                bad.Add($"{where}: a requirement's who must be actor, target, self, anyone or nobody.");
            else if (((c.Who == "target" && !hasTarget) || (c.Who == "self" && !hasSelf) || (c.Who == "actor" && !hasActor)) && !JustTheDay(c))
                bad.Add($"{where}: a requirement is about the {c.Who}, but there isn't one here (who \"anyone\" or \"nobody\" checks everyone still in).");
            if (c.Stat.Length > 0 && !KnownStat(c.Stat, stats)) bad.Add($"{where}: there is no stat \"{c.Stat}\".");
            if (c.Stat.Length > 0 && !Ops.Contains(c.Op)) bad.Add($"{where}: op must be one of {string.Join(" ", Ops)}.");
            // A pair stat gets one note: on everyone it can't be checked at all, otherwise it is
            // noted via PairNeedsTwo only when there is no target.
            if (pairs.Contains(c.Stat) && everyone) bad.Add($"{where}: \"{c.Stat}\" is a pair stat (between two people), so it can't be checked on {c.Who}.");
            else if (pairs.Contains(c.Stat) && !hasTarget) bad.Add(PairNeedsTwo(where, c.Stat));
            if (everyone && c.Text.Length > 0) bad.Add($"{where}: a requirement about {c.Who} can't check a post's words (that's about the poster).");
            if (c.Op == "top" && pairs.Contains(c.Stat)) bad.Add($"{where}: \"top\" compares everyone's own number, so it can't be used on the pair stat \"{c.Stat}\".");
            if (c.Role.Length > 0 && !roles.Contains(c.Role)) bad.Add($"{where}: there is no role \"{c.Role}\".");
            if (c.NotRole.Length > 0 && !roles.Contains(c.NotRole)) bad.Add($"{where}: there is no role \"{c.NotRole}\".");
            // PlacesIn splits the at value, and places IsPersonPlace accepts are skipped; each
            // other place goes through PlaceProblem.
            foreach (var p in PlacesIn(c.At).Where(p => !IsPersonPlace(p))) PlaceProblem(bad, where, p, "a requirement's at");
            foreach (var p in PlacesIn(c.NotAt).Where(p => !IsPersonPlace(p))) PlaceProblem(bad, where, p, "a requirement's notAt");
            PlaceProblem(bad, where, c.CanEnter, "a requirement's canEnter");
            PlaceProblem(bad, where, c.CannotEnter, "a requirement's cannotEnter");
            // A condition with nothing about someone, no words, not about everyone and a Period of
            // 0 tests nothing, so it is noted.
            if (!AboutSomeone(c, true) && c.Text.Length == 0 && !everyone && Period(c) == 0) bad.Add($"{where}: a requirement checks nothing (give it a stat, a role, a handle, a status, a place, words or everyDays).");
            // ConditionExtras then adds its own notes for this condition, using the pair stats.
            ConditionExtras(bad, where, c, pairs);
        }
    }
}
