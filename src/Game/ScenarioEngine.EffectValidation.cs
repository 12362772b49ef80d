/*
 * Checks a scenario's conditions and effects for authoring mistakes, and manages who is in a run
 * and which stat values they share. The validators never throw. Each problem is appended to the
 * caller's list as a readable message that starts with the location text. Effects checks each
 * effect against what exists in its context (an actor, a target, declared roles, stats, statuses,
 * places and spots), calls Conditions on the effect's requirements, and validates event choices by
 * calling back into Effects and Conditions. The run side adds people with their initial stat
 * values, gives them roles once the run has started, and copies shared stat values from the other
 * members of each share group. Start assigns roles to everyone waiting for one before it aligns
 * shared stats.
 */
using System.Globalization;

namespace Brinobex.Game;

public static partial class ScenarioEngine
{
    /// <summary>
    /// Checks the combinations of fields on one condition that the per-field checks can't catch.
    /// Several messages can be added for a single condition, and the checks don't depend on one
    /// another except where an else branch is used.
    /// </summary>
    private static void ConditionExtras(List<string> bad, string where, ScenarioCondition c, HashSet<string> pairs)
    {
        // A "previous" comparison needs a person's own stat, so it must name a stat that is not a
        // date stat, the relationship stat or actions_left.
        if (c.Previous)
        {
            // The date and game-stat test is an else branch, so it runs only when a stat is given.
            // An empty stat gets just the "needs a stat" message.
            if (c.Stat.Length == 0)
                bad.Add(where + ": previous needs a stat (it compares the value that stat had as the day began).");
            else if (IsDateStat(c.Stat) || c.Stat is "game.relationship" or "game.actions_left")
                bad.Add(where + ": previous can't be used on \"" + c.Stat + "\" (only a person's own stats are kept from the start of the day).");
            // This check is independent of the stat checks above, so a condition with previous, op
            // top and no stat gets two messages.
            if (c.Op == "top")
                bad.Add(where + ": previous can't be used with \"top\" (it compares everyone as they are now).");
        }
        // Period would silently take EveryDays if both were set, so setting both is reported
        // instead.
        if (c.EveryDays > 0 && c.EveryWeeks > 0)
            bad.Add(where + ": give everyDays or everyWeeks, not both.");
        // A start day means nothing without a repeat, because OnItsDay returns true straight away
        // when Period is 0.
        if (Period(c) == 0 && (c.FromDay > 0 || c.FromDate.Length > 0))
            bad.Add(where + ": fromDay and fromDate go with everyDays or everyWeeks (the day it first holds).");
        if (c.FromDay > 0 && c.FromDate.Length > 0)
            bad.Add(where + ": give fromDay or fromDate, not both.");
        // Uses the same exact invariant-culture pattern that OnItsDay uses, so a date accepted
        // here is one that OnItsDay can parse later.
        if (c.FromDate.Length > 0 && !DateOnly.TryParseExact(c.FromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            bad.Add(where + ": fromDate \"" + c.FromDate + "\" isn't a date (write it as 2009-05-06).");
        // HandlesIn only splits and trims, so the comparison uses the raw entries with
        // case-sensitive equality, not cleaned handles. Only the first overlapping handle is named
        // in the message.
        List<string> both = HandlesIn(c.Handle).Intersect(HandlesIn(c.NotHandle)).ToList();
        if (both.Count > 0)
            bad.Add(where + ": @" + both[0] + " is in both handle and notHandle, so nobody can pass.");
    }

    private static bool EntryCheck(ScenarioCondition c) => c.CanEnter.Length > 0 || c.CannotEnter.Length > 0;

    /// <summary>
    /// True when the condition is about the calendar alone: a date stat, or no stat but a repeat,
    /// with no text and no person filter. Because &amp;&amp; binds tighter than ||, an empty stat
    /// counts only together with a period. Passing false to AboutSomeone ignores the stat, so a
    /// date stat doesn't count as being about someone. Example: Stat "", EveryWeeks 2 and nothing
    /// else gives true.
    /// </summary>
    private static bool JustTheDay(ScenarioCondition c) =>
        (IsDateStat(c.Stat) || c.Stat.Length == 0 && Period(c) > 0) && c.Text.Length == 0 && !AboutSomeone(c, false);

    /// <summary>
    /// Drops the five-character "game." prefix and looks the remainder up in DateStats.
    /// </summary>
    private static bool IsDateStat(string stat) => stat.StartsWith("game.") && DateStats.Contains(stat.Substring(5));

    /// <summary>
    /// With stat false, the condition's stat is ignored and only the person filters (role, handle,
    /// status, side, place, entry) decide the result.
    /// </summary>
    private static bool AboutSomeone(ScenarioCondition c, bool stat = true) =>
        stat && c.Stat.Length > 0
        || c.Role.Length > 0 || c.NotRole.Length > 0 || c.Handle.Length > 0 || c.NotHandle.Length > 0
        || c.Status.Length > 0 || c.NotStatus.Length > 0
        || c.Side.HasValue || c.At.Length > 0 || c.NotAt.Length > 0
        || EntryCheck(c);

    /// <summary>
    /// How many days apart a repeating condition holds; 0 when it doesn't repeat.
    /// </summary>
    public static int Period(ScenarioCondition c)
    {
        // EveryDays takes priority over EveryWeeks when both are set; ConditionExtras reports that
        // combination.
        if (c.EveryDays > 0) return c.EveryDays;
        // Weeks become days, so EveryWeeks 2 gives 14.
        if (c.EveryWeeks > 0) return c.EveryWeeks * 7;
        return 0;
    }

    /// <summary>
    /// Whether a repeating condition holds on the given day of the game (todayDate is yyyyMMdd, or 0 when
    /// the game has no calendar).
    /// </summary>
    public static bool OnItsDay(ScenarioCondition c, int today, int todayDate)
    {
        int period = Period(c);
        // A condition that doesn't repeat holds on every day.
        if (period == 0) return true;
        // Game days start at 1, so a FromDay of 0 or less means day 1.
        int first = Math.Max(1, c.FromDay);
        // FromDate replaces FromDay only when the game has a calendar and the date parses;
        // otherwise FromDay is used without any message.
        if (c.FromDate.Length > 0 && todayDate > 0
            && DateOnly.TryParseExact(c.FromDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly from))
        {
            // Splits the yyyyMMdd number: 20090510 gives year 2009, month 5, day 10. The DateOnly
            // constructor throws if these don't form a real date.
            var now = new DateOnly(todayDate / 10000, todayDate / 100 % 100, todayDate % 100);
            // Maps the calendar date onto a game day by stepping back by the calendar distance.
            // Example: today is day 10 on 2009-05-10, and FromDate is 2009-05-06, which is 4 days
            // earlier, so first is 6. A FromDate far in the past can make first 0 or negative.
            first = today - (now.DayNumber - from.DayNumber);
        }
        // Holds on first, first + period, and so on. With first 6 and period 7, day 13 holds but
        // day 10 doesn't, since 4 % 7 is 4. Days before first never hold.
        return today >= first && (today - first) % period == 0;
    }

    /// <summary>
    /// Splits on commas, trims entries and drops empty ones, but doesn't clean the handles. Used
    /// where the raw entries are compared.
    /// </summary>
    private static IEnumerable<string> HandlesIn(string list) =>
        list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Produces the canonical stored form of a handle list. Null is treated as empty, each entry
    /// goes through CleanHandle, entries that become empty are dropped, and duplicates are removed
    /// while the first-seen order is kept.
    /// </summary>
    private static string HandleList(string s) =>
        string.Join(",", (s ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(CleanHandle).Where(h => h.Length > 0).Distinct());

    private static string PairNeedsTwo(string where, string stat) =>
        where + ": \"" + stat + "\" is a pair stat (between two people), so it can only be used in an action with a target.";

    /// <summary>
    /// One entry of a list of people in its canonical form: a role, team or status reference, an id, one of
    /// the words for who an action involves, or a handle.
    /// </summary>
    public static string PersonList(string x)
    {
        // The input is trimmed first, so the prefix tests below see " role:x" as "role:x".
        x = x.Trim();
        // The role and team prefixes match in any case. They are written back in lower case, and
        // the name after the colon goes through Slug.
        if (x.StartsWith("role:", StringComparison.OrdinalIgnoreCase) || x.StartsWith("team:", StringComparison.OrdinalIgnoreCase))
            return x.Substring(0, 5).ToLowerInvariant() + Slug(x.Substring(5));
        // Only the status name is trimmed here; unlike roles and teams, it isn't put through Slug
        // and keeps its case.
        if (x.StartsWith("status:", StringComparison.OrdinalIgnoreCase))
            return "status:" + x.Substring(7).Trim();
        // The id prefix is case-sensitive, and the entry is returned unchanged.
        if (x.StartsWith("id:"))
            return x;
        // Entries that name who an action involves are kept as lower-case words, not treated as
        // handles.
        if (Word(x, "") is "actor" or "target" or "player" or "people" or "anyone" or "them" or "players")
            return x.ToLowerInvariant();
        // Anything else is taken to be a handle.
        return CleanHandle(x);
    }

    /// <summary>
    /// Looks up a role or team reference named by an event. The prefixes are matched
    /// case-sensitively, so only canonical lower-case references are checked. Team references are
    /// checked only when _teams is not null.
    /// </summary>
    private static void RoleOrTeamProblem(List<string> bad, string where, string verb, string x, HashSet<string> roles)
    {
        if (x.StartsWith("role:") && !roles.Contains(x.Substring(5)))
            bad.Add($"{where}: an event {verb} \"{x}\", but there is no role \"{x.Substring(5)}\".");
        if (x.StartsWith("team:") && _teams is { } teams && !teams.Contains(x.Substring(5)))
            bad.Add($"{where}: an event {verb} \"{x}\", but no role is on a team \"{x.Substring(5)}\".");
    }

    /// <summary>
    /// Validates each effect in the list. hasTarget and hasActor say whether the surrounding rule
    /// has a target or an actor. When statuses is null, status ids are not checked against a
    /// declared list.
    /// </summary>
    private static void Effects(List<string> bad, string where, List<ScenarioEffect> list, HashSet<string> roles, HashSet<string> stats, HashSet<string> pairs, bool hasTarget, bool hasActor, HashSet<string> statuses = null)
    {
        foreach (ScenarioEffect effect in list)
        {
            // A status effect may name a declared status or describe one in text. The existence
            // check runs only when there is no missing-field problem.
            if (effect.Kind is "give_status" or "remove_status")
            {
                if (effect.Status.Length == 0 && effect.Text.Length == 0)
                    bad.Add(where + ": a " + effect.Kind + " effect needs a status (a declared status's id) or text (the status in words).");
                else if (effect.Status.Length > 0 && statuses != null && !statuses.Contains(effect.Status))
                    bad.Add(where + ": there is no status \"" + effect.Status + "\" (declare it in statuses).");
            }
            if (effect.Goal.Length > 0 && effect.Kind != "event")
                bad.Add(where + ": only an event can have a goal.");
            // Circle-related kinds get extra checks on whose circle, the mode and the lock.
            if (CircleKinds.Contains(effect.Kind))
            {
                if (effect.Circle == "actor" && !hasActor)
                    bad.Add(where + ": a " + effect.Kind + " effect is about the actor's circle, but there's no actor here (circle: players, or a handle).");
                if (effect.Circle == "target" && !hasTarget)
                    bad.Add(where + ": a " + effect.Kind + " effect is about the target's circle, but there's no target here.");
                if (effect.Kind == "join_circle" && effect.Circle.Length == 0 && !hasActor)
                    bad.Add(where + ": join_circle needs whose circle (circle: players, or a handle) when there's no actor.");
                // Empty, full and ally are allowed for every circle kind, while default is allowed
                // only for release_circle. The condition reads as "unknown mode, or default on any
                // other kind".
                if (effect.Mode is not ("" or "full" or "ally" or "default") || effect.Mode == "default" && effect.Kind != "release_circle")
                    bad.Add(where + ": mode must be full or ally" + (effect.Kind == "release_circle" ? ", or default" : "") + ".");
                if (effect.Locked && effect.Kind != "join_circle")
                    bad.Add(where + ": only join_circle can lock someone in (release_circle unlocks them).");
                if (effect.Kind == "arrive" && effect.Handle.Length == 0)
                    bad.Add(where + ": arrive needs the handle of who arrives.");
                // When the effect names a handle, only its requirements are checked and the loop
                // moves on. None of the later checks (kind, who, at, text and so on) apply to it.
                if (effect.Handle.Length > 0)
                {
                    Conditions(bad, where, effect.Requires, roles, stats, pairs, hasTarget, false, hasActor);
                    continue;
                }
            }
            // An unknown kind stops the checks for this effect, including its requirements, so one
            // mistake gives one message.
            if (!EffectKinds.Contains(effect.Kind))
            {
                bad.Add($"{where}: effect kind \"{effect.Kind}\" isn't one of {string.Join(", ", EffectKinds)}.");
                continue;
            }
            // Only one of these who messages can be added. Target or both without a target is
            // still allowed for access effects that name a handle or circle, and for set_home with
            // a handle.
            if (!EffectWho.Contains(effect.Who))
                bad.Add(where + ": an effect's who must be actor, target, both, everyone or others.");
            else if (effect.Who is "target" or "both" && !hasTarget
                && !(AccessKinds.Contains(effect.Kind) && (effect.Handle.Length > 0 || effect.Circle.Length > 0))
                && !(effect.Kind == "set_home" && effect.Handle.Length > 0))
                bad.Add(where + ": an effect is on the " + (effect.Who == "both" ? "actor and the target" : "target") + ", but there's no target here (set the action's target).");
            else if (effect.Who == "actor" && !hasActor)
                bad.Add(where + ": an effect is on the actor, but there's no actor here.");
            // The second branch runs only when to is valid or empty.
            if (effect.To.Length > 0 && !Audiences.Contains(effect.To))
                bad.Add(where + ": an effect's to must be one of " + string.Join(", ", Audiences) + ".");
            else if (effect.To == "target" && !hasTarget || effect.To == "actor" && !hasActor)
                bad.Add(where + ": an effect is told to the " + effect.To + ", but there isn't one here.");
            // A stat that starts with "game." and is writable passes without KnownStat being
            // consulted; other stats must be known.
            if (effect.Kind is "add" or "set")
            {
                if (effect.Stat.StartsWith("game.") && !WritableGameStats.Contains(effect.Stat.Substring(5)))
                    bad.Add($"{where}: \"{effect.Stat}\" can only be read; the game stats a scenario can change are {string.Join(", ", WritableGameStats.Select(x => "game." + x))}.");
                else if (!KnownStat(effect.Stat, stats))
                    bad.Add($"{where}: an {effect.Kind} effect needs a stat (there is no stat \"{effect.Stat}\").");
            }
            // The three scale checks run independently, so one bad scale setup can add up to three
            // messages.
            if (effect.ScaleStat.Length > 0 && !KnownStat(effect.ScaleStat, stats))
                bad.Add(where + ": there is no stat \"" + effect.ScaleStat + "\" to scale by.");
            if (effect.ScaleStat.Length > 0 && !ConditionWho.Contains(effect.ScaleWho))
                bad.Add(where + ": scaleWho must be actor, target or self.");
            if (effect.ScaleStat.Length > 0 && (effect.ScaleWho == "target" && !hasTarget || effect.ScaleWho == "actor" && !hasActor))
                bad.Add(where + ": it scales by the " + effect.ScaleWho + ", but there isn't one here.");
            // Grouped as (add or set on a pair stat) or (scaling by a pair stat). A pair stat
            // needs a target, and it can't be changed on everyone or on others, since its value
            // sits between the actor and the target.
            if ((effect.Kind is "add" or "set") && pairs.Contains(effect.Stat) || pairs.Contains(effect.ScaleStat))
            {
                if (!hasTarget)
                    bad.Add(PairNeedsTwo(where, pairs.Contains(effect.Stat) ? effect.Stat : effect.ScaleStat));
                else if (effect.Who is "everyone" or "others" && pairs.Contains(effect.Stat))
                    bad.Add(where + ": the pair stat \"" + effect.Stat + "\" is between the actor and the target: change it on the actor, the target or both.");
            }
            if (effect.Kind == "win" && effect.Role.Length > 0 && !roles.Contains(effect.Role))
                bad.Add(where + ": win names a role whose team wins, but there is no role \"" + effect.Role + "\".");
            // Without a role, win must fall on a single side (actor, target or both), not on a
            // crowd.
            if (effect.Kind == "win" && effect.Role.Length == 0 && effect.Who is "everyone" or "others")
                bad.Add(where + ": win needs one winner: put it on the actor or the target, or give a role (its team wins).");
            if (effect.Kind == "set_role" && !roles.Contains(effect.Role))
                bad.Add(where + ": set_role needs a role (there is no role \"" + effect.Role + "\").");
            // Kinds that show or store words need non-empty text.
            if (effect.Kind is "tell" or "post" or "dm" or "event" or "trend" or "story" or "goal_objective" or "new_goal" or "set_bio"
                && effect.Text.Length == 0)
                bad.Add(where + ": a " + effect.Kind + " effect needs text.");
            if (effect.Kind == "move" && effect.At.Length == 0)
                bad.Add(where + ": a move effect needs at: where they go (one of the scenario's places, or home).");
            // When _spots is null, only an empty spot is reported, because the null-conditional
            // check yields null rather than false.
            if (effect.Kind == "set_spot" && (effect.Spot.Length == 0 || _spots?.Contains(effect.Spot) == false))
                bad.Add(where + ": set_spot needs spot: one of the scenario's spots (there is no spot \"" + effect.Spot + "\").");
            if (effect.Kind == "set_spot")
            {
                // The spot's locations must be ordinary places. Home, a person's place, or
                // anything whose SpotRef names a known spot is rejected, so a spot can't be placed
                // at another spot.
                string[] places = PlacesIn(effect.At);
                if (places == null || places.Length <= 0
                    || places.Any(p => p == "home" || IsPersonPlace(p) || (_spots?.Contains(SpotRef(p).Item1) ?? false)))
                    bad.Add(where + ": set_spot needs at: one of the scenario's places (or several, separated by commas, to go round in turn), where the spot is now.");
            }
            if (effect.Kind == "set_home" && (effect.At.Length == 0 || effect.At == "home"))
                bad.Add(where + ": set_home needs at: where they live from now on (one of the scenario's places, a map's id, a spot, or here: where they are).");
            if (AccessKinds.Contains(effect.Kind) && effect.At.Length == 0)
                bad.Add(where + ": an " + effect.Kind + " effect needs at: the place it opens or closes (one of the scenario's places).");
            if (effect.RespectLock && effect.Kind != "move")
                bad.Add(where + ": respectLock is for move effects.");
            if (effect.OneRoll && effect.Chance is 0 or 100)
                bad.Add(where + ": oneRoll is for an effect with a chance (1 to 99): one roll for everyone it's on.");
            // at is allowed only on these six kinds. For those kinds each place is passed to
            // PlaceProblem; for set_spot that means every place in its comma-separated list.
            if (effect.At.Length > 0 && effect.Kind is not ("move" or "event" or "set_spot" or "unlock" or "lock" or "set_home"))
                bad.Add(where + ": at is for move, event, set_spot, unlock, lock and set_home effects (where someone goes, where a scene happens, where a spot is now, the place opened or closed, or where someone lives).");
            else
            {
                foreach (string place in effect.Kind == "set_spot" ? PlacesIn(effect.At) : new[] { effect.At })
                {
                    // For set_home, the Here word and "home" are skipped here because they are not
                    // map places. "home" has already been reported above.
                    if (effect.Kind == "set_home" && (place == Here || place == "home")) continue;
                    PlaceProblem(bad, where, place, "a " + effect.Kind + " effect");
                }
            }
            if (effect.Kind == "pack_event" && effect.Event.Length == 0)
                bad.Add(where + ": pack_event needs the id of one of the setting pack's reserved night events (event).");
            // Scheduling fields apply only to scenes, so in, on and calendar are rejected on any
            // other kind.
            if ((effect.In > 0 || effect.On.Length > 0 || effect.Calendar.Length > 0) && effect.Kind is not ("event" or "pack_event"))
                bad.Add(where + ": in, on and calendar are for event and pack_event effects (scheduling a scene).");
            if (effect.On.Length > 0 && !DateOnly.TryParseExact(effect.On, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                bad.Add(where + ": on must be a date like 2009-08-05.");
            // Checked on every effect whatever its kind, so an empty calendarFor is reported too.
            if (effect.CalendarFor is not ("them" or "everyone"))
                bad.Add(where + ": calendarFor must be them or everyone.");
            if (effect.Music.Length > 0 && effect.Kind != "event")
                bad.Add(where + ": music is for event effects (what plays during the scene).");
            if ((effect.Missable || effect.Gather.Length > 0) && effect.Kind != "event")
                bad.Add(where + ": missable and gather are for event effects (the scene it sets up).");
            // Each gather entry must name an actor or target that exists in this context; other
            // entries get the role and team check. Plain handles pass without a check here.
            foreach (string who in effect.Gather.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (who == "actor" && !hasActor || who == "target" && !hasTarget)
                    bad.Add($"{where}: an event gathers the {who}'s circle, but there's no {who} here.");
                else
                    RoleOrTeamProblem(bad, where, "gathers", who, roles);
            }
            // For an event, settle must be one of the listed words and needs a goal. unseen needs
            // at, and each except entry gets the role and team check.
            if ((effect.Except.Count > 0 || effect.Settle.Length > 0 || effect.Unseen) && effect.Kind != "event")
                bad.Add(where + ": except, settle and unseen are for event effects (the scene it sets up).");
            else if (effect.Kind == "event")
            {
                if (effect.Settle is not ("" or "each" or "any" or "all"))
                    bad.Add(where + ": settle must be each (the success/failure rules run for each person in the scene), any (once: achieved if anyone achieved it) or all (once: achieved only if everyone did).");
                else if (effect.Settle.Length > 0 && effect.Goal.Length == 0)
                    bad.Add(where + ": settle is for an event with a goal (it says how the success/failure rules run).");
                if (effect.Unseen && effect.At.Length == 0)
                    bad.Add(where + ": unseen is for an event with at (a scene at a place that nobody else there sees).");
                foreach (string left in effect.Except)
                    RoleOrTeamProblem(bad, where, "leaves out", left, roles);
            }
            if ((effect.Choices.Count > 0 || effect.Rounds > 1) && effect.Kind != "event")
                bad.Add(where + ": choices and rounds are for event effects (the scene it sets up).");
            else if (effect.Kind == "event")
            {
                // The scene's shape is checked first. Then each choice's effects and conditions
                // are checked through the callbacks, as if an actor and a target both exist, which
                // calls back into Effects for nested events.
                bad.AddRange(SceneShapeProblems(where, effect.Choices, effect.Rounds, effect.Goal.Length > 0));
                ChoiceProblems(bad, where, effect.Choices,
                    (at, effects) => Effects(bad, at, effects, roles, stats, pairs, true, true, statuses),
                    (at, conditions) => Conditions(bad, at, conditions, roles, stats, pairs, true, true, true));
            }
            if (effect.Kind == "story_dates" && effect.Value is not (0 or 1))
                bad.Add(where + ": story_dates takes value 1 (the story may add dates to the calendar) or 0 (only the rules and the setting do).");
            // A dm needs an actor as its sender, so a rule without an actor can't use one.
            if (effect.Kind == "dm" && !hasActor)
                bad.Add(where + ": a dm needs a sender (the actor), so it can't be in a \"once\" trigger.");
            // Every effect that gets this far also has its own requirements checked.
            Conditions(bad, where, effect.Requires, roles, stats, pairs, hasTarget, true, hasActor);
        }
    }

    /// <summary>
    /// Adds someone to the run, or brings a known side character into play: a newcomer starts from each
    /// stat's initial value and gets a role if the run has started, and takes on the values of the stats
    /// they share.
    /// </summary>
    public static ScenarioPerson Join(ScenarioRun run, string id, string name, string handle, bool isPlayer, Random rng)
    {
        // A known id is never added twice. The name and handle are always refreshed, but a person
        // who is already in play keeps their player flag, role and stats.
        if (run.People.TryGetValue(id, out ScenarioPerson known))
        {
            known.Name = name;
            known.Handle = handle;
            // A side character brought into play becomes a full participant. They get a role only
            // if the run has started and they have none, and they then take on the shared values.
            if (known.Side)
            {
                known.Side = false;
                known.IsPlayer = isPlayer;
                if (run.Started && known.Role.Length == 0)
                    known.Role = PickRole(run, known, true);
                TakeShared(run, known);
            }
            return known;
        }
        // Pair stats have no entry in Stats. Each other stat starts at Initial clamped to [Min,
        // Max], so Initial 12 with Max 10 gives 10.
        var person = new ScenarioPerson { Id = id, Name = name, Handle = handle, IsPlayer = isPlayer };
        foreach (ScenarioStat stat in run.Spec.Stats.Where(s => !s.Pair))
            person.Stats[stat.Id] = Math.Clamp(stat.Initial, stat.Min, stat.Max);
        run.People[id] = person;
        // Before Start, no role is picked here; Start gives one to everyone still without a role.
        // The role is set before TakeShared because ShareGroup looks up the team through
        // run.RoleOf.
        if (run.Started)
            person.Role = PickRole(run, person, true);
        TakeShared(run, person);
        return person;
    }

    /// <summary>
    /// Adds a side character to the run, without a role.
    /// </summary>
    public static ScenarioPerson JoinSide(ScenarioRun run, string id, string name, string handle)
    {
        // An existing person only has their name and handle updated. Their side flag isn't
        // changed, so a participant already in play doesn't become a side character.
        if (run.People.TryGetValue(id, out ScenarioPerson known))
        {
            known.Name = name;
            known.Handle = handle;
            return known;
        }
        // Side characters get initial stats like anyone else, but no role. ShareGroup keeps each
        // of them in a team group of their own.
        var person = new ScenarioPerson { Id = id, Name = name, Handle = handle, Side = true };
        foreach (ScenarioStat stat in run.Spec.Stats.Where(s => !s.Pair))
            person.Stats[stat.Id] = Math.Clamp(stat.Initial, stat.Min, stat.Max);
        run.People[id] = person;
        TakeShared(run, person);
        return person;
    }

    /// <summary>
    /// Whether the spec's availability lets this person take part today (on weekday and date); someone with
    /// no availability listed is always around.
    /// </summary>
    public static bool AroundToday(ScenarioRun run, ScenarioPerson p, IScenarioWorld world = null)
    {
        // Availability entries are matched by resolving each entry's handle through the world,
        // cleaning it, and comparing it without regard to case.
        world ??= Nowhere;
        List<ScenarioAvailability> theirs = run.Spec.Availability
            .Where(a => string.Equals(CleanHandle(world.Handle(a.Handle)), p.Handle, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Someone with no entries is always around.
        if (theirs.Count == 0) return true;
        // A weekday or date of 0 means the world doesn't know it, and an unknown value doesn't
        // exclude anyone.
        int weekday = world.Read("", "weekday", null);
        int date = world.Read("", "date", null);
        // One matching entry is enough. An empty weekday list allows any weekday, and the From and
        // To bounds are inclusive and optional.
        return theirs.Any(a => (a.Weekdays.Count == 0 || weekday == 0 || a.Weekdays.Contains(weekday))
            && (date == 0 || (a.From.Length == 0 || date >= DateNumber(a.From)) && (a.To.Length == 0 || date <= DateNumber(a.To))));
    }

    /// <summary>
    /// Whether the spec lists the handle among its side characters.
    /// </summary>
    public static bool ListsSide(ScenarioSpec spec, string handle, IScenarioWorld world = null) =>
        spec.SideCharacters.Any(h => string.Equals(CleanHandle((world ?? Nowhere).Handle(h)), handle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Starts the run: everyone in play without a role gets one, in random order. False when it had already started.
    /// </summary>
    public static bool Start(ScenarioRun run, Random rng)
    {
        // Starting twice has no effect. Started is set before roles are picked, matching the state
        // Join sees after the start.
        if (run.Started) return false;
        run.Started = true;
        // Side characters and people who already have a role are skipped. Sorting by a random key
        // gives the rest a random order, and ToList fixes that order before roles are assigned.
        foreach (ScenarioPerson person in run.People.Values.Where(p => p.Role.Length == 0 && !p.Side).OrderBy(_ => rng.Next()).ToList())
            person.Role = PickRole(run, person, false);
        // Shared values are aligned and KeepPrevious runs only after every role exists, because
        // team share groups depend on roles.
        AlignShared(run);
        KeepPrevious(run, null, null, true);
        return true;
    }

    /// <summary>
    /// The group whose members hold one value of a shared stat: everyone, a team, or a side character on their own.
    /// Null when the stat isn't shared.
    /// </summary>
    public static string ShareGroup(ScenarioRun run, ScenarioStat stat, ScenarioPerson p)
    {
        // Pair stats are never shared. Any Shared value other than everyone or team gives null.
        if (stat.Pair) return null;
        // A side character's team group holds only themselves ("side:" plus their id), so they
        // share a team stat with nobody.
        return stat.Shared switch
        {
            "everyone" => "*",
            "team" when !p.Side => "team:" + ScenarioRun.TeamOf(run.RoleOf(p.Id)),
            "team" => "side:" + p.Id,
            _ => null,
        };
    }

    /// <summary>
    /// Everyone else in the person's share group for the stat.
    /// </summary>
    public static IEnumerable<ScenarioPerson> Sharers(ScenarioRun run, ScenarioStat stat, ScenarioPerson p)
    {
        // Two people share a value when their group strings are equal. The person themselves is
        // left out of the result.
        string group = ShareGroup(run, stat, p);
        if (group == null) return Enumerable.Empty<ScenarioPerson>();
        return run.People.Values.Where(x => x != p && ShareGroup(run, stat, x) == group);
    }

    /// <summary>
    /// Gives the person the current values of the stats they share, preferring a sharer still in the game.
    /// </summary>
    public static void TakeShared(ScenarioRun run, ScenarioPerson p)
    {
        // Before the start, team groups can't be worked out yet because roles aren't set. So when
        // any stat is team-shared, only the values shared by everyone are copied.
        if (!run.Started && run.Spec.Stats.Any(s => s.Shared == "team"))
        {
            TakeEveryones(run, p);
            return;
        }
        foreach (ScenarioStat stat in run.Spec.Stats.Where(s => s.Shared.Length > 0 && !s.Pair))
        {
            // Ordering by Out before taking the first puts a sharer still in play ahead of one who
            // is out. OrderBy is stable, so among equals the enumeration order of run.People
            // decides. With no sharer, the person keeps their own value.
            ScenarioPerson sharer = Sharers(run, stat, p).OrderBy(x => x.Out).FirstOrDefault();
            if (sharer != null)
                p.Stats[stat.Id] = sharer.Stat(stat.Id);
        }
    }

    /// <summary>
    /// Copies only stats shared by everyone, from the first sharer in enumeration order, without
    /// preferring anyone by Out.
    /// </summary>
    private static void TakeEveryones(ScenarioRun run, ScenarioPerson p)
    {
        foreach (ScenarioStat stat in run.Spec.Stats.Where(s => s.Shared == "everyone" && !s.Pair))
        {
            ScenarioPerson sharer = Sharers(run, stat, p).FirstOrDefault();
            if (sharer != null)
                p.Stats[stat.Id] = sharer.Stat(stat.Id);
        }
    }
}
