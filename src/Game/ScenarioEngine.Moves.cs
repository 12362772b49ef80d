using System.Text.Json.Nodes;

namespace Brinobex.Game
{
    public static partial class ScenarioEngine
    {
        // Checks a list of conditions against the spec's roles, stats and
        // spots, and returns the problems found.
        public static List<string> ValidateConditions(ScenarioSpec s, List<ScenarioCondition> conditions, string where, bool hasActor, bool hasTarget)
        {
            // The renames apply only while the conditions are normalized. The finally clears the
            // static field, so a throw cannot leave it set for a later call.
            _renames = RenamesOf(s.Progression, s.Stats.Select(x => x.Id).ToHashSet());
            try { NormalizeConditions(conditions); } finally { _renames = null; }

            var problems = new List<string>();
            // Conditions reads these static fields. They are filled here and cleared in the
            // finally below, even when validation throws.
            _places = null;
            _spots = s.Spots.Select(x => x.Id).ToHashSet();
            try
            {
            Conditions(problems, where, conditions,
                roles: s.Roles.Select(r => r.Id).ToHashSet(),
                stats: s.Stats.Select(x => x.Id).ToHashSet(),
                pairs: s.Stats.Where(x => x.Pair).Select(x => x.Id).ToHashSet(),
                hasTarget: hasTarget, hasActor: hasActor, hasSelf: hasActor);
            }
            finally { _places = null; _spots = null; }
            return problems;
        }

        // Checks a list of effects written outside the spec (a setting pack's) against the spec's
        // roles, stats, statuses and spots, and returns the problems found. The effects are
        // normalized in place first, so pass your own copies.
        public static List<string> ValidateEffects(ScenarioSpec s, List<ScenarioEffect> effects, string where, bool hasActor, bool hasTarget)
        {
            // As in ValidateConditions, the renames and per-person spots hold only while the
            // effects are normalized.
            _renames = RenamesOf(s.Progression, s.Stats.Select(x => x.Id).ToHashSet());
            _personSpots = PersonSpotsOf(s);
            try { NormalizeEffects(effects); } finally { _renames = null; _personSpots = null; }

            var problems = new List<string>();
            // Places are the world's here, not only the spec's, so they aren't checked.
            _places = null;
            _spots = s.Spots.Select(x => x.Id).ToHashSet();
            _teams = s.Roles.Select(r => ScenarioRun.TeamOf(r)).ToHashSet();
            _personSpots = PersonSpotsOf(s);
            try
            {
            Effects(problems, where, effects,
                roles: s.Roles.Select(r => r.Id).ToHashSet(),
                stats: s.Stats.Select(x => x.Id).ToHashSet(),
                pairs: s.Stats.Where(x => x.Pair).Select(x => x.Id).ToHashSet(),
                hasTarget: hasTarget, hasActor: hasActor,
                statuses: s.Statuses.Select(x => x.Id).ToHashSet());
            }
            finally { _places = null; _spots = null; _teams = null; _personSpots = null; }
            return problems;
        }

        // The sidebar entry for the scenarios: one run's own icon and label,
        // one shared entry once there are two or more.
        public static (string icon, string label) MenuEntry(IReadOnlyList<ScenarioRun> runs) => runs.Count switch
        {
            0 => ("", ""),
            1 => (runs[0].Spec.MenuIcon.Length > 0 ? runs[0].Spec.MenuIcon : "🎭",
                  runs[0].Spec.MenuLabel.Length > 0 ? runs[0].Spec.MenuLabel : runs[0].Spec.Name),
            _ => ("🎭", "Scenarios")
        };

        // Where an action happens. An action aimed at no one is placed
        // nowhere; one that has not chosen its spot goes on the profile.
        public static bool PlacedOn(ScenarioAction a, string place) => a.Target != "none"
            && (a.Place.Count > 0 ? a.Place.Contains(place) : place == "profile");

