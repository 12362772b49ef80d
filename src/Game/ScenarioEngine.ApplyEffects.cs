/*
 * Carries out scenario effects and triggered rules against one run. Apply is the dispatcher: it
 * picks people from an effect's "who", keeps those that pass its conditions through Holds, rolls
 * its chance, and then either changes run state directly (stats, pair values, roles, eliminations,
 * spots, known roles) or hands a ScenarioCommand to world.Do. A stat that rises goes through
 * Reached, which can fire further "reached" triggers via ApplyCounted and ApplyRule, with a depth
 * counter bounding that nesting. Messages are sent through Say, with the listeners chosen by
 * Audience and DefaultTo.
 */
using System.Globalization;

namespace Brinobex.Game;

public static partial class ScenarioEngine
{
    private sealed partial class Ctx
    {
        /// <summary>Applies a trigger, counting its use against the run or the actor when the trigger has a total.</summary>
        private void ApplyCounted(ScenarioTrigger t, ScenarioPerson? actor, ScenarioPerson? target)
        {
            // Only a trigger with a positive Total records a use; with zero or a negative total it
            // is applied without any count.
            if (t.Total > 0)
            {
                // The key is the trigger's position in the spec's list, so a trigger that is not
                // in that list is counted under "-1".
                var key = RuleKey(t);
                // With no actor the use counts against the whole run; otherwise it counts on the
                // actor under "rule:" plus the index, e.g. "rule:3". GetValueOrDefault starts a
                // first use at 0, so the value stored is 1.
                if (actor is null) run.RuleRuns[key] = run.RuleRuns.GetValueOrDefault(key) + 1;
                else actor.Uses["rule:" + key] = actor.Uses.GetValueOrDefault("rule:" + key) + 1;
            }
            // The use is recorded before the effects run, so anything these effects trigger that
            // reads the count already sees this use.
            ApplyRule(t.Effects, actor, target);
        }

        /// <summary>A trigger's index in the spec, the identity its uses are counted under.</summary>
        private string RuleKey(ScenarioTrigger t) => run.Spec.Triggers.IndexOf(t)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// A missing actor or target gives no one. "both" drops nulls and duplicates, so an actor
        /// who is also the target is taken once. An unrecognised word falls through to every living
        /// person.
        /// </summary>
        private IEnumerable<ScenarioPerson> Subjects(string who, ScenarioPerson? actor, ScenarioPerson? target) => who switch
        {
            "actor" => actor is not null ? new[] { actor } : [],
            "target" => target is not null ? new[] { target } : [],
            "both" => new[] { actor, target }.OfType<ScenarioPerson>().Distinct().ToArray(),
            "others" => run.Living.Where(p => p != actor).ToList(),
            _ => run.Living.ToList()
        };

        /// <summary>
        /// This is the audience used when an effect's To is empty. Eliminations and leaving are
        /// announced to everyone, role reveals and tells go to the actor, and every other kind is
        /// told to no one.
        /// </summary>
        private static string DefaultTo(string kind) => kind switch
        {
            "eliminate" or "leave" => "everyone",
            "reveal_role" or "tell" => "actor",
            _ => "none"
        };

        /// <summary>
        /// Null stands for a public message and an empty list for no listeners, and callers treat
        /// the two differently. Any unrecognised word, "none" included, yields the empty list.
        /// </summary>
        private static List<string>? Audience(string to, ScenarioPerson? actor, ScenarioPerson? target, ScenarioPerson self) => to switch
        {
            "everyone" => null,
            "actor" => actor is not null ? [actor.Id] : [],
            "target" => target is not null ? [target.Id] : [],
            "self" => [self.Id],
            _ => []
        };

