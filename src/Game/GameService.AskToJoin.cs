using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

namespace Brinobex.Game;

public partial class GameService
{
    /// Records one join attempt, for the odds view in details: what the roll was needed, and what it came to.
    static void RecordJoinAttempt(GameState g, string byId, string handle, string name,
        Sizing size, double roll, bool accepted)
    {
        g.JoinAttempts.Add(new JoinAttempt
        {
            Day = g.Day,
            ById = byId,
            Handle = handle,
            Name = name,
            Odds = size.Odds,
            Roll = roll,
            Accepted = accepted,
            Why = size.Words,
        });
        // Only the newest 400 attempts are kept, dropping the oldest first, so the history can't
        // grow without bound over a long game.
        if (g.JoinAttempts.Count > 400)
            g.JoinAttempts.RemoveRange(0, g.JoinAttempts.Count - 400);
    }

    /// The odds and the result as one line: "34% chance, rolled 51: no", so details show the roll
    /// that decided, not just the verdict.
    public static string JoinRollLine(double odds, double roll, bool accepted)
    {
        // Odds of .345 read as 35 here; rounding, not flooring, so the percent matches the one the
        // log line shows.
        var pct = (int)Math.Round(odds * 100);
        // Maps a roll in [0,1) onto 1..100: 0.0 reads as 1 and 0.999 as 100; the clamp covers a
        // roll of exactly 1.
        var rolled = Math.Clamp((int)Math.Floor(roll * 100) + 1, 1, 100);
        // The shown roll is nudged to agree with the verdict: a yes never reads above the percent
        // and a no never below percent+1. Rounding can otherwise disagree, e.g. odds .344 gives
        // 34%, and a roll of .342 (a yes) floors to 35 before this clamp brings it to 34.
        rolled = accepted ? Math.Min(rolled, Math.Max(1, pct)) : Math.Max(rolled, Math.Min(100, pct + 1));
        return $"{pct}% chance, rolled {rolled}: {(accepted ? "yes" : "no")}";
    }

    /// Who's been asked to join, what they said, and what decided it: the circle's host's private view.
    public List<JoinAttempt> JoinAttemptsBy(string id)
    {
        lock (Sync)
            return State?.JoinAttempts.Where(a => a.ById == id).Reverse().ToList() ?? new();
    }

    /// The dice behind a join when a test swaps them in; unset, RollToJoin shakes the game's general one.
    internal Func<double>? JoinRoll { get; set; }

    public bool IsAsking(string id)
    {
        lock (_asking) return _asking.Contains(id);
    }
    /// Whether the game has promises of roominess in it at all: just a name for the UI.
    public bool AsksToJoin { get { lock (Sync) return State is { AskToJoin: true, Recruiting: true }; } }
    /// How many open turns the lord asks before taking an interest again: 0 once they'd welcome a try.
    public int AskCooldown(string id)
    {
        lock (Sync)
        {
            var g = State;
            var me = CurrentPlayer;
            return g == null || me == null ? 0 : AskCooldownOf(g, me, id);
        }
    }

    /// <summary>
    /// A refusal blocks this id for two days: refused on day 5, the cooldown reads 2 on day 5, 1 on
    /// day 6 and 0 from day 7 on.
    /// </summary>
    static int AskCooldownOf(GameState g, Player me, string id) =>
        me.JoinRefusals.TryGetValue(id, out var last) ? Math.Max(0, last + AskAgainAfterDays - g.Day) : 0;

    public bool CanAsk(string id)
    {
        lock (Sync)
        {
            var g = State;
            var me = CurrentPlayer;
            if (g == null || !g.Recruiting || !CanAct || !CanAddCharacter || IsAsking(id) || me == null)
                return false;
            if (g.Users.TryGetValue(id, out var u))
                return !u.Left && !u.CircleOf.Contains(me.Id) && AskCooldownOf(g, me, id) == 0
                    && RecruitBlock(g, me.Id, me.Handle, u.Id, u.Handle) == null;
            var c = g.Candidates.FirstOrDefault(c => c.Id == id);
            return c != null && AskCooldownOf(g, me, id) == 0
                && RecruitBlock(g, me.Id, me.Handle, c.Id, c.Handle) == null;
        }
    }

