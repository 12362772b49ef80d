using System.Text.RegularExpressions;
using Brinobex.Game.Compute;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>
    /// The code is trimmed and compared without case. A game with no join code, or a game that is
    /// not multiplayer, accepts no code.
    /// </summary>
    public bool IsJoinCode(string code) => State is { Multiplayer: true, JoinCode: { Length: > 0 } } g
        && string.Equals(code?.Trim(), g.JoinCode, StringComparison.OrdinalIgnoreCase);
    public Player PlayerByToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        // Tokens are compared exactly, with case.
        lock (Sync) return State?.Players.Values.FirstOrDefault(p => p.Token == token);
    }
    public Player ArrivingByToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Sync) return State is { Multiplayer: true } g ? g.Arriving.FirstOrDefault(p => p.Token == token) : null;
    }
    public Player PlayerByWorkerToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Sync) return State is { Multiplayer: true } g
            ? g.Players.Values.Concat(g.Arriving).FirstOrDefault(p => p.WorkerToken == token) : null;
    }
    public Player ReturningPlayer(IEnumerable<string> workerTokens)
    {
        if (workerTokens == null) return null;
        // The first token that belongs to a player or arrival wins.
        foreach (var t in workerTokens)
        {
            var p = PlayerByWorkerToken(t);
            if (p != null) return p;
        }
        return null;
    }

    public string NewLoginKey(Player p)
    {
        // Two GUIDs in "N" form give a 64-character hex key.
        var key = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        lock (_loginKeys)
        {
            // Expired keys are purged each time a new one is issued, so the table doesn't grow
            // with unused keys.
            foreach (var k in _loginKeys.Where(k => k.Value.Expires < DateTime.UtcNow).Select(k => k.Key).ToList()) _loginKeys.Remove(k);
            // The key expires PromoterDailyBase minutes from now.
            _loginKeys[key] = (p.Id, DateTime.UtcNow.AddMinutes(PromoterDailyBase));
        }
        return key;
    }
    public Player RedeemLoginKey(string key)
    {
        string id;
        lock (_loginKeys)
        {
            // The key is removed before the expiry check, so each key works at most once, even
            // when it has expired.
            if (!_loginKeys.Remove(key, out var v) || v.Expires < DateTime.UtcNow) return null;
            id = v.Id;
        }
        Player p;
        lock (Sync) p = State?.PlayerById(id) ?? State?.Arriving.FirstOrDefault(a => a.Id == id);
        if (p != null) StartLendGrace(p.Id);
        return p;
    }
    /// <summary>Drops the AI helpers a host had.</summary>
    public void DisconnectHelpers() => DropWorkers();

    /// <summary>Going back to a world of one's own stops the lending. Not in dedicated games: there
    /// the setting belongs to the host and other people may be on it.</summary>
    private void LeaveFriendsGame()
    {
        if (Dedicated) return;
        if (_settings.StopLending())
            _log.LogInformation("Opened a world of this device's own: stopped sharing AI with the friend's game");
    }
    private void DropWorkers()
    {
        // Disconnects are started without waiting for them.
        foreach (var w in _pool.Workers.OfType<WorkerEndpoint>()) _ = w.DisconnectAsync("The host switched worlds.");
        StartWorldLendGrace();
    }

    public Player Join(string code)
    {
        Player p;
        lock (Sync)
        {
            var g = State; if (g == null || !IsJoinCode(code)) return null;
            p = new Player { Name = "", Handle = "" };
            // In the lobby a newcomer is a player at once. Otherwise they wait in Arriving until
            // FinishJoin.
            if (g.Lobby) { g.Players[p.Id] = p; g.LobbyChat.Add(new LobbyMessage { Text = "Someone new joined the lobby." }); }
            else g.Arriving.Add(p);
            Touch(p.Id);
        }
        SaveQuietly(); Notify(); return p;
    }

    public string FinishJoin(string token, string playAs, string name, string handle, string bio, string appearance)
    {
        lock (Sync)
        {
            // Only someone still in Arriving can finish joining, and never in the lobby.
            var g = State; var p = g is { Lobby: false } ? g.Arriving.FirstOrDefault(p => p.Token == token) : null;
            if (p == null) return "You're already in this world.";
            if (string.IsNullOrWhiteSpace(playAs) && string.IsNullOrWhiteSpace(name)) return "Pick a display name.";
            g.Arriving.Remove(p);
            // If the chosen character was taken, the newcomer goes back to Arriving so they can
            // choose again.
            if (Admit(g, p, name, handle, bio, appearance, playAs) == null) { g.Arriving.Add(p); return "Someone else has just picked them: choose someone else."; }
        }
        SaveQuietly(); Notify(); EnsureMilestone(); return null;
    }
    private Player Admit(GameState g, Player p, string name, string handle, string bio, string appearance, string playAs)
    {
        bool tookOver = false;
        if (string.IsNullOrWhiteSpace(playAs))                      // a character of their own
        {
            p.Name = Prompts.Clip(name.Trim(), 40);
            p.Handle = ""; p.Handle = UniqueHandle(g, string.IsNullOrWhiteSpace(handle) ? name : handle);
            p.Bio = Prompts.Clip((bio ?? "").Trim(), BioLength);
            p.Appearance = Prompts.Clip((appearance ?? "").Trim(), 300);
        }
        else                                                        // an existing identity of this world
        {
            var before = p.Id;
            if (!ClaimPackCharacter(g, p, playAs)) return null;     // someone else took it while they were choosing
            tookOver = p.Id != before;
        }
        // In an event arc the others are not kept waiting for a newcomer to finish a night they never started.
        if (AnyEventPending(g)) { p.ReadyForNight = true; p.NightDone = true; }
        // The player is added before the notices so "others" below excludes only them.
        g.Players[p.Id] = p; Touch(p.Id);
        p.Notices.Insert(0, new Notice { Day = g.Day, Kind = NoticeKind.System, Text = "Welcome to " + g.World.Name + "! Make your first post." });
        var news = tookOver
            ? $"{p.Name} (@{p.Handle}) is played by a person now: they joined {g.World.Name}."
            : $"{p.Name} (@{p.Handle}) joined {g.World.Name}.";
        // Tell the others.
        foreach (var o in g.Players.Values.Where(o => !ReferenceEquals(o, p)))
            o.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Follow, Text = news });
        Chronicle(g, tookOver ? $"A person took over @{p.Handle} ({p.Name})." : $"@{p.Handle} ({p.Name}) arrived in {g.World.Name}.");
        PackStartingCircle(g, p);
        SyncScenarioPeople(g);
        return p;
    }

    public List<Player> WaitingFor()
    {
        lock (Sync)
        {
            var g = State; if (g == null || !g.Multiplayer) return new();
            // Waiting for whom? Everyone who has not left, or only those not away.
            // In an arc the question is whether each reader has finished reading, not whether they have slept.
            return AnyEventPending(g)
                ? g.Players.Values.Where(p => !p.NightDone && !IsAway(g, p)).ToList()
                : g.Players.Values.Where(p => !p.ReadyForNight && (g.WaitForAll ? !p.Left : !IsAway(g, p))).ToList();
        }
    }
    /// <summary>Remember as of now that this person has been at the screen.</summary>
    public void Touch(string playerId) { if (playerId != null) lock (_lastActive) _lastActive[playerId] = DateTime.UtcNow; }
    /// <summary>Away means not here for now: left the game, not sharing, or not seen for a while.
    /// Only in a multiplayer game; in a game of one the player is here unless they left.</summary>
    public bool IsAway(GameState g, Player p)
    {
        if (p.Left) return true;
        if (!g.Multiplayer) return false;
        if (LendingOf(p.Id) == Lending.NotSharing) return true;
        // A player never touched since start counts as away.
        lock (_lastActive) return !_lastActive.TryGetValue(p.Id, out var t) || DateTime.UtcNow - t > AwayAfter;
    }

    public bool IsAway(string playerId)
    {
        lock (Sync) { var g = State; return g != null && g.PlayerById(playerId) is { } p && IsAway(g, p); }
    }
    /// <summary>Whether the night waits for the characters' turns: every turn still owed is queued, and the
    /// night is held while any is under way.</summary>
    private bool HoldForCharacters(GameState g)
    {
        // A game in the lobby is never held for characters.
        if (!g.WaitForCharacters || g.Lobby) return false;
        // Queue every turn a character still has.
        foreach (var c in g.MainCharacters.Where(u => !u.Left))
            while (TurnsLeft(g, c) > 0) QueueCharacterTurn(c);
        var held = Volatile.Read(ref _characterTurnsUnderWay) > 0;
        _heldForCharactersOn = held ? g.Day : null;   // remembered so the last turn to finish can start the held night
        return held;
    }

    /// <summary>One character's turn is over. The last one under way runs whatever was held, once, now that none are.</summary>
    private void CharacterTurnDone()
    {
        if (Interlocked.Decrement(ref _characterTurnsUnderWay) > 0) return;
        // Only the call that brings the count to zero or below gets here. Resetting to zero means
        // a surplus call can't leave the count negative, which would hide the next turn that
        // starts.
        Interlocked.Exchange(ref _characterTurnsUnderWay, 0);   // never leave the count below zero
        var ran = false;
        lock (Sync)
        {
            var g = State;
            // A held night is started only for the day it was held on. If the day has moved on, or
            // an arc is already running, this turn's end starts nothing.
            if (g == null || !g.WaitForCharacters || _heldForCharactersOn != g.Day || AnyEventPending(g) || g.Players.Count == 0) return;
            if (g.Players.Values.All(p => p.ReadyForNight))
            {
                StartNight(false);
                // StartNight may begin an event arc. Only then is there new state to save.
                // Otherwise the away check below decides whether the day goes on.
                ran = AnyEventPending(g);
            }
        }
        if (ran) { SaveQuietly(); Notify(); }
        else CheckAwayPlayers();
    }

    public void SetWaitForCharacters(bool on)
    {
        var started = false;
        if (!ByHost) return;
        lock (Sync)
        {
            var g = State; if (g == null) return;
            g.WaitForCharacters = on;
            Chronicle(g, on ? "The day now waits for the characters' turns." : "The day no longer waits for the characters' turns.");
            // Turning the wait off can release a night everyone was already ready for.
            if (!on && g.Players.Count > 0 && g.Players.Values.All(p => p.ReadyForNight) && !AnyEventPending(g)) { StartNight(false); started = true; }
        }
        SaveQuietly(); Notify();
        // If no night started here, the away check may still let the day go on without away
        // players.
        if (!on && !started) CheckAwayPlayers();
    }
    private static bool WaitingOnSomeone(GameState g) => g.WaitForAll && g.Players.Values.Any(p => !p.Left && !p.ReadyForNight);
    public void SetWaitForAll(bool on)
    {
        if (!ByHost) return;
        lock (Sync)
        {
            var g = State; if (g == null || !g.Multiplayer) return;
            g.WaitForAll = on;
            Chronicle(g, on ? "The day now waits for every player." : "The day no longer waits for players who are away.");
        }
        SaveQuietly(); Notify();
        if (!on) CheckAwayPlayers();
    }
    /// <summary>The day goes on when its last turn is over or passed on by whoever it waits for: everyone who is here
    /// (or everyone at all under "wait for players").</summary>
    internal void CheckAwayPlayers()
    {
        GameState g;
        var changed = false;
        lock (Sync)
        {
            g = State; if (g == null || !g.Multiplayer) return;
            var here = g.Players.Values.Where(p => !IsAway(g, p)).ToList();
            // An empty game makes no progress, so a night never starts with nobody watching.
            if (here.Count == 0) return;          // when no one is here at all, hold the game at the last day
            if (!AnyEventPending(g))
            {
                // The night starts early only when everyone here is ready and only away players
                // are not. It doesn't start while "wait for players" still waits on someone, or
                // while character turns are under way.
                if (here.All(p => p.ReadyForNight) && g.Players.Values.Any(p => !p.ReadyForNight)
                    && !WaitingOnSomeone(g) && !HoldForCharacters(g))
                {
                    _log.LogInformation("Starting the night without away players: {Away}",
                        string.Join(", ", g.Players.Values.Where(p => !p.ReadyForNight).Select(p => "@" + p.Handle)));
                    // The players who weren't ready are passed so the night can treat them as
                    // absent.
                    StartNight(true, g.Players.Values.Where(p => !p.ReadyForNight).Select(p => p.Id).ToHashSet()); changed = true;
                }
            }
            else if (here.Count < g.Players.Count && !here.All(p => p.NightDone))
            { AdvanceNight(g); changed = true; }   // next reader, past anyone away
            else if (here.All(p => p.NightDone) && g.Players.Values.Any(p => !p.NightDone))
            {
                // Only those who are away hold back the round: forfeit them and finish.
                foreach (var p in g.Players.Values.Where(p => !p.NightDone))
                    LetNightPass(g, p, "You were away, so the night went on without you.");
                _log.LogInformation("Finishing the night without away players");
                AdvanceNight(g); changed = true;
            }
        }
        if (changed) { SaveQuietly(); Notify(); }
    }

    private void StartAwayTimer()
    {
        // The timer is created once. A failed check is logged so the timer keeps running.
        _awayTimer ??= new Timer(_ =>
        {
            try { CheckAwayPlayers(); }
            catch (Exception ex) { _log.LogWarning(ex, "Away check failed"); }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public List<Post> Timeline(int max = 200)
    {
        lock (Sync)
            return State == null ? new List<Post>() : State.Posts
                .Where(p => p.ReplyToId == null || State.IsPlayer(p.AuthorId) || p.BoostedAt != null)   // other replies surface through their parents unless boosted
                .OrderByDescending(FeedRank).Take(max).ToList();
    }
    /// <summary>The most a post's popularity can move it up the feed.</summary>
    private static readonly TimeSpan MaxFeedLift = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Popular posts rank later in time than they were posted. Example: popularity 10 lifts a post
    /// by 30 minutes, never by more than MaxFeedLift.
    /// </summary>
    internal static DateTime FeedRank(Post p) => (p.BoostedAt ?? p.CreatedAt)
        + TimeSpan.FromMinutes(Math.Min(MaxFeedLift.TotalMinutes, 3 * Prompts.Popularity(p)));
    public List<Post> Replies(string postId)
    {
        lock (Sync)
            return State == null ? new List<Post>() : State.Posts.Where(p => p.ReplyToId == postId).OrderBy(p => p.CreatedAt).ToList();
    }
    /// <summary>Every reply under a post, with how deep each is (replies are nested; the feed isn't).</summary>
    public List<(Post Post, int Depth)> ThreadOf(string rootId)
    {
        lock (Sync)
        {
            var result = new List<(Post, int)>();
            if (State == null) return result;
            var children = State.Posts.Where(p => p.ReplyToId != null).ToLookup(p => p.ReplyToId);
            void Walk(string id, int depth)
            {
                foreach (var c in children[id].OrderBy(p => p.CreatedAt))
                { result.Add((c, depth)); if (depth < 30) Walk(c.Id, depth + 1); }
            }
            Walk(rootId, 1);
            return result;
        }
    }
    public int ReplyCount(string postId)
    {
        lock (Sync)
        {
            if (State == null) return 0;
            var soFar = Descendants(State, postId).Count();
            var post = State.Posts.FirstOrDefault(p => p.Id == postId);
            // Seeded replies not yet generated still count as promised. If the post is missing or
            // its replies are generated, only real descendants count. Example: 5 seeded, 2 NPC
            // replies present and 1 player reply gives 3 + (5 − 2) = 6.
            if (post?.RepliesGenerated != false || post.SeededReplies is not > 0) return soFar;
            return soFar + Math.Max(0, post.SeededReplies.Value - NpcRepliesTo(State, postId));
        }
    }
    private static IEnumerable<Post> Descendants(GameState g, string rootId)
    {
        var frontier = new HashSet<string> { rootId };
        var seen = new HashSet<string>();
        while (frontier.Count > 0)
        {
            // seen.Add inside the filter keeps a post from being yielded twice, even if replies
            // form a loop. The frontier moves one reply level per pass.
            var next = g.Posts.Where(p => p.ReplyToId != null && frontier.Contains(p.ReplyToId) && seen.Add(p.Id)).ToList();
            foreach (var p in next) yield return p;
            frontier = next.Select(p => p.Id).ToHashSet();
        }
    }
    private static int NpcRepliesTo(GameState g, string postId) => Descendants(g, postId).Count(p => !g.IsPlayer(p.AuthorId));

    /// <summary>Each reply goes under one of the replies before it (ReplyTo) or, failing that, under the latest
    /// reply by the character whose @handle its text opens with; otherwise under the root. A reply is never
    /// dated before the post it answers.</summary>
    private List<Post> AddReplyChain(GameState g, string rootId, IList<GenReply> reps, IList<DateTime> times)
    {
        var made = new List<Post>();
        for (int i = 0; i < reps.Count; i++)
        {
            var r = reps[i];
            string parentId = rootId;
            // ReplyTo is a 1-based index into replies made earlier in this batch. It must be at
            // most i, so a reply never points at itself or a later one. A null entry (a post that
            // wasn't made) falls through to the @handle rule.
            if (r.ReplyTo is >= 1 && r.ReplyTo <= i && made[r.ReplyTo - 1] is { } target) parentId = target.Id;
            else if (Regex.Match(r.Text.TrimStart(), @"^@(\w+)") is { Success: true } at)
            {
                var handle = CleanHandle(at.Groups[1].Value);
                if (g.HandleAliases.TryGetValue(handle, out var alias)) handle = alias;
                if (made.Where(c => c != null).Concat(Descendants(g, rootId))
                        .Where(c => !g.IsPlayer(c.AuthorId) && g.Users.TryGetValue(c.AuthorId, out var a) && a.Handle == handle)
                        .OrderByDescending(c => c.CreatedAt).FirstOrDefault() is { } addressed)
                    parentId = addressed.Id;
            }
            var postedAt = i < times.Count ? times[i] : DateTime.UtcNow;
            // A reply that would be dated at or before its parent is moved 10 to 89 seconds after
            // it.
            if (parentId != rootId && g.Posts.FirstOrDefault(p => p.Id == parentId) is { } par && par.CreatedAt >= postedAt)
                postedAt = par.CreatedAt.AddSeconds(_rng.Next(10, 90));
            made.Add(AddNpcPost(g, r, parentId, postedAt));
        }
        // Replies that AddNpcPost did not create are dropped from the result.
        return made.Where(p => p != null).Select(p => p).ToList();
    }

    // A tag as it is compared: lower case, without # or spaces.
    public static string NormalizeTag(string tag) => Regex.Replace(tag ?? "", @"[#\s]", "").ToLowerInvariant();
    /// <summary>Whether two tags are the same once normalized ("#Night Market" and "nightmarket").</summary>
    private static bool SameTag(string a, string b) => NormalizeTag(a) == NormalizeTag(b);
    /// <summary>
    /// The negative lookahead keeps #cat from matching #cats. The tag is escaped, so symbols in it
    /// match literally.
    /// </summary>
    private static Regex TagRegex(string tag) => new($"#{Regex.Escape(tag)}(?!\\w)", RegexOptions.IgnoreCase);
    public List<Post> PostsWithTag(string tag)
    {
        var t = NormalizeTag(tag);
        // A tag that is only # or spaces finds nothing.
        if (t.Length == 0) return new();
        var rx = TagRegex(t);
        lock (Sync) return State?.Posts.Where(p => rx.IsMatch(p.Text)).OrderByDescending(p => p.CreatedAt).ToList() ?? new();
    }
    public bool IsLoadingTag(string tag) { lock (_loadingTags) return _loadingTags.Contains(NormalizeTag(tag)); }
}