        public static void AlignShared(ScenarioRun run)
        {
            // Pair stats are left out. Only stats with a Shared setting are aligned.
            foreach (var stat in run.Spec.Stats.Where(s => s.Shared.Length > 0 && !s.Pair))
            {
                var start = Math.Clamp(stat.Initial, stat.Min, stat.Max);
                // People are grouped by ShareGroup, so each group settles on its own value.
                foreach (var group in run.People.Values.GroupBy(p => ShareGroup(run, stat, p)))
                {
                    // The first member whose value differs from the clamped start wins, and the
                    // whole group takes it. If every member still holds the start, the start
                    // stays. Example: start 5 and members at 5, 7, 3 all become 7.
                    var shared = group.Select(p => p.Stat(stat.Id)).FirstOrDefault(v => v != start, start);
                    foreach (var p in group) p.Stats[stat.Id] = shared;
                }
            }
        }

        private static bool Eligible(ScenarioRole r, ScenarioPerson p) => r.Who switch
        {
            "players" => p.IsPlayer,
            "characters" => !p.IsPlayer,
            _ => true
        };

        private static string PickRole(ScenarioRun run, ScenarioPerson p, bool late = false)
        {
            // Once the game is underway, a late joiner takes the late role when there is one, so
            // latecomers don't swell a side.
            if (late && run.Spec.Roles.FirstOrDefault(r => r.Id == run.Spec.LateRole) is { } joinable)
                return joinable.Id;
            foreach (var r in run.Spec.Roles.Where(
                r => r.Who != "teammates" && r.Who != "opponents" && Eligible(r, p)))
                if ((late && !r.Refill ? run.People.Values.Count(v => v.Role == r.Id) : run.People.Values.Count(v => v.Role == r.Id && !v.Out))
                    + run.Reserved.GetValueOrDefault(r.Id) < r.Count)
                    return r.Id;
            // When no counted role has room, it's everyone else's: the first count-0 role open to
            // them; the empty id when there is none.
            return run.Spec.Roles.FirstOrDefault(r => r.Count == 0 && Eligible(r, p))?.Id ?? "";
        }

        // Does this viewer know this person's real role, rather than the cover?
        //  - no viewer, a publicly revealed role, or a run that is over: yes;
        //  - the person themselves: unless their role is unaware of itself
        //    and they have not learned it;
        //  - no role: no; a role that is not secret: yes;
        //  - the viewer was told directly, or the viewer's role has knowsTeam
        //    and is on the same team.
        public static bool KnowsRole(ScenarioRun run, string viewerId, string personId)
        {
            // A null viewer sees every real role.
            if (viewerId == null || run.PublicRoles.Contains(personId) || run.Over) return true;
            if (viewerId == personId)
            {
                var own = run.RoleOf(personId);
                return own == null || !own.Unaware
                    || (run.People.TryGetValue(personId, out var me) && me.KnowsRoleOf.Contains(personId));
            }
            var target = run.RoleOf(personId);
            if (target == null) return false;
            if (!target.Secret) return true;             // no secret role: not hiding
            if (!run.People.TryGetValue(viewerId, out var v)) return false;
            if (v.KnowsRoleOf.Contains(personId)) return true;
            var mine = run.RoleOf(viewerId);
            // Team knowledge needs knowsTeam on the viewer's own role, not on the target's.
            return mine != null && mine.KnowsTeam && ScenarioRun.TeamOf(mine) == ScenarioRun.TeamOf(target);
        }

        // The role this viewer sees: the real one where KnowsRole says so,
        // otherwise the cover, or none at all.
        public static ScenarioRole SeenRole(ScenarioRun run, string viewerId, string personId)
        {
            var real = run.RoleOf(personId); if (real == null) return null;
            if (KnowsRole(run, viewerId, personId)) return real;
            if (real.Cover.Length == 0) return null;           // reads as innocent
            return run.Spec.Roles.FirstOrDefault(r => r.Id == real.Cover);
        }

        // Who the viewer may notice in the directory at all. An unlisted
        // role stays unlisted until the viewer could know it.
        public static bool Listed(ScenarioRun run, string viewerId, string personId)
        {
            var role = run.RoleOf(personId);
            if (role == null || !role.Unlisted) return true;
            // The same openings as KnowsRole apply, plus the person always sees their own listing.
            if (viewerId == null || viewerId == personId || run.PublicRoles.Contains(personId) || run.Over) return true;
            if (!run.People.TryGetValue(viewerId, out var v)) return false;
            if (v.KnowsRoleOf.Contains(personId)) return true;
            var mine = run.RoleOf(viewerId);
            return mine != null && mine.KnowsTeam && ScenarioRun.TeamOf(mine) == ScenarioRun.TeamOf(role);
        }

