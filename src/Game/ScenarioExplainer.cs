/*
 * Turns a finished ScenarioSpec into plain-English lines. Explain describes the whole spec, and
 * Stakes keeps only how the game is won and what can make someone win, leave or be out. Both entry
 * points build the same small lookups (role name by id, stat name by id, whether a stat is a pair
 * stat) and pass them into Condition, Effects and Outcomes, which render conditions and effects as
 * clauses joined with "and" or "; ". Explain fills the thread-static set of per-person spot ids
 * before any line is built and clears it afterwards, because Effects reads that set to decide
 * whose spot a clause names. Place, period and team words come from ScenarioEngine.
 */
using System.Text;

namespace Brinobex.Game;

/// <summary>
/// Writes a spec as plain sentences: who takes part, its roles, stats, spots,
/// statuses, actions and rules, and how it's won. Read-only: takes a finished
/// spec, returns the lines.
/// </summary>
public static partial class ScenarioExplainer
{
    // Ids of the spots that move with the people, while a spec is explained
    // — so an effect that names one can say it belongs to the person it's
    // about, not to the whole game.
    [ThreadStatic] static HashSet<string>? _personSpots;

    /// <summary>
    /// Sets the spot set, builds the lines, then resets the set to null in the finally block, even
    /// if building throws. Because the field is ThreadStatic, calls on different threads each see
    /// their own set. A call to Effects from outside Explain, such as through Stakes, finds null,
    /// and its check against true then reads every spot as "the X".
    /// </summary>
    public static List<string> Explain(ScenarioSpec s)
    {
        // Only spots flagged PerPerson are collected, by id rather than name, because Effects
        // compares against an effect's Spot id. The hash set also collapses duplicate ids.
        _personSpots = s.Spots.Where(x => x.PerPerson).Select(x => x.Id).ToHashSet();
        try { return ExplainSpec(s); }
        finally { _personSpots = null; }
    }

