using System.Text.Json;

namespace Brinobex.Game;

public partial class GameService
{
    // Settles a scene offscreen with a JSON call to the model, then applies the outcome.
    private async Task ResolveSceneAsync(GameState g, DayEvent s)
    {
        string system, prompt;
        lock (Sync)
        {
            RollScene(g, s);
        }
        // The lock is released before each model call so the game stays responsive; the scene may
        // be settled elsewhere meanwhile, so the call is given a check that it is still open.
        if (!await NameRollStatsAsync(g, s, () => !s.Resolved))
            return; // the night ended while the stats were being named
        lock (Sync)
        {
            system = Prompts.SystemNarrator(g.World);
            prompt = Prompts.SceneOutcome(g, s);
        }
        var r = await _llm.ChatJsonAsync<SceneOutcomeResult>(system, prompt);
        lock (Sync)
        {
            // A new or loaded game may have replaced State while the model was answering; the
            // reply belongs to the old game and is dropped untouched.
            if (!ReferenceEquals(State, g) || s.Resolved)
                return;
            s.Outcome = Fallback(Prompts.CleanGenerated(r.Outcome), "The night takes its course.");
            NoteRollStats(g, s, r.Participants.Select(x => (x.Handle, x.Stat)));
            SettleParticipants(g, s, s.ParticipantIds.ToDictionary(id => id, id =>
            {
                // The model gives each participant's outcome under a "handle";
                // a missing or misnamed handle falls back to the scene's outcome.
                var ro = r.Participants.FirstOrDefault(x =>
                    SameHandle(x.Handle ?? "", Prompts.HandleOf(g, id)));
                return new Settlement(Fallback(Prompts.CleanGenerated(ro?.Outcome), s.Outcome),
                    ro?.Appeal ?? 0, ro?.Achieved ?? false, Passed(s, id));
            }));
            foreach (var rc in r.RelationshipChanges)
            {
                var subj = FindUser(g, rc.Handle);
                if (subj is { IsMain: true })
                {
                    // A main character's feeling toward a player who took part
                    // in the scene is their relationship with that player.
                    var other = g.Players.Values.FirstOrDefault(p =>
                        SameHandle(rc.Toward ?? "", p.Handle));
                    if (other != null && s.ParticipantIds.Contains(other.Id))
                    {
                        var d = ChangeRelationship(other, subj,
                            Math.Clamp(rc.Delta, -15, 15), rc.Reason, true);
                        // Say why when it moved.
                        if (d != 0 && s.Outcomes.TryGetValue(other.Id, out var so))
                            so.RelationshipNotes.Add($"{subj.Name}: {(d > 0 ? "+" : "")}{d}: {rc.Reason}");
                        // Once it counts as a relationship change, the same entry is not also
                        // applied as an opinion.
                        continue;
                    }
                }
                // Otherwise: the character's opinion of someone the scene
                // had as a participant or involved.
                subj = FindUser(g, rc.Handle);
                if (subj is not { IsMain: true }) continue;
                var about = FindUser(g, rc.Toward ?? "");
                if (about != null && (s.ParticipantIds.Contains(about.Id) || s.InvolvedUserIds.Contains(about.Id)))
                    ChangeOpinion(g, subj, about,
                        Math.Clamp(rc.Delta, -15, 15), rc.Reason);
            }
            ApplyFactChanges(g, r.FactChanges);
            // Property changes are learned by the scene's participants and
            // those it involved.
            var knownBy = s.ParticipantIds.Concat(s.InvolvedUserIds).Distinct().ToList();
            ApplyPropertyChanges(g, r.PropertyChanges, knownBy, s.Title, knownBy);
            SceneFollowUp(g, s, r.FollowUps.FirstOrDefault());
            // The world's public state - situation line, calendar, trending
            // topics - is updated only by scenes that were seen.
            if (!s.Unseen && !string.IsNullOrWhiteSpace(r.SituationUpdate))
                g.World.Situation = Prompts.CleanGenerated(r.SituationUpdate);
            // Calendar dates and trending topics, like the situation line, change only for scenes
            // that were seen; an unseen scene leaves the world's public state as it was.
            if (!s.Unseen) StoryCalendarDate(g, PublicDate(r.CalendarDates));
            if (!s.Unseen && r.Trending.Count > 0)
                g.World.Trending = CleanTags(r.Trending.Concat(g.World.Trending)).Take(8).ToList();
            // A few posts about the aftermath; private scenes seed none.
            if (!s.Unseen)
                foreach (var gp in r.Posts.Where(x => !string.IsNullOrWhiteSpace(x.Text)).Take(3))
                    AddNpcPost(g, gp);
            FinishScene(g, s);
            AdvanceNight(g);
        }
    }