        /// <summary>
        /// A null viewer sees every stat. "private" stats show only to their owner, and any other
        /// visibility hides the stat from people.
        /// </summary>
        public static bool SeesStat(ScenarioStat s, string viewerId, string personId) =>
            viewerId == null || s.Visibility == "public" || (s.Visibility == "private" && viewerId == personId);

        // The spec's panels this viewer sees, each with whether it holds
        // something the viewer can do right now.
        public static List<(ScenarioPanel, bool)> PanelsFor(ScenarioRun run, string viewerId, int day, IScenarioWorld world = null)
        {
            if (world == null) world = Nowhere;
            if (run.Spec.Panels.Count == 0) return [];
            // A null viewer gets every panel, none of them marked as holding a move.
            if (viewerId == null) return run.Spec.Panels.Select(p => (p, false)).ToList();
            // Unknown people and side people get no panels.
            if (!run.People.TryGetValue(viewerId, out var me) || me.Side) return [];
            // The fixed seed and the throwaway outcome mean this context only evaluates
            // conditions. Nothing it produces is kept.
            var ctx = new Ctx(run, world, day, new Random(0), new ScenarioOutcome());
            var moves = Available(run, viewerId, day, world).Select(c => c.Action.Panel).ToHashSet();
            return run.Spec.Panels.Where(p => ctx.Shows(p, me)).Select(p => (p, moves.Contains(p.Id))).ToList();
        }

        // Every action this person's role has, whether or not it can be
        // used today.
        public static List<ScenarioAction> MovesOf(ScenarioRun run, string personId, int day, IScenarioWorld world = null)
        {
            if (!run.People.TryGetValue(personId, out var me) || me.Side) return [];
            // Actions are filtered by the role the person sees as their own, so a role unaware of
            // itself gets its cover's actions.
            var seen = SeenRole(run, personId, personId);
            var ctx = new Ctx(run, world ?? Nowhere, day, new Random(0), new ScenarioOutcome());
            return run.Spec.Actions.Where(a =>
            {
                if (a.Roles.Count > 0 && (seen == null || !a.Roles.Contains(seen.Id))) return false;
                var panel = a.Panel.Length == 0 ? null : run.Spec.Panels.FirstOrDefault(p => p.Id == a.Panel);
                return panel == null || ctx.Shows(panel, me);
            }).ToList();
        }

        // Something certain that is about to happen to this person, written
        // out from the rules already in the scenario.
        public static List<ScenarioThreat> Threats(ScenarioRun run, string personId, IScenarioWorld world = null)
        {
            var list = new List<ScenarioThreat>();
            // Threats are only listed for someone still in a running game.
            if (!run.Started || run.Over || !run.People.TryGetValue(personId, out var me) || me.Out) return list;
            if (world == null) world = Nowhere;

            // Every stat that changes on a certainty: a dawn timer or a
            // night step, namely a sure add with no condition of its own.
            var perDay = new Dictionary<string, int>();
            foreach (var t in run.Spec.Triggers.Where(t => t.When is "dawn" or "night"))
            {
                // A trigger counts only when its outcome is certain for this person. Conditions on
                // stats, text or everyone are skipped, and so are triggers whose remaining
                // conditions fail now.
                if (t.Requires.Any(c => c.Stat.Length > 0 || c.Text.Length > 0 || AboutEveryone(c))
                    || !Holds(run, t.Requires, me.Id, null, world.Read("", "day", null), world))
                    continue;
                // Only sure adds are summed: no own conditions, a chance of 0 or 100, and no
                // scaling. A per-person trigger counts adds to the actor or everyone. Other
                // triggers count adds to everyone only.
                foreach (var e in t.Effects.Where(e => e.Kind == "add" && e.Requires.Count == 0
                    && e.Chance is 0 or 100 && e.ScaleStat.Length == 0
                    && (t.For == "each" ? e.Who is "actor" or "everyone" : e.Who == "everyone")))
                    perDay[e.Stat] = perDay.GetValueOrDefault(e.Stat) + e.Value;
            }

            // Then any one person leaving or being eliminated, against the
            // conditions that would keep them here either way.
            foreach (var t in run.Spec.Triggers.Where(t => t.When is "dawn" or "night" && t.For == "each"))
                foreach (var e in t.Effects.Where(e => e.Kind is "leave" or "eliminate"
                    && e.Who is "actor" or "everyone"))
                    Hazard(list, perDay, run, me, e.Kind, t.When == "dawn" ? "each dawn" : "as night falls",
                        t.Requires.Concat(e.Requires).Where(c => c.Who is "actor" or "self"), world);
            // Action effects that remove a named party are warned about. Those aimed at "everyone"
            // or "others" are not.
            foreach (var a in run.Spec.Actions)
                foreach (var e in a.Effects.Where(e => e.Kind is "leave" or "eliminate"
                    && e.Who is not ("everyone" or "others")))
                    Hazard(list, perDay, run, me, e.Kind, $"after \"{a.Label}\"",
                        e.Requires.Where(c => c.Who == "self"), world);
            return list;
        }

