using System.Collections.Concurrent;
using System.Text.Json;
using Brinobex.Game.Packs;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>One person's idea of another: the odds, and how they write about them.</summary>
    internal partial record Sizing;

    /// <summary>Someone who can recruit another, player or character alike: who they are, their
    /// standing, their progress, and whether they have already met a given character.</summary>
    internal readonly record struct Recruiter(
        string Id,
        string Handle,
        long Followers,
        int Reputation,
        IProgress Stats,
        Func<NpcUser, bool> HasMet);

    /// <summary>What a scheme is offered at: its chance, its difficulty, the reasons behind them, and
    /// why it is blocked if it is.</summary>
    public record SchemeOffer(double Chance, int Dc, List<string> Why, string? Blocked);

    /// <summary>What asking someone for help on an objective is offered at: the odds, the progress
    /// it would bring, the reasons behind them, and why it is blocked if it is.</summary>
    public record HelpOffer(double Odds, int Gain, List<string> Why, string? Blocked);

    /// <summary>One person's side of a contest: who they are, what they are worth, and the handle a
    /// live one is keyed under.</summary>
    private sealed partial record Side(
        string? Id,
        string? Handle,
        string Name,
        IProgress? Stats,
        long Followers,
        int Reputation,
        Player? P,
        NpcUser? U,
        // What this person thinks of whoever it is up against. Their mind, not the contestant's, so
        // the people attracted to one person and the enemies of another are never the same list.
        IOpinions Mind);

    /// <summary>The world as a scenario run sees it and acts on it.</summary>
    private ScenarioWorld World(GameState g, ScenarioRun run) => new(this, g, run);

    /// <summary>
    /// Has a post or a private message a scenario asked for written in its sender's voice, then
    /// sends it: a message when there's someone to send it to, else a post.
    /// </summary>
    private void QueueScenarioWriting(GameState g, string fromId, string? toId, string instruction)
    {
        var system = Prompts.SystemNarrator(g.World);
        var prompt = Prompts.ScenarioWrite(g, fromId, toId, instruction);
        Enqueue(toId == null ? "Someone is writing a post…" : "Someone is writing a message…", async () =>
        {
            var r = await _llm.ChatJsonAsync<SinglePostResult>(system, prompt);
            // A world replaced while the words were being written keeps none of them.
            if (!ReferenceEquals(State, g)) return;
            lock (Sync)
            {
                var text = Prompts.CleanGenerated(r.Text);
                if (text.Length == 0) return;
                if (toId != null) ScenarioDm(g, fromId, toId, text);
                else if (g.Users.TryGetValue(fromId, out var u)) { if (!u.Left) AddCharacterPost(g, u, text, null); }
                else if (g.PlayerById(fromId) is { Left: false } p)
                    g.Posts.Add(TagPost(g, new Post { AuthorId = p.Id, Text = text, Day = g.Day }));
            }
            SaveQuietly(); Notify();
        }, ex => _log.LogWarning(ex, "A scenario's post or message couldn't be written"));
    }

    /// <summary>A private message a scenario sends from one person to another: into the player's
    /// thread (with a notice) when either is a player, else between the two characters.</summary>
    private void ScenarioDm(GameState g, string fromId, string toId, string text)
    {
        if (fromId == toId || text.Trim().Length == 0) return;
        var from = g.PlayerById(fromId);
        var to = g.PlayerById(toId);
        if (from == null && to == null)
        {
            if (g.Users.ContainsKey(fromId) && g.Users.ContainsKey(toId)) g.AddCharacterDm(fromId, toId, text);
            return;
        }
        var at = DateTime.UtcNow;
        if (from != null) Thread(from, toId).Messages.Add(new DirectMessage { Day = g.Day, FromPlayer = true, Text = text, At = at });
        if (to == null) return;
        var thread = Thread(to, fromId);
        thread.Messages.Add(new DirectMessage { Day = g.Day, Text = text, At = at });
        thread.Unread = true;
        to.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Dm, UserId = fromId,
            Text = $"New message from @{Prompts.HandleOf(g, fromId)}: {Prompts.Clip(text, 90)}" });
    }

    /// <summary>What a scenario run has that nothing else does.</summary>
    private sealed class ScenarioWorld(GameService svc, GameState g, ScenarioRun scenario) : GameScenarioReader(g)
    {
        /// <summary>A level to report for one person in place of their own when a step reads
        /// "level".</summary>
        public (string Id, int Level)? LevelOf { get; init; }

        /// <summary>
        /// Nothing outside the run matches ScenarioCommand's first check, so reads for any other
        /// person or key fall through to the shared reader unchanged.
        /// </summary>
        public override int Read(string personId, string key, string otherId)
        {
            if (key == "level" && LevelOf != null && LevelOf.Value.Id == personId) return LevelOf.Value.Level;
            if (key == "actions_left" && g.Users.TryGetValue(personId, out var u)) return svc.TurnsLeft(g, u);
            return base.Read(personId, key, otherId);
        }

        public override void Do(ScenarioCommand c)
        {
            // Counts the scenario steps in progress while this one runs.
            svc._scenarioSteps++;
            // The count is lowered in a finally, so a step that throws still leaves the counter
            // balanced for the steps after it.
            try { DoNow(c); }
            finally { svc._scenarioSteps--; }
        }

        private void DoNow(ScenarioCommand c)
        {
            // Access steps take effect at once and are never dated or delayed.
            if (ScenarioEngine.AccessKinds.Contains(c.Kind))
            {
                GameService.AccessEffect(g, c);
                return;
            }

            if (ScenarioEngine.CircleKinds.Contains(c.Kind)) { svc.StoryCircleMove(g, c.Kind, c.Subjects, c.Key, c.Text, c.Mode, c.Locked); return; }
            // A value of exactly 1 turns story dates on; any other value turns them off.
            if (c.Kind == "story_dates") { GameService.SetStoryDates(g, c.Value == 1); return; }
            if (c.Kind == "set_home") { GameService.StoryHome(g, c); return; }

            // A dated command lands on its date, but never before today; one without a usable date
            // lands after its delay.
            int day = c.On.Length > 0 && PackStore.ParseDate(c.On) is { } dt && g.DayOn(dt) is { } given
                ? Math.Max(g.Day, given)
                : g.Day + Math.Max(0, c.Delay);

            if (c.Kind == "pack_event")
            {
                // One of the pack's own, picked by its criteria against whoever this call concerns. No
                // calendar week is asked; the day is the one already worked out above.
                var f = GameService.FirePackEvent(g, c.Key, c.Subjects, day);
                // Nothing goes on the calendar when no pack event fired.
                if (f != null && c.Calendar.Length > 0)
                    g.AddToCalendar(day, c.Calendar, c.CalendarEveryone ? null : PeopleOf(f), "scenario", c.Icon);
                return;
            }

            // Anything but an event acts on the first subject only; an event is queued below with
            // its whole cast.
            var cast = c.Kind == "event" ? StartingCast : 1;
            foreach (var id in c.Subjects.Take(cast))
            {
                if (c.Kind == "event") continue;
                Apply(c, id);
            }

            if (c.Kind == "event")
            {
                // An event already pending that day under the same title, or the same text when it
                // has none, takes in the new people; otherwise a new one is queued.
                var had = scenario.PendingEvents.FirstOrDefault(e =>
                    e.Day == day && e.Title == c.Title && (c.Title.Length > 0 || e.Text == c.Text));
                if (had != null)
                {
                    // Union drops anyone already listed, so repeating a subject never counts them
                    // twice.
                    had.PeopleIds = had.PeopleIds.Union(c.Subjects).ToList();
                }
                else
                {
                    scenario.PendingEvents.Add(new ScenarioPendingEvent
                    {
                        Day = day, Title = c.Title, Text = c.Text, PeopleIds = c.Subjects.ToList(), Goal = c.Goal,
                        EventName = c.EventName, Also = c.Key, Music = c.Music, Notes = c.Notes, Choices = c.Choices, Rounds = c.Rounds, Difficulty = c.Difficulty,
                        At = c.At, Missable = c.Missable, Gather = c.Gather, Except = c.Except.ToList(),
                        Settle = c.Settle, Unseen = c.Unseen
                    });
                }
                // Put on the calendar, for everyone or for the event's subjects.
                if (c.Calendar.Length > 0) g.AddToCalendar(day, c.Calendar, c.CalendarEveryone ? null : c.Subjects, "scenario", c.Icon);
            }
        }

        /// <summary>The ids of everyone a fired pack event was about, leaving out the player.</summary>
        private List<string> PeopleOf(PackFiredEvent f) => f.Event.People
                .Where(h => h != "player").Select(IdOf).OfType<string>()
                .Concat(f.PeopleIds).Distinct().ToList();

        private void Apply(ScenarioCommand c, string id)
        {
            var player = g.PlayerById(id);
            var npc = player == null ? g.Users.GetValueOrDefault(id) : null;
            // A subject who is neither a player nor a character is skipped.
            if (player == null && npc == null) return;
            if (g.PlayerById(c.ActorId) == null && c.ActorId != null) g.Users.GetValueOrDefault(c.ActorId);

            switch (c.Kind)
            {
                case "move":
                {
                    // Home or a named place. An unknown place, or a locked one when the lock is
                    // respected, leaves them where they are.
                    if (g.Map == null) break;
                    var p = c.At == "home" ? g.Map.Place(GameService.WhereOf(g, id)?.HomeId) : GameService.NamedPlace(g, c.At);
                    if (p == null || (c.RespectLock && !GameService.CanEnter(g, id, p))) break;
                    GameService.MoveTo(g, id, p, Prompts.Clip(c.Text, MaxJournal));
                    break;
                }
                case "game_add":
                case "game_set":
                    GameStat(c.Kind == "game_add", c.Key, c.Value, id, player, npc,
                        c.Key == "relationship" && c.ActorId == id ? c.TargetId : c.ActorId);
                    break;
                case "post":
                    // Queued for writing when asked, otherwise posted as the character or the player.
                    if (c.Write) { svc.QueueScenarioWriting(g, id, null, c.Text); break; }
                    // A character who has left never posts; the step then posts only when the
                    // subject is a player.
                    if (npc is { Left: false }) { svc.AddCharacterPost(g, npc, c.Text, null); break; }
                    if (player == null) break;
                    g.Posts.Add(GameService.TagPost(g, new Post { AuthorId = player.Id, Text = c.Text, Day = g.Day }));
                    break;
                case "dm":
                    // From the credited sender: queued for writing when asked, otherwise sent as it
                    // stands. Without a sender nothing is sent.
                    if (c.ActorId != null && c.Write) { svc.QueueScenarioWriting(g, c.ActorId, id, c.Text); break; }
                    if (c.ActorId != null) svc.ScenarioDm(g, c.ActorId, id, c.Text);
                    break;
                case "leave":
                    // A character already gone is not written out a second time.
                    if (npc is { Left: false })
                    {
                        npc.Left = true;
                        npc.LeftReason = Prompts.Clip(c.Text, 200);
                        // Their plans are called off.
                        GameService.CallOffPlansOf(g, npc.Id);
                        // Their goal ends, and every main character remembers that they left.
                        svc.EndMilestoneOf(g, npc, g.Day, "Left Brinobex: " + npc.LeftReason);
                        foreach (var n in g.MainCharacters)
                            GameService.Remember(n, $"Day {g.Day}: {Prompts.Clip(c.Text, BioLength)}", 200);
                        break;
                    }
                    // A player subject is written out even when the step names a character who has
                    // left.
                    if (player != null) svc.WritePlayerOut(g, player, c.Text);
                    break;
                case "goal_objective":
                {
                    var ms = g.ActiveMilestoneOf(id);
                    // A goal holds at most six steps; a seventh is dropped without a notice.
                    if (ms is { Objectives.Count: < 6 })
                    {
                        ms.Objectives.Add(new MilestoneObjective { Text = Prompts.Clip(c.Text, 200) });
                        Tell(id, "🏁 Your goal \"" + ms.Title + "\" has a new step: " + Prompts.Clip(c.Text, MaxJournal));
                    }
                    break;
                }
                case "goal_progress":
                {
                    // Progress goes to the least advanced unfinished step; a setback comes off the
                    // most advanced one.
                    var ms = g.ActiveMilestoneOf(id);
                    // A goal with no steps takes no progress or setback.
                    if (ms == null || ms.Objectives.Count == 0) break;
                    // A zero or positive value picks the least advanced unfinished step; when
                    // every step is finished there is none, and nothing changes.
                    var ob = c.Value >= 0
                        ? ms.Objectives.Where(x => x.Progress < MaxLevel).OrderBy(x => x.Progress).FirstOrDefault()
                        : ms.Objectives.OrderByDescending(x => x.Progress).First();
                    if (ob == null) break;
                    // Progress stays between 0 and MaxLevel, so a setback larger than the step's
                    // progress stops at 0.
                    ob.Progress = Math.Clamp(ob.Progress + c.Value, 0, MaxLevel);
                    break;
                }
                case "complete_goal":
                    // A milestone finished off-script rather than by working through steps one at a time.
                    svc.CompleteGoalNow(g, id, c.Text.Length > 0 ? c.Text : "Achieved through " + scenario.Spec.Name + ".");
                    break;
                case "give_status":
                    svc.GiveScenarioStatus(g, scenario, id, c.Key, c.Text, c.Value == 1, c.Icon);
                    break;
                case "remove_status":
                    svc.TakeScenarioStatus(g, id, c.Key, c.Text);
                    break;
                case "lock_bio":
                case "set_bio":
                case "unlock_bio":
                    GameService.ScenarioBio(g, c.Kind, id, c.Text);
                    break;
                case "new_goal":
                    // Replaces the current goal, titled by the command or by the start of its text.
                    svc.ReplaceGoal(g, id, c.Title.Length > 0 ? c.Title : Prompts.Clip(c.Text, 60), c.Text, scenario.Spec.Name);
                    break;
                case "trend":
                {
                    var tag = GameService.NormalizeTag(c.Text);
                    // A tag of 2 to 40 characters that is not already trending after normalising
                    // goes to the front; the list keeps the newest eight.
                    if (tag.Length is >= 2 and <= 40 && !g.World.Trending.Any(x => GameService.NormalizeTag(x) == tag))
                    {
                        g.World.Trending.Insert(0, tag);
                        while (g.World.Trending.Count > 8) g.World.Trending.RemoveAt(g.World.Trending.Count - 1);
                    }
                    break;
                }
                case "story":
                    // New text goes in front of the situation, so clipping at 900 cuts the oldest
                    // part.
                    g.World.Situation = Prompts.Clip(c.Text + " " + g.World.Situation, 900);
                    break;
            }
        }

        private void Tell(string id, string text)
        {
            var p = g.PlayerById(id);
            // A player is told by notice; a character only remembers it.
            if (p != null) { p.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Level, Text = text }); return; }
            if (g.Users.TryGetValue(id, out var u)) GameService.Remember(u, $"Day {g.Day}: {text}", 200);
        }

        // Scripted xp is taken as written where the level rules set xp, and is otherwise scaled
        // down by the person's xp scale.
        private double RuleXp(int value, IProgress p) =>
            LevelRules.Of(g).RulesXp ? value : value / Math.Max(1, p.XpScale);

        /// <summary>
        /// Only players and main characters have levelling; anyone else leaves stat and point steps
        /// without effect.
        /// </summary>
        private static IProgress? Levelling(Player? pl, NpcUser? u) =>
            (IProgress?)pl ?? (u is { IsMain: true } ? GameService.ProgressOf(u) : null);

        private void GameStat(bool add, string key, int value, string id, Player? pl, NpcUser? u, string? actorId)
        {
            // Adds to the current value or sets it; each stat is clamped to its own range.
            long Next(long cur) => add ? cur + value : value;
            switch (key)
            {
                case "followers":
                    // Followers stay between 0 and CountLimit for players and characters alike.
                    if (pl != null) pl.Followers = Math.Clamp(Next(pl.Followers), 0, CountLimit);
                    else if (u != null) u.FollowerCount = Math.Clamp(Next(u.FollowerCount), 0, CountLimit);
                    break;
                case "reputation":
                    // Reputation stays between -100 and CallNews.
                    if (pl != null) pl.Reputation = (int)Math.Clamp(Next(pl.Reputation), -100, CallNews);
                    else if (u != null) u.Reputation = (int)Math.Clamp(Next(u.Reputation), -100, CallNews);
                    break;
                case "relationship":
                    // A character's feeling changes: an npc's for the acting player, the acting npc's
                    // for a player, or one npc's for another.
                    if (actorId == null) break;
                    // Each branch keeps the feeling between -100 and CallNews; a character never
                    // takes a feeling for itself.
                    if (u != null && g.IsPlayer(actorId)) u.SetRelationship(actorId, (int)Math.Clamp(Next(u.RelationshipWith(actorId)), -100, CallNews));
                    else if (pl != null && g.Users.TryGetValue(actorId, out var au)) au.SetRelationship(pl.Id, (int)Math.Clamp(Next(au.RelationshipWith(pl.Id)), -100, CallNews));
                    else if (u != null && u.Id != actorId && g.Users.ContainsKey(actorId)) u.SetRelationship(actorId, (int)Math.Clamp(Next(u.RelationshipWith(actorId)), -100, CallNews));
                    break;
                case "actions_left":
                {
                    // Worked out against the day's actions, so a step can give actions back or take
                    // them away, down to two days' worth in hand at most.
                    if (pl != null)
                    {
                        long left = Math.Max(0, g.ActionsPerDay - pl.ActionsToday);
                        // ActionsToday is stored as used rather than left, so the new total left
                        // is turned back into used. With 5 a day, 3 used and 4 added, 2 left
                        // become 6 and ActionsToday becomes -1.
                        pl.ActionsToday = (int)Math.Clamp(g.ActionsPerDay - (Next(left)), -g.ActionsPerDay * 2, g.ActionsPerDay);
                    }
                    else if (u != null)
                    {
                        // A character whose turns were last counted on another day starts today at
                        // zero, before turns left are read, so a stale count is never carried
                        // over.
                        if (u.TurnsDay != g.Day) { u.TurnsDay = g.Day; u.TurnsUsed = 0; }
                        long left = svc.TurnsLeft(g, u);
                        // Turns used move by the change in turns left.
                        u.TurnsUsed = (int)Math.Max(-g.ActionsPerDay * 2, u.TurnsUsed - (Next(left) - left));
                    }
                    break;
                }
                case "xp":
                    if (pl != null)
                    {
                        // Only a positive addition goes through the xp gain path; a set or a
                        // negative addition is written straight, never below 0.
                        if (add && value > 0) svc.GainXp(pl, 0, RuleXp(value, pl), true);
                        else pl.Xp = Math.Max(0, Next(pl.Xp));
                    }
                    else if (u is { IsMain: true })
                    {
                        var prog = GameService.ProgressOf(u);
                        // A character's xp is kept only for main characters; others take no xp
                        // from a step.
                        if (add && value > 0) svc.CharacterXp(g, u, 0, RuleXp(value, prog), true);
                        else prog.Xp = Math.Max(0, Next(prog.Xp));
                    }
                    break;
                case "stat_points":
                    // Unspent points, capped at 30.
                    if (Levelling(pl, u) is { } sp) sp.StatPoints = (int)Math.Clamp(Next(sp.StatPoints), 0, MaxBankedStatPoints);
                    break;
                case "influence": case "resilience": case "charisma": case "wit": case "empathy":
                    if (Levelling(pl, u) is { } st)
                    {
                        // Added as the difference, so the stat ends at the clamped value.
                        var ps = LevelRules.KindOf(key)!.Value;
                        // A stat at 38 given +5 is clamped to 40, so only 2 is added; a stat never
                        // ends below 1.
                        st.Stats.Add(ps, (int)Math.Clamp(Next(st.Stats.Get(ps)), 1, MaxStat) - st.Stats.Get(ps));
                    }
                    break;
            }
        }

        /// <summary>A reachback resolves a person by what it says about them, a pack's own ids first and
        /// then the fixed ones.</summary>
        private string? IdOf(string h) => GameService.PackUser(g, h)?.Id ?? GameService.PlayedBy(g, h)?.Id;
    }
}