    // Whether an event's subject let it pass, by the picks already read
    // back - so the engine knows with no model at all.
    static bool Passed(DayEvent s, string id)
    {
        var said = s.Past.Select(r => r.Intents.GetValueOrDefault(id))
            .Append(s.Intents.GetValueOrDefault(id));
        // A subject who never stated an intent in any round, or only ever chose to let it pass,
        // counts as having passed; one other intent in any round makes this false.
        return said.All(i => i is null || i == LetPass);
    }

    // The outcome of a scripted scene: every chosen consequence read back in
    // order; then the scenario effects of the picks.
    void ResolveScripted(GameState g, DayEvent s)
    {
        var picksOf = s.ParticipantIds.ToDictionary(id => id, id =>
            SceneChoice.Path(s.Choices,
                s.Picks.GetValueOrDefault(id) ?? new()));
        var outcomes = picksOf.Where(kv => kv.Value.Count > 0)
            .Select(kv => $"@{Prompts.HandleOf(g, kv.Key)}: " +
                string.Join(" Then: ", kv.Value.Select(c => c.Text)) + ". " + kv.Value.Last().Outcome)
            .ToList();
        s.Outcome = outcomes.Count == 0 ? "The moment passed." : string.Join(" ", outcomes);
        SettleParticipants(g, s, picksOf.ToDictionary(kv => kv.Key, kv =>
        {
            var top = kv.Value.LastOrDefault();
            return new Settlement(top?.Outcome ?? "The moment passed.", top?.Appeal ?? 0,
                top?.Achieved == true, Passed(s, kv.Key));
        }));
        // The scenario's effects of each participant's chosen picks.
        var run = g.Scenarios.FirstOrDefault(r => r.Spec.Id == s.ScenarioId);
        if (run is { Started: true })
            foreach (var (id, picks) in picksOf)
            {
                var target = SceneTarget(s, run, id);
                foreach (var pick in picks.Where(c => c.Effects.Count > 0 && !run.Over))
                    DeliverScenario(g, run,
                        ScenarioEngine.Happen(run, pick.Effects, id, target, g.Day, _rng, World(g, run)));
            }
        FinishScene(g, s);
    }