        // What this person may do today, and to whom.
        public static List<ScenarioChoice> Available(ScenarioRun run, string actorId, int day, IScenarioWorld world = null)
        {
            if (world == null) world = Nowhere;
            var choices = new List<ScenarioChoice>();
            if (!run.Started || run.Over || !run.People.TryGetValue(actorId, out var me) || me.Out || me.Side) return choices;
            var ctx = new Ctx(run, world, day, new Random(0), new ScenarioOutcome());
            var seen = SeenRole(run, me.Id, me.Id);
            foreach (var a in run.Spec.Actions)
            {
                if (a.Roles.Count > 0 && (seen == null || !a.Roles.Contains(seen.Id))) continue;
                if (a.Panel.Length > 0 && run.Spec.Panels.FirstOrDefault(p => p.Id == a.Panel) is { } panel && !ctx.Shows(panel, me)) continue;
                // The per-day count is keyed "id#day", the lifetime count "id", and the last-used
                // day "id@".
                if (a.PerDay > 0 && me.Uses.GetValueOrDefault($"{a.Id}#{day}") >= a.PerDay) continue;
                if (a.Total > 0 && me.Uses.GetValueOrDefault(a.Id) >= a.Total) continue;
                // Example: with Every 3 and last use on day 2, the action opens again on day 5.
                if (a.Every > 0 && me.Uses.TryGetValue(a.Id + "@", out var last) && day - last < a.Every) continue;
                // Untargeted actions are checked once, with no target.
                if (a.Target == "none")
                {
                    if (ctx.Holds(a.Requires, me, null, null)) choices.Add(new ScenarioChoice(a, []));
                    continue;
                }
                // Side cast can be targeted alongside the living. Only "anyone" lets the actor
                // pick themselves. Targets must be around today and visible in the directory to
                // the actor, and they are sorted by name.
                var targets = run.Living.Concat(run.SideCast).Where(t =>
                    (a.Target == "anyone" || t.Id != me.Id)
                    && AroundToday(run, t, world) && Listed(run, me.Id, t.Id)
                    && (a.PerTargetPerDay == 0 || me.Uses.GetValueOrDefault($"{a.Id}#{day}>{t.Id}") < a.PerTargetPerDay)
                    && (a.PerTargetEvery == 0 || !me.Uses.TryGetValue(a.Id + "@" + t.Id, out var when) || day - when >= a.PerTargetEvery)
                    && ctx.Holds(a.Requires, me, t, null))
                    .OrderBy(t => t.Name).ToList();
                if (targets.Count > 0) choices.Add(new ScenarioChoice(a, targets));
            }
            return choices;
        }