        /// <summary>
        /// The result is the effect's Value, plus ScalePercent percent of a stat read from a chosen
        /// person before this effect changes anything.
        /// </summary>
        private int Amount(ScenarioEffect e, ScenarioPerson? actor, ScenarioPerson? target, ScenarioPerson self)
        {
            // The sum is kept in a long so the stat times the percent cannot overflow int. For
            // example, Value 5 with 50 percent of a stat of 30 gives 5 + 30*50/100 = 20. Integer
            // division truncates, so 50 percent of 3 adds only 1.
            long amount = e.Value;
            // "Scales" with a stat: their own, the actor's, or the target's — percent of it,
            // measured before this effect lands.
            if (e.ScaleStat.Length > 0 && e.ScalePercent != 0)
            {
                // Any ScaleWho other than "actor" or "target" scales from the person being
                // affected. When the chosen person is null, only the plain Value is used.
                var basis = e.ScaleWho switch { "actor" => actor, "target" => target, _ => self };
                if (basis is not null)
                    amount += (long)ScenarioEngine.Value(run, world, basis, e.ScaleStat, OtherFor(basis, actor, target)?.Id)
                        * e.ScalePercent / 100;
            }
            // Clamping to ±1,000,000,000 keeps the narrowing cast to int in range.
            return (int)Math.Clamp(amount, -1_000_000_000L, 1_000_000_000L);
        }

        /// <summary>
        /// The actor's counterpart is the target, and anyone else's counterpart is the actor. For
        /// an actor with no target the result is null.
        /// </summary>
        private static ScenarioPerson? OtherFor(ScenarioPerson p, ScenarioPerson? actor, ScenarioPerson? target) =>
            p == actor ? target : actor;

        /// <summary>Applies one effect against this run.</summary>
        public void ApplyEffect(ScenarioEffect e, ScenarioPerson? actor, ScenarioPerson? target) => Apply(e, actor, target);

        /// <summary>
        /// Ending the run stops the rest of a rule only when WinEndsRule is set.
        /// </summary>
        private void ApplyRule(List<ScenarioEffect> effects, ScenarioPerson? actor, ScenarioPerson? target)
        {
            // The state is taken before the loop, so a rule that starts on an already finished run
            // still runs all of its effects.
            var wasOver = run.Over;
            foreach (var e in effects)
            {
                // The check comes before each effect, so the effect that ended the run has fully
                // completed before the break.
                if (!wasOver && run.Over && run.WinEndsRule) break;
                Apply(e, actor, target);
            }
        }

        /// <summary>Runs the rules a stat's rise crosses a line of, for one person.</summary>
        private void Reached(ScenarioStat stat, ScenarioPerson who, ScenarioPerson? toward, int before, int after)
        {
            // Only rises fire triggers, and people marked Side are skipped. Once more than eight
            // reaching passes are already nested, further crossings are ignored, which bounds
            // chains where a trigger raises a stat that fires another trigger.
            if (after <= before || who.Side || _reaching > 8) return;
            _reaching++;
            // The finally block restores the depth counter even if a nested rule throws.
            try
            {
                foreach (var t in run.Spec.Triggers.Where(t => t.When == "reached" && t.Stat == stat.Id
                             && before < t.Value && after >= t.Value).OrderBy(t => t.Priority).ToList())
                {
                    // The loop stops once a win ends the run.
                    if (run.Over) break;
                    // Each trigger is re-checked at the moment it runs. A person knocked out by an
                    // earlier trigger, a trigger already spent for them, or failed conditions all
                    // skip it. The person is both actor and self, with the other pair member as
                    // target.
                    if (!who.Out && !Spent(t, who) && Holds(t.Requires, who, toward, who))
                        ApplyCounted(t, who, toward);
                }
            }
            finally { _reaching--; }
        }

        /// <summary>
        /// Every command carries the effect's Title rendered for actor and target, together with
        /// the effect's Write flag.
        /// </summary>
        private ScenarioCommand Command(string kind, ScenarioEffect e, ScenarioPerson? actor, ScenarioPerson? target,
            List<string> subjects, string text, int value = 0, string key = "") =>
            new(kind, actor?.Id, subjects, target?.Id, Render(e.Title, actor, target, null), text, value, key, e.Write);