    /// Asks one of them to join the circle: the lord sizes it up (see <see cref="SizeUp"/>) and the
    /// player reads a pitch and a bio, but the roll's whoever is ACTING, and the host's no special claim
    /// to winning. Accepted, the character joins right away (opening a circle first if needed); declined,
    /// they come back later still, and you wait (see <see cref="AskCooldown"/>). The turn goes once either way.
    public async Task<JoinAnswer?> AskToJoinAsync(string id)
    {
        var g = State;
        var me = CurrentPlayer;
        if (g == null || me == null || !CanAsk(id)) return null;
        bool first;
        // The circle's first member always joins without a roll, as does everyone in a game
        // without asking.
        lock (Sync) first = !g.CircleOf(me.Id).Any();
        if (!g.AskToJoin || first)
        {
            // No asking in this game, or the circle's first member: they join straight away.
            if (g.Candidates.FirstOrDefault(x => x.Id == id) is { } asked)
            {
                var added = AddMainCharacter(asked.Id, false, null, true);
                return added == null ? null : new JoinAnswer(added.Name, true, "", added);
            }
            // Someone already a user is promoted instead; the answer uses the user record as it
            // stands after promotion.
            return await PromoteToMainAsync(id, true) && g.Users.TryGetValue(id, out var again)
                ? new JoinAnswer(again.Name, true, "", again) : null;
        }
        string name, prefix, ask;
        bool yes;
        double roll;
        Sizing sizing;
        NpcUser? u;
        CharacterCandidate? c;
        lock (Sync)
        {
            u = g.Users.GetValueOrDefault(id);
            c = u == null ? g.Candidates.FirstOrDefault(x => x.Id == id) : null;
            if (u == null && c == null) return null;
            var size = SizeUp(g, me, u, c);
            // The roll and verdict are fixed here, before the model writes the reply, so the reply
            // is prompted to match a decision already made.
            roll = RollToJoin();
            yes = roll < size.Odds;
            name = u?.Name ?? c!.Name;
            sizing = size;
            prefix = Prompts.SystemNarrator(g.World);
            ask = u != null
                ? Prompts.JoinAnswer(g, me, u.Handle, u.Name, u.Bio, u.Personality, u.Storyline, u, yes, size.Words)
                : Prompts.JoinAnswer(g, me, c!.Handle, c.Name, c.Bio, c.Personality, c.Storyline, null, yes, size.Words);
            // The turn is spent now, before the reply comes back, so a failed model call still
            // costs it.
            CountAction(me);
            if (u != null)
            {
                var dm = Thread(me, u.Id);
                dm.Messages.Add(new DirectMessage
                    { Day = CurrentDay, FromPlayer = true, Text = "Would you join my inner circle?" });
                // The typing flag and the asking set show the wait in the UI; both are cleared
                // later whatever the model call did.
                dm.Typing = true;
            }
            _log.LogInformation("@{Handle} asked {Name} to join their circle: {Answer} ({Odds:P0})",
                me.Handle, name, yes ? "yes" : "no", size.Odds);
        }
        // Marks this id as mid-ask so CanAsk refuses a second ask of it until the reply is in.
        lock (_asking) _asking.Add(id);
        Notify();
        var reply = "";
        try
        {
            var result = await _llm.ChatJsonAsync<JoinAnswerResult>(prefix, ask);
            reply = Prompts.CleanGenerated(result.Reply, u?.Handle ?? c!.Handle);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Couldn't write the answer to a circle invitation");
        }
        finally
        {
            lock (_asking) _asking.Remove(id);
        }
        // A new game may have started during the await; nothing is written into the old state
        // then.
        if (!ReferenceEquals(State, g)) return null;
        // A failed or empty model reply falls back to a stock line that matches the verdict.
        if (reply.Length == 0) reply = yes ? "Yes. Count me in." : "I don't think so. Not now.";
        // Bring the yes into the circle now, mid-turn; the record below shows who actually wound up in it.
        NpcUser? joined = null;
        if (yes)
        {
            if (c != null)
                joined = AddMainCharacter(c.Id, false, me, false);
            else if (await PromoteToMainAsync(u!.Id, false)) joined = u;
            // A yes that couldn't actually be added is recorded as a no, so the cooldown and the
            // notice follow who really joined.
            yes = joined != null;
        }
        lock (Sync)
        {
            var who = joined ?? u;
            if (who != null)
            {
                var dm = Thread(me, who.Id);
                dm.Typing = false;
                dm.Messages.Add(new DirectMessage { Day = CurrentDay, Text = reply });
                dm.Unread = true;
                if (!yes) Remember(who, $"Day {g.Day}: @{me.Handle} asked me to join their inner circle. I said no.", 160);
            }
            // A yes opens the door for real, so this asker's pause is over at once too.
            if (!yes) me.JoinRefusals[id] = g.Day;
            RecordJoinAttempt(g, me.Id, who?.Handle ?? c!.Handle, name, sizing, roll, yes);
            var rolled = JoinRollLine(sizing.Odds, roll, yes);
            me.Notices.Add(new Notice
            {
                Day = CurrentDay,
                Kind = yes ? NoticeKind.RequestAccepted : NoticeKind.Addressed,
                UserId = who?.Id,
                Text = yes
                    ? $"★ {name} said yes ({rolled}): \"{Prompts.Clip(reply, MaxJournal)}\""
                    : $"{name} said no ({rolled}): \"{Prompts.Clip(reply, MaxJournal)}\"",
            });
        }
        AfterAction(me);
        return new JoinAnswer(name, yes, reply, joined);
    }

