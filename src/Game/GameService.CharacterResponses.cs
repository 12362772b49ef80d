using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>Invited characters decide whether to accept a plan, with one model call for all of
    /// them. Characters already booked that night turn it down without asking the model.</summary>
    private async Task CharacterInviteResponsesAsync(DayEvent plan)
    {
        GameState g = State!;
        string system;
        string prompt;
        InviteResponsesResult result;
        lock (Sync)
        {
            if (CalledOff(g, plan))
            {
                plan.InvitesAnswered = true;
                return;
            }

            NpcUser organizer = g.Users[plan.OrganizerId!];
            // If they're already out that night, decline without a model call.
            TurnDownIfBusy(g, plan);
            // Players answer their own invites, and invites that already have an answer are left
            // alone. Only characters still undecided go into the prompt.
            List<NpcUser> asked = plan.Invites.Where(i => !g.IsPlayer(i.UserId) && !i.Accepted.HasValue)
                .Select(i => g.Users[i.UserId]).ToList();
            // With nobody left to ask, the plan is marked answered without a model call.
            if (asked.Count == 0) { plan.InvitesAnswered = true; return; }
            system = Prompts.SystemNarrator(g.World);
            prompt = Prompts.CharacterInviteResponses(g, plan, organizer, asked);
        }

        result = await _llm.ChatJsonAsync<InviteResponsesResult>(system, prompt);
        // Same guard as elsewhere: results that arrive after the game has been switched are thrown
        // away.
        if (State != g) return;   // a different game (or nothing) is loaded now
        lock (Sync)
        {
            // Checked a second time because the plan can be called off while the model call is in
            // flight, and answers must not be recorded on a cancelled plan.
            if (CalledOff(g, plan))
            {
                plan.InvitesAnswered = true;
                return;
            }

            NpcUser organizer = g.Users[plan.OrganizerId!];
            // Invites that were answered meanwhile, for example turned down as busy, are skipped,
            // so a late model answer never overwrites them.
            foreach (EventInvite invite in plan.Invites.Where(i => !g.IsPlayer(i.UserId) && !i.Accepted.HasValue))
            {
                NpcUser who = g.Users[invite.UserId];
                InviteAnswer? answer = result.Responses.FirstOrDefault(a => SameHandle(a.Handle, who.Handle));
                // A character the model left out keeps an open invite. InvitesAnswered is still
                // set below, so it is not asked again.
                if (answer == null) continue;
                // Someone who already has another plan that night turns this one down.
                if (answer.Accept && PlanOn(g, who.Id, plan.Day) is DayEvent elsewhere && elsewhere != plan)
                    answer.Accept = false;
                invite.Accepted = answer.Accept;
                invite.Reply = Prompts.CleanGenerated(answer.Reply);
                // For a future plan the memory names both the day of the invite and the target
                // day. For tonight's plan one day is enough.
                string memory = plan.Day != g.Day
                    ? $"Day {g.Day}: @{organizer.Handle} invited me to \"{Prompts.Clip(plan.Topic ?? "", 60)}\" on {g.DayLabel(plan.Day)} - {(answer.Accept ? "I said yes" : "I declined")}"
                    : $"Day {plan.Day}: @{organizer.Handle} invited me to \"{Prompts.Clip(plan.Topic ?? "", 60)}\" - {(answer.Accept ? "I said yes" : "I declined")}";
                Remember(who, memory, 200);
            }
            plan.InvitesAnswered = true;
            // Only plans for later days are mirrored into the calendars. Tonight's plan needs no
            // calendar entry.
            if (plan.Day > g.Day) SyncPlanCalendar(g, plan, organizer.Id);
        }
    }

    // ---------------------------------------------------------- the player's plans

    /// <summary>Plans the player has been invited to: tonight's, other players' plans ahead and
    /// characters' plans for later days.</summary>
    public List<DayEvent> PlayerInvitations()
    {
        string pid = PlayerId;
        lock (Sync)
        {
            GameState? g = State;
            return g == null ? [] : PlansTonight(g)
                .Concat(g.Players.Values.Where(p => p.Id != pid && !p.Left).SelectMany(p => p.PlansAhead))
                .Concat(g.CharacterPlans.Where(p => p.Day > g.Day))
                .Where(p => p.Invites.Any(i => i.UserId == pid))
                // Not one whose organizer has already left.
                .Where(p => p.OrganizerId == null || !Gone(g, p.OrganizerId))
                .ToList();
        }
    }

    /// <summary>Tonight's plan the player has accepted, if any.</summary>
    public DayEvent? AcceptedInvitation
    {
        get
        {
            lock (Sync)
            {
                GameState? g = State;
                return g == null ? null : AcceptedInvitationFor(g, PlayerId);
            }
        }
    }

    /// <summary>Tonight's plan that the given player accepted, if any. Callers hold <see cref="Sync"/>.</summary>
    private static DayEvent? AcceptedInvitationFor(GameState g, string playerId) =>
        PlansTonight(g).FirstOrDefault(p => p.Invites.Any(i => i.UserId == playerId && i.Accepted == true));

    /// <summary>The player who organized a plan, if it was a player rather than a character.</summary>
    public Player? PlanOrganizerPlayer(DayEvent plan)
    {
        lock (Sync) { GameState? g = State; return g == null ? null : OrganizerPlayer(g, plan); }
    }

    private static Player? OrganizerPlayer(GameState g, DayEvent plan)
    {
        string? organizerId = plan.OrganizerId;
        return organizerId == null
            ? g.Players.Values.FirstOrDefault(p => OwnPlanToday(g, p) == plan)
            : g.PlayerById(organizerId);
    }

    /// <summary>Answers an invitation to a plan, organized by a character or another player.</summary>
    public void AnswerInvitation(DayEvent plan, bool accept)
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { Left: false } me)
                return;
            // Plans for earlier days can no longer be answered. This includes last night's plan
            // once the day has advanced.
            if (plan.Day < g.Day)
                return; // covers last night after dawn
            // Once tonight's events are pending, the evening is already built, so answers for
            // tonight are frozen.
            if (plan.Day == g.Day && me.EventPending) return; // the plans are built
            EventInvite? invite = plan.Invites.FirstOrDefault(i => i.UserId == me.Id);
            if (invite == null || invite.Accepted.HasValue)
                return;
            // One night at a time: no second acceptance for the same night.
            if (accept && PlanOn(g, me.Id, plan.Day) != null)
                return;
            invite.Accepted = accept;
            string nightLabel = plan.Day == g.Day ? "tonight" : "on " + g.DayLabel(plan.Day);
            string reply = accept
                ? (plan.Day == g.Day ? "I'm in! See you tonight." : "I'm in! See you " + nightLabel + ".")
                : "Sorry, I can't make it " + nightLabel + ".";
            // A plan with no OrganizerId is a player's own plan for today. AheadOrganizer covers
            // other players' plans for later days. If neither is found, the organizer is taken to
            // be a character, and the else branch relies on OrganizerId being set.
            Player? organizer = OrganizerPlayer(g, plan) ?? AheadOrganizer(g, plan);
            // When the organizer is the player, no DM is sent to oneself. Control falls to the
            // character branch.
            if (organizer != null && organizer != me)
            {
                invite.Reply = reply;
                // the organizer sees it in DMs with a notice about the decision.
                DateTime at = DateTime.UtcNow;
                // Each player has their own copy of the thread, keyed by the other player's id.
                // The message is written into both: as sent for the sender, and as received and
                // unread for the organizer.
                Thread(me, organizer.Id).Messages.Add(new DirectMessage
                {
                    Day = g.Day,
                    FromPlayer = true,
                    Text = reply,
                    At = at
                });
                DmThread playerThread = Thread(organizer, me.Id);
                playerThread.Messages.Add(new DirectMessage { Day = g.Day, Text = reply, At = at });
                playerThread.Unread = true;
                organizer.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Dm, UserId = me.Id,
                    Text = $"{me.Name} {(accept ? "accepted" : "declined")} your invite: {plan.Title}", At = at });
                Chronicle(g, $"@{me.Handle} {(accept ? "accepted" : "declined")} @{organizer.Handle}'s invitation for {nightLabel}: \"{plan.Topic}\"");
                if (plan.Day > g.Day) SyncPlanCalendar(g, plan, organizer.Id);
            }
            else
            {
                NpcUser them = g.Users[plan.OrganizerId!];
                // The relationship change is passed true here, as in the other calls in this file.
                Thread(me, them.Id).Messages.Add(new DirectMessage { Day = CurrentDay, FromPlayer = true, Text = reply });
                // accepting means they count on you; declining is a small let-down
                ChangeRelationship(me, them, accept ? 2 : -2, accept ? "you accepted their invitation" : "you turned down their invitation", true);
                Remember(them, $"Day {g.Day}: @{me.Handle} {(accept ? "accepted" : "declined")} my invite to \"{Prompts.Clip(plan.Topic ?? "", 60)}\"" + (plan.Day > g.Day ? " on " + g.DayLabel(plan.Day) : ""), 180);
                if (plan.Day > g.Day) SyncPlanCalendar(g, plan, them.Id);
            }
            // Accepting tonight's plan declines the other open invitations for tonight.
            if (accept && plan.Day == g.Day)
                foreach (DayEvent other in PlansTonight(g).Where(p => p != plan))
                {
                    EventInvite? closed = other.Invites.FirstOrDefault(i => i.UserId == me.Id && !i.Accepted.HasValue);
                    if (closed != null) closed.Accepted = false;
                }
        }
        // Saving and notifying happen outside the lock, and also after the early returns were
        // skipped.
        SaveQuietly();
        Notify();
    }

    /// <summary>The world's reaction to a player's post: replies, relationship changes, timeline
    /// posts and reposts come from one model call, then likes, reposts and followers are added
    /// in a few steps.</summary>
    private async Task ReactToPostAsync(string postId)
    {
        GameState g = State!;
        // The reaction will quote the picture's description.
        Picture? attached;
        // Only the picture is read here. The description call runs outside the lock, and the post
        // is looked up again afterwards by id because it may have changed meanwhile.
        lock (Sync) attached = g.Posts.FirstOrDefault(p => p.Id == postId)?.Picture;
        await DescribePicturesAsync(g, new[] { attached });
        Player player;
        string system;
        string prompt;
        lock (Sync)
        {
            Post post = g.Posts.First(p => p.Id == postId);
            player = g.Players[post.AuthorId];
            Post? replyTo = post.ReplyToId == null ? null : g.Posts.FirstOrDefault(p => p.Id == post.ReplyToId);
            system = Prompts.SystemNarrator(g.World);
            prompt = Prompts.PostReaction(g, player, post, replyTo);
        }
        var result = await _llm.ChatJsonAsync<PostReactionResult>(system, prompt);
        // A model call can outlast the game it was made for. Writing into a replaced state would
        // corrupt it, so the result is discarded.
        if (State != g) return;   // a different game (or nothing) is loaded now
        List<NpcUser> involved = new();
        long totalLikes;
        long totalRts;
        long followerDelta;
        NpcUser? followUp;
        lock (Sync)
        {
            Post post = g.Posts.First(p => p.Id == postId);
            // The appeal factor is computed from the raw model value, not the clamped one stored
            // on the post, and the same raw value feeds ScorePost and SettleCall.
            double appealFactor = AdjustedAppeal(player, result.Appeal, player.Stats.Wit);
            // The stored appeal is clamped to -5..5. The XP at the end reads this clamped value,
            // so the appeal bonus is at most 5 * 4 + 5 = 25.
            post.Appeal = Math.Clamp(result.Appeal, -5, 5);
            post.Verdict = result.Verdict;

            (totalLikes, totalRts, followerDelta) = ScorePost(player, player.Followers, result.Appeal);
            Post? parent = post.ReplyToId == null ? null : g.Posts.FirstOrDefault(p => p.Id == post.ReplyToId);
            NpcUser? parentAuthor = parent != null && g.Users.TryGetValue(parent.AuthorId, out NpcUser? parentUser) ? parentUser : null;

            // Replies land a few seconds apart.
            DateTime at = DateTime.UtcNow;
            // At most six non-blank replies are kept. Blank ones are dropped before timestamps are
            // drawn, so times and replies stay paired one to one.
            List<GenReply> replies = result.Replies.Where(x => !string.IsNullOrWhiteSpace(x.Text)).Take(6).ToList();
            // Each reply is stamped 2 to 13 seconds after the one before, cumulatively. With three
            // replies and gaps of 5, 2 and 10 seconds, they land at +5, +7 and +17 seconds.
            List<DateTime> times = replies.Select(_ => at = at.AddSeconds(2 + _rng.Next(12))).ToList();
            foreach (Post reply in AddReplyChain(g, post.Id, replies, times))
            {
                // Only direct replies to the player's post notify the player and count as
                // involved. Deeper replies in the chain are added but go no further.
                if (reply.ReplyToId == post.Id)
                {
                    NpcUser author = g.Users[reply.AuthorId];
                    player.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Reply, PostId = post.Id, UserId = author.Id,
                        Text = "@" + author.Handle + " replied: " + Prompts.Clip(reply.Text, 90) });
                    RecordExchange(author, author == parentAuthor
                        ? $"Day {g.Day}: you posted \"{Prompts.Clip(parent!.Text, MaxJournal)}\"; @{player.Handle} replied \"{Prompts.Clip(post.Text, 140)}\"; you answered \"{Prompts.Clip(reply.Text, 140)}\""
                        : $"Day {g.Day}: @{player.Handle} posted \"{Prompts.Clip(post.Text, 140)}\"; you replied \"{Prompts.Clip(reply.Text, 140)}\"");
                    involved.Add(author);
                }
            }
            // The author of the post the player replied to notices it even without answering.
            if (parentAuthor != null && !involved.Contains(parentAuthor))
            {
                RecordExchange(parentAuthor, $"Day {g.Day}: you posted \"{Prompts.Clip(parent!.Text, MaxJournal)}\"; @{player.Handle} replied \"{Prompts.Clip(post.Text, 140)}\" (you didn't answer publicly)");
                involved.Add(parentAuthor);
            }
            foreach (GenRelChange change in result.RelationshipChanges)
            {
                NpcUser? who = FindUser(g, change.Handle);
                if (who != null && who.IsMain)
                {
                    ChangeRelationship(player, who, Math.Clamp(change.Delta, -10, 10), change.Reason, true);
                    // Only large swings of 4 or more with a stated reason go into the character's
                    // journal. Smaller ones change the relationship without a memory.
                    if (Math.Abs(change.Delta) >= 4 && !string.IsNullOrWhiteSpace(change.Reason))
                        Remember(who, AboutPlayer(player, change.Reason), MaxJournal);
                }
            }
            foreach (GenPost timelinePost in result.TimelinePosts.Where(x => !string.IsNullOrWhiteSpace(x.Text)).Take(3))
                AddNpcPost(g, timelinePost, null, DateTime.UtcNow.AddSeconds(_rng.Next(1, 60)));
            followUp = PickFollowUp(player, involved);
            // Duplicate handles are removed first, and at most two reposts are considered. A
            // character who already reposted this post is skipped, so the repost count is not
            // raised twice.
            foreach (string handle in result.RepostedBy.Distinct().Take(2))
            {
                NpcUser? resharer = FindUser(g, handle);
                if (resharer != null && resharer.IsMain && !post.RepostedBy.Contains(resharer.Id))
                {
                    // The boost reaches the resharer's followers, scaled by the player's Influence
                    // stat.
                    long joined = Boost(g, post, SafeCount(resharer.FollowerCount * StatMult(player, player.Stats.Influence, 0.05)),
                        resharer.Id, 0);
                    post.Retweets++;
                    NoteStanding(g, player.Id, $"@{resharer.Handle} reposted their post \"{Prompts.Clip(post.Text, 80)}\" to {Num(resharer.FollowerCount)} followers");
                    player.Notices.Add(new Notice
                    {
                        Day = CurrentDay, Kind = NoticeKind.Retweet, PostId = post.Id, UserId = resharer.Id,
                        Text = $"⟲ {resharer.Name} reposted your post to their {Num(resharer.FollowerCount)} followers" + (joined > 0 ? $" (+{joined} followers for you)" : "")
                    });
                }
            }
            ApplyFactChanges(g, result.FactChanges, null, null);
            if (!string.IsNullOrWhiteSpace(result.SituationUpdate))
                g.World.Situation = result.SituationUpdate;
            StoryCalendarDate(g, PublicDate(result.CalendarDates));
            if (result.Trending.Count > 0)
                g.World.Trending = CleanTags(result.Trending);
            // Reputation is kept within -100..MaxLevel.
            player.Reputation = Math.Clamp(player.Reputation + NameChange(g, player, (int)Math.Round(appealFactor)), -100, MaxLevel);
            post.Pending = false;
            // Pending is cleared before SettleCall runs, so settling sees a finished post.
            SettleCall(g, post, result.Appeal);
        }
        Notify();

        // ...then a character may send a DM about the post
        if (followUp != null)
        {
            // Only ids are captured for the queued work. The follow-up looks up the current
            // objects again when it runs.
            string fid = followUp.Id;
            string pid = player.Id;
            EnqueueFor(pid, followUp.Name + " is typing a DM…",
                () => FollowUpDmAsync(pid, fid, postId),
                error => _log.LogWarning(error, "Follow-up DM from {UserId} failed", fid));
        }

        // ...then the engagement arrives in a few steps.
        int steps = 4;
        long likesGiven = 0, rtsGiven = 0, folGiven = 0;
        // Totals are fixed before the loop, so the notices below report the full amounts even
        // though the counters only reach them step by step.
        for (int i = 1; i <= steps; i++)
        {
            await Task.Delay(TrickleDelay);
            // The check compares game ids rather than the object, so a game reloaded under the
            // same id still receives the remaining steps.
            if (State?.Id != g.Id) return;   // a different game is loaded now
            lock (Sync)
            {
                Post? p = g.Posts.FirstOrDefault(x => x.Id == postId);
                // If the post is gone, the remaining engagement and the summary notices are
                // dropped, and no XP is granted.
                if (p == null) return;
                // Integer division of a running total: each step hands out the cumulative share
                // minus what was already given, so rounding never loses units and the four steps
                // always sum exactly to the total. E.g. totalLikes 10 gives 2, 3, 2, 3 (cumulative
                // 2, 5, 7, 10). A negative followerDelta is spread the same way.
                long give = totalLikes * i / steps - likesGiven;
                long giveRt = totalRts * i / steps - rtsGiven;
                long giveFol = followerDelta * i / steps - folGiven;
                p.Likes += give;
                p.Retweets += giveRt;
                AddFollowers(player, giveFol);
                likesGiven += give; rtsGiven += giveRt; folGiven += giveFol;
            }
            Notify();
        }
        lock (Sync)
        {
            if (totalLikes > 0)
                player.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Like, PostId = postId,
                    Text = totalLikes == 1 ? "Someone liked your post." : $"{totalLikes} people liked your post." });
            if (totalRts > 0)
                player.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Retweet, PostId = postId,
                    Text = totalRts == 1 ? "Your post was reposted." : $"Your post was reposted {totalRts} times." });
            if (followerDelta > 0)
                player.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Follow,
                    Text = followerDelta == 1 ? "+1 new follower." : $"+{followerDelta} new followers." });
            else if (followerDelta < 0)
                player.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Unfollow,
                    Text = (followerDelta == -1 ? "Someone unfollowed you." : $"{-followerDelta} people unfollowed you.") + SparedNote(g, player, followerDelta) });

            // XP from new followers and from the post's appeal.
            int appeal = g.Posts.First(p => p.Id == postId).Appeal ?? 0;
            // Only follower gains count toward XP. Losses give 0, and there is a flat 5 on top of
            // the appeal bonus.
            GainXp(player, Math.Max(0L, followerDelta), Math.Max(0, appeal) * 4 + 5, false);
        }
    }

    // ---------------------------------------------------------------- DM

    /// <summary>A character's reply in a DM thread, with an optional second pass when the model
    /// asks to look something up in its history.</summary>
    private async Task DmReplyAsync(string playerId, string userId)
    {
        GameState g = State!;
        Player me = g.Players[playerId];
        string prompt;
        List<Picture?> recent;
        // The pictures in the last few messages are described before the prompt is built.
        lock (Sync)
            recent = Thread(me, userId).Messages.TakeLast(6).Select(m => m.Picture).ToList();
        await DescribePicturesAsync(g, recent);
        // In deep mode the character also gets to attach a photograph of their own to this reply.
        bool pictures = CharactersPostPictures;
        string system;
        lock (Sync)
        {
            NpcUser user = g.Users[userId];
            system = Prompts.DmSystem(g, me, user);
            prompt = Prompts.DmTurn(g, me, user, Thread(me, userId), null, pictures);
        }
        var result = await _llm.ChatJsonAsync<DmReplyResult>(system, prompt);
        if (State != g) return;   // a different game (or nothing) is loaded now

        // Look-back second pass: the model asked for something from older history.
        string lookup = Prompts.CleanGenerated(result.Lookup);
        // At most one look-back pass is made. A lookup in the second result is ignored.
        if (lookup.Length > 0)
        {
            lock (Sync) prompt = Prompts.DmTurn(g, me, g.Users[userId], Thread(me, userId), lookup, pictures);
            _log.LogInformation("@{Handle} looks back through their history for \"{Query}\"", g.Users[userId].Handle, lookup);
            result = await _llm.ChatJsonAsync<DmReplyResult>(system, prompt);
            if (State != g) return;   // a different game (or nothing) is loaded now
        }

        lock (Sync)
        {
            NpcUser user = g.Users[userId];
            DmThread thread = Thread(me, userId);
            thread.Typing = false;
            string text = Fallback(Prompts.CleanGenerated(result.Reply, user.Handle), "...");
            Picture? attached = Attach(g, user, ref text, result.Picture);
            // An empty reply with no picture is shown as "..." so that a message is never blank.
            thread.Messages.Add(new DirectMessage { Day = CurrentDay, Text = text.Length > 0 || attached != null ? text : "...", Picture = attached });
            thread.Unread = true;
            ApplyPromises(g, result.Promises, result.PromiseUpdates, user, null, me);

            if (user.IsMain)
            {
                ChangeRelationship(me, user, Math.Clamp(result.RelationshipDelta, -8, 8), "your conversation", true);
                if (!string.IsNullOrWhiteSpace(result.Memory))
                    Remember(user, AboutPlayer(me, result.Memory), MaxJournal);
                ApplyFactChanges(g, result.FactChanges, user, null);
            }
            else
            {
                MoveStanding(user, me, Math.Clamp(result.RelationshipDelta, -8, 8));
                // Minor characters follow the player once standing reaches 8, at most once,
                // because Follows is checked first. The follower count is raised directly rather
                // than through the trickle.
                if (!user.Follows(me.Id) && user.RelationshipWith(me.Id) >= 8)
                {
                    user.FollowsPlayers.Add(me.Id);
                    me.Followers++;
                    me.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Follow, UserId = user.Id,
                        Text = $"@{user.Handle} followed you after your chat." });
                }

                if (!string.IsNullOrWhiteSpace(result.Memory))
                    Remember(user, AboutPlayer(me, result.Memory), MaxJournal);
                ApplyFactChanges(g, result.FactChanges, user, null);
            }

            // They may go public about the chat.
            string publicText = Prompts.CleanGenerated(result.PublicPost);
            if (publicText.Length > 0)
            {
                Post publicPost = AddCharacterPost(g, user, publicText, null, result.PublicPostPicture);
                me.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Reply, PostId = publicPost.Id, UserId = user.Id,
                    Text = "📣 @" + user.Handle + " posted after your conversation: " + Prompts.Clip(publicPost.Text, 90) });
                Remember(user, $"Day {g.Day}: posted publicly about my DM with @{me.Handle}", MaxJournal);
            }
            GainXp(me, 0L, 3, false);
        }
    }

    /// <summary>Picks at most one of the characters involved with a post to follow up with a DM:
    /// main characters first, with a chance that grows with the strength of their feelings.
    /// Caller holds the lock.</summary>
    private NpcUser? PickFollowUp(Player me, List<NpcUser> involved)
    {
        // Main characters are tried first. Within each group the order is shuffled by a random
        // key.
        foreach (NpcUser user in involved.Where(u => !u.Left).OrderByDescending(u => u.IsMain).ThenBy(_ => _rng.Next()))
        {
            // Not someone who is already typing a DM to the player.
            if (me.Dms.TryGetValue(user.Id, out DmThread? thread) && thread.Typing) continue;
            // Main characters get a chance of 0.3 plus |relationship|/250, capped at 0.6. For
            // example, relationship -50 gives 0.3 + 0.2 = 0.5. Others get a flat 0.07. The first
            // character to pass the roll wins, so at most one DM is sent.
            double chance = user.IsMain ? Math.Min(0.6, 0.3 + Math.Abs(user.RelationshipWith(me.Id)) / 250.0) : 0.07;
            if (_rng.NextDouble() < chance)
                return user;
        }
        return null;
    }

    /// <summary>A quick DM from a character picked by <see cref="PickFollowUp"/> about the player's
    /// recent post.</summary>
    private async Task FollowUpDmAsync(string playerId, string userId, string postId)
    {
        GameState g = State!;
        Player me = g.Players[playerId];
        string system, prompt;
        lock (Sync)
        {
            NpcUser user = g.Users[userId];
            Post post = g.Posts.First(p => p.Id == postId);
            // Typing is set right away so that PickFollowUp skips this character while the reply
            // is being generated.
            Thread(me, userId).Typing = true;
            system = Prompts.DmSystem(g, me, user);
            prompt = Prompts.FollowUpDm(g, me, user, post, Thread(me, userId));
        }
        Notify();

        var result = await _llm.ChatJsonAsync<FollowUpDmResult>(system, prompt);
        if (State != g) return;   // a different game (or nothing) is loaded now

        lock (Sync)
        {
            NpcUser user = g.Users[userId];
            DmThread thread = Thread(me, userId);
            thread.Typing = false;
            // Typing has already been cleared above, so an empty answer ends the indicator without
            // adding a message.
            if (string.IsNullOrWhiteSpace(result.Message)) return;
            string text = Prompts.CleanGenerated(result.Message);
            Picture? attached = Attach(g, user, ref text, result.Picture);
            thread.Messages.Add(new DirectMessage { Day = CurrentDay, Text = text, Picture = attached });
            thread.Unread = true;
            if (!string.IsNullOrWhiteSpace(result.Memory))
                Remember(user, AboutPlayer(me, result.Memory), MaxJournal);
            ApplyFactChanges(g, result.FactChanges, user, null);
            ApplyPromises(g, result.Promises, result.PromiseUpdates, user, null, me);
            me.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Dm, UserId = user.Id,
                Text = $"{user.Name} sent you a message about your post." });
        }
    }

    // ----------------------------------------------------------------- promises

    /// <summary>An active player with this handle, or null. Callers hold the lock.</summary>
    private static Player? PromisingPlayer(GameState g, string handle) =>
        g.Players.Values.FirstOrDefault(p => !p.Left && SameHandle(p.Handle, handle));

    /// <summary>The part of a standing change that is shown to the player.</summary>
    private static int PromiseShown(Player pl, int delta) =>
        StandingChange(pl, delta);

    /// <summary>Applies a kept or broken promise to the creditor's opinion, tells the player, and
    /// returns a note about how it felt.</summary>
    private static string SettlePlayerPromise(GameState g, NpcUser owed, Player pl, Promise p, string status, int delta, string why)
    {
        int felt = ChangeOpinion(g, owed, pl.Id, delta, why);
        // When ChangeOpinion reports 0, the opinion is already at its limit, so the notice says
        // the feeling can't go further.
        string effect = felt == 0 ? "no change: their feeling can't go further" : $"{felt:+0;-0} with them";
        pl.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Relationship, UserId = owed.Id,
            Text = $"{(status == "kept" ? "🤝" : "💔")} {owed.Name} " +
                   $"{(status == "kept" ? "saw you keep your promise" : "says you broke your promise")} " +
                   $"({Prompts.Clip(p.Text, 80)}): {effect}." });
        // The note is written in the creditor's voice for its journal. It is empty when nothing
        // changed.
        return felt != 0 ? $" (I think {(felt > 0 ? "better" : "worse")} of them for it: {felt:+0;-0})" : "";
    }
}