    /// <summary>
    /// Builds lines in a fixed order: cast, side characters, progression, pages, availability,
    /// recruiting, roles, stats, spots, statuses, actions, rules, and last the WINNING line. Each
    /// section adds nothing when its list is empty.
    /// </summary>
    static List<string> ExplainSpec(ScenarioSpec s)
    {
        var l = new List<string>();
        // A Cast of zero or below adds no line.
        if (s.Cast > 0) l.Add($"At least {s.Cast} people take part from the start.");
        if (s.SideCharacters.Count > 0)
            l.Add("SIDE CHARACTERS taking part (people to act on: they can be targets and have the stats, but never act, have no role and don't count as \"still in\"): " +
                  string.Join(", ", s.SideCharacters.Select(h => "@" + h)) + ".");
        var pg = s.Progression;
        // Each renamed progression stat reads as `stat is "Name"`, with its description in
        // brackets only when that description is non-empty.
        if (pg.Stats.Count > 0)
            l.Add("THE GAME'S STATS here go by other names (the rules still say game.{stat}): " +
                  string.Join("; ", pg.Stats.Select(x => $"{x.Stat} is \"{x.Name}\"" + (x.Description.Length > 0 ? $" ({x.Description})" : ""))) + ".");
        // RulesXp and RulesStats are independent flags, but RulesStats wins over PointsPerLevel.
        // When it is off, a negative PointsPerLevel says levels give none, a positive one such as
        // 3 reads "each level gives 3 (instead of 2)", and zero adds no line.
        if (pg.RulesXp) l.Add("LEVELLING: XP comes only from these rules (posts, nights and the rest give none).");
        if (pg.RulesStats) l.Add("STATS: nobody spends stat points; the game's stats grow only as these rules say.");
        else if (pg.PointsPerLevel != 0)
            l.Add(pg.PointsPerLevel < 0 ? "STAT POINTS: levels give none (stats grow only as these rules say)."
                : $"STAT POINTS: each level gives {pg.PointsPerLevel} (instead of 2).");

        // Despite its name, this lookup resolves a role id to the role's Name and falls back to
        // the raw id. It is what Condition and Effects receive as their role parameter. statName
        // goes through StatNameOf, and pair is true only when a spec stat with that id has Pair
        // set.
        string stat(string id) => s.Roles.FirstOrDefault(r => r.Id == id)?.Name ?? id;
        string statName(string id) => StatNameOf(s, id);
        bool pair(string id) => s.Stats.Any(x => x.Id == id && x.Pair);

        // Each page lists the actions whose Panel equals its id, then the stats on it, in that
        // order. Its conditions are rendered with "the actor" as the subject.
        foreach (var p in s.Panels)
            l.Add($"PAGE \"{p.Label}\": a menu entry of its own" + (p.Requires.Count > 0
                    ? $", there for someone only while {string.Join(" and ", p.Requires.Select(c => Condition(c, stat, statName, pair, "the actor")))} (while it isn't, its actions can't be taken)"
                    : "")
                + ": " + string.Join(", ",
                    s.Actions.Where(a => a.Panel == p.Id).Select(a => $"\"{a.Label}\"")
                        .Concat(s.Stats.Where(x => x.Panel == p.Id).Select(x => x.Name))) + ".");

        // An availability entry becomes a single line built from whichever of weekdays, From and
        // To are non-empty. Empty parts are filtered out before joining.
        foreach (var a in s.Availability)
        {
            // Weekday numbers index an array whose slot 0 is empty, so 1 is Mon and 7 is Sun. For
            // example, Weekdays [1, 5] with To "18:00" reads "on Mon/Fri, until 18:00".
            l.Add("AROUND: @" + a.Handle + " can only be acted on " + string.Join(", ", new[]
            {
                a.Weekdays.Count > 0 ? "on " + string.Join("/", a.Weekdays.Select(d => new[] { "", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }[d])) : "",
                a.From.Length > 0 ? "from " + a.From : "",
                a.To.Length > 0 ? "until " + a.To : "",
            }.Where(x => x.Length > 0)) + (a.Note.Length > 0 ? $" ({a.Note})" : "") + ".");
        }

        // Never takes precedence over Requires. The optional Text is appended as what is said
        // otherwise.
        foreach (var r in s.Recruiting)
        {
            // No handles means the line is about "Anyone". Several handles read as "@a or @b".
            string who = r.Handles.Count > 0 ? string.Join(" or ", r.Handles.Select(h => "@" + h)) : "Anyone";
            l.Add($"RECRUITING: {who} " + (r.Never
                    ? "can't be brought into anyone's circle while this runs"
                    : $"can be asked into a circle only while {string.Join(" and ", r.Requires.Select(c => Condition(c, stat, statName, pair, "the actor")))} (the one asking is \"the actor\", the one asked is \"the target\")")
                + (r.Text.Length > 0 ? $"; otherwise: \"{r.Text}\"" : "") + ".");
        }
        // For "players" and then "characters", takes the first role with Count 0 whose Who is
        // "anyone" or that kind. These are the roles everyone left over falls into. OfType drops
        // the nulls when no such role exists, and the hash set keeps one copy when a single
        // "anyone" role matched both kinds.
        var assigned = new[] { "players", "characters" }
            .Select(kind => s.Roles.FirstOrDefault(r => r.Count == 0 && (r.Who == "anyone" || r.Who == kind)))
            .OfType<ScenarioRole>()
            .ToHashSet();
        // A role that starts without anyone in it, and isn't the one everyone
        // else falls into, is only ever filled by the rules — the plain ROLE
        // line would read as if someone took part being it while nobody is.
        foreach (var r in s.Roles)
        {
            // Who values other than "players" and "characters" add no scope words.
            var scope = r.Who switch { "players" => " (players only)", "characters" => " (characters only)", _ => "" };
            // A zero-count role outside the fallback set gets the "Nobody starts" wording. That
            // line leaves out Unaware, Unlisted and Cover. Every other role gets its count, or
            // "Everyone else is" for a fallback role, and its Cover role is named by looking it up
            // among the roles, else shown as its raw id.
            if (r.Count == 0 && !assigned.Contains(r))
                l.Add($"ROLE: Nobody starts as the {r.Name}{scope}; only the rules make someone it{(r.Secret ? ", secretly" : ", openly")}" +
                      $"{(r.Team.Length > 0 ? ", on team " + r.Team : "")}{(r.KnowsTeam ? " (they know their teammates)" : "")}.");
            else
                l.Add($"ROLE: {(r.Count > 0 ? $"{r.Count} {(r.Count == 1 ? "person is" : "people are")}" : "Everyone else is")} " +
                      $"the {r.Name}{scope}{(r.Secret ? ", secretly" : ", openly")}" +
                      $"{(r.Team.Length > 0 ? ", on team " + r.Team : "")}{(r.KnowsTeam ? " (they know their teammates)" : "")}" +
                      $"{(r.Unaware ? "; they aren't told it themselves until it's revealed to them" : "")}" +
                      $"{(r.Unlisted ? "; nobody knows they take part until their role is found out" : "")}" +
                      $"{(r.Cover.Length > 0 ? "; to anyone who doesn't know, they look like the " + (s.Roles.FirstOrDefault(x => x.Id == r.Cover)?.Name ?? r.Cover) : "")}.");
        }

        // A pair stat holds one value per ordered pair of people. Visibility "private" and
        // "hidden" each have their own wording, and any other value reads as everyone sees it.
        // Shared ("team" or "everyone") is only described for non-pair stats.
        foreach (var x in s.Stats)
            l.Add(x.Pair
                ? $"PAIR STAT: {x.Name}, one for each pair of people (what each has toward each other person), starts at {x.Initial} ({x.Min} to {x.Max}), {x.Visibility switch { "private" => "only the two people in the pair see it", "hidden" => "nobody sees it", _ => "everyone sees it" }}."
                : $"STAT: {x.Name}, starts at {x.Initial} ({x.Min} to {x.Max}), {x.Visibility switch { "private" => "each sees only their own", "hidden" => "nobody sees it", _ => "everyone sees it" }}" +
                  $"{(x.Shared == "team" ? "; ONE NUMBER EACH TEAM HOLDS TOGETHER (a change to one of them is a change to all of them; someone who joins later has their team's)" : x.Shared == "everyone" ? "; ONE NUMBER EVERYONE SHARES (a change to one is a change to all)" : "")}.");
        // A per-person spot is described with the .actor, .target and .self suffixes for choosing
        // whose. A story spot is a single place. An empty Place reads as "nowhere".
        foreach (var x in s.Spots)
            l.Add($"SPOT \"{x.Name}\" ({x.Id}): " + (x.PerPerson
                ? $"everyone has their own, starting {(x.Place.Length > 0 ? "at " + x.Place : "nowhere")}; a rule naming it means the target's, else the actor's, else the person it's about ({x.Id}.actor, {x.Id}.target or {x.Id}.self says whose), and set_spot moves the spot of whom it's on."
                : $"a place that moves with the story, starting {(x.Place.Length > 0 ? "at " + x.Place : "nowhere")}; rules naming it mean wherever it is then."));
        // Visibility "hidden" and "public" are spelled out, and any other value reads as only the
        // holder knowing. Locked decides whether the story may also remove the status.
        foreach (var e in s.Statuses)
            l.Add($"STATUS {(e.Icon.Length > 0 ? e.Icon + " " : "")}\"{e.Text}\" ({e.Id}): nobody starts with it; the rules give it" +
                  $"{(e.Only.Count > 0 ? ", and only to " + string.Join(" or ", e.Only.Select(h => "@" + h)) : "")}" +
                  $"{(e.Locked ? "; only the rules give or take it away (the story can't)" : "; the story can also take it away")}" +
                  $"{(e.Fades ? "; it wears off after a few days" : "")}" +
                  $"{(e.Visibility == "hidden" ? "; HIDDEN: nobody knows who has it, not even they (only the rules check it)" : e.Visibility == "public" ? "; everyone knows who has it" : "; only they know they have it")}.");

        // Each action becomes one line: who, on whom, page, limits, timing, secrecy, criticality
        // and conditions, then a period, the optional announcement, and its effects as sentences.
        foreach (var a in s.Actions)
        {
            // Roles are listed by name through the role lookup, for example "Only the Thief or the
            // Guard". An empty list means Anyone.
            var whom = a.Roles.Count == 0 ? "Anyone" : "Only the " + string.Join(" or the ", a.Roles.Select(stat));
            // A Target of "other" or "anyone" adds a phrase, and any other value adds none.
            var who = a.Target switch { "other" => " on someone else", "anyone" => " on anyone (themselves included)", _ => "" };
            // Each limit is listed only when positive. PerDay 2 with Every 3 gives "(2× a day,
            // once every 3 days)". UsesAction adds its cost to the same bracket.
            var times = new List<string>();
            if (a.PerDay > 0) times.Add($"{a.PerDay}× a day");
            if (a.PerTargetPerDay > 0) times.Add($"{a.PerTargetPerDay}× a day on the same person");
            if (a.Total > 0) times.Add($"{a.Total}× in all");
            if (a.Every > 0) times.Add($"once every {a.Every} days");
            if (a.PerTargetEvery > 0) times.Add($"once every {a.PerTargetEvery} days on the same person");
            if (a.UsesAction) times.Add("costs one of the day's actions");
            var line = new StringBuilder($"ACTION \"{a.Label}\": {whom} can do it{who}");
            // The page label is added only when the Panel id matches an existing page. An unknown
            // id adds nothing.
            if (a.Panel.Length > 0)
            {
                var page = s.Panels.FirstOrDefault(p => p.Id == a.Panel);
                if (page != null) line.Append($" (on the \"{page.Label}\" page)");
            }
            if (times.Count > 0) line.Append(" (" + string.Join(", ", times) + ")");
            // Only Timing "dawn" delays the action, and every other value reads as immediate.
            line.Append(a.Timing == "dawn" ? "; it happens at the next dawn" : "; it happens at once");
            if (a.Secret) line.Append("; nobody learns who did it");
            if (a.Critical) line.Append("; it's CRITICAL: characters make it first, ahead of anything else, whenever they can");
            if (a.Requires.Count > 0) line.Append($"; only if {string.Join(" and ", a.Requires.Select(c => Condition(c, stat, statName, pair, "the actor")))}");
            line.Append(". ");
            // A secret action's announcement goes to the actor alone, and otherwise to everyone.
            if (a.Announce.Length > 0) line.Append((a.Secret ? $"The actor is told \"{a.Announce}\"" : $"Everyone is told \"{a.Announce}\"") + ". ");
            // Effects returns an empty string for no effects, which leaves a trailing space that
            // the Trim below removes.
            line.Append(Effects(a.Effects, stat, statName, pair));
            l.Add(line.ToString().Trim());
        }
        // Each trigger becomes a RULE line with an opening (when), a who-is-who clause, an
        // optional lifetime limit, conditions, effects, and sometimes a repetition note.
        foreach (var t in s.Triggers)
        {
            // "success" and "failure" open the same way and differ only in the who clause. Any
            // unlisted When, including "dawn", reads as "At each dawn".
            var on = t.When switch
            {
                "night" => "As each night falls",
                "post" => "Whenever someone posts",
                "circle" => "Whenever someone brings someone into their circle",
                "success" => $"When the scene \"{t.Event}\" is over",
                "failure" => $"When the scene \"{t.Event}\" is over",
                "reached" => $"The moment someone's {statName(t.Stat)}{(pair(t.Stat) ? " toward someone" : "")} rises to {t.Value} or past it",
                "level" => "Whenever someone reaches a new level",
                _ => "At each dawn",
            };
            // "night", "dawn" and unknown kinds fall to the last branch, where For "once" runs a
            // single time and anything else runs for each person still in.
            var who = t.When switch
            {
                "post" => " (the poster is \"the actor\")",
                "circle" => " (whoever brings them in is \"the actor\", the one brought in is \"the target\")",
                "success" => ", for each person in it who achieved its goal (\"the actor\"; whoever else was there, e.g. a side character, is \"the target\")",
                "failure" => ", for each person in it who did NOT achieve its goal (\"the actor\"; whoever else was there is \"the target\")",
                "reached" => (pair(t.Stat) ? " (they are \"the actor\", whom it's toward is \"the target\"; once each time it gets there)"
                                           : " (they are \"the actor\"; once each time it gets there)"),
                "level" => " (they are \"the actor\"; game.level is the level they reached)",
                _ => t.For == "once" ? ", once" : ", for each person still in (each is \"the actor\" in turn)",
            };
            // The who clause follows the opening directly, because each branch above starts with
            // its own space or comma.
            var line = new StringBuilder($"RULE: {on}{who}");
            // TotalWords adds its limit only when Total is positive.
            if (t.Total > 0) line.Append(TotalWords(t));
            // Trigger conditions use "the actor" as the subject, while Stakes passes its own
            // subject for the same conditions.
            if (t.Requires.Count > 0) line.Append($", only if {string.Join(" and ", t.Requires.Select(c => Condition(c, stat, statName, pair, "the actor")))}");
            // Effects may be empty, in which case the line ends with a bare colon that the final
            // Trim keeps.
            line.Append(": " + Effects(t.Effects, stat, statName, pair));
            // The other kinds of rule already say who they're about, in the
            // event itself; a rule run for each person still in does not, so
            // a line that gives to, changes or takes something from everyone
            // would read as every player at once — which it then does, once
            // per person, and says so here rather than leaving the reader to
            // work that out.
            if (t.When is not ("post" or "circle" or "success" or "failure" or "level") && t.For == "each"
                && t.Effects.Any(e => e.Who is "everyone" or "others"))
                line.Append(" (Note: this repeats for every person, so effects on everyone happen once per person.)");
            // Trim only strips the trailing space left by an empty effects string or note; inner
            // text is untouched.
            l.Add(line.ToString().Trim());
        }

        // The WINNING line is always added, and always last, even when Winning says nobody wins.
        l.Add("WINNING: " + Winning(s, statName));
        return l;
    }

    /// <summary>
    /// Ids starting "game." resolve to a renamed progression stat with a non-empty Name. Otherwise
    /// the five-character prefix is stripped and underscores become spaces, so "game.max_health"
    /// reads "max health". Other ids use the spec stat's Name or stay as they are.
    /// </summary>
    static string StatNameOf(ScenarioSpec s, string id) => id.StartsWith("game.")
        ? s.Progression?.Stats.FirstOrDefault(x => "game." + x.Stat == id && x.Name.Length > 0)?.Name
            ?? id[5..].Replace('_', ' ')
        : s.Stats.FirstOrDefault(x => x.Id == id)?.Name ?? id;

    /// <summary>
    /// Looks only at the top-level Effects of actions and triggers, for any effect whose Kind is
    /// "win".
    /// </summary>
    static bool HasWinEffect(ScenarioSpec s) =>
        s.Actions.SelectMany(a => a.Effects).Concat(s.Triggers.SelectMany(t => t.Effects)).Any(e => e.Kind == "win");

    /// <summary>
    /// The stat parameter receives StatNameOf, so stat ids read as names here.
    /// </summary>
    static string Winning(ScenarioSpec s, Func<string, string> stat)
    {
        // "highest" uses both Day and Stat, so day 10 and gold reads "whoever has the most Gold
        // when day 10 ends". Any unlisted kind, "none" included, says "only as the rules below
        // say" when some effect wins the game, and otherwise that nobody wins.
        var v = s.Victory;
        return v.Kind switch
        {
            "highest" => $"whoever has the most {stat(v.Stat)} when day {v.Day} ends wins (a tie plays on).",
            "reaches" => $"the first to reach {v.Value} {stat(v.Stat)} wins.",
            "last_team" => "the last team with anyone still in wins" + (v.ParityTeam.Length > 0 ? $"; {ScenarioEngine.TeamName(s, v.ParityTeam)} also win once they're at least as many as everyone else." : "."),
            "last_person" => "the last person still in wins.",
            _ => HasWinEffect(s) ? "only as the rules below say." : "nobody wins it; it just adds to the world.",
        };
    }

    /// <summary>The stakes, purely from the spec: how the game is won, and
    /// every action and rule that can make someone win, leave or be out —
    /// with who it falls on and under which conditions.</summary>
    public static List<string> Stakes(ScenarioSpec s)
    {
        // Builds the stakes list: an optional winning line, then one line per action and per
        // trigger that has a win, leave or eliminate effect, with those effects alone rendered by
        // Outcomes.
        var l = new List<string>();
        // As in ExplainSpec, this local maps role ids to role names, and the two below map stat
        // names and test for pair stats.
        string stat(string id) => s.Roles.FirstOrDefault(r => r.Id == id)?.Name ?? id;

        string statName(string id) => StatNameOf(s, id);
        bool pair(string id) => s.Stats.Any(x => x.Id == id && x.Pair);
        // Unlike Explain, the winning line is left out when the victory kind is "none" and no
        // effect can win.
        if (s.Victory.Kind != "none" || HasWinEffect(s))
            l.Add("Winning: " + Winning(s, statName));

        // Actions on a page that is only there under conditions are left out.
        foreach (var a in s.Actions.Where(a => a.Effects.Any(e => e.Kind is "win" or "leave" or "eliminate")
                     && (a.Panel.Length == 0 || !s.Panels.Any(p => p.Id == a.Panel && p.Requires.Count > 0))))
        {
            // The role restriction goes in brackets after the action label and is empty when
            // anyone may act.
            var by = a.Roles.Count == 0 ? "" : " (only the " + string.Join(" or the ", a.Roles.Select(stat)) + ")";
            // The subject for each action's effects and conditions is "the actor".
            l.Add($"\"{a.Label}\"{by}: " + Outcomes(a.Effects.Where(e => e.Kind is "win" or "leave" or "eliminate"), "the actor", stat, statName, pair));
        }
        // Triggers are kept when any of their effects wins, removes someone or puts them out.
        // Other effects on the same trigger are dropped by the filter below.
        foreach (var t in s.Triggers.Where(t => t.Effects.Any(e => e.Kind is "win" or "leave" or "eliminate")))
        {
            // "post" and "level" rules are always about one person, "circle" never is, and other
            // kinds are when For is "each". So a night rule with For "each" gets the subject "that
            // person", while a dawn rule with For "once" keeps "the actor".
            var each = t.When is "post" or "level" || t.When != "circle" && t.For == "each";
            // This subject is passed down, so an effect on the actor or a "self" condition reads
            // with it, for example "the poster leaves Brinobex for good".
            var actor = t.When == "post" ? "the poster" : each ? "that person" : "the actor";
            // Unlike in ExplainSpec, this "reached" opening does not mention pair stats or "or
            // past it".
            var on = t.When switch
            {
                "night" => "As each night falls",
                "post" => "Whenever someone posts",
                "circle" => "Whenever someone brings someone into their circle (the actor brings in the target)",
                "success" => $"After the scene \"{t.Event}\", for each person who achieved its goal",
                "failure" => $"After the scene \"{t.Event}\", for each person who didn't achieve its goal",
                "reached" => $"The moment someone's {statName(t.Stat)} rises to {t.Value}",
                "level" => "Whenever someone reaches a new level",
                _ => "At each dawn",
            };
            // Only the kinds whose opening doesn't already say per person ("night", "dawn" and
            // unknown kinds) get the suffix. "circle" never does, because each is false for it.
            var for_each = each && t.When is not ("post" or "success" or "failure" or "reached" or "level");
            var line = on + (for_each ? ", for each person still in" : "");
            // Conditions are phrased with the same subject as the outcomes, so both halves of a
            // line refer to the same person.
            var cond = t.Requires.Count > 0 ? $", if {string.Join(" and ", t.Requires.Select(c => Condition(c, stat, statName, pair, actor)))}" : "";
            // The condition clause sits between the opening and the colon and starts with its own
            // comma.
            l.Add(line + cond + ": " + Outcomes(t.Effects.Where(e => e.Kind is "win" or "leave" or "eliminate"), actor, stat, statName, pair));
        }

        return l;
    }

    /// <summary>
    /// Renders each effect as a short outcome and joins them with "; ", ending in a period. It is
    /// only called with win, leave and eliminate effects, so any kind other than win or leave reads
    /// as being out.
    /// </summary>
    static string Outcomes(IEnumerable<ScenarioEffect> effects, string actor, Func<string, string> role, Func<string, string> stat, Func<string, bool> isPair) =>
        string.Join("; ", effects.Select(e =>
        {
            // The actor wording comes from the caller, while target, both, others and the default
            // everyone are fixed.
            var who = e.Who switch { "actor" => actor, "target" => "the target", "both" => "each of them", "others" => "everyone else", _ => "everyone" };
            var what = e.Kind switch
            {
                "win" when e.Role.Length > 0 => $"the {role(e.Role)}'s side wins",
                "win" => who + " wins",
                "leave" => $"{who} leaves Brinobex for good",
                _ => $"{who} is out of the game",
            };
            // A chance is shown only between 1 and 99, so 0, 100 and anything above say nothing.
            var outcome = what + (e.Chance > 0 && e.Chance < 100 ? $" ({e.Chance}% chance)" : "");
            // An effect's own conditions use the same subject that was passed in.
            return outcome + (e.Requires.Count > 0 ? " if " + string.Join(" and ", e.Requires.Select(c => Condition(c, role, stat, isPair, actor))) : "");
        })) + ".";

    /// <summary>What a list of effects does, in plain words, one clause each, with its chance
    /// and its own conditions; empty when there are none.</summary>
    static string Effects(List<ScenarioEffect> effects, Func<string, string> role, Func<string, string> stat, Func<string, bool> isPair)
    {
        // Each effect becomes one clause, with its told-text, chance and conditions added after
        // it.
        var said = string.Join("; ", effects.Select(e =>
        {
            // The default subject is "everyone still in", which covers "everyone" and any unlisted
            // Who.
            var who = e.Who switch { "actor" => "the actor", "target" => "the target", "both" => "the actor and the target", "others" => "everyone else still in", _ => "everyone still in" };
            // "home" and ScenarioEngine.Here get fixed words, and any other place id goes through
            // PlaceWords.
            string Place(string at) => at == "home" ? "home" : at == ScenarioEngine.Here ? "where they are now" : ScenarioEngine.PlaceWords(at);
            // With Write set, the text is a brief the person words themselves, and otherwise it is
            // quoted as is.
            string Text(string verb) => e.Write ? $"{verb}, in their own words: {e.Text}" : $"{verb} \"{e.Text}\"";
            // The owner of the stat a scaled change reads from. Any ScaleWho other than actor or
            // target reads as the subject's own.
            var owner = e.ScaleWho switch { "actor" => "the actor's", "target" => "the target's", _ => "their own" };
            // Per-person spots read as the subject's own, such as "the target's hideout", and
            // other spots as "the hideout". Both use the raw Spot id, not its display name.
            var spot = _personSpots?.Contains(e.Spot) == true ? $"{who}'s {e.Spot}" : "the " + e.Spot;
            // Someone's number, or everyone's: "the actor's Gold", "the Gold of everyone still in".
            string Whose(string id) => e.Who is "everyone" or "others" ? $"the {stat(id)} of {who}" : $"{who}'s {stat(id)}{Toward(e.Who, id, isPair)}";
            // The stat words come from the stat-name lookup. Scaled add with Value 5, ScalePercent
            // 10 and stat gold reads "the actor's Gold changes by 5 plus 10% of their own Gold".
            // Plain add with Value -3 reads "goes down by 3". A set_spot naming more than one
            // place reads as moving through them in turn, and unknown kinds fall back to "who:
            // kind".
            var what = e.Kind switch
            {
                "add" when e.ScaleStat.Length > 0 => $"{Whose(e.Stat)} changes by {(e.Value != 0 ? e.Value + " plus " : "")}{e.ScalePercent}% of {owner} {stat(e.ScaleStat)}",
                "add" => $"{Whose(e.Stat)} goes {(e.Value >= 0 ? "up" : "down")} by {Math.Abs(e.Value)}",
                "set" => $"{Whose(e.Stat)} is set to {e.Value}",
                "eliminate" => $"{who} is out of the game",
                "leave" => $"{who} leaves Brinobex for good",
                "reveal_role" => $"{(e.To is "" or "actor" ? "the actor" : e.To == "everyone" ? "everyone" : "the " + e.To)} learns {who}'s role",
                "set_role" => $"{who} becomes the {role(e.Role)}",
                "tell" => $"{who} is told \"{e.Text}\"",
                "win" => (e.Role.Length > 0 ? $"the {role(e.Role)}'s side wins" : who + " wins") + " and the game is over (nothing after this in the same rule happens)",
                "set_spot" => ScenarioEngine.PlacesIn(e.At).Length > 1
                    ? $"{spot} moves on to the next of {string.Join(", ", ScenarioEngine.PlacesIn(e.At))}, in turn"
                    : $"{spot} is at {Place(e.At)} from now on",
                "post" => Text(who + " posts"),
                "dm" => Text($"the actor privately messages {who}"),
                "event" => $"{who} live{(e.Who is "actor" or "target" ? "s" : "")} through a scene {When(e)}: \"{e.Title}\" ({e.Text})"
                    + (e.At.Length > 0 ? $" at {Place(e.At)}{(e.Unseen ? ", seen by nobody else" : "")}" : "")
                    + (e.Handle.Length > 0 ? $", with {At(e.Handle)} there too" : "")
                    + (e.Gather.Length > 0 ? $", and {GatherWords(e.Gather)} come{(e.At.Length > 0 ? " there" : "")} too" : "")
                    + (e.Except.Count > 0 ? ", never with " + string.Join(" or ", e.Except.Select(ExceptWords)) : "")
                    + (e.Goal.Length > 0 ? $"; it decides whether they manage this: \"{e.Goal}\"" + e.Settle switch
                    {
                        "any" => " (once for the scene: achieved if anyone achieved it)",
                        "all" => " (once for the scene: achieved only if everyone did)",
                        _ => " (for each of them)",
                    } : "")
                    + (e.Rounds > 1 ? $"; it goes {e.Rounds} rounds" : "")
                    + (e.Difficulty > 0 ? $"; difficulty {e.Difficulty}" : "")
                    + (e.Missable ? "; if nobody it's for is free that night, it doesn't happen" : "")
                    + (e.Choices.Count > 0 ? $"; they choose {Picks(e.Choices)}" : "")
                    + Shown(e),
                "goal_objective" => $"{who}'s goal gets a new step: \"{e.Text}\"",
                "goal_progress" => $"{who}'s goal {(e.Value >= 0 ? "moves on" : "goes back")} by {Math.Abs(e.Value)}",
                "complete_goal" => $"{who}'s goal is achieved",
                "new_goal" => $"{who}'s goal is replaced by \"{(e.Title.Length > 0 ? e.Title : e.Text)}\"",
                "trend" => $"#{e.Text.TrimStart('#')} starts trending",
                "story" => $"the news: \"{e.Text}\"",
                "give_status" => $"{who} gets the status \"{(e.Status.Length > 0 ? e.Status : e.Text)}\"",
                "remove_status" => $"{who} loses the status \"{(e.Status.Length > 0 ? e.Status : e.Text)}\"",
                "set_bio" => $"{who}'s bio becomes \"{e.Text}\"",
                "lock_bio" => $"{who} can't change their bio",
                "unlock_bio" => $"{who} can change their bio again",
                "join_circle" => $"{Named(e, who)} joins {CircleOf(e)}{(e.Locked ? ", locked in" : "")}{ModeWords(e)}",
                "leave_circle" => $"{Named(e, who)} leaves {CircleOf(e)}",
                "release_circle" => $"{Named(e, who)} is released in {CircleOf(e)}{ModeWords(e)}",
                "make_full" => $"{Named(e, who)} plays as a full main character from now on",
                "make_ally" => $"{Named(e, who)} plays as a helper from now on",
                "arrive" => $"{At(e.Handle)} arrive{(e.Handle.Contains(',') ? "" : "s")}",
                "pack_event" => $"the setting pack's event \"{e.Event}\" happens {When(e)}" + Shown(e),
                "story_dates" => e.Value == 1 ? "the story may add dates of its own to the calendar again" : "only the rules and the setting add dates to the calendar",
                "move" => $"{who} goes to {Place(e.At)}{(e.RespectLock ? " (unless it's locked to them)" : "")}",
                "set_home" => $"{Named(e, who)} lives at {Place(e.At)} from now on",
                "unlock" or "lock" => $"{Place(e.At)} {(e.Kind == "unlock" ? "opens to" : "is shut to")} "
                    + string.Join(" and ", new[]
                    {
                        e.Who == "everyone" && e.Circle.Length == 0 && e.Handle.Length == 0 ? "everyone" : e.Handle.Length > 0 && e.Circle.Length == 0 ? "" : who,
                        e.Circle.Length > 0 ? "everyone in " + CircleOf(e) : "",
                        e.Handle.Length > 0 ? At(e.Handle) : "",
                    }.Where(x => x.Length > 0)),
                _ => $"{who}: {e.Kind}",
            };
            // What it says, and to whom, where the kind doesn't already say it.
            if (e.Text.Length > 0 && e.Kind is "add" or "set" or "eliminate" or "leave" or "set_role" or "win" or "give_status" or "remove_status" or "set_spot" or "move")
                what += $" ({(e.To is "" or "none" ? e.Kind is "eliminate" or "leave" ? "everyone is" : "nobody is" : e.To == "everyone" ? "everyone is" : e.To == "self" ? "they are" : "the " + e.To + " is")} told \"{e.Text}\")";
            // OneRoll is mentioned only when there is a partial chance, meaning one roll decides
            // for all of them.
            if (e.Chance > 0 && e.Chance < 100) what += $" ({e.Chance}% chance{(e.OneRoll ? ", one roll for all of them" : "")})";
            // Condition is called without a subject here, so "self" reads as "that person".
            return what + (e.Requires.Count > 0 ? " if " + string.Join(" and ", e.Requires.Select(c => Condition(c, role, stat, isPair))) : "");
        }));
        // No effects gives an empty string. Otherwise the first letter is upper-cased and a period
        // is added, so the result can follow another sentence directly.
        return said.Length == 0 ? "" : char.ToUpperInvariant(said[0]) + said[1..] + ".";
    }

    /// <summary>Which way a pair stat points, read from the side of the
    /// person a condition is about.</summary>
    static string Toward(string who, string id, Func<string, bool> isPair) => !isPair(id) ? "" : " toward " +
        who switch { "actor" => "the target", "target" => "the actor", "both" => "each other", _ => "the other one" };
    /// <summary>
    /// A condition about every player reads as whether someone (or nobody) still in passes its
    /// tests. Any other condition lists its tests about one person, with the day period first, all
    /// joined with "and". The actor parameter lets Stakes reword the subject.
    /// </summary>
    static string Condition(ScenarioCondition c, Func<string, string> role, Func<string, string> stat, Func<string, bool> isPair, string actor = "the actor")
    {
        // A condition about every player (those a trigger with no one in
        // particular looks through) isn't about anyone's effects: there's no
        // "yours" to say, only day-and-night, who's still in, and how.
        if (ScenarioEngine.AboutEveryone(c))
        {
            // This branch has no person to name, so each test reads as a bare predicate on
            // "someone still in" and pair-stat direction is never added.
            var tests = new List<string>();
            if (c.Handle.Length > 0) tests.Add("is " + OneOf(c.Handle, " or "));
            if (c.NotHandle.Length > 0) tests.Add("isn't " + OneOf(c.NotHandle, " or "));
            if (c.Status.Length > 0) tests.Add($"has the status \"{c.Status}\"");
            if (c.NotStatus.Length > 0) tests.Add($"doesn't have the status \"{c.NotStatus}\"");
            if (c.At.Length > 0) tests.Add("is at " + ScenarioEngine.PlaceWords(c.At));
            if (c.NotAt.Length > 0) tests.Add("isn't at " + ScenarioEngine.PlaceWords(c.NotAt));
            if (c.CanEnter.Length > 0) tests.Add("may go into " + c.CanEnter);
            if (c.CannotEnter.Length > 0) tests.Add("may not go into " + c.CannotEnter);
            if (c.Role.Length > 0) tests.Add("is the " + role(c.Role));
            if (c.NotRole.Length > 0) tests.Add("isn't the " + role(c.NotRole));
            // "top" reads as having the most. Previous changes "has" to "had" and adds "as the day
            // began".
            if (c.Stat.Length > 0) tests.Add(c.Op == "top" ? $"has the most {stat(c.Stat)}" : $"{(c.Previous ? "had" : "has")} {stat(c.Stat)} {c.Op} {c.Value}{(c.Previous ? " as the day began" : "")}");
            // "nobody" with no tests reads as everyone being out. A Who of "nobody" with tests
            // reads as no one still in passing them.
            var who = (c.Who == "nobody" ? "nobody still in" : "someone still in") + (tests.Count > 0 ? " " + string.Join(" and ", tests) : c.Who == "nobody" ? " (everyone is out)" : "");
            var days = DayWords(c);
            // DayWords returns an empty string when there is no period, and the pattern check then
            // leaves only the who part.
            return days is { Length: > 0 } ? $"{days} and {who}" : who;
        }

        // "self" becomes "that person" under the default subject. Otherwise it takes the caller's
        // subject, such as "the poster". Any other Who also uses the caller's subject.
        var a = c.Who switch { "target" => "the target", "self" => actor == "the actor" ? "that person" : actor, _ => actor };
        var l = new List<string>();
        var day = DayWords(c);
        if (day is { Length: > 0 }) l.Add(day);
        if (c.Handle.Length > 0) l.Add($"{a} is {OneOf(c.Handle, " or ")}");
        if (c.NotHandle.Length > 0) l.Add($"{a} is NOT {OneOf(c.NotHandle, " or ")}");
        // The text test reads as being about the post itself, not about a person.
        if (c.Text.Length > 0) l.Add($"the post contains \"{c.Text}\"");
        if (c.Status.Length > 0) l.Add($"{a} has the status \"{c.Status}\"");
        if (c.NotStatus.Length > 0) l.Add($"{a} does NOT have the status \"{c.NotStatus}\"");
        if (c.At.Length > 0) l.Add($"{a} is at " + ScenarioEngine.PlaceWords(c.At));
        if (c.NotAt.Length > 0) l.Add($"{a} is NOT at " + ScenarioEngine.PlaceWords(c.NotAt));
        if (c.CanEnter.Length > 0) l.Add($"{a} may go into " + c.CanEnter);
        if (c.CannotEnter.Length > 0) l.Add($"{a} may NOT go into " + c.CannotEnter);
        if (c.Role.Length > 0) l.Add($"{a} is the {role(c.Role)}");
        if (c.NotRole.Length > 0) l.Add($"{a} is NOT the {role(c.NotRole)}");
        // Side is a nullable bool. Null adds nothing, true requires a side character and false
        // excludes them.
        if (c.Side is { } side) l.Add(side ? $"{a} is one of the side characters taking part" : $"{a} is NOT a side character");
        // "top" treats a tie as nobody, and a positive Value adds a minimum. Otherwise the test
        // reads with Op as written, for example "the actor's Gold >= 5", with pair stats given
        // their direction by Toward.
        if (c.Stat.Length > 0 && c.Op == "top") l.Add($"{a} has the most {stat(c.Stat)} of everyone still in (a tie is nobody){(c.Value > 0 ? $", at least {c.Value}" : "")}");
        else if (c.Stat.Length > 0 && c.Previous) l.Add($"{a}'s {stat(c.Stat)}{Toward(c.Who, c.Stat, isPair)} was {c.Op} {c.Value} as the day began");
        else if (c.Stat.Length > 0) l.Add($"{a}'s {stat(c.Stat)}{Toward(c.Who, c.Stat, isPair)} {c.Op} {c.Value}");
        // No tests gives an empty string.
        return string.Join(" and ", l);
    }

    /// <summary>Who a "named person" effect lands on: the rule can name who
    /// (a handle or several), else it's whoever is given.</summary>
    static string Named(ScenarioEffect e, string who) => e.Handle.Length > 0 ? At(e.Handle) : who;

    /// <summary>Who an event is for, read: "@a", "@a and @b",
    /// "@a, @b and @c" — the names the rule was written with, in order.</summary>
    static string At(string handles)
    {
        // Empty entries from stray commas are dropped.
        var h = handles.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(h => "@" + h).ToList();
        // "a,b,c" reads "@a, @b and @c". A single handle reads "@a", and an empty string stays
        // empty.
        return h.Count > 1 ? string.Join(", ", h.Take(h.Count - 1)) + " and " + h[^1] : string.Join("", h);
    }

    /// <summary>
    /// An empty Circle means the actor's circle for join_circle and every circle they're in for the
    /// other kinds. Values other than actor, target and players are treated as a handle.
    /// </summary>
    static string CircleOf(ScenarioEffect e) => e.Circle switch
    {
        "actor" => "the actor's circle",
        "target" => "the target's circle",
        "players" => "every player's circle",
        "" when e.Kind == "join_circle" => "the actor's circle (every player's, if there's no actor)",
        "" => "every circle they're in",
        _ => "@" + e.Circle + "'s circle",
    };

    /// <summary>How the character plays, as the rule set it, read.</summary>
    static string ModeWords(ScenarioEffect e) => e.Mode switch
    {
        "full" => ", playing as a full main character",
        "ally" => ", playing as a helper",
        "default" => ", playing as the world says",
        _ => "",
    };

    /// <summary>
    /// A fixed On date takes precedence over In days. In 1 reads "in 1 day", and with neither set
    /// it reads "tonight".
    /// </summary>
    static string When(ScenarioEffect e) =>
        e.On.Length > 0 ? "on " + e.On : e.In > 0 ? $"in {e.In} day{(e.In == 1 ? "" : "s")}" : "tonight";

    /// <summary>Who a rule leaves out, read: a status, a role, a team, the
    /// players, or a handle.</summary>
    static string ExceptWords(string x) => x.StartsWith("status:") ? "anyone who is " + x[7..]
        : x.StartsWith("role:") ? "the " + x[5..]
        : x.StartsWith("team:") ? "the " + x[5..] + " team"
        : x == "players" ? "players" : "@" + x;

    /// <summary>Who a poll gathers, read: any mix of handles (their circles),
    /// "role:X" and "team:X" (only the people themselves).</summary>
    static string GatherWords(string gather) => string.Join(" and ", gather.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(x => x.StartsWith("role:") ? "everyone holding the " + x[5..] + " role (only them, not their circles)"
            : x.StartsWith("team:") ? "everyone on the " + x[5..] + " team (only them, not their circles)"
            : x + "'s circle"));

    /// <summary>Whether a calendar mark is seen by everyone or only the people
    /// it's for, read.</summary>
    static string Shown(ScenarioEffect e) => e.Calendar.Length == 0 ? ""
        : $" (on the calendar as \"{e.Calendar}\", {(e.CalendarFor == "everyone" ? "for everyone to see" : "seen only by the people it's for")})";

    /// <summary>
    /// Describes a trigger's lifetime limit. For example, Total 3 on a night rule with For "once"
    /// reads "; at most 3 times in the whole game".
    /// </summary>
    static string TotalWords(ScenarioTrigger t)
    {
        // Event kinds tied to one person count their limit per person, as does any rule with For
        // "each".
        var each = t.For == "each" || t.When is "post" or "circle" or "success" or "failure" or "reached" or "level";
        // Only 1 and 2 get words, and anything higher is written as a number of times.
        var n = t.Total == 1 ? "once" : t.Total == 2 ? "twice" : $"{t.Total} times";
        return "; at most " + n + (each ? " for each person" : "") + " in the whole game";
    }

    /// <summary>A poll's exits, in plain words.</summary>
    static string Picks(List<SceneChoice> choices) => string.Join(" or ", choices.Select(c =>
        $"“{c.Text}”" + (c.Requires.Count > 0 ? " [offered only to someone who passes its requirements]" : "")
                     + (c.Choices.Count > 0 ? $" (then {Picks(c.Choices)})" : "")));

    /// <summary>Handles as @x, @y and @z, with the given word between them.</summary>
    static string OneOf(string handles, string joiner) => string.Join(joiner, handles.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(h => "@" + h));

    /// <summary>
    /// Turns a condition's repeating day pattern into words, or returns an empty string when it has
    /// none.
    /// </summary>
    static string? DayWords(ScenarioCondition c)
    {
        // A period of 0 from ScenarioEngine.Period means the condition has no day pattern.
        var period = ScenarioEngine.Period(c);
        if (period == 0) return "";
        // Weeks are named only when EveryWeeks is set and EveryDays is zero, so EveryWeeks 2 reads
        // "every 2 weeks". Any other pattern uses the period in days.
        var every = c.EveryWeeks > 0 && c.EveryDays == 0
            ? c.EveryWeeks == 1 ? "every week" : $"every {c.EveryWeeks} weeks"
            : period == 1 ? "every day" : $"every {period} days";
        // With no FromDate, the starting day is clamped to at least 1, so FromDay 0 reads "from
        // day 1".
        return "it's " + every + " from " + (c.FromDate.Length > 0 ? c.FromDate : $"day {Math.Max(1, c.FromDay)}");
    }
}
