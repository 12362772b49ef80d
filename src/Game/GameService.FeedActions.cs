/*
 * Partial GameService members for the social feed: LLM generation of NPC posts for a hashtag and
 * of NPC replies that fill out a thread, lock-guarded readers for posts, users, DMs and notices,
 * and player actions (posting, liking, reposting, DMs, spending stat points). Shared game data is
 * read and changed under Sync. The sets _loadingTags and _loadingReplies mark generation already
 * in flight, so a duplicate request returns early. The async generators capture State before
 * awaiting and throw away the result if State has since been replaced, then persist with
 * SaveQuietly and call Notify. Posts and NPC DMs queue follow-up LLM work through EnqueueFor and
 * then call AfterAction.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>
    /// Generates a batch of NPC posts for a tag at most once per game day unless force is set;
    /// fromIdle marks a call from the idle path, which skips the handover and never sets LastError.
    /// </summary>
    public async Task EnsureTagPostsAsync(string tag, bool force = false,
        bool fromIdle = false, CancellationToken ct = default)
    {
        // Callers other than the idle path await TakeOverFromIdleAsync before reading State.
        if (!fromIdle) await TakeOverFromIdleAsync();
        // g0 is the game this request belongs to; after the await it is compared with State by
        // reference, so a result for a replaced game is dropped.
        var g0 = State;
        var t = NormalizeTag(tag);
        if (g0 is null || t.Length == 0) return;
        string system;
        string prompt;
        lock (Sync)
        {
            // TagGeneratedDay holds the day each tag was last generated; a match with today's day
            // means there is nothing to do.
            if (!force && g0.TagGeneratedDay.TryGetValue(t, out var d) && d == g0.Day) return;
            // Up to eight existing posts with the tag, in reversed order, are passed to the prompt
            // as examples.
            var examples = PostsWithTag(t).Take(8).Reverse();
            system = Prompts.SystemNarrator(g0.World);
            prompt = Prompts.TagPosts(g0, LocalPlayer(g0), t, count: 5, examples);
        }
        lock (_loadingTags)
        {
            // Add returns false when the tag is already loading, so concurrent callers bail out
            // here and only one LLM request runs per tag.
            if (!_loadingTags.Add(t)) return;
        }
        Notify();
        try
        {
            var result = await _llm.ChatJsonAsync<TagPostsResult>(system, prompt, ct);
            // Returning here still runs the finally block, which clears the loading mark.
            if (!ReferenceEquals(State, g0) || ct.IsCancellationRequested) return;
            lock (Sync)
            {
                // guarantee the tag literally appears, then drop the fresh posts in over time
                var rx = TagRegex(t);
                // Blank posts are dropped and at most six are kept, even though the prompt asks
                // for five.
                var toAdd = result.Posts.Where(x => !string.IsNullOrWhiteSpace(x.Text)).Take(6).ToList();
                // Each post is backdated by a random 30 to 3599 seconds, and the times are sorted
                // oldest first, so post i gets the i-th oldest time; e.g. offsets 1800, 45 and 600
                // become timestamps now-1800, now-600 and now-45.
                var times = toAdd.Select(_ => DateTime.UtcNow.AddSeconds(-_rng.Next(30, 60 * 60)))
                    .OrderBy(x => x).ToList();
                for (var i = 0; i < toAdd.Count; i++)
                {
                    var x = toAdd[i];
                    // A post whose text misses the tag regex gets it appended, e.g. "slow morning"
                    // becomes "slow morning #t".
                    if (!rx.IsMatch(x.Text)) x.Text = x.Text.TrimEnd() + " #" + t;
                    AddNpcPost(g0, x, null, times[i]);
                }
                // Recorded only after a successful request, so a failed one can be retried the
                // same day.
                g0.TagGeneratedDay[t] = g0.Day;
            }
            SaveQuietly();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Any other failure, including a cancellation not requested through ct, is logged
            // rather than thrown.
            _log.LogWarning(ex, "Couldn't generate posts for #{Tag}", t);
            if (!fromIdle) LastError = "Couldn't load more #" + t + " posts: " + ex.Message;
        }
        finally
        {
            // Always unmarks the tag so a later call can try again.
            lock (_loadingTags) _loadingTags.Remove(t);
            Notify();
        }
    }

    /// <summary>
    /// Returns null when the author is neither a player nor a known NPC; otherwise the prompt
    /// carries the thread's descendants oldest first and the names of everyone who reposted.
    /// </summary>
    private string? ThreadPrompt(GameState g, Post post, int needed)
    {
        var history = Descendants(g, post.Id).OrderBy(p => p.CreatedAt);
        var repostSubject = post.RepostedBy
            .Select(g.Users.GetValueOrDefault).Where(u => u is not null)
            .Select(u => u!.Name)
            .ToList();
        // Player reposters are inserted ahead of NPC reposters; ids that resolve to nobody are
        // skipped.
        repostSubject.InsertRange(0, post.RetweetedByPlayers
            .Select(g.PlayerById).Where(p => p is not null)
            .Select(p => p!.Name));
        // A player author is passed with false in the isMain position and authorIsPlayer set to
        // true.
        var player = g.PlayerById(post.AuthorId);
        if (player is not null)
            return Prompts.ThreadReplies(g, post, player.Handle, player.Name, player.Bio,
                false, needed, history, repostSubject, authorIsPlayer: true);
        if (!g.Users.TryGetValue(post.AuthorId, out var author)) return null;
        return Prompts.ThreadReplies(g, post, author.Handle, author.Name, author.Bio,
            author.IsMain, needed, history, repostSubject);
    }

    // Roughly log-scaled interaction that can never run away past the cap; a
    // little jitter means two high numbers never land quite the same.
    private long Boost(GameState g, Post p, long audience, string? byUserId, int minReplies = 0)
    {
        // A negative audience is treated as zero, so it can never take counts away.
        audience = Math.Max(0, audience);
        // Appeal defaults to 1, giving 0.05 + 0.03 = 0.08; e.g. an audience of 1000 with jitter
        // near 1 yields about 80 reactions.
        double appeal = Math.Clamp(0.05 + 0.03 * (p.Appeal ?? 1), 0.01, ExposeIfWatched);
        // the whole audience's reaction is the raw size; reposts come at ~1:10
        var reactions = SafeCount(audience * appeal * Jitter());
        var guard = SafeCount(reactions * GuardCatch * Jitter());
        // Replies follow log10 of the audience: 1000 gives log10(1001)×0.9 ≈ 2.7, which rounds to
        // 3, always clamped to 0–4 and then raised to minReplies.
        var replies = Math.Max(minReplies, audience <= 0 ? 0
            : Math.Clamp(
                (int)Math.Round(Math.Log10(audience + 1) * 0.9 * Jitter()),
                0, 4));
        p.Likes += reactions;
        p.Retweets += guard;
        p.BoostedAt = DateTime.UtcNow;
        if (byUserId is not null && !p.RepostedBy.Contains(byUserId))
            p.RepostedBy.Add(byUserId);
        if (replies > 0) {
            // When nothing was seeded yet, the count starts from the NPC replies already present,
            // so the increment is on top of what exists.
            p.SeededReplies = (p.SeededReplies ?? NpcRepliesTo(g, p.Id)) + replies;
            p.RepliesGenerated = false;  // more seeded; let next open top it up
        }

        // and the poster's own follower count grows from how far it got
        long gained = 0;
        // Player authors gain through RepostFollowers; main NPCs use the same formula on their
        // derived stats; other NPCs take a damped tenth of the reactions, and NPC counts are
        // capped at CountLimit.
        var ownerPlayer = g.PlayerById(p.AuthorId);
        if (ownerPlayer is not null)
        {
            gained = RepostFollowers(ownerPlayer, reactions, guard, ownerPlayer.Followers);
            AddFollowers(ownerPlayer, gained);
        }
        else if (g.Users.TryGetValue(p.AuthorId, out var ownerNpc))
        {
            gained = ownerNpc.IsMain
                ? RepostFollowers(StatsFor(ownerNpc), reactions, guard, ownerNpc.FollowerCount)
                : DampGain(reactions * 0.1, ownerNpc.FollowerCount);
            ownerNpc.FollowerCount = Math.Min(CountLimit,
                ownerNpc.FollowerCount + gained);
        }

        // The gain is returned so the caller can mention it in the author's notice.
        return gained;
    }

    /// <summary>
    /// Weights likes by GuardCatch, adds reposts, scales by a charisma multiplier and jitter, then
    /// damps the result against the current follower count.
    /// </summary>
    internal long RepostFollowers(IProgress who, long likes, long reposts, long followers) =>
        DampGain((likes * GuardCatch + reposts)
                 * StatMult(who, who.Stats.Charisma, 0.08) * Jitter(),
            followers);

    /// <summary>
    /// Below 10,000 the number is shown in full with separators; above, in thousands with one
    /// decimal, e.g. 12345 becomes "12.3K" and 10000 becomes "10K".
    /// </summary>
    private static string Num(long n) => n < 10_000 ? n.ToString("N0") : $"{n / 1000.0:0.#}K";

    // ---------- reading & asking ----------

    public bool IsLoadingReplies(string postId)
    {
        lock (_loadingReplies) return _loadingReplies.Contains(postId);
    }

    /// <summary>
    /// Writes NPC replies until a post's thread reaches its SeededReplies target; a post that was
    /// never seeded, or is already marked generated, is left alone.
    /// </summary>
    public async Task EnsureRepliesAsync(string postId, bool fromIdle = false,
        CancellationToken ct = default)
    {
        if (!fromIdle) await TakeOverFromIdleAsync();
        var g0 = State;
        if (g0 is null) return;

        string system;
        string prompt;
        int needed;
        lock (Sync)
        {
            var post = g0.Posts.FirstOrDefault(p => p.Id == postId);
            if (post is null || post.RepliesGenerated || post.SeededReplies is null) return;
            // needed is the gap between target and existing NPC replies, e.g. seeded 5 with 2
            // present gives 3.
            needed = post.SeededReplies.Value - NpcRepliesTo(g0, postId);
            // Nothing missing: the post is marked done without a request.
            if (needed <= 0) { post.RepliesGenerated = true; return; }
            system = Prompts.SystemNarrator(g0.World);
            // An unknown author returns without marking the post, so a later open tries again.
            if (ThreadPrompt(g0, post, needed) is not { } p) return;
            prompt = p;
        }
        lock (_loadingReplies)
        {
            // Add returns false when this post is already loading, so only one generation runs per
            // post.
            if (!_loadingReplies.Add(postId)) return;
        }
        Notify();
        try
        {
            // a small request isn't guaranteed every reply: ask once more
            // for whatever is still missing, stopping once a page comes up empty
            for (var round = 0; round < 2 && needed > 0; round++)
            {
                var result = await _llm.ChatJsonAsync<ThreadRepliesResult>(system, prompt, ct);
                if (!ReferenceEquals(State, g0) || ct.IsCancellationRequested) return;
                lock (Sync)
                {
                    var post = g0.Posts.First(p => p.Id == postId);
                    // Reply times land between 20 seconds and 20 + 0.9×span seconds after the
                    // post, with span at least 60; a post 1000 s old gets times in [20, 920) s.
                    var span = Math.Max(60, (DateTime.UtcNow - post.CreatedAt).TotalSeconds);
                    var times = Enumerable.Range(0, needed)
                        .Select(_ => post.CreatedAt.AddSeconds(_rng.NextDouble() * span * 0.9 + 20))
                        .OrderBy(x => x).ToList();
                    var take = result.Replies.Where(x => !string.IsNullOrWhiteSpace(x.Text))
                        .Take(needed).ToList();
                    var added = AddReplyChain(g0, postId, take, times);
                    // When a new reply answers a post written by a player and comes from a known
                    // NPC, that exchange is recorded on the NPC.
                    foreach (var reply in added) {
                        var parent = g0.Posts.FirstOrDefault(p => p.Id == reply.ReplyToId);
                        if (parent is null) continue;
                        var replierPlayer = g0.PlayerById(parent.AuthorId);
                        var replier = g0.Users.GetValueOrDefault(reply.AuthorId);
                        if (replierPlayer is not null && replier is not null)
                            RecordExchange(replier,
                                $"Day {g0.Day}: @{replierPlayer.Handle} posted \"{Prompts.Clip(parent.Text, 140)}\"; you replied \"{Prompts.Clip(reply.Text, 140)}\"");
                    }
                    // Recomputed from the replies actually present, since the model may return
                    // fewer than asked.
                    needed = post.SeededReplies.Value - NpcRepliesTo(g0, postId);
                    // An empty page ends the rounds even if replies are still missing.
                    if (take.Count == 0) break;
                    // The prompt is rebuilt so the second round sees the updated thread and the
                    // smaller count.
                    if (needed > 0 && ThreadPrompt(g0, post, needed) is { } p) prompt = p;
                }
                Notify();
            }
            lock (Sync)
            {
                // The target is lowered to the real count, so a short answer counts as complete
                // and the next open makes no new request.
                var post = g0.Posts.First(p => p.Id == postId);
                post.RepliesGenerated = true;
                post.SeededReplies = NpcRepliesTo(g0, postId);
            }
            SaveQuietly();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Couldn't generate replies for {PostId}", postId);
            if (!fromIdle) LastError = "Couldn't load replies: " + ex.Message;
        }
        finally
        {
            lock (_loadingReplies) _loadingReplies.Remove(postId);
            Notify();
        }
    }

    public List<Post> PostsBy(string authorId)
    {
        // Includes posts the author reposted as a player, newest first; an empty list when there
        // is no game.
        lock (Sync) return State?.Posts
            .Where(p => p.AuthorId == authorId || p.RetweetedByPlayers.Contains(authorId))
            .OrderByDescending(p => p.CreatedAt).ToList() ?? [];
    }

    public Post? GetPost(string id)
    {
        lock (Sync) return State?.Posts.FirstOrDefault(p => p.Id == id);
    }

    public NpcUser? GetUser(string id)
    {
        lock (Sync) return State is not null && State.Users.TryGetValue(id, out var u) ? u : null;
    }

    public NpcUser? FindByHandle(string handle)
    {
        lock (Sync) return State?.Users.Values.FirstOrDefault(u => SameHandle(u.Handle, handle));
    }

    public List<DirectMessage> DmMessages(string userId)
    {
        lock (Sync)
            return CurrentPlayer is { } p && p.Dms.TryGetValue(userId, out var t)
                ? t.Messages.ToList()
                : [];
    }

    public List<DmThread> DmThreads()
    {
        // Only threads with messages or a pending reply are listed; a typing-only thread has no
        // last message and sorts last.
        lock (Sync) return CurrentPlayer?.Dms.Values
            .Where(t => t.Messages.Count > 0 || t.Typing)
            .OrderByDescending(t => t.Messages.LastOrDefault()?.At ?? DateTime.MinValue)
            .ToList() ?? [];
    }

    // newest first, at most 150
    public List<Notice> Notices()
    {
        lock (Sync) return CurrentPlayer?.Notices.AsEnumerable().Reverse()
            .Take(150).ToList() ?? [];
    }

    /// <summary>
    /// Both counters return zero when there is no current player.
    /// </summary>
    public int UnreadNotices { get { lock (Sync) return CurrentPlayer?.Notices.Count(n => !n.Read) ?? 0; } }
    public int UnreadDms { get { lock (Sync) return CurrentPlayer?.Dms.Values.Count(t => t.Unread) ?? 0; } }

    public void MarkNoticesRead()
    {
        lock (Sync) CurrentPlayer?.Notices.ForEach(n => n.Read = true);
        Notify();
    }

    public void MarkDmRead(string userId)
    {
        lock (Sync)
        {
            // Only an existing thread is touched; reading never creates one.
            if (CurrentPlayer is { } p && p.Dms.TryGetValue(userId, out var t))
            {
                t.Unread = false;
                // reading a player's thread also clears their unread DM notices
                if (State!.IsPlayer(userId))
                    foreach (var n in p.Notices.Where(n =>
                        !n.Read && n.Kind == NoticeKind.Dm && n.UserId == userId))
                        n.Read = true;
            }
        }
        Notify();
    }

    // ---------- actions ----------

    private int CurrentDay => State?.Day ?? 1;
    /// <summary>
    /// False in the lobby, with no current player, or while that player has a pending event, is
    /// ready for night or has left.
    /// </summary>
    public bool CanAct
    {
        get
        {
            var g = State;
            if (g is not null && g.Lobby) return false;
            if (CurrentPlayer is { } p) return !p.EventPending && !p.ReadyForNight && !p.Left;
            return false;
        }
    }

    // replyToId: answering someone — goes through the same queue
    public string? Post(string text, string? replyToId = null,
        PictureDraft? picture = null, CallKind? callKind = null,
        string? callTarget = null)
    {
        text ??= "";
        // Rejects blank text with no usable picture draft, or when the player cannot act; null
        // means nothing was posted.
        if (State is null || (string.IsNullOrWhiteSpace(text) && (picture?.IsEmpty ?? true))
            || !CanAct) return null;
        var me = CurrentPlayer!;
        Post p;
        lock (Sync)
        {
            p = TagPost(State, new Post
            {
                AuthorId = me.Id,
                Text = text.Trim(),
                Day = State.Day,
                ReplyToId = replyToId,
                Pending = true
            });
            p.Picture = MakePicture(State, picture, me.Id);
            // Whitespace text plus a draft that MakePicture turns into no picture still ends here,
            // before the post is added or counted.
            if (p.Text.Length == 0 && p.Picture is null) return null;
            // a text to a friend can ride along as a call (picture, video or voice)
            p.Call = ValidCall(State, me.Id, callKind, callTarget);
            State.Posts.Add(p);
            CountAction(me);
            // Replying to an existing post counts as engaging with it, at OldReplyChance.
            if (replyToId is not null)
            {
                var parent = State.Posts.FirstOrDefault(x => x.Id == replyToId);
                if (parent is not null)
                    InteractedWithOld(State, parent, me.Id, me.Followers, OldReplyChance);
            }
            ScenarioPosted(State, me.Id, p.Text);
            // The replied post's author gets a Reply notice only if they are a player other than
            // the sender.
            if (replyToId is not null)
            {
                var replied = State.Posts.FirstOrDefault(x => x.Id == replyToId);
                if (replied is not null)
                {
                    var parent = State.PlayerById(replied.AuthorId);
                    if (parent is not null && !ReferenceEquals(parent, me))
                        parent.Notices.Add(new Notice
                        {
                            Day = State.Day,
                            Kind = NoticeKind.Reply,
                            PostId = replied.Id,
                            Text = $"@{me.Handle} replied: {Prompts.Clip(p.Text, 90)}"
                        });
                }
            }
        }
        Notify();
        var postId = p.Id;
        // Reaction generation is queued under the player's id after the lock is released; the new
        // post's id is returned at once.
        EnqueueFor(me.Id, "Reactions to your post",
            () => ReactToPostAsync(postId),
            ex => _log.LogWarning(ex, "Couldn't generate reactions for {PostId}", postId));
        AfterAction(me);
        return postId;
    }

    public void ToggleLike(string postId)
    {
        lock (Sync)
        {
            var p = State?.Posts.FirstOrDefault(x => x.Id == postId);
            // A player cannot like their own post, and a player who left cannot like at all.
            if (p is null || CurrentPlayer is not { } me || me.Left || p.AuthorId == me.Id) return;
            var add = p.LikedByPlayers.Add(me.Id);
            if (!add) p.LikedByPlayers.Remove(me.Id);
            // Likes moves with the toggle, so unliking takes back exactly the one point added.
            p.Likes += add ? 1 : -1;
            // liking a main character's post sometimes warms them to you
            if (add && State.Users.TryGetValue(p.AuthorId, out var chirper) && chirper.IsMain
                && _rng.NextDouble() < 0.35)
            {
                ChangeRelationship(me, chirper, 1, "liked their post", false);
            }
            // Only adding a like counts as engaging with the post, at OldLikeChance.
            if (add)
                InteractedWithOld(State, p, me.Id, me.Followers, OldLikeChance);
        }
        SaveQuietly();
        Notify();
    }

    public bool CanRepost(Post p)
    {
        if (CurrentPlayer is not { } me || me.Left || p.AuthorId == me.Id) return false;
        // already reposted: always let it be undone; otherwise you still need activity
        return p.RetweetedByPlayers.Contains(me.Id)
               || p.BoostedByPlayers.Contains(me.Id)
               || CanAct;
    }

    public void ToggleRetweet(string postId, string? comment = null)
    {
        var boosted = false;
        Player? me;
        lock (Sync)
        {
            var p = State?.Posts.FirstOrDefault(x => x.Id == postId);
            me = CurrentPlayer;
            if (State is not { } g0 || p is null || me is null
                || !CanRepost(p)) return;
            // your first repost (either kind) counts as engaging with their post
            if (!p.RetweetedByPlayers.Contains(me.Id) && !p.BoostedByPlayers.Contains(me.Id))
                InteractedWithOld(g0, p, me.Id, me.Followers, OldRepostChance);
            var add = p.RetweetedByPlayers.Add(me.Id);
            if (!add) p.RetweetedByPlayers.Remove(me.Id);
            p.Retweets += add ? 1 : -1;
            // undoing the last repost drops the boost unless the post resurfaced today
            if (!add)
            {
                if (p.RepostedBy.Count == 0 && p.RetweetedByPlayers.Count == 0
                    && p.ResurfacedDay != g0.Day)
                    p.BoostedAt = null;
                RemoveRepostComment(p, me.Id);
            }
            else
            {
                p.BoostedAt = DateTime.UtcNow;
                // BoostedByPlayers is never cleared here, so the boost, action count, relationship
                // and follower effects happen once per player per post, however often the repost
                // is toggled.
                var addedBoost = p.BoostedByPlayers.Add(me.Id);
                if (CleanRepostComment(comment, me.Handle) is { } note)
                    AddRepostComment(g0, p, me.Id, me.Handle, note);
                if (addedBoost)
                {
                    boosted = true;
                    CountAction(me);
                    if (g0.Users.TryGetValue(p.AuthorId, out var chirper) && chirper.IsMain)
                        ChangeRelationship(me, chirper, 2, "reposted their post", true);
                    // The audience is the player's followers scaled by an influence multiplier,
                    // with at least one reply seeded.
                    var gained = Boost(g0, p, SafeCount(me.Followers * StatMult(me, me.Stats.Influence, 0.1)),
                        null, minReplies: 1);
                    if (g0.PlayerById(p.AuthorId) is { } author)
                    {
                        ChangeOpinion(g0, author, me.Id, 2, "reposted my post");
                        author.Notices.Add(new Notice
                        {
                            Day = CurrentDay,
                            Kind = NoticeKind.Retweet,
                            PostId = p.Id,
                            Text = $"⟲ @{me.Handle} reposted your post to their {Num(me.Followers)} followers"
                                   + (gained > 0 ? $" (+{gained} followers for you)" : "")
                                   + RepostSaid(p, me.Id, MaxLevel)
                        });
                        NoteStanding(g0, author.Id, $"@{me.Handle} reposted their post \"{Prompts.Clip(p.Text, 80)}\"");
                    }
                    // The reposter's own raw gain is 0 to 1 + Influence before damping.
                    AddFollowers(me, DampGain(_rng.Next(0, 2 + me.Stats.Influence), me.Followers));
                }
            }
        }
        // Only a new boost counts as an action; any other toggle just saves and refreshes.
        if (boosted) AfterAction(me); else { SaveQuietly(); Notify(); }
    }

    public void SendDm(string userId, string text, PictureDraft? picture = null)
    {
        text ??= "";
        if (State is null || (string.IsNullOrWhiteSpace(text) && (picture?.IsEmpty ?? true))) return;
        // Chats with other players go to SendPlayerDm before the CanAct check, so they are not
        // blocked by it.
        if (IsPlayerChat(userId))
        {
            SendPlayerDm(userId, text.Trim(), picture);
            return;
        }
        if (!CanAct) return;
        var me = CurrentPlayer!;
        lock (Sync)
        {
            // The NPC must exist and not have left.
            if (!State.Users.TryGetValue(userId, out var dmUser) || dmUser.Left) return;
            var pic = MakePicture(State, picture, me.Id);
            if (text.Trim().Length == 0 && pic is null) return;
            var th = Thread(me, userId);
            th.Messages.Add(new DirectMessage
            {
                Day = CurrentDay, FromPlayer = true, Text = text.Trim(), Picture = pic
            });
            // Typing stays on until the queued reply lands; the failure callback clears it so the
            // thread does not hang.
            th.Typing = true;
            CountAction(me);
        }
        Notify();
        var pid = me.Id;
        EnqueueFor(pid, "Waiting for a DM reply", () => DmReplyAsync(pid, userId),
            _ => { if (me.Dms.TryGetValue(userId, out var th)) th.Typing = false; });
        AfterAction(me);
    } // reply is written when the dequeue reaches this player

    private static DmThread Thread(Player p, string userId)
    {
        // Gets the thread for a user, creating and storing an empty one on first use.
        if (!p.Dms.TryGetValue(userId, out var t)) p.Dms[userId] = t = new DmThread { UserId = userId };
        return t;
    }

    public bool SpendStat(StatKind k)
    {
        lock (Sync)
        {
            // Fails without a player, for a player who left, with no points, at MaxStat, or when
            // the level rules have RulesStats set; true means one point moved into the stat.
            if (CurrentPlayer is not { } me || me.Left || me.StatPoints <= 0 || me.Stats.Get(k) >= MaxStat
                || LevelRules.Of(State).RulesStats) return false;
            me.StatPoints--;
            me.Stats.Add(k, 1);
        }
        SaveQuietly();
        Notify();
        return true;
    }

    // used / max recurring characters on your account
    public int UsedCharacterSlots
    {
        get
        {
            var g = State;
            if (g is null || CurrentPlayer is not { } me) return 0;
            // Counted under the lock, so the night's work can't change the people while they are walked.
            lock (Sync) return UsedSlots(g, me);
        }
    }

    public bool CanAddCharacter
    {
        get
        {
            var g = State;
            // True only while recruiting, for a player still present, with fewer used slots than
            // CharacterSlots.
            return g is { Recruiting: true }
                && CurrentPlayer is { Left: false } me
                && UsedCharacterSlots < me.CharacterSlots;
        }
    }
}
