using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Components;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>
    /// Discusses today's goal with its owner, in the narrator's voice, and applies what comes
    /// out of it: changed wording, progress, and a goal declared completed or set aside.
    /// Call sites hand over a copy of the chat they've rendered (it isn't kept anywhere).
    /// </summary>
    public async Task<GoalChatReply> DiscussGoalAsync(
        IReadOnlyList<(bool Mine, string Text)> chat, string message, CancellationToken ct = default)
    {
        // Both AI calls are made outside Sync so other readers are never blocked while the model
        // answers; everything read under the first lock is re-checked after the await.
        await TakeOverFromIdleAsync(); // an idle world yields here: the goal talk is what the player waits for
        var g = State ?? throw new InvalidOperationException("No world loaded.");
        string system, prompt;
        Milestone m;
        lock (Sync)
        {
            if (g.GoalTalk == GoalTalk.Off)
                throw new InvalidOperationException("This world doesn't have goal discussions: the end of each day decides.");
            m = g.ActiveMilestoneOf(PlayerId)
                ?? throw new InvalidOperationException("You don't have a goal right now.");
            system = Prompts.SystemNarrator(g.World);
            prompt = Prompts.GoalDiscussion(g, CurrentPlayer ?? throw new InvalidOperationException("Only players have goals."),
                m, chat, message.Trim(), inner: false);
        }
        _askingAi = true;
        GoalChatResult result;
        try { result = await _llm.ChatJsonAsync<GoalChatResult>(system, prompt, ct); }
        finally { _askingAi = false; _lastBusy = DateTime.UtcNow; }
        // The reply may arrive after a load or a new game. Applying it then would change a
        // milestone that no longer belongs to the current State, so the call throws.
        if (!ReferenceEquals(State, g))
            throw new InvalidOperationException("The world changed while you were talking.");

        var changes = new List<string>();
        var status = (result.Status ?? "").Trim().ToLowerInvariant();
        var rawVerdict = (result.Verdict ?? "").Trim().ToLowerInvariant();
        // Any verdict outside the four known words is treated as "info", which counts as no ruling
        // at all further down.
        var verdict = rawVerdict is "agree" or "partly" or "disagree" or "info" ? rawVerdict : "info";
        var reply = Fallback(Prompts.CleanGenerated(result.Reply), "Let me think about that one.");
        int day;
        lock (Sync)
        {
            day = g.Day;
            // A goal closed while the model was answering keeps its settled status. The model's
            // reply is still shown, but none of its changes or status are applied.
            if (m.Status != MilestoneStatus.Active) // settled in the meantime (the nightly pass)
                return new GoalChatReply(Fallback(Prompts.CleanGenerated(result.Reply),
                    "That goal has already been settled."), "info", changes, m.Status);
            // The model may still suggest wording, progress or a status here. Those are dropped,
            // and the player is told why only when something would actually have changed.
            if (GoalRuledToday(g, m))
            {
                // The nightly judgment and this chat are the same decision, made by the same
                // named rules: whichever one has already spoken is the goal's verdict today,
                // and nothing changes again until the next goal arrives.
                if (verdict != "info" || result.ObjectiveChanges.Count > 0 ||
                    status is "completed" or "bypassed")
                    changes.Add("⏳ The game master has already ruled on this goal today: " +
                                "nothing changes until tomorrow.");
                return new GoalChatReply(reply, "info", changes, m.Status);
            }
            // On an AbandonOnly world a "completed" answer drops back to active. "bypassed" still
            // goes through, so setting a goal aside is the only way this chat can close one.
            if (status == "completed" && g.GoalTalk == GoalTalk.AbandonOnly)
            {
                status = "active";
                changes.Add("🌙 Only the end of the day can complete a goal in this world: " +
                            "it's judged tonight.");
            }

            foreach (var ch in result.ObjectiveChanges)
            {
                // Objective numbers from the model are 1-based. Any number outside 1..Count is
                // skipped rather than thrown on, because the model can name objectives that don't
                // exist.
                if (ch.Number < 1 || ch.Number > m.Objectives.Count) continue;
                var o = m.Objectives[ch.Number - 1];
                var newText = Prompts.CleanGenerated(ch.NewText);
                // A wording change that differs only in letter case counts as no change, so it
                // adds no chronicle entry and no change line.
                if (newText.Length > 0 && !newText.Equals(o.Text, StringComparison.OrdinalIgnoreCase))
                {
                    changes.Add($"✎ Objective {ch.Number} is now: {newText}");
                    // The chronicle entry is written before o.Text is replaced, so it still sees
                    // the old wording.
                    Chronicle(g, $"The goal \"{m.Title}\" was adjusted: \"{Prompts.Clip(o.Text, 80)}\" " +
                                 $"became \"{Prompts.Clip(newText, 80)}\"", day);
                    o.Text = newText;
                }
                // This is taken before Judged clamps the value. It compares the model's raw
                // number, so a suggestion lower than the current progress still counts as
                // backwards even if Judged keeps the old figure.
                bool backwards = ch.Progress < o.Progress;
                // Judged decides the final progress from the suggestion. The change line shows
                // only the effect, e.g. "40% → 60%", and nothing is written when the judged value
                // equals the current one.
                var judged = o.Judged(ch.Progress);
                if (judged != o.Progress)
                {
                    changes.Add($"▲ Objective {ch.Number}: {o.Progress}% → {judged}%");
                    o.Progress = judged;
                }
                // A note that came with backwards progress is not kept, so the stored note never
                // explains a step the goal didn't take.
                if (!backwards && !string.IsNullOrWhiteSpace(ch.Note)) o.Note = Prompts.CleanGenerated(ch.Note);
            }

            if (status is "completed" or "bypassed")
            {
                m.Status = status == "completed" ? MilestoneStatus.Completed : MilestoneStatus.Bypassed;
                m.ResolvedDay = day;
                m.Reason = Fallback(Prompts.CleanGenerated(result.Reason), status == "completed"
                    ? "You did it." : "It couldn't be done any more.");
                // Clearing AnnouncedTo lets the resolution be announced again to everyone.
                m.AnnouncedTo.Clear();
                if (m.Status == MilestoneStatus.Completed) m.CompletedBy = new List<string> { m.OwnerId };
                changes.Add(status == "completed"
                    ? "🏁 Goal completed!"
                    : "↷ Goal set aside: a new one will take its place.");
            }
            // So does any chat about a goal still open (even with no change asked for): talking
            // it over is what this day's goal is for, same as the end-of-day judgment.
            if (verdict != "info" || changes.Count > 0) m.RuledDay = day;
        }
        // State is saved and the UI told about the verdict before the slower consequence step, so
        // the player sees the outcome right away.
        SaveQuietly();
        Notify();
        // Consequences are applied once the goal is closed.
        if (m.Status == MilestoneStatus.Completed)
        {
            // This is awaited outside the lock and may take a while. Scoring happens only if the
            // same world is still loaded afterwards.
            await MilestoneConsequencesAsync(g, m, day);
            if (ReferenceEquals(State, g))
                lock (Sync) ScoreMilestone(g, m.OwnerId, m.Title, day);
        }
        else if (m.Status == MilestoneStatus.Bypassed)
            lock (Sync)
                Chronicle(g, $"The goal \"{m.Title}\" was abandoned: {m.Reason}", day);
        // Any closed goal, whether completed or set aside, asks EnsureMilestone for a successor,
        // then saves again.
        if (m.Status != MilestoneStatus.Active)
        {
            lock (Sync) EnsureMilestone();
            SaveQuietly();
            Notify();
        }
        return new GoalChatReply(reply, verdict, changes, m.Status);
    }

    /// <summary>Did the game master already rule on this goal today (on this world's rules)?</summary>
    public static bool GoalRuledToday(GameState g, Milestone m) => g.GoalTalkDaily && m.RuledDay == g.Day;

    // ---------- bookmarks ---------------------------------------------------

    /// <summary>The player's saved pages (a copy: the page renders and reorders it).</summary>
    public List<Bookmark> Bookmarks()
    {
        // The copy means the page can reorder or iterate it without holding Sync. Without a
        // current player the list is empty.
        lock (Sync) return CurrentPlayer?.Bookmarks.ToList() ?? [];
    }

    /// <summary>
    /// Paths are compared exactly, with case-sensitive ordinal equality.
    /// </summary>
    public bool IsBookmarked(string path)
    {
        lock (Sync) return CurrentPlayer?.Bookmarks.Any(b => b.Path == path) == true;
    }

    public void ToggleBookmark(string path, string title)
    {
        lock (Sync)
        {
            var me = CurrentPlayer;
            if (me is null) return;
            var existing = me.Bookmarks.FirstOrDefault(b => b.Path == path);
            if (existing is not null)
                me.Bookmarks.Remove(existing);
            else
                me.Bookmarks.Add(new Bookmark
                    { Path = path, Title = Prompts.Clip(string.IsNullOrWhiteSpace(title) ? path : title.Trim(), 60) });
        }
        SaveQuietly();
        Notify();
    }

    public void RemoveBookmark(string path)
    {
        lock (Sync)
        {
            var me = CurrentPlayer;
            if (me is null) return;
            // RemoveAll keeps this harmless when the path isn't bookmarked, or appears more than
            // once.
            me.Bookmarks.RemoveAll(b => b.Path == path);
        }
        SaveQuietly();
        Notify();
    }

    // ---------- people in your story ---------------------------------------

    /// <summary>
    /// Steps a main character back into the side cast: nothing in the chronicle changes, but
    /// their slot frees up and they stop shaping today's events and the player's timeline.
    /// </summary>
    public void DemoteToSide(string userId)
    {
        lock (Sync)
        {
            var g = State;
            var me = CurrentPlayer;
            // Every precondition fails silently. The UI hides the button in these cases, so there
            // is nothing to report.
            if (g is null || me is null || me.Left || !g.Users.TryGetValue(userId, out var u)
                || !u.CircleOf.Contains(me.Id) || u.Left) return;
            if (u.LockedIn.Contains(me.Id)) return; // the world says they're staying: the button is absent for a reason
            // They are removed only from this player's circle. Other players' circles keep them,
            // which the notice below spells out.
            LeaveCircle(u, me.Id);
            Remember(u, $"Day {g.Day}: @{me.Handle} stepped back from me; I'm no longer in their inner circle", Game.GameService.BioLength);
            me.Notices.Add(new Notice
            {
                Day = CurrentDay,
                Kind = NoticeKind.System,
                UserId = u.Id,
                Text = u.CircleOf.Count > 0
                    ? $"{u.Name} is out of your circle (they're still in someone else's). Their slot is free."
                    : u.IsMain
                        ? $"{u.Name} is out of your circle (they're one of the world's own main characters). Their slot is free."
                        : $"{u.Name} is now a side character. Their slot is free."
            });
            Chronicle(g, $"{Who(g, me)} stepped back from @{u.Handle} ({u.Name}); " +
                         (g.Multiplayer ? "they're no longer part of their circle" : "they're no longer part of the inner circle") + ".");
        }
        SaveQuietly();
        Notify();
    }

    /// <summary>
    /// Drops a suggestion so it won't be offered again, and tops the pool up so there are
    /// always some left to choose from.
    /// </summary>
    public void DismissCandidate(string candidateId)
    {
        lock (Sync)
        {
            var g = State;
            var me = CurrentPlayer;
            if (g is null || me is null) return;
            var c = g.Candidates.FirstOrDefault(c => c.Id == candidateId);
            if (c is null) return;
            g.Candidates.Remove(c);
            me.DismissedCandidates.Add(c.Name + ": " + Prompts.Clip(c.Bio, 80));
            // The dismissed list is capped at 40 entries, and the oldest is dropped first once the
            // cap is passed.
            if (me.DismissedCandidates.Count > 40) me.DismissedCandidates.RemoveAt(0);
        }
        // This is called outside Sync, after the removal, so the top-up sees the smaller pool.
        EnsureCandidates();
        SaveQuietly();
        Notify();
    }

    /// <summary>Can this person still be taken into the player's circle?</summary>
    public bool CanPromote(NpcUser u)
    {
        // CanPromote reads _promoting without its lock. IsPromoting is the locked read.
        return !u.CircleOf.Contains(PlayerId) && !u.Left && CanAddCharacter && !_promoting.Contains(u.Id) && RecruitBlockFor(u.Id) is null;
    }

    public bool IsPromoting(string userId)
    {
        lock (_promoting) return _promoting.Contains(userId);
    }

    /// <summary>
    /// Takes someone from the side cast into the player's inner circle: the day still has its
    /// usual shape of events, and their profile fills out when there is time for it. A world
    /// that generated this person knew their mind in the moment (no model call, nothing to wait
    /// on); the model only writes a character that predates this — hand-authored worlds had none.
    /// </summary>
    public async Task<bool> PromoteToMainAsync(string userId, bool intro = true)
    {
        var g = State;
        var me = CurrentPlayer;
        // State and the player are read once. After the model call, the code checks the world is
        // still the same one before writing.
        if (g is null || me is null || !g.Users.TryGetValue(userId, out var u) || !CanPromote(u)) return false;
        var wasMain = u.IsMain;
        // A character who already has both personality and storyline joins at once, with no model
        // call.
        if (!string.IsNullOrWhiteSpace(u.Personality) && !string.IsNullOrWhiteSpace(u.Storyline))
        {
            lock (Sync)
            {
                JoinCircle(g, u, me.Id);
                RecruitedAway(g, u, me.Id); // the account stops posting under whoever used to speak for them
                // Set.Add returns false for an existing follow, so the follower count only goes up
                // on a new one.
                if (u.FollowsPlayers.Add(me.Id)) me.Followers++;
                me.Notices.Add(new Notice
                {
                    Day = CurrentDay, Kind = NoticeKind.Follow, UserId = u.Id,
                    Text = wasMain ? $"★ {u.Name} (@{u.Handle}) is now in your circle too." : $"★ {u.Name} (@{u.Handle}) is back in your story."
                });
                Chronicle(g, wasMain ? $"{Who(g, me)} brought @{u.Handle} ({u.Name}) into their circle too."
                                     : $"{Who(g, me)} brought @{u.Handle} ({u.Name}) back into their circle.");
            }
            EnsureMilestone();
            SaveQuietly();
            Notify();
            return true;
        }
        // The person is marked as in flight so CanPromote blocks a second concurrent promotion of
        // the same id. The finally block always clears the mark.
        lock (_promoting) _promoting.Add(userId);
        Notify();
        try
        {
            string system, prompt;
            lock (Sync) { system = Prompts.SystemNarrator(g.World); prompt = Prompts.PromoteCharacter(g, me, u); }
            var result = await _llm.ChatJsonAsync<CharacterGenResult>(system, prompt);
            if (!ReferenceEquals(State, g)) return false; // the world changed while this was being named
            lock (Sync)
            {
                // CanAddCharacter is checked again after the await because the seat may have been
                // taken in the meantime.
                if (!CanAddCharacter) return false; // the empty seat filled up while they were being named
                var c = result.Character;
                JoinCircle(g, u, me.Id);
                u.Personality = Prompts.CleanGenerated(c.Personality);
                u.Storyline = Prompts.CleanGenerated(c.Storyline);
                u.Appearance = Prompts.CleanGenerated(c.Appearance);
                if (!string.IsNullOrWhiteSpace(c.Bio)) u.Bio = Prompts.CleanGenerated(c.Bio);
                if (u.FollowsPlayers.Add(me.Id)) me.Followers++;
                // Follower count only ever rises here, to a random figure in 300..1999, so an
                // existing large following is kept.
                u.FollowerCount = Math.Max(u.FollowerCount, _rng.Next(300, 2000));
                me.Notices.Add(new Notice
                {
                    Day = CurrentDay, Kind = NoticeKind.Follow, UserId = u.Id,
                    Text = $"★ {u.Name} (@{u.Handle}) is now part of your story and follows you."
                });
                Chronicle(g, $"{Who(g, me)} brought @{u.Handle} ({u.Name}) into their circle.");
                Remember(u, $"Day {g.Day}: @{me.Handle} brought me into their inner circle", BioLength);
            }
            // The hello is queued to run later for this player. Its failure handler does nothing.
            if (intro) EnqueueFor(me.Id, u.Name + " is saying hello",
                () => IntroAsync(me.Id, userId),
                _ => { });
            EnsureMilestone();
            SaveQuietly(); return true;
        }
        catch (Exception ex)
        {
            // Model or parse failures surface as LastError and return false. The _promoting mark
            // is still cleared in finally.
            LastError = "Couldn't bring them into the story: " + ex.Message;
            return false;
        }
        finally
        {
            lock (_promoting) _promoting.Remove(userId);
            Notify();
        }
    }

    /// <summary>The player describes someone in one line; the GameMaster builds the character.</summary>
    public async Task<CharacterCandidate> CreateCustomCandidateAsync(string name, string description, CancellationToken ct, string? appearance = null)
    {
        var g = State ?? throw new InvalidOperationException("No game");
        Player me = CurrentPlayer!;
        var result = await _llm.ChatJsonAsync<CharacterGenResult>(Prompts.SystemNarrator(g.World), Prompts.CustomCharacter(g, name, description), ct);
        var c = result.Character;
        // The typed name wins over the model's; the model's name is used only when the typed one
        // is empty.
        var typed = Fallback(name, c.Name);
        // The GameMaster provides a handle; typed names get @{surname}: the full name
        // stays on their profile, and the accounts that still expect a single word find their
        // own. A handle that reused one of the typed words is the model ignoring the rule,
        // and gets the same treatment.
        var typedParts = Names.Parts(typed);
        // Matching is case-insensitive and by substring. For "Ana Ruiz", the handle "ruizfan"
        // contains "Ruiz", so it is replaced by Names.HandleFor.
        var invented = c.Handle.Length > 0 && !typedParts.Any(p => c.Handle.Contains(p, StringComparison.OrdinalIgnoreCase));
        var handle = invented ? c.Handle : Names.HandleFor(typed);
        var candidate = new CharacterCandidate
        {
            Handle = UniqueHandle(g, handle.Length > 0 ? handle : typed),
            Name = typed,
            Bio = Prompts.CleanGenerated(c.Bio),
            Personality = Prompts.CleanGenerated(c.Personality),
            Storyline = Prompts.CleanGenerated(c.Storyline),
            Custom = true,
            Appearance = string.IsNullOrWhiteSpace(appearance) ? Prompts.CleanGenerated(c.Appearance) : appearance.Trim()
        };
        lock (Sync)
        {
            // With Recruits come to you on, a brand-new person turns up in their own inbox:
            // they join only when the player invites them in (Profile, Invite to my story).
            if (g.RecruitsComeToYou && me is not null && g.CircleOf(me.Id).Any())
                g.MadeUp.Add(new MadeUpPerson { OwnerId = me.Id, Person = candidate });
            else
                g.Candidates.Add(candidate);
        }
        SaveQuietly(); Notify();
        return candidate;
    }

    // ---------- day planning events -------------------------------------------------------

    /// <summary>The player can arrange one evening event for tonight when the day is still being planned.</summary>
    public bool CanPlan => State is { } g && CanAct && CurrentPlayer is { } me
                           && me.Plan is null && !HasPlansTonight(g, me.Id)
                           && !me.Events.Any(e => e.Planned && e.Day == g.Day);

    public DayEvent? CreatePlan(string topic, IEnumerable<string> inviteeIds, bool extended = false, string? placeId = null)
    {
        // This is checked before the lock, and CanPlan is not checked again inside it.
        if (!CanPlan || string.IsNullOrWhiteSpace(topic)) return null;
        Player me = CurrentPlayer!;
        DayEvent plan;
        lock (Sync)
        {
            var g = State!;
            plan = new DayEvent
            {
                Planned = true,
                Day = g.Day, Topic = topic.Trim(), Title = Prompts.Clip(topic.Trim(), 60),
                Rounds = extended ? DayEvent.MaxRounds : 1,
                // Where it's to happen: kept only for a place the player may enter (the model
                // pick the EXE validates against the world's own map, as everywhere else).
                PlaceId = g.Map?.Place(placeId) is { } picked && CanEnter(g, me.Id, picked) ? picked.Id : ""
            };
            // Invitees are deduplicated first, then filtered to people who haven't left. The
            // player's own id is excluded, and the list is cut to four. Unknown ids are dropped.
            var invitees = inviteeIds.Distinct()
                .Where(id => g.Users.TryGetValue(id, out var u) ? !u.Left
                                                                : id != me.Id && g.PlayerById(id) is { Left: false })
                .Take(MaxInvites)
                .ToArray();
            foreach (var id in invitees)
            {
                plan.Invites.Add(new EventInvite { UserId = id });
                var opener = "📅 Invite for tonight" + AtPlace(g, plan) + ": " + plan.Topic;
                // Another player is a person on the far side: the invitation lands in their
                // inbox as a match request (answered on their Plans page), and they learn of
                // its day when they accept, not the moment it's sent.
                if (g.PlayerById(id) is { } otherPlayer)
                {
                    var now = DateTime.UtcNow;
                    Thread(me, id).Messages.Add(new DirectMessage { Day = g.Day, FromPlayer = true, Text = opener, At = now });
                    var theirs = Thread(otherPlayer, me.Id);
                    theirs.Messages.Add(new DirectMessage { Day = g.Day, Text = opener + "  (Accept or decline on the Plans page.)", At = now });
                    theirs.Unread = true;
                    otherPlayer.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Event, UserId = me.Id,
                        Text = $"📅 {me.Name} invited you: {plan.Title} — answer on the Plans page" });
                }
                else
                {
                    Thread(me, id).Messages.Add(new DirectMessage { Day = CurrentDay, FromPlayer = true, Text = opener });
                    Thread(me, id).Typing = true;
                }
            }
            // The flag is true when every invite went to a player, including when there are no
            // invites at all. Only NPC invites need the model to answer.
            plan.InvitesAnswered = plan.Invites.All(i => g.IsPlayer(i.UserId)); // a player-only host's rounds await the other person's ok
            me.Plan = plan;
            CountAction(me);
            me.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Event, Text = "You made plans for tonight: " + plan.Title });
            Chronicle(g, $"The player made plans for tonight: \"{plan.Topic}\" (invited {(plan.Invites.Count == 0 ? "nobody" : string.Join(", ", plan.Invites.Select(i => "@" + Prompts.HandleOf(g, i.UserId))))})");
        }
        var pid = me.Id;
        if (!plan.InvitesAnswered)
            EnqueueFor(pid, "Invitations are being answered", () => InviteResponsesAsync(pid, plan),
                _ =>
                {
                    // If the answering job fails, the plan is still marked answered and typing
                    // indicators are cleared, so nobody keeps showing as typing.
                    plan.InvitesAnswered = true;
                    foreach (var inv in plan.Invites)
                        if (me.Dms.TryGetValue(inv.UserId, out var d)) d.Typing = false;
                });
        AfterAction(me);
        return plan;
    }

    private async Task InviteResponsesAsync(string playerId, DayEvent plan)
    {
        var g = State!;
        var me = g.Players[playerId];
        string system, prompt;
        lock (Sync)
        {
            if (CalledOff(g, plan)) return; // plan abandoned in the meantime: the invitees got theirs on the spot
            // Someone who got a newer invitation (above all: the player) took that spot while
            // this conversation was being asked for: they're in no position to answer, so the
            // earlier plan gets a "can't" instead of a model-invented conflict over two tables.
            foreach (var inv in plan.Invites
                         .Where(i => i.Accepted is null && !g.IsPlayer(i.UserId)
                                     && PlanOn(g, i.UserId, plan.Day) is { } conflict && conflict != plan).ToList())
            {
                inv.Accepted = false;
                inv.Reply = plan.Day == g.Day ? "I've already got plans tonight, sorry." : $"I've already got plans that night, sorry.";
                var thread = Thread(me, inv.UserId);
                thread.Typing = false;
                thread.Messages.Add(new DirectMessage { Day = CurrentDay, Text = inv.Reply });
                thread.Unread = true;
            }
            var invitees = plan.Invites.Where(i => i.Accepted is null && !g.IsPlayer(i.UserId)).Select(i => g.Users[i.UserId]).ToList();
            // With no NPC left to ask, the plan is settled here with no model call.
            if (invitees.Count == 0) { plan.InvitesAnswered = true; return; }
            system = Prompts.SystemNarrator(g.World);
            prompt = Prompts.InviteResponses(g, me, plan, invitees);
        }
        var result = await _llm.ChatJsonAsync<InviteResponsesResult>(system, prompt);
        if (!ReferenceEquals(State, g)) return;
        lock (Sync)
        {
            if (CalledOff(g, plan)) return; // plan abandoned while the answers came back
            // Only invites still unanswered are handled, so declines made above are not
            // overwritten.
            foreach (var inv in plan.Invites.Where(i => i.Accepted is null && !g.IsPlayer(i.UserId)))
            {
                var u = g.Users[inv.UserId];
                var t = Thread(me, u.Id);
                t.Typing = false;
                // An invitee missing from the model's responses keeps Accepted null and gets no
                // message. Their typing indicator is still turned off.
                var answer = result.Responses.FirstOrDefault(a => SameHandle(a.Handle, u.Handle));
                if (answer is not null)
                {
                    // A newer plan took this one's slot while the answers were coming back (the
                    // other player's own invitation, on a world where nobody stops them): no.
                    if (answer.Accept && PlanOn(g, u.Id, plan.Day) is { } conflict && conflict != plan)
                        answer.Accept = false;
                    inv.Accepted = answer.Accept;
                    inv.Reply = Fallback(Prompts.CleanGenerated(answer.Reply), answer.Accept ? "I'm in!" : "Can't make it, sorry.");
                    t.Messages.Add(new DirectMessage { Day = CurrentDay, Text = inv.Reply });
                    t.Unread = true;
                    Remember(u, plan.Day == g.Day
                        ? $"Day {g.Day}: @{me.Handle} invited me to \"{Prompts.Clip(plan.Topic ?? "", 60)}\" - {(answer.Accept ? "accepted" : "declined")}"
                        : $"Day {g.Day}: @{me.Handle} invited me to \"{Prompts.Clip(plan.Topic ?? "", 60)}\" on {g.DayLabel(plan.Day)} - {(answer.Accept ? "I said yes" : "I said no")}",
                        BioLength);
                    me.Notices.Add(new Notice { Kind = NoticeKind.Dm, UserId = u.Id,
                        Text = $"{u.Name} {(answer.Accept ? "accepted" : "declined")} your invite: {Prompts.Clip(inv.Reply, 80)}" });
                }
            }
            plan.InvitesAnswered = true;
            // Plans for a later day resync the calendar after answers arrive, so accepted guests
            // hold that night.
            if (plan.Day > g.Day) SyncPlanCalendar(g, plan, me.Id);
        }
    }

    private static void CountAction(Player me) { me.ActionsToday++; }

    private static bool AnyEventPending(GameState g) => g.Night || g.Players.Values.Any(p => p.EventPending);

    private void AfterAction(Player me)
    {
        if (State is null) return;
        bool ended;
        lock (Sync)
        {
            // The day ends only when actions are used up, no event is pending, and the player
            // isn't already waiting for night, so StartNight can't be started twice.
            ended = me.ActionsToday >= State.ActionsPerDay && !me.EventPending && !me.ReadyForNight;
            if (ended) EndDay(me);
        }
        // When the world doesn't run its own idle activity and the player still has actions
        // left, a named character may take a turn (a post, a DM, an invite, or a quiet day).
        // The player sees them typing like everyone else. The EXE picks who, and the narrator
        // only decides how they behave.
        if (!ended && !_settings.Llm.IdleActivity)
        {
            lock (Sync)
            {
                var g = State!;
                var turns = g.MainCharacters.Where(m => TurnsLeft(g, m) > 0).ToList();
                var now = DateTime.UtcNow;
                // A character is rested if it has no entry in _restingUntil or its time has
                // passed. If nobody is rested, any character with turns left is eligible.
                var rested = turns.Where(m => !_restingUntil.TryGetValue(m.Id, out var until) || until <= now).ToList();
                if (rested.Count > 0) turns = rested; // somebody else got a turn lately: rather them than the same person again
                // TurnPick lets a caller decide the choice. It must return an index in 0..count-1.
                if (turns.Count > 0) QueueCharacterTurn(turns[TurnPick?.Invoke(turns.Count) ?? _rng.Next(turns.Count)]);
            }
        }
        SaveQuietly();
        Notify();
        CheckAwayPlayers();
    }

    private void EndDay(Player me)
    {
        me.ReadyForNight = true;
        StartNight(false);
    }

    /// <summary>The player ends their day on demand (multiplayer: a world that stops waiting for stragglers).</summary>
    public void EndMyDay()
    {
        lock (Sync)
        {
            if (State is not { } g || !g.Multiplayer || CurrentPlayer is not { } me || me.EventPending || me.ReadyForNight) return;
            EndDay(me);
        }
        SaveQuietly();
        Notify();
        CheckAwayPlayers();
    }

    private void StartNextDay()
    {
        var g = State!;
        var yesterday = g.Day;
        // The public's verdicts on yesterday's buzz come first, before the new day's stirring.
        if (UnjudgedBuzz(g).Count > 0)
            Enqueue("The public is making up its mind…", () => BuzzReviewAsync(default), ex => _log.LogWarning(ex, "Buzz review failed"));
        g.Night = false;
        // The dawn steps that follow see the new day number. Those that need the old one get it as
        // the yesterday argument.
        g.Day++;
        WakeUpAtHome(g);
        PackStartingStats(g);
        ScenarioDawn(g, yesterday);
        PackMorning(g);
        PlansAheadArrive(g);
        SnapshotFollowers(g);
        MaybeResurface(g);
        FadeProperties(g);
        LoyaltyAtDawn(g, yesterday);
        SchemesAtDawn(g, yesterday);
        SpareNamesForStandIns(g);
        foreach (var p in g.Players.Values)
        {
            p.ActionsToday = 0;
            p.EventPending = false;
            // Players who have left start the day already counted as ready, so they never hold up
            // the next night.
            p.ReadyForNight = p.Left;
            p.NightDone = false;
        }
        Broadcast(g, () => new Notice { Day = CurrentDay, Kind = NoticeKind.System, Text = $"Day {g.Day} begins." });
        QueueMilestoneReviews(g, yesterday);
        // A few of them take a turn shortly after dawn.
        foreach (var m in g.MainCharacters.OrderBy(_ => _rng.Next()).Take(Math.Min(3, (g.MainCharacters.Count() + 1) / 2)).ToList())
            QueueCharacterTurn(m);
    }
}