        // Why the target will not join the asker's circle, or null when the
        // recruiting rules let them.
        public static string RecruitRefusal(ScenarioRun run, string askerId, string askerHandle, string targetId, string targetHandle, int day, IScenarioWorld world = null)
        {
            if (!run.Started || run.Over || run.Spec.Recruiting.Count == 0) return null;
            if (world == null) world = Nowhere;
            // Someone not in the run is represented by a bare person holding only the given id and
            // handle.
            ScenarioPerson Party(string id, string handle) =>
                run.People.TryGetValue(id, out var p) ? p : new ScenarioPerson { Id = id, Handle = handle };
            var asker = Party(askerId, askerHandle);
            var target = Party(targetId, targetHandle);
            var ctx = new Ctx(run, world, day, new Random(0), new ScenarioOutcome());
            foreach (var rule in run.Spec.Recruiting)
            {
                // A rule that lists handles applies only when the target holds one of them.
                if (rule.Handles.Count > 0 && !rule.Handles.Any(h => h == target.Handle)) continue;
                // The first rule that is Never or whose conditions fail decides the refusal. The
                // target is passed in both the target and third positions. "{actor}" and
                // "{target}" become @handles.
                if (rule.Never || !ctx.Holds(rule.Requires, asker, target, target))
                    return (rule.Text.Length > 0 ? rule.Text
                            : rule.Never ? "{target} won't join anyone's circle." : "{target} won't join your circle, not now.")
                        .Replace("{actor}", "@" + asker.Handle).Replace("{target}", "@" + target.Handle);
            }
            return null;
        }

        // One action the player has chosen to do. The actor and target are
        // re-derived here from the run's own tables, so the host cannot
        // supply anything it does not already hold.
        public static ScenarioOutcome Perform(ScenarioRun run, string actorId, string actionId, string targetId, int day, Random rng, IScenarioWorld world = null)
        {
            if (world == null) world = Nowhere;
            var outc = new ScenarioOutcome();
            // The action and target are looked up in today's Available list, so every limit and
            // condition is rechecked here.
            var c = Available(run, actorId, day, world).FirstOrDefault(c => c.Action.Id == actionId);
            if (c == null) return outc.Fail(run.Over ? $"{run.Spec.Name} is over." : "You can't do that right now.");
            var a = c.Action;
            // Available returned a choice, so the actor is in People.
            var me = run.People[actorId];
            ScenarioPerson target = null;
            if (a.Target != "none")
                if ((target = c.Targets.FirstOrDefault(t => t.Id == targetId)) == null)
                    return outc.Fail("Choose someone you can do that to.");
            // Uses are recorded before resolving, and also for dawn actions that only run later.
            Use(me, a.Id, day, target?.Id);
            var ctx = new Ctx(run, world, day, rng, outc);
            // Dawn actions are queued with their day and only announced to the actor now.
            if (a.Timing == "dawn")
            {
                run.Pending.Add(new ScenarioPending { ActorId = me.Id, ActionId = a.Id, TargetId = target?.Id, Day = day });
                ctx.Say($"{(a.Icon.Length > 0 ? a.Icon + " " : "")}You chose to {a.Label.ToLowerInvariant()}{(target != null ? $" (@{target.Handle})" : "")} tonight: it happens at dawn.",
                    [me.Id]);
            }
            else { ctx.Resolve(a, me, target); ctx.CheckVictory(); }
            outc.Ok = true;
            return outc;
        }

        private static void Use(ScenarioPerson me, string action, int day, string target)
        {
            void Count(string key) => me.Uses[key] = me.Uses.GetValueOrDefault(key) + 1;
            Count(action);
            Count($"{action}#{day}");
            if (target != null) Count($"{action}#{day}>{target}");
            me.Uses[action + "@"] = day;
            if (target != null) me.Uses[action + "@" + target] = day;
            // The per-day counts of earlier days are no longer read, so they are dropped.
            foreach (var k in me.Uses.Keys.Where(k => k.Contains('#') && !k.EndsWith($"#{day}") && !k.Contains($"#{day}>")).ToList()) me.Uses.Remove(k);
        }

        public static bool Holds(ScenarioRun run, List<ScenarioCondition> conditions, string actorId, string targetId, int day, IScenarioWorld world = null)
        {
            // An empty list always holds.
            if (conditions.Count == 0) return true;
            // People who are out, or missing, are passed as null.
            var a = actorId != null && run.People.TryGetValue(actorId, out var x) && !x.Out ? x : null;
            var t = targetId != null && run.People.TryGetValue(targetId, out var y) && !y.Out ? y : null;
            // The actor is passed in both the actor and fourth positions.
            return new Ctx(run, world ?? Nowhere, day, new Random(0), new ScenarioOutcome()).Holds(conditions, a, t, a);
        }
    }
}
