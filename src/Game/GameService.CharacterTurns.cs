using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public partial class GameService
{
    private int TurnsPerDay(GameState g) => Autopilot(g) ? Math.Max(1, g.ActionsPerDay) : PlayerPacedTurns(g);

    /// <summary>
    /// How many turns a day an ally gets: a third of the racers' turns, rounded up,
    /// at most two.
    /// </summary>
    internal static int AllyTurns(int racersTurns) => Math.Min(AllyTurnsPerDay, (racersTurns + 2) / 3);

    /// <summary>A racer gets the day's full turns, anyone else an ally's share.</summary>
    private int TurnsAllowed(GameState g, NpcUser u) => g.InRace(u) ? TurnsPerDay(g) : AllyTurns(TurnsPerDay(g));

    /// <summary>How many turns this character has left today.</summary>
    internal int TurnsLeft(GameState g, NpcUser u)
    {
        // A stale TurnsDay means no turn has been taken today, so TurnsUsed from an earlier day is
        // ignored.
        if (u.TurnsDay != g.Day) return TurnsAllowed(g, u);
        return Math.Max(0, TurnsAllowed(g, u) - u.TurnsUsed);
    }

    /// <summary>
    /// At the player's pace: the most active player's actions today, plus one.
    /// Never more than the day's ceiling, and a floor of one.
    /// </summary>
    private static int PlayerPacedTurns(GameState g) =>
        Math.Clamp(g.Players.Values.Select(p => p.ActionsToday).DefaultIfEmpty(0).Max() + 1, 1, Math.Max(1, g.ActionsPerDay));

    internal Func<int, int>? TurnPick { get; set; }

    /// <summary>
    /// Queues one of today's turns for a character, if it has any left.
    /// </summary>
    private void QueueCharacterTurn(NpcUser u)
    {
        var g = State;
        if (TurnsLeft(g, u) <= 0) return;
        // A character's counters are reset lazily on its first turn of a new day, which is why
        // TurnsLeft treats a stale TurnsDay as a full allowance.
        if (u.TurnsDay != g.Day) { u.TurnsDay = g.Day; u.TurnsUsed = 0; }
        u.TurnsUsed++;
        var userId = u.Id;
        Interlocked.Increment(ref _characterTurnsUnderWay);
        // The counter raised above is brought back down on both the success and the failure path,
        // so a failed turn never leaves it stuck.
        Enqueue($"{u.Name} is up to something…", async () => { await CharacterTurnAsync(userId); CharacterTurnDone(); }, _ => CharacterTurnDone());
    }

    /// <summary>
    /// The player a character's turn counts for: the first in its circle, or — for a
    /// character that isn't free and has no leaders — the account the game is played from.
    /// </summary>
    internal static Player? TurnPlayer(GameState g, NpcUser who) =>
        who.CircleOf.Select(g.PlayerById).FirstOrDefault(p => p != null)
            ?? (who.Free || LeadersOf(g, who).Count > 0 ? null : LocalPlayer(g));

    internal async Task CharacterTurnAsync(string userId, CancellationToken ct = default)
    {
        var g = State;
        Player? me;
        lock (Sync) me = TurnPlayer(g, g.Users[userId]);
        string system = "", prompt = "";
        var recent = new List<Post>();
        var oldPosts = new List<Post>();
        var plansShown = new List<DayEvent>();  // plans this prompt offered by number, oldest first, for call_off
        var freshMoves = new List<string>();     // scenario handles put up for weighing this turn
        var groups = new List<GroupChat>();      // the account's group chats this turn, for numbering in the prompt
        bool decided;
        lock (Sync) decided = ScenarioDecisionDue(g, g.Users[userId]);
        // A scenario decision due this turn is made first; if it goes through, the turn ends there.
        if (decided)
        {
            // A decision that doesn't go through falls back to an ordinary turn, so the prompt is
            // built a second time with deciding off.
            PrepareTurnPrompt(g, g.Users[userId], out system, out prompt, recent, oldPosts, plansShown, freshMoves, groups, deciding: true);
            if (await CharacterScenarioDecisionAsync(g, userId, system, prompt, ct)) return;
            // State may have been replaced during the await, for example by a new game; a replaced
            // state or a cancelled turn is abandoned so nothing is written into it.
            if (!ReferenceEquals(State, g) || ct.IsCancellationRequested) return;
        }
        PrepareTurnPrompt(g, g.Users[userId], out system, out prompt, recent, oldPosts, plansShown, freshMoves, groups, deciding: false);
        var r = await _llm.ChatJsonAsync<CharacterTurnResult>(system, prompt, ct);
        // Same check after the model call: results are applied only to the game state the turn
        // began in.
        if (!ReferenceEquals(State, g) || ct.IsCancellationRequested) return;
        lock (Sync)
        {
            var who = g.Users[userId];
            var text = Prompts.CleanGenerated(r.Text, g.Users[userId].Handle);
            NpcUser? other = null;
            var done = true;    // did this turn count? Partial/failed actions hand it back

            CharacterGoesTo(g, who, r.GoTo);
            CharacterCallsOffPlans(g, who, r.CallOff, plansShown);
            // A missing action becomes an empty string and lands in the default case, so the turn
            // is given back.
            switch ((r.Action ?? "").Trim().ToLowerInvariant())
            {
                case "travel":
                    done = CharacterTravels(g, who, r.Target);
                    break;
                case "post" when text.Length > 0:
                    {
                        var post = AddCharacterPost(g, who, text, null, r.Picture);
                        var call = ValidCall(g, who.Id, CallKindNamed(r.CallKind), r.CallTarget);
                        if (call != null)
                        {
                            post.Call = call;
                            // A pending post has no appeal yet and its call is settled elsewhere;
                            // otherwise the call settles now, using zero when Appeal is unset.
                            if (!post.Pending) SettleCall(g, post, post.Appeal ?? 0);
                        }
                        foreach (var mentioned in g.Players.Values.Where(p => post.Text.Contains("@" + p.Handle, StringComparison.OrdinalIgnoreCase)))
                            mentioned.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Reply, PostId = post.Id, UserId = userId, Text = $"{who.Name} mentioned you: " + Prompts.Clip(post.Text, 90) });
                        break;
                    }
                // PostNumber is one-based and checked against the posts this prompt showed, so an
                // out-of-range number falls through to default.
                case "reply" when text.Length > 0 && r.PostNumber >= 1 && r.PostNumber <= recent.Count:
                    {
                        var target = recent[r.PostNumber - 1];
                        var post = AddCharacterPost(g, who, text, target.Id, r.Picture);
                        InteractedWithOld(g, target, who.Id, who.FollowerCount, OldReplyChance);
                        var author = g.PlayerById(target.AuthorId);
                        if (author == null) break;
                        author.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Reply, PostId = target.Id, UserId = userId, Text = $"@{who.Handle} replied: " + Prompts.Clip(post.Text, 90) });
                        RecordExchange(who, $"Day {g.Day}: @{author.Handle} posted \"{Prompts.Clip(target.Said, 140)}\"; you replied \"{Prompts.Clip(post.Said, 140)}\"");
                        break;
                    }
                case "repost" when r.PostNumber >= 1 && r.PostNumber <= recent.Count:
                    done = CharacterRepost(g, who, recent[r.PostNumber - 1], text);
                    break;
                case "revisit" when text.Length > 0 && r.OldPostNumber >= 1 && r.OldPostNumber <= oldPosts.Count:
                    {
                        var old = oldPosts[r.OldPostNumber - 1];
                        var post = AddCharacterPost(g, who, text, null, r.Picture);
                        post.QuoteOfId = old.Id;
                        // Example: a character with 1,000 followers digging up a post with 40
                        // likes gives an audience of 1,020 before Resurface divides it by the wave
                        // count.
                        Resurface(g, old, who.FollowerCount + old.Likes / 2, who.Id);
                        // Both authors remember that the post found its way out again.
                        Remember(who, $"Day {g.Day}: I dug up @{Prompts.HandleOf(g, old.AuthorId)}'s post from day {old.Day}: {Prompts.Clip(text, MaxJournal)}");
                        if (g.Users.TryGetValue(old.AuthorId, out var oldAuthor) && oldAuthor.IsMain && oldAuthor.Id != who.Id)
                            Remember(oldAuthor, $"Day {g.Day}: @{who.Handle} dug up my old post from day {old.Day}: {Prompts.Clip(text, MaxJournal)}");
                        // The old post's author is skipped here since Resurface already sends that
                        // player a notice.
                        foreach (var mentioned in g.Players.Values.Where(p => p.Id != old.AuthorId && post.Text.Contains("@" + p.Handle, StringComparison.OrdinalIgnoreCase)))
                            mentioned.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Reply, PostId = post.Id, UserId = userId, Text = $"{who.Name} mentioned you: " + Prompts.Clip(post.Text, 90) });
                        break;
                    }
                case "dm_player" when text.Length > 0 && me != null:
                    {
                        var thread = Thread(me, userId);
                        var dm = text;
                        var pic = Attach(g, who, ref dm, r.Picture);
                        thread.Messages.Add(new DirectMessage { Day = CurrentDay, Text = dm, Picture = pic });
                        thread.Unread = true;
                        me.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Dm, UserId = userId, Text = $"New message from {who.Name}" });
                        break;
                    }
                case "dm_character":
                    {
                        // Accepts a player's handle or name or, failing that, a
                        // character's handle.
                        var toPlayer = g.Players.Values.FirstOrDefault(p => p.Handle.Equals(r.Target, StringComparison.OrdinalIgnoreCase) || p.Name.Equals(r.Target, StringComparison.OrdinalIgnoreCase));
                        string dmText;
                        if (toPlayer != null && !toPlayer.Left)
                        {
                            // With no text of its own, the first non-empty line the conversation
                            // gives from anyone but the recipient is used instead.
                            dmText = text.Length > 0 ? text : r.Conversation.Where(l => !SameHandle(l.Handle, toPlayer.Handle)).Select(l => Prompts.CleanGenerated(l.Text)).FirstOrDefault(x => x.Length > 0) ?? "";
                            if (dmText.Length == 0) { done = false; break; }
                            var thread = Thread(toPlayer, userId);
                            thread.Messages.Add(new DirectMessage { Day = CurrentDay, Text = dmText });
                            thread.Unread = true;
                            toPlayer.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Dm, UserId = userId, Text = $"New message from {who.Name}" });
                            break;
                        }
                        other = FindUser(g, r.Target);
                        if (other == null && !string.IsNullOrWhiteSpace(r.Target))
                        {
                            // Not an existing account: a valid handle with something to
                            // say creates the account on the spot.
                            if (text.Length > 0 || r.Conversation.Any(l => !string.IsNullOrWhiteSpace(l.Text)))
                            {
                                var handle = r.Target.Trim().TrimStart('@');
                                // Only 2 to 30 letters, digits or underscores after trimming and
                                // dropping a leading @ will create an account.
                                if (Regex.IsMatch(handle, @"^[A-Za-z0-9_]{2,30}$")) other = GetOrCreateUser(g, handle, handle, "");
                            }
                        }
                        // DMs to no one, to oneself or to an account that has left are dropped and
                        // the turn is given back.
                        if (other == null || other.Id == userId || other.Left) { other = null; done = false; break; }
                        // The recipient's own lines are skipped when falling back to the
                        // conversation, so a character never sends someone their own words.
                        var dmText2 = text.Length > 0 ? text : r.Conversation.Where(l => !string.IsNullOrWhiteSpace(l.Text) && !SameHandle(l.Handle, other.Handle)).Select(l => Prompts.CleanGenerated(l.Text)).FirstOrDefault() ?? "";
                        if (dmText2.Length == 0) { done = false; break; }
                        CharacterDms.AddCharacterDm(g, userId, other.Id, dmText2);
                        var summary = Prompts.Clip(dmText2, 150);
                        Remember(who, $"Day {g.Day}: DM'd @{other.Handle}: {summary}");
                        Remember(other, $"Day {g.Day}: @{who.Handle} DM'd me: {summary}");
                        Chronicle(g, $"@{who.Handle} privately messaged @{other.Handle}: {summary}");
                        QueueCharacterDmReply(g, userId, other.Id);
                        break;
                    }
                case "ask_help":
                    done = CharacterAskHelp(g, who, r, text);
                    break;
                case "scheme":
                    done = CharacterScheme(g, who, r);
                    break;
                case "plan" when !string.IsNullOrWhiteSpace(r.PlanTopic):
                    done = r.PlanInDays == 0
                        ? CreateCharacterPlan(g, who, r.PlanTopic, r.Invite, r.PlanExtended, r.PlanPlace)
                        : CreateCharacterPlanAhead(g, who, r.PlanTopic, r.Invite, r.PlanInDays, r.PlanExtended, r.PlanPlace);
                    break;
                case "recruit" when who.Free:
                    done = RecruitToFreeCircle(g, who, r, text);
                    break;
                case "release" when who.Free && g.Recruiting:
                    done = ReleaseFromFreeCircle(g, who, r.Target, text);
                    break;
                case "scenario":
                    done = CharacterScenarioAction(g, who, r);
                    break;
                case "create_group" or "group_invite" or "group_message" or "group_kick" or "group_leave":
                    done = CharacterGroupAction(g, who, (r.Action ?? "").Trim().ToLowerInvariant(), r, text, groups);
                    break;
                default:
                    done = false;
                    break;
            }
            _log.LogInformation("Turn: @{Handle} chose {Action} {Target}{Acted} (milestone: {Goal}, {Progress}%)",
                who.Handle, r.Action, r.Target, done ? "" : " (turn not used)", g.ActiveMilestoneOf(who.Id)?.Title ?? "none yet", g.ActiveMilestoneOf(who.Id)?.Progress ?? 0);
            // The turn is handed back only when nothing got done and the day isn't already being
            // held for characters; otherwise a failed action still counts against today's turns.
            if (!done && _heldForCharactersOn != g.Day)
            {
                // Nothing got done: the turn is given back, and the character
                // rests a few minutes before trying again.
                who.TurnsUsed = Math.Max(0, who.TurnsUsed - 1);
                _restingUntil[userId] = DateTime.UtcNow.AddMinutes(3);
            }
            // Likes come from this same call.
            CharacterLikes(g, who, r, recent);
            if (!string.IsNullOrWhiteSpace(r.ReadSite)) CharacterReadsSite(g, who, r.ReadSite, UnreadLinks(g, who, recent));
            CharacterFreeScenarioMoves(g, who, r.ScenarioFree);
            if (r.DropScheme) CharacterDropsScheme(g, who);
            MarkMovesWeighed(g, who.Id, freshMoves);
            WriteJournal(who, g.Day, TurnSummary(g, r, text, done, who), r.Memory);
            var picked = SpendCharacterStats(who, r.StatPoints, LevelRules.Of(g));
            if (picked != null) WriteJournal(who, g.Day, picked);
            if (!string.IsNullOrWhiteSpace(r.Memory)) Remember(who, r.Memory, MaxJournal);
            // Fact changes apply to this character and to whoever a DM went to.
            ApplyFactChanges(g, r.FactChanges, null, other != null ? new[] { who, other } : new[] { who });
            CharacterNewBio(g, who, r.NewBio);
            // One new hashtag, if nobody is pushing it yet.
            var trend = NormalizeTag(r.StartTrend);
            // A tag of 3 to 40 characters, compared in normalized form, so variants of an existing
            // trend don't count as new.
            if (trend.Length >= 3 && trend.Length <= 40 && !g.World.Trending.Any(x => NormalizeTag(x) == trend))
            {
                g.World.Trending.Insert(0, trend);
                while (g.World.Trending.Count > 8) g.World.Trending.RemoveAt(g.World.Trending.Count - 1);
                Chronicle(g, $"@{who.Handle} started pushing #{trend}");
                // A small follower boost for starting a trend, damped by the
                // followers already won.
                var promo = DampGain(Math.Max(PromoterDailyBase, who.FollowerCount * 0.04) * CharMult(who, StatKind.Influence, 0.10) * Jitter(), who.FollowerCount);
                // Follower counts never go above CountLimit.
                who.FollowerCount = Math.Min(CountLimit, who.FollowerCount + promo);
                CharacterXp(g, who, promo, 0);
            }

            ApplyPromises(g, null, r.PromiseUpdates, who);
        }
    }

    /// <summary>
    /// Builds a character's turn prompt, under the lock, and fills in what the answer's numbers
    /// point at: the posts shown, the old posts, the plans ahead it may call off, the free scenario
    /// moves it weighs for the first time and its group chats. The lists are emptied first, so a
    /// turn prompted twice (the scenario decision, then the turn) numbers from the last prompt.
    /// </summary>
    private void PrepareTurnPrompt(GameState g, NpcUser u, out string system, out string prompt, List<Post> recent,
        List<Post> oldPosts, List<DayEvent> plansShown, List<string> freshMoves, List<GroupChat> groups, bool deciding)
    {
        lock (Sync)
        {
            recent.Clear(); oldPosts.Clear(); plansShown.Clear(); freshMoves.Clear(); groups.Clear();
            // People talking to them or about them come first, then a spread of the rest of the
            // timeline, popular posts more likely.
            var mine = g.Posts.Where(p => p.AuthorId == u.Id).Select(p => p.Id).ToHashSet();
            var pool = g.Posts.Where(p => !p.IsSystem && p.RetweetOfId == null && p.AuthorId != u.Id).TakeLast(60).ToList();
            var toThem = pool.Where(p => NpcUser.Mentions(p.Text, u.Handle) || p.ReplyToId is { } r && mine.Contains(r)).TakeLast(4).ToList();
            recent.AddRange(toThem.Concat(Prompts.Memorable(pool.Except(toThem), 8 - toThem.Count)));
            oldPosts.AddRange(OldHits(g, 3));
            plansShown.AddRange(CharacterPlansAheadOf(g, u.Id));
            freshMoves.AddRange(Prompts.NewFreeMoveIds(g, u.Id));
            groups.AddRange(Prompts.CharacterGroups(g, u));
            system = Prompts.SystemNarrator(g.World);
            prompt = Prompts.CharacterTurn(g, TurnPlayer(g, u), u, recent, !HasPlansTonight(g, u.Id) && !AnyEventPending(g),
                TurnsLeft(g, u), groups, oldPosts, CharactersPostPictures, MovesLeftToday(g, u), PlanTonightOf(g, u.Id),
                Recruitable(g, u), FreeCircleSlotsLeft(g, u), NewFacesFor(g, u), deciding);
        }
    }

    /// <summary>Top-level old posts from at least two days ago that haven't resurfaced lately, for the resurface pool. Quotes don't count.</summary>
    private List<Post> OldHits(GameState g, int max) =>
        g.Posts.Where(p => p.ReplyToId == null && !p.IsSystem && !p.Pending && p.QuoteOfId == null && p.Day <= g.Day - 2 && p.Text.Length > 0 && (p.ResurfacedDay == null || p.ResurfacedDay <= g.Day - 3))
            .GroupBy(p => p.Day)                                      // Spread across days — the most-liked days don't corner this
            .SelectMany(d => d.OrderByDescending(Score).Take(2))
            .OrderByDescending(p => Score(p) * (ExposeOnCrit + _rng.NextDouble() * 0.8))
            .Take(max).ToList();

    /// <summary>
    /// A repost is weighed as four likes.
    /// </summary>
    private static double Score(Post p) => p.Likes + 4.0 * p.Retweets;

    /// <summary>
    /// A post from the past gets pushed back out to new eyes: another wave of engagement
    /// and follower credit, a notice to its author, and a line in the chronicle.
    /// </summary>
    private long Resurface(GameState g, Post old, long audience, string? byUserId)
    {
        old.ResurfacedDay = g.Day;
        old.ResurfacedBy = byUserId;
        old.Waves++;
        // Clearing these lets players boost and repost the post again in its new wave.
        old.BoostedByPlayers.Clear();
        old.RetweetedByPlayers.Clear();
        // Each further wave reaches a smaller audience.
        var gained = Boost(g, old, SafeCount(audience / (double)old.Waves), null, minReplies: 2);
        var who = byUserId == null ? null : g.PlayerById(byUserId)?.Handle ?? g.Users.GetValueOrDefault(byUserId)?.Handle;
        var whoName = byUserId == null ? null : g.PlayerById(byUserId)?.Name ?? g.Users.GetValueOrDefault(byUserId)?.Name;

        var author = g.PlayerById(old.AuthorId);
        if (author != null && author.Id != byUserId)
            author.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Retweet, PostId = old.Id, UserId = g.Users.ContainsKey(byUserId ?? "") ? byUserId : null,
                Text = (whoName != null ? $"🕰 {whoName} dug up your post from day {old.Day}: it's getting a second wave" : $"🕰 Your post from day {old.Day} is going around again") + (gained > 0 ? " (+" + Num(gained) + " followers)" : "") });

        Chronicle(g, who != null
            ? $"@{who} dug up @{Prompts.HandleOf(g, old.AuthorId)}'s old post from day {old.Day}: \"{Prompts.Clip(old.Text, 100)}\""
            : $"@{Prompts.HandleOf(g, old.AuthorId)}'s old post from day {old.Day} resurfaced and is going around again: \"{Prompts.Clip(old.Text, 100)}\"");
        _log.LogInformation("Old post {Post} from day {Day} resurfaced (wave {Wave}, by {By})", old.Id, old.Day, old.Waves, who ?? "the crowd");

        NoteStanding(g, old.AuthorId, who != null
            ? $"@{who} dug up their old post from day {old.Day} (\"{Prompts.Clip(old.Text, 80)}\") and it's getting a second wave"
            : $"their old post from day {old.Day} (\"{Prompts.Clip(old.Text, 80)}\") resurfaced and is going around again");
        return gained;
    }

    /// <summary>
    /// Someone engages an old post: a reply goes down to the thread's root and, by
    /// chance, pulls it back out. Not for one's own post, nor one already resurfaced today.
    /// </summary>
    private void InteractedWithOld(GameState g, Post p, string byId, long byFollowers, double chance)
    {
        var root = p;
        // Walks up the reply chain to the thread's root, capped at 50 steps so a cycle in
        // ReplyToId links cannot hang the turn; a missing parent stops the walk at the last post
        // found.
        for (var i = 0; i < 50 && root.ReplyToId != null && g.Posts.FirstOrDefault(x => x.Id == root.ReplyToId) is { } loop; i++) root = loop;
        // Only a post from an earlier day can come back; system posts, pending posts, one already
        // resurfaced today and one's own post are left alone.
        if (root.Day >= g.Day || root.IsSystem || root.Pending || root.ResurfacedDay == g.Day || root.AuthorId == byId) return;
        if (_rng.NextDouble() >= chance) return;
        // Example: 500 followers, 20 likes and 2 reposts gives 500 plus 30 times a random factor.
        Resurface(g, root, SafeCount(byFollowers + (root.Likes + root.Retweets * 5) * (SecretChance + _rng.NextDouble() * 0.5)), byId);
    }

    /// <summary>With some probability, something old gets hauled back into the feed so it stops feeling terminal.</summary>
    private void MaybeResurface(GameState g)
    {
        if (_rng.NextDouble() >= ResurfaceChance) return;
        var hits = OldHits(g, 3);
        if (hits.Count == 0) return;

        var old = hits[_rng.Next(hits.Count)];
        Resurface(g, old, SafeCount((old.Likes + old.Retweets * 5) * (0.4 + _rng.NextDouble() * 0.8)), null);
    }

    /// <summary>One character posts, possibly as a reply to another post.</summary>
    internal Post AddCharacterPost(GameState g, NpcUser u, string text, string? replyToId, string? picture = null)
    {
        var pic = Attach(g, u, ref text, picture);
        // Where character posts are judged, a main character's post goes through judging instead.
        if (g.CharacterPostsJudged && u.IsMain) return TagPost(g, AddJudgedPost(g, u, text, replyToId, pic));

        var post = TagPost(g, new Post
        {
            AuthorId = u.Id,
            Text = text,
            Day = g.Day,
            ReplyToId = replyToId,
            Picture = pic,
            Likes = _rng.Next(3, (int)Math.Min(int.MaxValue - 1, (60 + u.FollowerCount / 50) * CharMult(u, StatKind.Influence, 0.08))),
            Retweets = (long)(_rng.Next(0, replyToId == null ? 10 : 3) * CharMult(u, StatKind.Influence, 0.08)),
        });
        g.Posts.Add(post);
        SeedReplies(g, post);
        if (u.IsMain) ScenarioPosted(g, u.Id, post.Text);
        var gained = DampGain((post.Likes * (u.IsMain ? 0.15 : 0.05) + post.Retweets * (u.IsMain ? 1.2 : 0.4)) * CharMult(u, StatKind.Charisma, 0.08) * Jitter(), u.FollowerCount);
        u.FollowerCount = Math.Min(CountLimit, u.FollowerCount + gained);
        CharacterXp(g, u, gained, 0);
        return post;
    }

    /// <summary>
    /// A character makes plans for tonight, unless it already has some or an event is
    /// pending. Returns whether the plan was made.
    /// </summary>
    internal bool CreateCharacterPlan(GameState g, NpcUser organizer, string topic, IEnumerable<string> inviteHandles, bool extended = false, string? place = null)
    {
        // A character holds at most one plan tonight, and none is made while an event is pending.
        if (HasPlansTonight(g, organizer.Id) || AnyEventPending(g)) return false;
        var plan = new DayEvent
        {
            Planned = true,
            Day = g.Day,
            OrganizerId = organizer.Id,
            Rounds = extended ? DayEvent.MaxRounds : 1,
            Topic = Prompts.CleanGenerated(topic),
            Title = Prompts.Clip(Prompts.CleanGenerated(topic), 60),
            // A known place the organizer may enter, or none.
            PlaceId = g.Map?.FindPlace(place) is { } hostPlace && CanEnter(g, organizer.Id, hostPlace) ? hostPlace.Id : "",
        };
        plan.Invites.AddRange(CharacterInvites(g, organizer, inviteHandles));
        g.CharacterPlans.Add(plan);
        Remember(organizer, $"Day {g.Day}: planned \"{Prompts.Clip(plan.Topic ?? "", 80)}\"", 160);
        // A secret place is left out of the chronicle line.
        Chronicle(g, $"@{organizer.Handle} made plans for tonight{(g.Map?.Place(plan.PlaceId) is { } planPlace && Secret(g, planPlace) ? "" : AtPlace(g, plan))}: \"{plan.Topic}\" (invited {string.Join(", ", plan.Invites.Select(i => g.IsPlayer(i.UserId) ? "the player" : "@" + Prompts.HandleOf(g, i.UserId)))})");
        foreach (var inv in plan.Invites.Select(i => g.PlayerById(i.UserId)).Where(p => p != null))
        {
            var thread = Thread(inv!, organizer.Id);
            thread.Messages.Add(new DirectMessage { Day = CurrentDay, Text = "📅 Invite for tonight: " + plan.Topic + "  (Accept or decline on the Plans page.)" });
            thread.Unread = true;
            inv!.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Event, UserId = organizer.Id, Text = $"📅 {organizer.Name} invited you: {plan.Title} — answer on the Plans page" });
        }

        // Invited characters answer in the background.
        if (plan.Invites.Any(i => !g.IsPlayer(i.UserId)))
            Enqueue($"{organizer.Name}'s invitations are being answered", () => CharacterInviteResponsesAsync(plan), _ => { });
        return true;
    }

    /// <summary>
    /// Resolves the handles a character invited to players or known characters: at most
    /// four, no duplicates, and never the organizer.
    /// </summary>
    private List<EventInvite> CharacterInvites(GameState g, NpcUser organizer, IEnumerable<string> inviteHandles)
    {
        var invites = new List<EventInvite>();
        // Distinct is exact-match only; handles differing in case or an @ are caught by the id
        // checks below.
        foreach (var raw in inviteHandles.Distinct())
        {
            // No more than four invites are kept; extra handles are ignored.
            if (invites.Count >= MaxInvites) break;
            // A player's handle invites the player, never a character of the same handle.
            if (g.Players.Values.FirstOrDefault(p => SameHandle(raw, p.Handle)) is { } player)
            {
                // A player who has left is not invited, and the lookup still ends here rather than
                // falling through to a character.
                if (!player.Left && invites.All(i => i.UserId != player.Id)) invites.Add(new EventInvite { UserId = player.Id });
                continue;
            }
            if (FindUser(g, raw) is { } u && !u.Left && u.Id != organizer.Id && invites.All(i => i.UserId != u.Id))
                invites.Add(new EventInvite { UserId = u.Id });
        }
        return invites;
    }

    /// <summary>The page addresses shared in the posts a character is shown that it hasn't read yet;
    /// none where other websites are off.</summary>
    internal static List<string> UnreadLinks(GameState g, NpcUser u, IReadOnlyList<Post> recent) =>
        !g.OtherWebsites ? [] : recent.SelectMany(p => WebAddressesIn(p.Text)).Distinct()
            .Where(a => !u.Memories.Any(m => m.Contains("I read " + a, StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>A character opens one of the unread pages it was offered and remembers what it
    /// says; a page nobody has opened yet is written first, in the background.</summary>
    private void CharacterReadsSite(GameState g, NpcUser who, string readSite, IReadOnlyList<string> unread)
    {
        if (WebAddress(readSite) is not { } address || !unread.Contains(address)) return;
        var id = who.Id;
        Enqueue($"@{who.Handle} is reading {address}", async () =>
        {
            var page = await EnsureWebPageAsync(address, false);
            lock (Sync)
                if (page is not null && g.Users.TryGetValue(id, out var reader))
                    Remember(reader, $"Day {g.Day}: I read {address} ({page.SiteName}): {page.Summary}", 260);
        }, _ => { });
    }

    /// <summary>The sites people here already know, once each by name, for the note on sharing links.</summary>
    private IReadOnlyList<(string Address, string Name)> KnownSites()
    {
        lock (Sync)
            return State is not { } g ? new List<(string, string)>()
                : g.WebPages.Values.Where(p => p.SiteName.Length > 0).GroupBy(p => p.Host)
                    .Select(s => (s.Key, s.First().SiteName)).TakeLast(12).ToList();
    }

    /// <summary>
    /// The page at a web address, written by the model the first time anyone opens it; with
    /// <paramref name="freshen"/>, a front page from an earlier day is written again (the news moves
    /// on). One writing per address at a time. Null when other websites are off, the address is no
    /// good, or the writing failed.
    /// </summary>
    public async Task<WebPage?> EnsureWebPageAsync(string address, bool freshen)
    {
        GameState g;
        lock (Sync)
        {
            if (State is not { OtherWebsites: true } s || WebAddress(address) is not { } a) return null;
            g = s;
            address = a;
            if (g.WebPages.TryGetValue(a, out var held) && !(freshen && Stale(g, held))) return held;
        }
        Task<WebPage>? writing;
        lock (_writingPages)
            if (!_writingPages.TryGetValue(address, out writing))
                _writingPages[address] = writing = Task.Run(() => WriteWebPageAsync(g, address));
        Notify();
        try { return await writing; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Couldn't write the page {Address}", address);
            return null;
        }
        finally
        {
            lock (_writingPages)
                if (_writingPages.GetValueOrDefault(address) == writing) _writingPages.Remove(address);
            Notify();
        }
    }

    /// <summary>Has the model write one page, from the site's other pages, who shared it and what
    /// they said, the public news and the well-known people, and keeps it.</summary>
    private async Task<WebPage> WriteWebPageAsync(GameState g, string address)
    {
        var (host, path) = ParseWebAddress(address)!.Value;
        string system, user;
        lock (Sync)
        {
            var shares = g.Posts.Where(p => !p.IsSystem && WebAddressesIn(p.Text).Contains(address)).TakeLast(6)
                .Select(p => new Prompts.WebShare(Prompts.HandleOf(g, p.AuthorId), Prompts.NameOf(g, p.AuthorId),
                    g.PlayerById(p.AuthorId)?.Followers ?? g.Users.GetValueOrDefault(p.AuthorId)?.FollowerCount ?? 0, p.Day, p.Said))
                .ToList();
            var news = g.Chronicle.Where(c => !IsPrivate(c.Text)).TakeLast(12).Select(c => c.Text).ToList();
            var people = g.Players.Values.Where(p => !p.Left).Select(p => (p.Handle, p.Name, p.Bio, Followers: p.Followers))
                .Concat(g.MainCharacters.Select(u => (u.Handle, u.Name, u.Bio, Followers: u.FollowerCount)))
                .OrderByDescending(x => x.Followers).Take(12).Select(x => (x.Handle, x.Name, x.Bio)).ToList();
            system = Prompts.SystemNarrator(g.World);
            user = Prompts.WebPage(g, host, path, g.WebPages.Values.Where(p => p.Host == host).ToList(), shares, news, people);
        }
        var r = await _llm.ChatJsonAsync<WebPageResult>(system, user);
        var page = new WebPage
        {
            Host = host, Path = path, Day = g.Day,
            SiteName = Fallback(Prompts.CleanGenerated(r.SiteName), host),
            Tagline = Prompts.CleanGenerated(r.Tagline),
            Kind = Prompts.WebKinds.Contains(r.Kind) ? r.Kind : "other",
            Title = Fallback(Prompts.CleanGenerated(r.Title), host),
            Byline = Prompts.CleanGenerated(r.Byline),
            Paragraphs = r.Paragraphs.Select(Prompts.CleanGenerated).Where(t => t.Length > 0).Take(6).ToList(),
            // A link is kept as a whole address: a path on this site gets the site's name in front.
            Links = r.Links.Select(l => new WebLink { Text = Prompts.CleanGenerated(l.Text), Url = WebAddress(l.Url.StartsWith('/') ? host + l.Url : l.Url) ?? "" })
                .Where(l => l.Text.Length > 0 && l.Url.Length > 0).Take(6).ToList(),
            Pictures = r.Pictures.Where(x => !string.IsNullOrWhiteSpace(x.Picture)).Take(MaxPagePictures)
                .Select(x => new WebPicture { Picture = new Picture { Description = x.Picture.Trim(), Day = g.Day }, Caption = Prompts.CleanGenerated(x.Caption) })
                .ToList(),
            Summary = Prompts.CleanGenerated(r.Summary),
        };
        lock (Sync) g.WebPages[address] = page;
        SaveQuietly();
        return page;
    }
}