    // The scene's effects on each participant - followers, reputation,
    // XP, and for characters their recollection of it.
    void SettleParticipants(GameState g, DayEvent s, Dictionary<string, Settlement> each)
    {
        // Scenes with earlier rounds, or scripted ones, are counted deep and get longer memory
        // clips (220 instead of 110 or 140, and a 460 cap instead of 300).
        var deep = s.Past.Count > 0 || s.Scripted;
        foreach (var id in s.ParticipantIds)
        {
            // A participant missing from the settlements gets the scene's outcome with no appeal,
            // and counts as having passed.
            var set = each.GetValueOrDefault(id) ?? new Settlement(s.Outcome ?? "", 0, false, true);
            var txt = set.Text.Length > 0 ? set.Text : s.Outcome ?? "";
            s.Outcomes[id] = new SceneOutcome { Text = txt };
            var outcome = s.Outcomes[id];
            var mine = s.TrailOf(id) ?? LetPass; // what they did, in their words
            // With night rolls on, the dice push the appeal up or down.
            var push = g.NightRolls ? RollPush(s, id) : 0;
            if (s.Goal.Length > 0)
                outcome.Achieved = !set.Passed && set.Achieved;
            var accountP = g.PlayerById(id);
            if (accountP != null)
            {
                if (set.Passed)
                {
                    outcome.Text = "You let the moment pass.";
                    // A player who let the moment pass skips every follower, reputation, XP and
                    // notice change.
                    continue;
                }
                var result = AdjustedAppeal(accountP, set.Appeal + push, accountP.Stats.Wit);
                var delta = ScoreNight(accountP, accountP.Followers, result);
                AddFollowers(accountP, delta);
                // Reputation moves by three points per unit of appeal: an adjusted appeal of 1.4
                // gives 4, of -2 gives -6.
                var repChange = (int)Math.Round(result * 3);
                var spared = NameChange(g, accountP, repChange);
                accountP.Reputation = Math.Clamp(accountP.Reputation + spared, -100, GameService.MaxLevel);
                outcome.FollowerChange = delta;
                if (g.ResilienceCushions)
                {
                    var was = FollowersSpared(accountP, delta);
                    if (was > 0)
                        outcome.RelationshipNotes.Add($"Resilience spared about {was:N0} followers");
                    var rn = NameNote(repChange, spared);
                    if (!string.IsNullOrEmpty(rn))
                        outcome.RelationshipNotes.Add(char.ToUpper(rn[0]) + rn[1..]);
                }
                // XP is 8 per whole point of positive appeal plus 15, so an appeal of 2.7 gives 31
                // and any negative appeal still gives 15; lost followers give no XP.
                GainXp(accountP, Math.Max(0, delta), Math.Max(0, (int)result) * 8 + 15, false);
                accountP.Notices.Add(new Notice
                {
                    Day = g.Day,
                    Kind = NoticeKind.Event,
                    Text = $"{s.Title}: {(delta >= 0 ? "+" : "")}{delta} followers.{SparedNote(g, accountP, delta)}"
                });
            }
            else if (g.Users.TryGetValue(id, out var npc))
            {
                var who = StatsFor(npc);
                var result = AdjustedAppeal(who, set.Appeal + push, who.Stats.Wit);
                long delta;
                if (g.NightRolls)
                    delta = set.Passed
                        ? 0
                        : ScoreNight(who, npc.FollowerCount, result);
                else
                    // Without night rolls: a simple 2% swing scaled by the appeal.
                    delta = (long)(npc.FollowerCount * 0.02 * result *
                        (result > 0 ? CharMult(npc, StatKind.Charisma, 0.1) : CharResilience(npc)));
                // A character's followers stay between zero and CountLimit.
                npc.FollowerCount = Math.Max(0, Math.Min(GameService.CountLimit, npc.FollowerCount + delta));
                if (!set.Passed)
                    npc.Reputation = Math.Clamp(npc.Reputation + NameChange(g, who, (int)Math.Round(result * 3)), -100, GameService.MaxLevel);
                if (!set.Passed) CharacterXp(g, npc, Math.Max(0, delta), Math.Max(0, (int)result) * 8 + 15, false);
                Remember(npc, $"Day {s.Day}, '{Prompts.Clip(s.Title, 50)}'" +
                    $"{(s.Planned ? " (@" + Prompts.HandleOf(g, s.OrganizerId) + "'s plan)" : "")}: " +
                    $"I {Prompts.Clip(mine, deep ? 220 : 110)}. {Prompts.Clip(txt, deep ? 220 : 140)}",
                    deep ? 460 : 300);
            }
        }
    }

    // After a scene is settled: the bystanders' memories, witnesses,
    // scenario and scheme bookkeeping, and the scene's roundup entry.
    void FinishScene(GameState g, DayEvent s)
    {
        // Participants already got their own memory in SettleParticipants; only bystanders get
        // this shorter one here.
        foreach (var id in s.InvolvedUserIds.Where(id => !s.ParticipantIds.Contains(id)))
            if (g.Users.TryGetValue(id, out var npc))
                Remember(npc, $"Day {s.Day}, '{Prompts.Clip(s.Title, 50)}': {Prompts.Clip(s.Outcome ?? "", 160)}", 260);
        WitnessScene(g, s); // people who were around - and what it means for them
        ScenarioSceneSettled(g, s); // a scenario's calls assigned in it
        SchemeSceneSettled(g, s); // schemes built merit in it
        var kind = !s.Planned
            ? s.Unseen ? "night event, held privately" : "night event"
            : $"@{Prompts.HandleOf(g, s.OrganizerId)}'s plan \"" +
              $"{Prompts.Clip(s.Topic ?? "", 60)}\"";
        Chronicle(g, $"{kind} - {s.Title}: " + $"{Prompts.Clip(s.Opening, 140)} " + string.Join(" ",
            s.ParticipantIds.Select(id => $"@{Prompts.HandleOf(g, id)}: " +
                $"\"{Prompts.Clip(s.TrailOf(id) ?? LetPass, s.Past.Count > 0 || s.Scripted ? 200 : 80)}\".")) +
            " Outcome: " + Prompts.Clip(s.Outcome ?? "", s.Scripted ? 400 : 180), s.Day);
        // Resolving is cleared together with setting Resolved, so a finished scene is never
        // treated as still in progress.
        s.Resolving = false;
        s.Resolved = true;
    }

    // After every scene of the night is settled: the roundup, the night's
    // scenes and due plans archived, then the next day.
    void FinishNight(GameState g)
    {
        NightRoundup(g);
        // The archive keeps the most recent 600 scenes and 1000 plans; the oldest are removed
        // first.
        g.PastScenes.AddRange(g.Scenes);
        if (g.PastScenes.Count > 600) g.PastScenes.RemoveRange(0, g.PastScenes.Count - 600);
        g.Scenes.Clear();
        g.NightEventsReady = false;
        // Plans due today or earlier are archived, then removed from the open list, so each is
        // archived once.
        g.PastPlans.AddRange(g.CharacterPlans.Where(p => p.Day <= g.Day));
        if (g.PastPlans.Count > 1000) g.PastPlans.RemoveRange(0, g.PastPlans.Count - 1000);
        g.CharacterPlans.RemoveAll(p => p.Day <= g.Day);
        StartNextDay();
    }

    public void ForceNight()
    {
        lock (Sync)
        {
            // Only the host of a multiplayer game can force the night.
            if (!ByHost || State is not { Multiplayer: true } g || PlayerId != g.HostId)
                return;
            // With nothing pending the night is started; otherwise every player not done is made
            // to pass so the night can move on.
            if (!AnyEventPending(g))
                StartNight(force: true);
            else
            {
                // Everyone not done yet is let through.
                foreach (var p in g.Players.Values.Where(p => !p.NightDone))
                    LetNightPass(g, p, null);
                AdvanceNight(g);
            }
        }
        // Saving and notifying happen outside the lock.
        SaveQuietly();
        Notify();
    }

    // Picks a night back up where it stopped.
    void ResumeNight(GameState g)
    {
        lock (Sync)
        {
            if (!AnyEventPending(g)) return;
            // Whatever was being resolved gets a new call.
            foreach (var s in g.Scenes) s.Resolving = false;
            if (!g.NightEventsReady && g.Scenes.Count == 0)
            {
                // The night's scenes were never built: the players' open
                // events are closed as passed, then the plan scenes are built.
                foreach (var p in g.Players.Values)
                    foreach (var s in p.Events.Where(e => !e.Resolved))
                    {
                        // Open events are closed as passed before the plan scenes are built, and
                        // only players with no event pending are offered to BuildPlanScenes.
                        s.Resolved = true;
                        s.Outcome ??= "The moment passed.";
                    }
                BuildPlanScenes(g, g.Players.Values.Where(p => !p.EventPending)
                    .Select(p => p.Id).ToHashSet());
            }
            if (!g.NightEventsReady)
                QueueNightEvents(g);
            AdvanceNight(g);
        }
    }

    // Replaces the d20 in tests.
    internal Func<int>? NightDie { get; set; }

    internal static int NightBonus(IProgress who, StatKind k) =>
        (int)Math.Floor(Eff(who, who.Stats.Get(k)) / 3.0);

    static Dictionary<StatKind, int> NightBonuses(IProgress who) =>
        Enum.GetValues<StatKind>().ToDictionary(k => k, k => NightBonus(who, k));

    // Whoever rolls for an id: a player, or a character's stats.
    internal static IProgress? RollerOf(GameState g, string id)
    {
        var player = g.PlayerById(id);
        if (player != null) return player;
        return g.Users.TryGetValue(id, out var npc) ? StatsFor(npc) : null;
    }

    // The chance of success with each stat, when the night is rolled.
    internal static List<(StatKind, double)>? NightChances(GameState g, DayEvent s, string id)
    {
        // Scripted scenes and games without night rolls have no chances to show.
        if (!g.NightRolls || s.Scripted) return null;
        var who = RollerOf(g, id);
        if (who == null) return null;
        return Enum.GetValues<StatKind>()
            .Select(k => (k, SceneRoll.Chance(NightBonus(who, k), s.Dc)))
            .ToList();
    }

    public List<(string, double)>? MyNightChances(DayEvent s)
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } me) return null;
            var names = LevelRules.Of(g);
            return NightChances(g, s, me.Id)?.Select(c => (names.Name(c.Item1), c.Item2)).ToList();
        }
    }

    public int MyGrit()
    {
        lock (Sync)
        {
            return State is { ResilienceCushions: true, NightRolls: true } && CurrentPlayer is { } me
                ? GritOf(me)
                : 0;
        }
    }

    // A die for each participant who acted and hasn't rolled yet.
    void RollScene(GameState g, DayEvent s)
    {
        if (!g.NightRolls || s.Scripted) return;
        foreach (var id in s.ParticipantIds)
        {
            // A participant already rolled keeps that roll; calling this again, such as on a
            // resumed night, does not reroll.
            if (s.Rolls.ContainsKey(id)) continue;
            var intent = s.Intents.GetValueOrDefault(id);
            // Only participants who stated an intent other than letting it pass roll; the others
            // have nothing to test.
            if (intent == null || intent == LetPass) continue;
            var who = RollerOf(g, id);
            if (who == null) continue;
            s.Rolls[id] = new SceneRoll
            {
                Die = Math.Clamp(NightDie?.Invoke() ?? _rng.Next(1, 21), 1, 20),
                Dc = s.Dc,
                Bonus = NightBonuses(who),
                Grit = g.ResilienceCushions ? GritOf(who) : 0
            };
        }
    }

    // The stats the narrator named for rolls still open to one.
    static void NoteRollStats(GameState g, DayEvent s, IEnumerable<(string, string)> said)
    {
        foreach (var (handle, stat) in said)
        {
            var id = IdForHandle(g, handle ?? "");
            if (id != null && s.Rolls.TryGetValue(id, out var roll) && roll.StatOpen
                && StatNamed(g, stat) is { } kind)
                roll.Stat = kind;
        }
    }

    internal static StatKind? StatNamed(GameState g, string? said)
    {
        var names = LevelRules.Of(g);
        // The stat may be named by its display name, matched without regard to case, after
        // trailing dots and spaces are trimmed.
        return LevelRules.KindOf(SceneChoice.StatKey(Prompts.CleanGenerated(said).Trim().TrimEnd('.'),
            t => Enum.GetValues<StatKind>()
                .Where(k => names.Name(k).Equals(t, StringComparison.OrdinalIgnoreCase))
                .Select(LevelRules.Key)
                .FirstOrDefault()));
    }

    // Participants whose roll depends on a stat nobody has named yet.
    internal static List<string> StatsToName(DayEvent s) =>
        s.ParticipantIds
            .Where(id => s.Rolls.TryGetValue(id, out var roll) && roll.Stat == null && roll.DependsOnStat)
            .ToList();

    // Asks the narrator which stat each open roll uses; false when the
    // scene is no longer current once the answer is in.
    async Task<bool> NameRollStatsAsync(GameState g, DayEvent s, Func<bool> stillCurrent)
    {
        string system, prompt;
        lock (Sync)
        {
            var toName = StatsToName(s);
            if (toName.Count == 0) return true;
            system = Prompts.SystemNarrator(g.World);
            prompt = Prompts.NightStats(g, s, toName);
        }
        var r = await _llm.ChatJsonAsync<NightStatsResult>(system, prompt);
        lock (Sync)
        {
            // Both checks run after the await, under the lock again: the game may have been
            // swapped, or the scene settled, while the narrator was answering.
            if (!ReferenceEquals(State, g) || !stillCurrent()) return false;
            foreach (var id in StatsToName(s))
            {
                var said = r.Stats.FirstOrDefault(x =>
                    SameHandle(x.Handle ?? "", Prompts.HandleOf(g, id)))?.Stat;
                // A stat the narrator left out or named in a way nothing matches falls back to
                // Wit, so every open roll ends up with a stat.
                s.Rolls[id].Stat = StatNamed(g, said) ?? StatKind.Wit;
            }
            return true;
        }
    }

    // +1, 0 or -1 from a participant's rolls across the scene's rounds.
    internal static int RollPush(DayEvent s, string id)
    {
        var push = 0;
        foreach (var roll in s.Past.Select(r => r.Rolls.GetValueOrDefault(id))
                     .Append(s.Rolls.GetValueOrDefault(id)).OfType<SceneRoll>())
            push += roll.Success ? 1 : roll.ShruggedOff ? 0 : -1;
        // Only the sign is kept: two successes and one failure give +1, one success and one
        // failure give 0, so many rounds never push harder than one.
        return Math.Sign(push);
    }

    // The follower change of a night, never more than all of them lost.
    internal long ScoreNight(IProgress who, long followers, double appeal) =>
        Math.Max(appeal >= 0
                ? DampGain((5 + followers * 0.04 * appeal) * StatMult(who, who.Stats.Charisma, 0.1) * Jitter(), followers)
                : -SafeCount((2 + followers * 0.03 * -appeal) * ResilienceMult(who, who.Stats.Resilience) * Jitter()),
            -followers);

    internal static int ChangeOpinion(GameState g, IOpinions of, NpcUser about, int delta, string reason) =>
        ChangeOpinion(g, of, about.Id, delta, reason);
}