    /// "The sway isn't the only meter." The player's Scenarios pick the block (an obsession locking
    /// every door but one; a vow shutting out a love rival), and the daemon turns it away by the rule.
    internal string? RecruitBlock(GameState g, string askerId, string askerHandle,
        string targetId, string targetHandle)
    {
        foreach (var run in g.Scenarios)
        {
            var block = ScenarioEngine.RecruitRefusal(run, askerId, askerHandle,
                targetId, targetHandle, g.Day, World(g, run));
            if (block != null) return block;
        }
        return null;
    }

    /// Whether a candidate's door is shut to the asking player, end to end: anyone's rules reaching
    /// the JoinPanel's Request button so its label shows "Closed" and it's disabled, not waiting to
    /// fail on the click.
    public string? RecruitBlockFor(string id)
    {
        lock (Sync)
        {
            var g = State;
            var me = CurrentPlayer;
            if (g == null || me == null) return null;
            if (g.Users.TryGetValue(id, out var u)) return RecruitBlock(g, me.Id, me.Handle, u.Id, u.Handle);
            var c = g.Candidates.FirstOrDefault(x => x.Id == id);
            return c == null ? null : RecruitBlock(g, me.Id, me.Handle, c.Id, c.Handle);
        }
    }

    /// Sizes someone up against the game's eyes: to the recruiting player (playing or hosting),
    /// or to the leader's own view online, for a take them first.
    internal static Sizing SizeUp(GameState g, Player me, NpcUser? u, CharacterCandidate? c) =>
        SizeUp(g, RecruiterOf(me), u, c);

    /// Sizes up for the game's own lord, by their own standing and eyes.
    internal static Sizing SizeUp(GameState g, NpcUser leader, NpcUser? u, CharacterCandidate? c) =>
        SizeUp(g, RecruiterOf(g, leader), u, c);