        /// <summary>A gather list with actor and target turned into ids; <c>role:</c>, <c>team:</c>,
        /// players and them stay as they are, and anything else is marked as a tag with <c>@</c>.</summary>
        private static string GatherOwner(string gather, ScenarioPerson? actor, ScenarioPerson? target) =>
            string.Join(",", (gather ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => x switch
                {
                    "actor" => actor is null ? "" : "id:" + actor.Id,
                    "target" => target is null ? "" : "id:" + target.Id,
                    "players" or "them" => x,
                    var g when g.StartsWith("role:") || g.StartsWith("team:") => g,
                    var g => "@" + g.TrimStart('@')
                })
                .Where(x => x.Length > 0));

        /// <summary>The command a circle effect carries, with the circle it names.</summary>
        private ScenarioCommand CircleCommand(ScenarioEffect e, ScenarioPerson? actor, ScenarioPerson? target,
            ScenarioPerson? who)
        {
            // An actor or target circle that is missing becomes an empty handle. An unnamed
            // join_circle joins the actor's circle when the actor is someone other than the
            // joiner, and joins "players" otherwise. Any other name is marked as a tag with "@".
            var handle = e.Circle switch
            {
                "actor" => actor is null ? "" : "id:" + actor.Id,
                "target" => target is null ? "" : "id:" + target.Id,
                "players" => "players",
                "" when e.Kind == "join_circle" => actor is not null && actor != who ? "id:" + actor.Id : "players",
                "" => "",
                var h => "@" + h
            };
            // When no person is given, the subject list is empty, which is the whole-effect form.
            // The effect's Handle travels as the key.
            return new ScenarioCommand(e.Kind, actor?.Id, who is not null ? [who.Id] : [], target?.Id, "", handle, 0, e.Handle, false)
            {
                Mode = e.Mode,
                Locked = e.Locked
            };
        }

