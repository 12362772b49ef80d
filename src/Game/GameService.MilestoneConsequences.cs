
namespace Brinobex.Game;

public partial class GameService
{
    // ---------- milestone consequences ----------

    /// <summary>
    /// An achieved milestone's follow-through, written into the milestone itself so that it carries the
    /// whole story of it: the reward, world and fact changes that grew out of it, departures the outcome
    /// forced, newcomers, and how other characters feel about it. The model proposes all of it.
    /// </summary>
    private async Task MilestoneConsequencesAsync(GameState g, Milestone m, int day)
    {
        NpcUser? cu;
        Player? pl;
        string system, task;
        // Everything the prompt needs is read under the lock, but the slow model call below runs
        // outside it, so the game stays responsive while it waits.
        lock (Sync)
        {
            pl = g.PlayerById(m.OwnerId);
            // The owner is either a player or a character, never both. The character is looked up
            // only when no player has that id.
            cu = pl == null && g.Users.TryGetValue(m.OwnerId, out var u) ? u : null;
            // An owner who is neither a player nor a character gets no consequences, and nothing
            // is saved.
            if (pl == null && cu == null) return;
            system = Prompts.SystemNarrator(g.World);
            task = Prompts.MilestoneConsequences(g, m.OwnerId, m, day);
        }
        MilestoneConsequencesResult r;
        try { r = await _llm.ChatJsonAsync<MilestoneConsequencesResult>(system, task); }
        catch (Exception ex) { _log.LogWarning(ex, "Milestone consequences failed"); r = new(); }
        // If a new game started while the model was answering, the result belongs to the old state
        // and is dropped.
        if (!ReferenceEquals(State, g)) return;   // new game mid-call
        lock (Sync)
        {
            var hist = m.Consequences;
            // An empty summary adds no history line, no standing note and no extra text in the
            // notices below.
            var storyLine = Prompts.CleanGenerated(r.Summary);   // no catch-all: with no consequences the timeline shows nothing
            if (storyLine.Length > 0) hist.Add(storyLine);
            var name = pl?.Handle ?? cu!.Handle;

            // Reward, and a breather before the next goal.
            long reward;
            if (pl != null)
            {
                // The reward is worked out from the follower count before it is added to.
                reward = MilestoneFollowers(g, pl, pl.Followers, player: true); AddFollowers(pl, reward);
                pl.Reputation = Math.Clamp(pl.Reputation + 10, -100, MaxLevel);
                StartNewChapter(pl);
            }
            else
            {
                reward = MilestoneFollowers(g, StatsFor(cu!), cu!.FollowerCount, player: false);
                // A character's followers are capped at CountLimit rather than allowed to
                // overflow.
                cu.FollowerCount = Math.Min(CountLimit, cu.FollowerCount + reward);
                // Reputation always stays within -100 to MaxLevel, however often milestones land.
                cu.Reputation = Math.Clamp(cu.Reputation + 10, -100, MaxLevel);
                // The story itself moves on: fresh storyline and a new chapter for whatever comes next.
                var newStory = Prompts.CleanGenerated(r.OwnerStoryline);
                // Storylines of 20 characters or fewer are treated as too thin, and the old one is
                // kept.
                if (newStory.Length > 20) cu.Storyline = newStory;
                Remember(cu, $"Day {day}: I achieved \"{Prompts.Clip(m.Title, 60)}\"", BioLength);
                CharacterNewChapter(g, cu);
            }
            m.FollowerReward = reward;
            if (storyLine.Length > 0) NoteStanding(g, m.OwnerId, "big news: " + storyLine);

            // The world and its circumstances may have shifted under the new goal.
            var newName = Prompts.CleanGenerated(r.WorldName);
            // Only a real rename counts. A change of case alone is ignored.
            if (newName.Length > 0 && !newName.Equals(g.World.Name, StringComparison.OrdinalIgnoreCase))
            { hist.Add($"🏛 {g.World.Name} is now known as {newName}."); g.World.Name = newName; }
            var newSetting = (r.Setting ?? "").Trim();
            // A setting of 40 characters or fewer is ignored, so a stray fragment can't replace
            // the world description.
            if (newSetting.Length > 40) { g.World.Setting = newSetting; hist.Add("📜 The world has changed (see the World page)."); }
            if (!string.IsNullOrWhiteSpace(r.Situation)) g.World.Situation = Prompts.CleanGenerated(r.Situation);
            // Runs even when the model gave no dates.
            StoryCalendarDate(g, PublicDate(r.CalendarDates));

            // An empty trending list keeps the current tags instead of clearing them.
            if (r.Trending.Count > 0) g.World.Trending = CleanTags(r.Trending);

            // Departures the outcome forced.
            foreach (var dep in r.Departures.Take(3))
            {
                var u = FindUser(g, dep.Handle);
                // Skips unknown handles, non-main characters, anyone already gone and the
                // milestone's own owner. At most three leave per milestone.
                if (u == null || !u.IsMain || u.Left || ReferenceEquals(u, cu)) continue;
                var farewell = Prompts.CleanGenerated(dep.FarewellPost);
                if (farewell.Length > 0) AddCharacterPost(g, u, farewell, null);
                // Left is set before the clean-up calls below, so they see the character as
                // already departed.
                u.Left = true;
                u.LeftReason = Prompts.CleanGenerated(dep.Reason);
                // Order matters here. Circles are released first, then plans are called off, then
                // the goal is ended, so nothing is left pointing at the departed character.
                ReleaseCircleOf(g, u, day);   // a departed character is no longer in anyone's circle, anywhere
                CallOffPlansOf(g, u.Id);      // and none of their plans is still on the board, in any circle
                EndMilestoneOf(g, u, day, "Left Brinobex: " + u.LeftReason);   // and no longer carries a goal of their own
                hist.Add($"👋 {u.Name} left Brinobex: {u.LeftReason}");
                Broadcast(g, () => new Notice { Day = CurrentDay, Kind = NoticeKind.System, UserId = u.Id, Text = $"👋 {u.Name} has left Brinobex. {u.LeftReason}" });
                foreach (var mc in g.MainCharacters) Remember(mc, $"Day {day}: @{u.Handle} left Brinobex: {u.LeftReason}", 200);
            }

            // Newcomers: first from the pool, then anyone the model has imagined.
            if (MilestoneCircleOpen(g, m.OwnerId) && pl != null)
                foreach (var name2 in AddNewcomers(g, r.JoiningCircle, 1))
                {
                    // Newcomer names are matched back to the pool by exact name. A name with no
                    // candidate is skipped.
                    var cand = g.Candidates.FirstOrDefault(c => c.Name == name2);
                    if (cand == null) continue;
                    // A player's newcomer only counts when AddMainCharacter returns someone. Only
                    // then is the slot granted and a milestone ensured.
                    var nu = AddMainCharacter(cand.Id, free: true, pl);
                    if (nu != null) { GrantStorySlot(pl); hist.Add($"★ {nu.Name} (@{nu.Handle}) has joined {(g.Multiplayer ? "@" + pl.Handle + "'s" : "your")} circle."); EnsureMilestone(g, nu.Id); }
                }
            else if (MilestoneCircleOpen(g, m.OwnerId) && cu != null)
                foreach (var name2 in AddNewcomers(g, r.JoiningCircle, 1))
                {
                    var cand = g.Candidates.FirstOrDefault(c => c.Name == name2); if (cand == null) continue;
                    // The candidate leaves the pool before becoming a character, so the same one
                    // can't be added twice.
                    g.Candidates.Remove(cand);
                    var nu = NewMainCharacter(g, cand);
                    GrantStorySlot(ProgressOf(cu!));
                    JoinFreeCircle(g, cu!, nu, day);
                    hist.Add($"★ {nu.Name} (@{nu.Handle}) has joined @{cu.Handle}'s circle.");
                }
            // Newcomers from the model don't join any circle. They are only announced.
            foreach (var nm in AddNewcomers(g, r.Newcomers, 2)) hist.Add("✨ " + nm + " has entered the story (meet them on the Characters page).");

            // How people feel about it, the facts it changed, and the posts about it.
            foreach (var rc in r.RelationshipChanges)
            {
                // The same filter as departures: the owner's own opinion of themselves is never
                // changed.
                var who = FindUser(g, rc.Handle); if (who == null || !who.IsMain || who.Left || ReferenceEquals(who, cu)) continue;
                // One milestone moves a relationship by at most 20 either way.
                var d2 = Math.Clamp(rc.Delta, -20, 20);
                var applied = pl != null ? ChangeRelationship(pl, who, d2, rc.Reason, notify: true)
                                         : ChangeOpinion(g, who, cu!, d2, rc.Reason);
                // Only a player's milestone records relationship shifts in its history, and only
                // those that actually took effect.
                if (applied != 0 && pl != null) hist.Add($"{who.Name}: {(applied > 0 ? "+" : "")}{applied} ({rc.Reason})");
            }
            ApplyFactChanges(g, r.FactChanges, null, g.MainCharacters.ToArray());
            // Blank posts are dropped before the cap of four is counted.
            foreach (var np in r.Posts.Where(x => !string.IsNullOrWhiteSpace(x.Text)).Take(4)) AddNpcPost(g, np, null);
            // In single-player mode the player is written as "the player" instead of by handle.
            Chronicle(g, $"MILESTONE ACHIEVED by {(pl != null && !g.Multiplayer ? "the player" : "@" + name)} - \"{m.Title}\": {m.Reason} {storyLine}", day);
            foreach (var x in g.MainCharacters.Where(x => !ReferenceEquals(x, cu)))
                Remember(x, $"Day {day}: big news - @{name} achieved \"{m.Title}\". {(storyLine.Length > 0 ? storyLine : m.Reason)}", 260);
            if (pl != null)
                pl.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Level, Text = $"🏆 Milestone achieved: {m.Title} (+{reward} followers)" });

            // Everyone else hears about it, as a note in the timeline (and a notice).
            var hearText = $"🏁 @{name} achieved their goal \"{m.Title}\"{(storyLine.Length > 0 ? ": " + Prompts.Clip(storyLine, 140) : "")}";
            // Every player except the owner is told. For a player owner, UserId is left null.
            foreach (var other in g.Players.Values.Where(x => !ReferenceEquals(x, pl)))
                other.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.System, UserId = cu?.Id, Text = hearText });
        }
        SaveQuietly();
        Notify();
    }

    /// <summary>
    /// A milestone of the player's that is no longer active and has not been announced to them yet.
    /// </summary>
    public Milestone? UnannouncedMilestone
    {
        get
        {
            lock (Sync)
                return State?.MilestonesOf(PlayerId).FirstOrDefault(m => m.Status != MilestoneStatus.Active && !m.AnnouncedTo.Contains(PlayerId));
        }
    }

    /// <summary>
    /// The save happens outside the lock.
    /// </summary>
    public void AcknowledgeMilestone(Milestone m) { lock (Sync) { m.AnnouncedTo.Add(PlayerId); } SaveQuietly(); Notify(); }

    /// <summary>Every milestone anyone in the world has completed, most recent first.</summary>
    public List<Milestone> CompletedMilestones()
    {
        lock (Sync)
            return State is { } g
                ? g.Milestones.Where(m => m.Status == MilestoneStatus.Completed)
                              .OrderByDescending(m => m.ResolvedDay ?? m.CreatedDay).ToList()
                : new List<Milestone>();
    }

    /// <summary>
    /// Migration: characters used to carry one goal on themselves; everything about a goal now lives on
    /// <see cref="Milestone"/>, with the character as its owner. Converts any saved characters' goals
    /// into whole milestones (carrying each one's owner), already announced to the current players.
    /// </summary>
    private static void MigrateCharacterGoals(GameState s)
    {
        var migrated = false;
        foreach (var u in s.Users.Values)
        {
            var pending = u.PastGoals.Select(x => (x, achieved: false)).ToList();
            // Only a goal still marked "active" becomes an active milestone. All past goals are
            // resolved.
            if (u.Goal != null) pending.Add((u.Goal, u.Goal.Status == "active"));   // the old "active" goal was live, unless it had already run out
            migrated |= pending.Count > 0;
            foreach (var (g, live) in pending)
            {
                s.Milestones.Add(new Milestone
                {
                    OwnerId = u.Id, Title = g.Title, Description = g.Description, CreatedDay = g.CreatedDay,
                    Objectives = { new MilestoneObjective { Text = g.Description.Length > 0 ? g.Description : g.Title, Progress = g.Progress, Note = g.Note } },
                    Status = live ? MilestoneStatus.Active : g.Status == "achieved" ? MilestoneStatus.Completed : MilestoneStatus.Bypassed,
                    ResolvedDay = g.ResolvedDay, Reason = g.Outcome.Length > 0 ? g.Outcome : g.Note,
                    Consequences = g.Consequences,
                    CompletedBy = g.Status == "achieved" ? [u.Id] : [],
                    AnnouncedTo = s.Players.Keys.ToHashSet(),
                });
            }
            // The old fields are cleared so the migration never runs twice for the same character.
            u.Goal = null;
            u.PastGoals.Clear();
        }
        if (!migrated) return;
        // Keep list order chronological enough: resolved first, by day; active last.
        var all = s.Milestones.OrderBy(m => m.Status == MilestoneStatus.Active ? 1 : 0).ThenBy(m => m.ResolvedDay ?? m.CreatedDay).ToList();
        s.Milestones.Clear();
        s.Milestones.AddRange(all);
    }

    

    // ---------- operations run by the characters themselves, while the player sleeps ----------

    /// <summary>
    /// The characters' own missions, run at dawn for each leader whose circle they are in:
    ///  - promoters talk up the leader's followers;
    ///  - a moderator repairs the leader's name;
    ///  - guards catch any scheme against the leader;
    ///  - a digger looks for secrets about a target;
    ///  - a scout may bring back a recruit, if there's room to be had.
    /// </summary>
    private void MissionsAtDawn(GameState g)
    {
        // Missions only run while schemes are enabled.
        if (!g.SchemesNow) return;
        ExpireOffers(g);
        var gained = new Dictionary<string, long>();   // followers found for each leader
        var cleaned = new Dictionary<string, int>();   // name repaired for each leader
        // Each character in post does their own work for the operation.
        foreach (var mc in g.MainCharacters.Where(u => !u.Left && !OnAScheme(g, u.Id)).ToList())
            foreach (var leaderId in mc.Positions.Keys.Where(mc.CircleOf.Contains).ToList())
            {
                var op = SideOf(g, leaderId); if (op == null) continue;
                var p = StatsFor(mc);
                switch (MissionOf(mc, leaderId))
                {
                    case "talkup":
                        // Damping is measured against followers plus what earlier promoters
                        // already added today, so each extra promoter for the same leader adds
                        // less.
                        var got = DampGain((op.Followers * PromoterDailyShare + PromoterDailyBase) * StatMult(p, p.Stats.Charisma, 0.1),
                                           op.Followers + gained.GetValueOrDefault(leaderId));
                        if (got <= 0) break;
                        // A negative loss is a gain here.
                        LoseFollowers(op, -got);
                        // A leader is recorded only when followers were actually gained, so every
                        // reported entry is positive.
                        gained[leaderId] = gained.GetValueOrDefault(leaderId) + got; break;
                    case "mend":
                        if (op.Reputation >= MaxLevel) break;   // nothing good left to mend
                        // One star plus one per four points of effective charisma above 1. For
                        // example, Eff 5 gives 1 + (int)(4 / 4) = 2, and Eff 3 gives 1.
                        var star = 1 + (int)((Eff(p, p.Stats.Charisma) - 1.0) / 4);
                        AddName(op, star); cleaned[leaderId] = cleaned.GetValueOrDefault(leaderId) + star; break;
                    case "guard":
                        GuardSweep(g, mc, leaderId); break;
                    case "secrets": // dig into the target's affairs
                        DigSecrets(g, mc, leaderId); break;
                    case "scout":
                        if (g.Recruiting && HasRoom(g, leaderId)) FindRecruit(g, leaderId, "scout", mc);
                        break;
                }
            }
        // The union reports a leader only once even when both kinds of work were done. Character
        // leaders are skipped because PlayerById finds none.
        foreach (var pid in gained.Keys.Union(cleaned.Keys))   // tell each player what their people did today
        {
            var player = g.PlayerById(pid); if (player == null || player.Left) continue;
            var bits = new List<string>();
            if (gained.GetValueOrDefault(pid) > 0) bits.Add($"+{gained[pid]:N0} followers");
            if (cleaned.GetValueOrDefault(pid) > 0) bits.Add($"your name +{cleaned[pid]}");
            player.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System,
                Text = "📣 Your promoters' work today: " + string.Join(", ", bits) + "." });
        }
        TurnUps(g);   // and anyone respected enough may simply put themselves forward on their own
        CharactersTakeOffers(g);   // then each member weighs up the day's offers to them, and decides
    }

    /// <summary>
    /// How far an author's new post travels, where an operation is running: a boost for each of their
    /// promoters whose mission is to push posts. 1.0 where there is no operation.
    /// </summary>
    internal static double PushBoost(GameState g, string authorId)
    {
        if (!g.SchemesNow) return 1.0;
        double boost = 1.0;
        // Each pushing promoter adds 0.15 scaled by charisma. Two with a multiplier of 1 give 1.3.
        foreach (var mc in InPosition(g, authorId, "promoter").Where(m => !m.Left && MissionOf(m, authorId) == "push" && !OnAScheme(g, m.Id)))
            boost += 0.15 * StatMult(StatsFor(mc), StatsFor(mc).Stats.Charisma, 0.1);
        return boost;
    }

    /// <summary>A guard keeps an eye on the leader: any running, unexposed scheme against them has a
    /// chance of being caught there and then, better the sharper the guard's wit. The caught scheme is
    /// exposed, and the guard remembers catching it.</summary>
    private void GuardSweep(GameState g, NpcUser guard, string leaderId)
    {
        var p = StatsFor(guard);
        // The list is copied first because Expose can change the scheme list while it is being
        // walked.
        foreach (var scheme in g.SchemeList.Where(x => x.Running && !x.Exposed && x.TargetId == leaderId).ToList())
            if (SchemeDice() < GuardCatch + 0.03 * (Eff(p, p.Stats.Wit) - 1.0))
            {
                Expose(g, scheme, SchemeDice() < 0.5, "@" + guard.Handle + ", who guards you, caught on to it");
                Remember(guard, $"Day {g.Day}: I caught @{Prompts.HandleOf(g, scheme.AgentId)} scheming against @{Prompts.HandleOf(g, leaderId)}.", 200);
            }
    }

    /// <summary>A character digs into their mission target's affairs for their leader. They may be caught
    /// snooping (and go back to guarding), or turn up something new: a scene the target was in, or a
    /// private message they wrote, which the leader is told about.</summary>
    private void DigSecrets(GameState g, NpcUser agent, string leaderId)
    {
        var targetId = agent.MissionTargets.GetValueOrDefault(leaderId);
        if (targetId == null) return;
        var t = SideOf(g, targetId);
        if (t == null || t.Id == leaderId) return;
        var p = StatsFor(agent);
        var edge = Eff(p, p.Stats.Wit) - Eff(t.Stats, t.Stats.Stats.Wit);
        // Getting caught ranges from 2% to 20%. Higher wit than the target lowers it.
        if (SchemeDice() < Math.Clamp(CaughtChance - 0.02 * edge, 0.02, 0.2))
        {
            ChangeOpinion(g, t.Mind, agent.Id, -10, "was snooping into my business");
            TellTarget(g, t, "🔍 You caught @" + agent.Handle + " snooping into your business.", "I caught @" + agent.Handle + " snooping into my business.");
            // A caught digger is moved to guarding and their target is dropped, so they don't dig
            // again tomorrow.
            agent.Missions[leaderId] = "guard";
            agent.MissionTargets.Remove(leaderId);
            TellLeaderOf(g, leaderId, $"🔍 @{agent.Handle} was caught digging into @{t.Handle}'s business and has stopped. They're guarding you instead.");
            return;
        }
        // A find ranges from 10% to 70%, better with a wit edge.
        if (SchemeDice() >= Math.Clamp(SecretChance + 0.04 * edge, 0.1, 0.7)) return;
        // A source already turned up for this leader is never reported twice. This depends on the
        // source keys below staying stable.
        var fresh = SecretsAbout(g, t, leaderId).Where(x => !g.Secrets.Any(s => s.LeaderId == leaderId && s.Source == x.Source)).ToList();
        if (fresh.Count == 0) return;
        var scenes = fresh.Where(x => x.Source.StartsWith("scene:")).ToList();
        // A scene is preferred 70% of the time, and always chosen when nothing else was found.
        // Both branches take the latest entry. The other branch only runs when a non-scene entry
        // exists.
        var pick = scenes.Count > 0 && (scenes.Count == fresh.Count || SchemeDice() < 0.7)
            ? scenes[scenes.Count - 1]
            : fresh.Last(x => !x.Source.StartsWith("scene:"));
        g.Secrets.Add(new SchemeSecret { LeaderId = leaderId, TargetId = t.Id, ById = agent.Id, Day = g.Day, Source = pick.Source, Text = pick.Text });
        // Only the newest 400 secrets are kept, and the oldest is dropped first.
        if (g.Secrets.Count > 400) g.Secrets.RemoveAt(0);
        TellLeaderOf(g, leaderId, $"🔍 @{agent.Handle} dug something up on @{t.Handle}: {pick.Text}");
    }

    /// <summary>What could be dug up about a target from the last two weeks, leaving out anything the
    /// leader was part of: scenes they were in, private chats, and their direct messages.</summary>
    private static List<(string Source, string Text)> SecretsAbout(GameState g, Side t, string leaderId)
    {
        var found = new List<(string Source, string Text)>();
        // Covers the last 14 days. Untitled scenes and scenes the leader attended are left out.
        foreach (var scene in g.ScenesOf(t.Id).Where(e => e.Day >= g.Day - 14 && e.Title.Length > 0 && !e.ParticipantIds.Contains(leaderId)))
            found.Add(($"scene:{scene.Day}:{scene.Title}", $"on day {scene.Day} they were at \"{Prompts.Clip(scene.Title, 60)}\": {Prompts.Clip(scene.Description, 220)}"));
        foreach (var chat in g.CharacterChats.Where(c => (c.FromId == t.Id || c.ToId == t.Id) && c.Day >= g.Day - 14 && c.FromId != leaderId && c.ToId != leaderId && c.Lines.Count > 0))
        {
            var otherId = chat.FromId == t.Id ? chat.ToId : chat.FromId;
            // The target's own line is quoted if they wrote one. Otherwise the chat's first line
            // is used.
            var line = chat.Lines.FirstOrDefault(l => l.UserId == t.Id) ?? chat.Lines[0];
            // Chats without a timestamp fall back to the day, so two chats between the same pair
            // on one day share a key.
            found.Add(($"chat:{chat.FromId}:{chat.ToId}:{chat.At?.Ticks ?? chat.Day}",
                $"on day {chat.Day}, @{Prompts.HandleOf(g, line.UserId)} wrote privately to @{Prompts.HandleOf(g, line.UserId == t.Id ? otherId : t.Id)}: \"{Prompts.Clip(line.Text, 200)}\""));
        }
        if (t.P != null)
            foreach (var (otherId, thread) in t.P.Dms.Where(kv => kv.Key != leaderId))
                foreach (var dm in thread.Messages.Where(m => m.Day >= g.Day - 14 && m.Text.Length > 0))
                    found.Add(($"dm:{t.Id}:{otherId}:{dm.At.Ticks}",
                        $"on day {dm.Day}, @{(dm.FromPlayer ? t.Handle : Prompts.HandleOf(g, otherId))} wrote privately to @{(dm.FromPlayer ? Prompts.HandleOf(g, otherId) : t.Handle)}: \"{Prompts.Clip(dm.Text, 200)}\""));
        return found;
    }

    /// <summary>Tells a leader something: a player as a notice, a character as a memory.</summary>
    private static void TellLeaderOf(GameState g, string leaderId, string text)
    {
        var player = g.PlayerById(leaderId);
        if (player != null && !player.Left)
        {
            player.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, Text = text });
            return;
        }
        if (g.Users.TryGetValue(leaderId, out var u) && !u.Left)
            Remember(u, $"Day {g.Day}: {text.Substring(2).Trim()}", 220);
    }

    /// <summary>
    /// For example, 999 followers and reputation 0 give 0.05 + 0.05 × 3 = 0.2. The result is
    /// clamped between 0.02 and ExposeOnCrit.
    /// </summary>
    internal static double TurnUpChance(long followers, int reputation)
        => Math.Clamp(.05 + .05 * Math.Log10(followers + 1) + reputation / 400.0, 0.02, ExposeOnCrit);

    /// <summary>Whether another recruit could come to a leader: for a player, the slots they use plus the
    /// offers already pending must stay under their character slots; for a character's free circle, it
    /// needs slots left over after the pending offers.</summary>
    private bool HasRoom(GameState g, string leaderId)
    {
        // Pending offers count against room, so a leader can't collect more offers than they have
        // slots.
        var pending = g.RecruitOffers.Count(o => o.ForId == leaderId);
        var player = g.PlayerById(leaderId);
        if (player != null && !player.Left) return UsedSlots(g, player) + pending < player.CharacterSlots;
        // A departed player falls through to the character lookup.
        return g.Users.TryGetValue(leaderId, out var u) && FreeCircleSlotsLeft(g, u) - pending > 0;
    }

    /// <summary>The leaders, players and free characters alike, with room for another recruit.</summary>
    private List<Side> RecruitingLeaders(GameState g)
        => g.Players.Values.Where(p => !p.Left && HasRoom(g, p.Id)).Select(p => SideOf(g, p.Id)!)
            .Concat(g.MainCharacters.Where(u => u.Free && HasRoom(g, u.Id)).Select(u => SideOf(g, u.Id)!).OfType<Side>()).ToList();

    /// <summary>Every so often someone just puts themselves forward to a leader with room, no search needed:
    /// more likely the bigger and better regarded the leader is.</summary>
    private void TurnUps(GameState g)
    {
        if (!g.RecruitsComeToYou) return;
        foreach (var L in RecruitingLeaders(g))
            if (g.CircleOf(L.Id).Any() && !g.RecruitOffers.Any(o => o.ForId == L.Id && o.How == "turnup") && SchemeDice() < TurnUpChance(L.Followers, L.Reputation))
                FindRecruit(g, L.Id, "turnup", null);
    }
}