    /// The sizing-up itself, against anyone's recruiting eyes: "connected to them" is what THEY know
    /// of this name (their own mouth), the popularity gap is theirs and the adopted name's, and
    /// what they'd think of being seen in this name's crowd.
    internal static Sizing SizeUp(GameState g, Recruiter me, NpcUser? u, CharacterCandidate? c)
    {
        var id = u?.Id ?? c!.Id;
        var rel = u?.RelationshipWith(me.Id) ?? 0;
        // A candidate who isn't a user yet has no follower count; 800 stands in, and their
        // relationship counts as 0.
        var followers = u?.FollowerCount ?? 800;
        // The gap is the log ratio of the recruiter's followers to theirs, each padded by 20 so
        // zero followers can't divide by zero or go infinite. With 2,000 against 200 followers
        // it's log10(2020/220), about 0.96; it's capped at ±2, a factor of 100.
        var gap = Math.Clamp(Math.Log10((me.Followers + 20.0) / (followers + 20.0)), -2, 2);
        var recognised = u != null && me.HasMet(u);
        var (relValue, fameValue) = Values(id);
        var (loyalty, elsewhere) = LoyaltyElsewhere(g, u, me.Id);
        // The -0.3 base leans a stranger with no ties toward no. Relationship counts per 35 points
        // and the fame gap per log-decade times 1.2, each scaled by this name's own weights;
        // reputation adds one unit per 150.
        var z = -0.3 + relValue * rel / 35.0 + fameValue * gap * 1.2 + me.Reputation / 150.0
            + (recognised ? SecretChance : 0)
            + loyalty;
        // Logistic of z, held to 5%..95%, so no ask is ever certain either way. With z = 0 the
        // odds are 50%; z = -0.3 alone gives about 43%.
        var odds = Math.Clamp(1.0 / (1 + Math.Exp(-z)), .05, .95);
        var words = new List<string>
        {
            recognised ? "You feel " + Prompts.RelationshipWord(rel) + " toward them." : "You've never really dealt with them.",
            gap switch
            {
                < -1 => "Online they're a nobody next to you.", < -.3 => "They're less known than you.",
                < .3 => "They're about as well known as you.", < 1 => "They're better known than you.",
                _ => "They're far more famous than you: being close to them would get you noticed.",
            },
        };
        if (elsewhere.Length > 0) words.Add(elsewhere);
        // These lines read the recruiter's reputation, the same figure the odds use.
        if (me.Reputation <= -50) words.Add("People say terrible things about them.");
        else if (me.Reputation < -15) words.Add("They have a bad name.");
        else if (me.Reputation >= 50) words.Add("They're widely loved.");
        else if (me.Reputation >= 15) words.Add("People think well of them.");
        // On a tie the relationship weight wins the wording.
        words.Add(relValue >= fameValue ? "What matters most to you is how people have treated you."
            : "You care about status: who's worth being seen with.");
        return new Sizing(odds, string.Join(" ", words));
    }

    /// The two things someone weighs: how they've treated people, and who you are to them.
    /// Never zero, so nobody is simply worthless.
    static (double Rel, double Fame) Values(string id)
    {
        // FNV-1a over the id's chars; uint arithmetic wraps rather than throwing, which the
        // multiply depends on.
        uint hash = 2166136261;
        foreach (var ch in id) hash = (hash ^ ch) * 16777619;
        // Both weights come from the same hash, one from its last two decimal digits and one from
        // the two before, each mapped into 0.4..1.2, so they are never zero and stay fixed for a
        // given id across calls and restarts.
        return (0.4 + hash % 100 / 100.0 * 0.8, 0.4 + hash / 100 % 100 / 100.0 * 0.8);
    }

    /// The words as typed, cleaned and clipped; null when nothing's left.
    internal static string? CleanRepostComment(string? text, string handle)
    {
        var c = Prompts.CleanGenerated(text, handle).Trim();
        return c.Length == 0 ? null : Prompts.Clip(c, RepostCommentMax);
    }