        /// <summary>
        /// The order of the branches matters: circle and set_home effects that carry a handle are
        /// handled first, then access kinds, then pack events, and only the rest reach the
        /// per-person loop.
        /// </summary>
        private void Apply(ScenarioEffect e, ScenarioPerson? actor, ScenarioPerson? target)
        {
            // A circle effect with a handle is one command for the whole effect.
            if (CircleKinds.Contains(e.Kind) && e.Handle.Length > 0)
            {
                // A Chance of zero or less, or of 100 or more, always passes. Otherwise
                // rng.Next(100) < Chance applies, so Chance 30 passes on rolls 0 to 29. Conditions
                // are checked once, with no self.
                if (Holds(e.Requires, actor, target, null)
                    && (e.Chance <= 0 || e.Chance >= 100 || rng.Next(100) < e.Chance))
                    world.Do(CircleCommand(e, actor, target, null));
                return;
            }
            // A home with a handle is likewise one command for the whole effect.
            if (e.Kind == "set_home" && e.Handle.Length > 0)
            {
                // PlaceFor gets no self here, so a place without an explicit person is resolved
                // from the target, then the actor.
                if (Holds(e.Requires, actor, target, null)
                    && (e.Chance <= 0 || e.Chance >= 100 || rng.Next(100) < e.Chance))
                    world.Do(Command("set_home", e, actor, target, [], Render(e.Text, actor, target, null)) with
                    {
                        At = PlaceFor(e.At, actor, target, null),
                        Title = e.Handle
                    });
                return;
            }
            if (AccessKinds.Contains(e.Kind))
            {
                // "everyone" counts only when no circle or handle is named. It sends no subject
                // ids, uses the text "everyone", and checks conditions once without a self.
                var everyone = e.Who == "everyone" && e.Circle.Length == 0 && e.Handle.Length == 0;
                var subj = everyone ? new List<ScenarioPerson>()
                    : Subjects(e.Who, actor, target).Where(p => !p.Out && Holds(e.Requires, actor, target, p)).ToList();
                // Otherwise the effect is dropped when nobody matches, unless a circle or handle
                // can still carry the command.
                if (everyone ? !Holds(e.Requires, actor, target, null)
                    : subj.Count == 0 && e.Circle.Length == 0 && e.Handle.Length == 0) return;
                // There is a single chance roll for the whole command, not one per person.
                if (e.Chance > 0 && e.Chance < 100 && rng.Next(100) >= e.Chance) return;
                // The place is resolved for the first matching subject, or with no self when there
                // are none.
                world.Do(Command(e.Kind, e, actor, target, [.. subj.Select(p => p.Id)], everyone ? "everyone" : "",
                    0, PlaceFor(e.At, actor, target, subj.FirstOrDefault())) with
                {
                    Gather = GatherOwner(e.Circle, actor, target),
                    Title = e.Handle
                });
                return;
            }
            if (e.Kind == "pack_event")
            {
                var chosen = Subjects(e.Who, actor, target).ToList();
                var subj = chosen.Where(p => !p.Out && Holds(e.Requires, actor, target, p)).ToList();
                // When "who" named people, at least one of them must be in and pass. When it named
                // no one, for example "actor" with no actor, the conditions are checked once and
                // the command goes out with no subjects.
                if (chosen.Count > 0 ? subj.Count == 0 : !Holds(e.Requires, actor, target, null)) return;
                if (e.Chance > 0 && e.Chance < 100 && rng.Next(100) >= e.Chance) return;
                world.Do(Command("pack_event", e, actor, target, [.. subj.Select(p => p.Id)], "", 0, e.Event) with
                {
                    Delay = e.In,
                    On = e.On,
                    Calendar = e.Calendar,
                    CalendarEveryone = e.CalendarFor == "everyone",
                    Icon = e.Icon
                });
                return;
            }
            // This is null when the effect names no defined stat. "game." stats are still handled
            // below without one.
            var stat = run.Spec.Stats.FirstOrDefault(s => s.Id == e.Stat);
            var events = new List<ScenarioPerson>();
            // Conditions are evaluated once for everyone before any stat changes, so an earlier
            // person's change cannot alter who else matches.
            var picked = Subjects(e.Who, actor, target).ToList();
            // The matching people are worked out before any of them has the stat changed, so one
            // person's change does not alter who else matches.
            var matched = picked.Where(w => Holds(e.Requires, actor, target, w)).ToHashSet();
            // Each person rolls for the chance, unless the effect rolls once for all of them.
            bool? pack = e.OneRoll && e.Chance is > 0 and < 100 ? rng.Next(100) < e.Chance : null;
            // Stat share groups already changed by this effect are tracked so each group changes
            // once.
            var shared = new HashSet<string>();
            foreach (var who in picked)
            {
                // People who are out are skipped, except for reveal_role, tell, story and win.
                if (who.Out && e.Kind is not ("reveal_role" or "tell" or "story" or "win")) continue;
                if (!matched.Contains(who)) continue;
                if (!(pack ?? (e.Chance is <= 0 or >= 100 || rng.Next(100) < e.Chance))) continue;

                // This holds the default message template, used when the effect has no text of its
                // own.
                string? out_ = null;
                // The text is rendered before any stat change in this iteration.
                var val = Render(e.Text, actor, target, who, stat);
                switch (e.Kind)
                {
                    case "add" or "set":
                        // A pair stat is stored per ordered pair under "stat>otherId", e.g.
                        // "trust>p2". It is skipped when there is no counterpart or the
                        // counterpart is the person themself.
                        if (stat is { Pair: true })
                        {
                            var other = OtherFor(who, actor, target);
                            if (other is null || other == who) continue;
                            var next = e.Kind == "add"
                                ? PairValue(stat, who, other.Id) + Amount(e, actor, target, who) : Amount(e, actor, target, who);
                            var before = PairValue(stat, who, other.Id);
                            // The new value is clamped to the stat's range, and Reached compares
                            // the old and new pair values toward the counterpart.
                            who.Pairs[stat.Id + ">" + other.Id] = Math.Clamp(next, stat.Min, stat.Max);
                            Reached(stat, who, other, before, PairValue(stat, who, other.Id));
                            break;
                        }
                        // A "game." stat is passed to the world as game_add or game_set, keyed by
                        // the name after the prefix, e.g. "game.rounds" gives "rounds".
                        if (e.Stat.StartsWith("game."))
                        {
                            world.Do(Command(e.Kind == "add" ? "game_add" : "game_set", e, actor, target,
                                [who.Id], "", Amount(e, actor, target, who), e.Stat[5..]));
                            break;
                        }
                        if (stat is null) continue;
                        var shareGroup = ShareGroup(run, stat, who);
                        // Once someone in a share group has changed, later members of that group
                        // are skipped, and their values come from the copy below.
                        if (shareGroup is not null && !shared.Add(shareGroup)) continue;
                        var current = who.Stat(stat.Id);
                        // "set" starts from 0. For example, current 8 with "add" 5 and a Max of 10
                        // stores 10, and Reached then sees 8 to 10.
                        who.Stats[stat.Id] = Math.Clamp((e.Kind == "add" ? current : 0) + Amount(e, actor, target, who),
                            stat.Min, stat.Max);
                        foreach (var twin in Sharers(run, stat, who)) twin.Stats[stat.Id] = who.Stat(stat.Id);
                        Reached(stat, who, null, current, who.Stat(stat.Id));
                        break;
                    case "set_role":
                        // A role id not defined in the spec is ignored for that person.
                        if (!run.Spec.Roles.Any(r => r.Id == e.Role)) continue;
                        who.Role = e.Role;
                        TakeShared(run, who);
                        break;
                    case "eliminate" or "leave":
                        // Elimination marks the person out and records the day and a reason.
                        // "leave" also sends a leave command. The message is then handled after
                        // the switch.
                        who.Out = true;
                        who.OutDay = day;
                        out_ = e.Kind == "leave" ? "{who} has left." : "{who} is out.";
                        who.OutReason = Render(e.Text.Length > 0 ? e.Text : out_, actor, target, who, stat);
                        o.Eliminated.Add(who.Id);
                        if (e.Kind == "leave")
                            world.Do(Command("leave", e, actor, target, [who.Id], who.OutReason));
                        break;
                    case "win":
                        // Only the first win counts. The return also stops the remaining picked
                        // people, so the first person to pass is the winner.
                        if (run.Over) return;
                        // When a role is named, it must be defined in the spec, and its team wins
                        // instead of the person.
                        var team = e.Role.Length > 0 ? ScenarioRun.TeamOf(run.Spec.Roles.First(r => r.Id == e.Role)) : null;
                        var winner = team is null ? who.Id : "team:" + team;
                        var name = team is null ? who.Name : TeamName(run.Spec, team);
                        Declare(winner, name, e.Text.Length > 0 ? val.Replace("{winner}", name) : null, e.Icon);
                        return;
                    case "reveal_role":
                        out_ = "{who} is the {role}.";
                        break;
                    // set_spot moves a spot to the place after its current one in the listed
                    // places and wraps around. With places a, b, c and a current place of c, the
                    // next is a. A current place not in the list gives index -1 + 1, which is the
                    // first place.
                    case "set_spot":
                    {
                        var places = PlacesIn(e.At);
                        if (places.Length == 0) return;
                        var def = run.Spec.Spots.FirstOrDefault(x => x.Id == e.Spot);
                        if (def is { PerPerson: true })
                        {
                            run.Spots[ScenarioRun.SpotKey(e.Spot, who.Id)] =
                                places[(Array.IndexOf(places, run.PlaceNow(e.Spot, who.Id)) + 1) % places.Length];
                            // A per-person spot advances for each person, while a shared spot
                            // advances once and the whole effect ends.
                            continue;
                        }
                        run.Spots[e.Spot] = places[(Array.IndexOf(places, run.PlaceNow(e.Spot, null)) + 1) % places.Length];
                        return;
                    }
                    // Event subjects are collected here and sent as one command after the loop.
                    case "event":
                        events.Add(who);
                        continue;
                    case "new_goal" or "lock_bio" or "trend" or "story" or "story_dates" or "post" or "dm" or "goal_objective"
                        or "complete_goal" or "set_bio" or "unlock_bio":
                        if (e.Kind == "dm" && (actor is null || actor == who)) continue;
                        world.Do(Command(e.Kind, e, actor, target, [who.Id], val, Amount(e, actor, target, who)));
                        // A story is also announced as a message, with a newspaper icon when the
                        // effect has none.
                        if (e.Kind == "story") Say((e.Icon.Length > 0 ? e.Icon : "📰") + " " + val);
                        // These kinds go only to the first person who passes, and the rest of the
                        // effect stops.
                        if (e.Kind is "trend" or "story" or "story_dates") return;
                        continue;
                    // Moves, homes, goal progress and circle kinds skip the message step below.
                    case "move":
                        world.Do(Command("move", e, actor, target, [who.Id], val) with
                        {
                            At = PlaceFor(e.At, actor, target, who),
                            RespectLock = e.RespectLock
                        });
                        continue;
                    case "set_home":
                        world.Do(Command("set_home", e, actor, target, [who.Id], val) with
                        {
                            At = PlaceFor(e.At, actor, target, who)
                        });
                        continue;
                    case "goal_progress":
                        world.Do(Command(e.Kind, e, actor, target, [who.Id], val, Amount(e, actor, target, who)));
                        continue;
                    case "make_full" or "make_ally" or "join_circle" or "release_circle" or "leave_circle" or "arrive":
                        world.Do(CircleCommand(e, actor, target, who));
                        continue;
                    case "give_status" or "remove_status":
                        var status = run.Spec.Statuses.FirstOrDefault(s => s.Id == e.Status);
                        // A status limited to some handles is only given to those people.
                        if (e.Kind == "give_status" && status is { Only.Count: > 0 }
                            && !status.Only.Any(h => string.Equals(
                                ScenarioEngine.CleanHandle(world.Handle(h)), who.Handle, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        // The status's own text is preferred over the rendered effect text. With
                        // neither, nothing is sent.
                        var text = status?.Text ?? val;
                        if (text.Length == 0) continue;
                        // The value is 1 for a status that fades and 0 otherwise.
                        world.Do(Command(e.Kind, e, actor, target, [who.Id], text, status?.Fades == true ? 1 : 0, status?.Id ?? "") with
                        {
                            Icon = e.Icon.Length > 0 ? e.Icon : status?.Icon ?? ""
                        });
                        // A status change is announced only when the effect names an audience.
                        if (e.To.Length <= 0) continue;
                        break;
                    case "tell":
                        break;
                    default:
                        continue;
                }

                // The effect's To wins, and the kind's default is used otherwise.
                var audience = Audience(e.To.Length > 0 ? e.To : DefaultTo(e.Kind), actor, target, who);
                // A public reveal adds the person to the public roles. Otherwise each listener
                // learns the role, and ids with no person in the run are ignored.
                if (e.Kind == "reveal_role")
                {
                    if (audience is null) run.PublicRoles.Add(who.Id);
                    else foreach (var id in audience) if (run.People.TryGetValue(id, out var p)) p.KnowsRoleOf.Add(who.Id);
                }
                // For add and set the text is rendered again after the stat change, whereas val
                // was rendered before it. Without text, the default template is used, if there is
                // one.
                var sheet = e.Text.Length > 0
                    ? e.Kind is "add" or "set" ? Render(e.Text, actor, target, who, stat) : val
                    : out_ is not null ? Render(out_, actor, target, who, stat) : null;
                // Nothing is said when there is no text or when the audience is the empty list.
                if (sheet is not null && (audience is null || audience.Count > 0)) Say(Iconed(e, sheet), audience);
            }
            if (events.Count > 0)
            {
                // One event for everyone picked, rendered for the first of them.
                var who = events[0];
                // Per-person placeholders in the event's text, goal, calendar and notes all come
                // from the first person picked.
                world.Do(Command("event", e, actor, target, [.. events.Select(p => p.Id)], Render(e.Text, actor, target, who, stat), 0, e.Handle) with
                {
                    Goal = Render(e.Goal, actor, target, who, stat),
                    EventName = e.Title,
                    Delay = e.In,
                    On = e.On,
                    Calendar = Render(e.Calendar, actor, target, who, stat),
                    CalendarEveryone = e.CalendarFor == "everyone",
                    Music = e.Music,
                    Notes = Render(e.Notes, actor, target, who, stat),
                    Icon = e.Icon,
                    Choices = e.Choices,
                    Rounds = e.Rounds,
                    Difficulty = e.Difficulty,
                    At = PlaceFor(e.At, actor, target, who),
                    Missable = e.Missable,
                    Gather = GatherOwner(e.Gather, actor, target),
                    Except = [.. e.Except],
                    Settle = e.Settle,
                    Unseen = e.Unseen
                });
            }
        }

        /// <summary>
        /// Every condition must hold, so an empty list holds.
        /// </summary>
        public bool Holds(List<ScenarioCondition> conditions, ScenarioPerson? actor, ScenarioPerson? target, ScenarioPerson? self)
        {
            foreach (var c in conditions)
            {
                // A wording condition needs the post to contain that wording.
                if (c.Text.Length > 0 && !(PostText?.Contains(c.Text, StringComparison.OrdinalIgnoreCase) ?? false))
                    return false;
                // A periodic condition holds only on its day.
                if (Period(c) > 0 && !OnItsDay(c, world.Read("", "day", null), world.Read("", "date", null))) return false;
                // With "anyone", one passing living person is enough. For any other everyone-style
                // condition, a single passer fails it.
                if (AboutEveryone(c))
                {
                    // "anyone" needs one living person to pass; otherwise none may.
                    if (run.Living.Any(p => Passes(c, p, actor, target)) == (c.Who == "anyone")) continue;
                    return false;
                }
                // After the wording and day checks, a condition about no one in particular is
                // satisfied.
                if (!AboutSomeone(c, true)) continue;
                // Any Who other than "target" or "self" tests the actor.
                var subject = c.Who switch
                {
                    "target" => target,
                    "self" => self,
                    _ => actor
                };
                if (subject is null)
                {
                    // With no one to test, only a condition on the day itself can hold.
                    if (JustTheDay(c) && (c.Stat.Length == 0 || Compare(world.Read("", c.Stat[5..], null), c.Op, c.Value))) continue;
                    return false;
                }
                if (!Passes(c, subject, actor, target)) return false;
            }
            return true;
        }

        /// <summary>The spots a position list names for one person, as the command carries them.</summary>
        private string WhereIn(string at, ScenarioPerson p, ScenarioPerson? actor, ScenarioPerson? target) =>
            string.Join(",", ScenarioEngine.PlacesIn(at).Select(x =>
                x is "actor" or "target" ? (x == "actor" ? actor : target) is not { } ap ? "!"
                    : ap.Id == p.Id ? "*" : "@" + ap.Id
                    : PlaceFor(x, actor, target, p)));

        private string PlaceFor(string at, ScenarioPerson? actor, ScenarioPerson? target, ScenarioPerson? self)
        {
            // The spot reference names whose place to use. When it names no one, the target is
            // used, then the actor, then self.
            var (_, who) = ScenarioEngine.SpotRef(at);
            var basis = who switch
            {
                "actor" => actor,
                "target" => target,
                "self" => self,
                _ => target ?? actor ?? self
            };
            // With no person found, the place is looked up with a null id.
            return run.PlaceNow(at, basis?.Id);
        }
    }
}