    /// Takes a repost's words (added on the spot): cleaned and kept, alongside whose reposter
    /// wrote a thing of their own, and then the appearance grades them as soon as the game
    /// can run the call (right away, or later on: SettleWaitingRepostComments clears any
    /// repost that went with the let's-go button and queued it for then).
    void AddRepostComment(GameState g, Post post, string reposterId, string handle, string text)
    {
        // A comment re-added within the same wave that's already been judged is stored again but
        // not judged a second time.
        var already = post.RepostComments.TryGetValue(reposterId, out var prior)
            && prior.Wave == post.Waves && prior.Judged && !prior.Pending;
        post.RepostComments[reposterId] = new RepostComment
        { Text = text, Day = g.Day, Wave = post.Waves, Judged = true, Pending = !already };
        if (already) return;
        if (!ReferenceEquals(State, g) || g.Lobby)
        {
            // Outside the live game, or in a lobby, the comment is settled at once with a neutral
            // appeal of 0.
            SettleRepostComment(g, post, reposterId, 0); return; // (a lobby run has no judgment to run)
        }
        var postId = post.Id;
        Enqueue("The timeline reacts to @" + handle + "'s repost",
            () => JudgeRepostCommentAsync(g, postId, reposterId), ex =>
        {
            _log.LogWarning(ex, "Couldn't judge @{Handle}'s repost comment", handle);
            lock (Sync)
                if (g.Posts.FirstOrDefault(p => p.Id == postId) is { } p) SettleRepostComment(g, p, reposterId, 0);
        }, g.PlayerById(reposterId)?.Id);
    }

    /// The model judges a wave repost comment the way it judges a character in a post: how the
    /// private circle reacts, how far a crowd would run with it, and its "stance". Then it settles.
    async Task JudgeRepostCommentAsync(GameState g, string postId, string reposterId)
    {
        string prefix, prompt;
        RepostCommentResult c;
        lock (Sync)
        {
            // The comment may have been removed, replaced or settled while queued; only a
            // still-pending one is judged.
            if (!ReferenceEquals(State, g) || g.Posts.FirstOrDefault(p => p.Id == postId) is not { } post
                || !post.RepostComments.TryGetValue(reposterId, out var r) || !r.Pending) return;
            var me = g.PlayerById(reposterId);
            if (me != null)
                prompt = Prompts.RepostCommentAppeal(g, me.Handle, me.Name, me.Bio, me.Followers, post, r.Text);
            else if (g.Users.TryGetValue(reposterId, out var u))
                prompt = Prompts.RepostCommentAppeal(g, u.Handle, u.Name, u.Bio, u.FollowerCount, post, r.Text);
            else { r.Pending = false; return; }
            prefix = Prompts.SystemNarrator(g.World);
        }
        c = await _llm.ChatJsonAsync<RepostCommentResult>(prefix, prompt);
        if (!ReferenceEquals(State, g)) return;
        lock (Sync)
            if (g.Posts.FirstOrDefault(p => p.Id == postId) is { } post)
                SettleRepostComment(g, post, reposterId, c.Appeal, c.Verdict, c.Stance);
        Notify();
    }

    /// Applies a judged repost comment once, exactly once: its verdict's swing, in followers and in how
    /// the crowd likes its author ("using the same principle as for posts": the log reading above,
    /// half its weight, since a repost comment is one line against a whole post). A "stance" from the
    /// judge (mocking this character in it, or praising them) lands as a real relationship move from
    /// the reposter too, the sting and the afterglow of being called out or singled out.
    internal void SettleRepostComment(GameState g, Post post, string reposterId, int rawAppeal,
        string? verdict = null, string? stance = null)
    {
        // Clearing Pending first makes settling happen once, even when the queued judgment and
        // SettleWaitingRepostComments both reach it.
        if (!post.RepostComments.TryGetValue(reposterId, out var rc) || !rc.Pending) return;
        rc.Pending = false;
        if (rc.Text.Length == 0) return; // a repost goes through without a comment; nothing to record
        rc.Appeal = Math.Clamp(rawAppeal, -5, 5);
        rc.Verdict = Prompts.CleanGenerated(verdict) is { Length: > 0 } v ? v : null;
        var me = g.PlayerById(reposterId);
        var them = me == null && g.Users.TryGetValue(reposterId, out var u) ? u : null;
        IProgress? by = me != null ? me : them != null ? StatsFor(them) : null;
        if (by == null) return;
        var fans = me?.Followers ?? them!.FollowerCount;
        // Half a post's swing, for one line of comment; the integer division rounds toward zero,
        // so a post's 3 becomes 1 and -3 becomes -1.
        var cut = ScorePost(by, fans, rawAppeal).Followers / 2;
        var swayCut = (int)Math.Round(AdjustedAppeal(by, rawAppeal, by.Stats.Wit) / 2.0);
        string handle;
        if (me != null)
        {
            handle = me.Handle;
            AddFollowers(me, cut);
            me.Reputation = Math.Clamp(me.Reputation + NameChange(g, by, swayCut), -100, MaxLevel);
            me.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Retweet, PostId = post.Id,
                Text = "Your repost comment: " + (rc.Verdict ?? "the timeline shrugged")
                    + (cut > 0 ? $" (+{cut} followers)" : cut < 0 ? $" ({cut} followers){SparedNote(g, by, cut)}" : "") });
        }
        else
        {
            handle = them!.Handle;
            them.FollowerCount = Math.Clamp(them.FollowerCount + cut, 0, CountLimit);
            them.Reputation = Math.Clamp(them.Reputation + NameChange(g, by, swayCut), -100, MaxLevel);
        }
        // The judge's "stance": how the reposter's words came over to whoever posted: a sting, or a win
        // in the bank, whether or not they trended.
        var s = (stance ?? "").Trim().ToLowerInvariant();
        // Mockery stings three times as much as praise pleases: -6 against +2. Any stance word
        // that starts another way is ignored.
        var delta = s.StartsWith("prais") ? 2 : s.StartsWith("mock") ? -6 : 0;
        // Only a main character who's still around and isn't the reposter takes the relationship
        // change.
        if (delta != 0 && g.Users.TryGetValue(post.AuthorId, out var author) && author.IsMain
            && !author.Left && author.Id != reposterId)
        {
            var verb = delta > 0 ? "praised my post in a repost" : "mocked my post in a repost";
            if (me != null) ChangeRelationship(me, author, delta, verb, true);
            else ChangeOpinion(g, author, them!, delta, verb);
            Remember(author, $"Day {g.Day}: @{handle} {verb}: \"{Prompts.Clip(rc.Text, 100)}\"", 200);
        }
    }

    /// Blanks a reposter's comment on a post.
    static void RemoveRepostComment(Post post, string reposterId)
    {
        if (post.RepostComments.TryGetValue(reposterId, out var rc))
            rc.Text = "";
    }

    /// A wave may have been judged before its repost comment existed (a lobby run, a judgment from before
    /// repost comments were judged): whatever's waiting is settled now, and what can't have an account
    /// gets its verdict anyway.
    void SettleWaitingRepostComments(GameState g)
    {
        foreach (var p in g.Posts)
            foreach (var pid in p.RepostComments.Where(kv => kv.Value.Pending).Select(kv => kv.Key).ToList())
                SettleRepostComment(g, p, pid, 0);
    }

    /// What a reposter said with their repost, as a quoted tail for a line; empty if nothing.
    static string RepostSaid(Post post, string reposterId, int clip = 100) =>
        post.RepostComments.TryGetValue(reposterId, out var rc) && rc.Text.Length > 0
            ? ": \"" + Prompts.Clip(rc.Text, clip) + "\""
            : "";

    /// The DM threads one character has: what players wrote to them, turned around to the character's
    /// side, plus their chats with other characters, each thread in day order.
    public Dictionary<string, DmThread> CharacterThreads(string characterId)
    {
        lock (Sync)
        {
            var threads = new Dictionary<string, DmThread>();
            DmThread With(string otherId) => threads.TryGetValue(otherId, out var t)
                ? t : threads[otherId] = new DmThread { UserId = otherId };
            var g = State;
            if (g == null || !g.Users.ContainsKey(characterId)) return threads;
            foreach (var p in g.Players.Values)
                if (p.Dms.TryGetValue(characterId, out var dm))
                    With(p.Id).Messages.AddRange(dm.Messages.Select(m =>
                        new DirectMessage { FromPlayer = !m.FromPlayer, Text = m.Text, Day = m.Day, At = m.At,
                            Picture = m.Picture }));
            // Chats the character had with other characters. At = when it was stamped; a stamp-less
            // backlog is spread one millisecond apart, by day, in turn order.
            var dmBase = DateTime.UtcNow;
            // Chats with no stamp are dated back from now by their day's offset, and the counter
            // adds a millisecond each so their order is kept.
            var dmStamps = 0;
            foreach (var d in g.CharacterChats.Where(d => d.FromId == characterId || d.ToId == characterId))
            {
                var other = d.FromId == characterId ? d.ToId : d.FromId;
                foreach (var l in d.Lines)
                {
                    var arrives = With(other).Messages;
                    arrives.Add(new DirectMessage { FromPlayer = l.UserId == characterId, Text = l.Text,
                        Day = d.Day,
                        At = d.At ?? dmBase.AddDays(d.Day - g.Day).AddMilliseconds(dmStamps++) });
                }
            }
            // Each thread reads as one conversation: by day, keeping the order within a day.
            foreach (var t in threads.Values)
            {
                // OrderBy is stable, so lines on the same day keep the order they were added in.
                var sorted = t.Messages.OrderBy(m => m.Day).ToList();
                t.Messages.Clear();
                t.Messages.AddRange(sorted);
            }
            return threads;
        }
    }

    /// The group chats one person has ever been in, newest talk first.
    public List<GroupChat> GroupsOf(string personId)
    {
        lock (Sync)
        {
            var g = State;
            return g?.Groups
                   .Where(c => c.WasEverMember(personId))
                   .OrderByDescending(c => c.VisibleTo(personId).LastOrDefault()?.At ?? c.CreatedAt)
                   .ToList() ?? new List<GroupChat>();
        }
    }

    /// One group's talk as this person's screen reads it right now.
    public List<GroupMessage> GroupMessagesOf(string groupId, string personId)
    {
        lock (Sync)
        {
            var c = State?.Groups.FirstOrDefault(c => c.Id == groupId);
            return c == null ? [] : c.VisibleTo(personId).ToList();
        }
    }

    /// Writes a new rulebook from a description the host typed: the model designs it, it gets checked,
    /// then fixed from what the check found, for up to four rounds. Hosts only.
    public async Task<ScenarioDraft> DesignScenarioAsync(string description, string? theme,
        IProgress<string>? progress, CancellationToken ct)
    {
        if (!ByHost) throw new InvalidOperationException(OnlyHostMakesWorlds);
        progress?.Report("Designing the rules…");
        var g = await _llm.ChatJsonAsync<ScenarioGenResult>(
            Prompts.ScenarioDesignSystem,
            Prompts.DesignScenario(description, theme),
            ct);
        var spec = ScenarioEngine.Normalize(ScenarioEngine.Clone(g));
        var report = await CheckScenarioAsync(spec, description, progress, ct);
        return await FixScenarioAsync(spec, report, description, round: 1, maxRounds: MaxDesignRounds, progress, ct);
    }

    /// Takes a draft that ran out of rounds and keeps checking and fixing it for up to four more,
    /// starting where it stopped. Hosts only, as designing is.
    public async Task<ScenarioDraft> KeepFixingScenarioAsync(ScenarioDraft draft, string description,
        IProgress<string>? progress, CancellationToken ct)
    {
        if (!ByHost) throw new InvalidOperationException(OnlyHostMakesWorlds);
        var spec = draft.Spec;
        if (spec == null) return draft;
        // An empty description is rebuilt from the spec itself, so checking has something to
        // compare against.
        if (string.IsNullOrWhiteSpace(description)) description = $"{spec.Name}: {spec.Summary} {spec.Rules}";
        progress?.Report("Checking it again…");
        var report = await CheckScenarioAsync(spec, description, progress, ct);
        // Rounds pick up from the draft's count, at least 1; the limit gives four more rounds,
        // e.g. draft at round 4 runs to 7.
        var start = Math.Max(1, draft.Rounds);
        return await FixScenarioAsync(spec, report, description, round: start, maxRounds: start + MaxDesignRounds - 1, progress, ct);
    }
}
