using System.Text;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Brinobex.Game.Compute;

namespace Brinobex.Game;

public partial class GameService
{
    // Read the model's verdict on one character's post: whether it worked, and
    // how the people who saw it reacted.
    internal void SettleCharacterPost(GameState g, Post post, int rawAppeal, string verdict, PostAppealResult reactions = null)
    {
        // Settling happens once per post. A second verdict for the same post does nothing. Pending
        // is cleared before the author lookup, so a post whose author has gone still counts as
        // settled.
        if (!post.Pending) return;
        post.Pending = false;
        if (!g.Users.TryGetValue(post.AuthorId, out var author)) return;

        var s = StatsFor(author);
        // Only the stored appeal is clamped to -5..5. ScorePost and AdjustedAppeal below still
        // receive the raw value, so an out-of-range verdict can push likes and reputation further
        // than the stored number suggests.
        post.Appeal = Math.Clamp(rawAppeal, -5, 5);
        post.Verdict = Prompts.CleanGenerated(verdict) is { Length: > 0 } v ? v : null;

        var n = ScorePost(s, author.FollowerCount, rawAppeal);
        post.Likes += n.Likes;
        post.Retweets += n.Reposts;
        SeedReplies(g, post);
        // A negative follower change can never take the count below zero or above CountLimit.
        author.FollowerCount = Math.Clamp(author.FollowerCount + n.Followers, 0, CountLimit);

        // Good chirps are memorable and cheer their author up; bad ones sting.
        author.Reputation = Math.Clamp(author.Reputation + NameChange(g, s,
            (int)Math.Round(AdjustedAppeal(s, rawAppeal, s.Stats.Wit))), -100, 100);
        // Follower losses give no XP, and neither does negative appeal. Base XP is appeal × 4 + 5,
        // so appeal 3 gives 17 and any appeal of 0 or less still gives 5.
        CharacterXp(g, author, Math.Max(0, n.Followers), Math.Max(0, post.Appeal ?? 0) * 4 + 5);
        if (reactions != null) ApplyPostReactions(g, post, author, reactions);
        SettleCall(g, post, rawAppeal);
    }

    private void ApplyPostReactions(GameState g, Post post, NpcUser author, PostAppealResult r)
    {
        // Each of those people thought about THIS chirp, so it lands now, in
        // their own current words, and goes in to argue it later too.
        foreach (var change in r.RelationshipChanges)
        {
            var a = FindUser(g, change.Handle);
            // Only present main characters other than the author can have their opinion moved.
            // Unknown handles from the model are dropped here.
            if (a == null || !a.IsMain || a.Left || a.Id == author.Id) continue;
            var r2 = Prompts.CleanGenerated(change.Reason);
            // The opinion change is clamped to -10..10. An empty reason falls back to a generic
            // one, so ChangeOpinion always gets some text.
            ChangeOpinion(g, a, author, Math.Clamp(change.Delta, -10, 10), r2.Length > 0 ? r2 : "their post");
            // This threshold uses the unclamped delta, so a reported 25 still counts as strong. A
            // memory is only kept when the model gave a reason.
            if (Math.Abs(change.Delta) >= 4 && r2.Length > 0)
                Remember(a, $"Day {g.Day}: @{author.Handle} posted \"{Prompts.Clip(post.Said, 100)}\": {r2}", 200);
        }

        // Duplicate handles collapse first, then at most two reposts are applied per verdict.
        foreach (var handle in r.RepostedBy.Distinct().Take(2))
        {
            var a = FindUser(g, handle);
            // Anyone already in RepostedBy is skipped, so one character never boosts the same post
            // twice through this path.
            if (a == null || !a.IsMain || a.Left || a.Id == author.Id || post.RepostedBy.Contains(a.Id)) continue;
            // The reach is 5% of the reposter's followers, scaled by the author's Influence
            // multiplier, not the reposter's.
            Boost(g, post, SafeCount(a.FollowerCount * CharMult(author, StatKind.Influence, 0.05)), a.Id, 0);
            post.Retweets++;
            NoteStanding(g, author.Id, $"@{a.Handle} reposted their post \"{Prompts.Clip(post.Text, 80)}\" to {Num(a.FollowerCount)} followers");
            Remember(author, $"Day {g.Day}: @{a.Handle} reposted my post", BioLength);
        }
    }

    // Charting and levels live on each character's own entry, so making a
    // character is just making one of these — nothing is added to the state
    internal static CharacterProgress ProgressOf(NpcUser u)
        => u.Progress ??= new CharacterProgress { XpScale = ChapterXpScale(u.FollowerCount) };

    private static IProgress StatsFor(NpcUser u) => u.IsMain ? ProgressOf(u) : NoProgress;

    /// <summary>A side character's standing: level 1, every stat at 1. Fresh each time, so nothing
    /// done to it sticks to anyone.</summary>
    private static IProgress NoProgress => new CharacterProgress();

    /// <summary>The stats a character's progress shows, in their usual order.</summary>
    public static readonly StatKind[] CharacterStatKinds = Enum.GetValues<StatKind>();

    private static double CharMult(NpcUser u, StatKind k, double per)
        => StatMult(StatsFor(u), StatsFor(u).Stats.Get(k), per);

    private static double CharResilience(NpcUser u)
        => ResilienceMult(StatsFor(u), StatsFor(u).Stats.Resilience);

    private void CharacterXp(GameState g, NpcUser u, long followerXp, double baseXp, bool rules = false)
    {
        if (!u.IsMain || u.Left) return;
        var r = LevelRules.Of(g);
        // When the rules hand out XP themselves, ordinary play earns none. Only calls passing
        // rules=true count.
        if (r.RulesXp && !rules) return;
        foreach (var (level, stats, newSlot) in
                 AddXp(ProgressOf(u), followerXp, baseXp, u.Free && !g.NoCircles, r.PointsPerLevel, !rules))
        {
            WriteJournal(u, g.Day, $"⬆ Reached level {level}"
                + (stats > 0 ? $" (+{stats} stat point{(stats == 1 ? "" : "s")})" : "")
                + (newSlot ? " and can bring one more person into their circle" : ""));
            LevelledUp(g, u.Id, level);
        }
    }

    // Tell running scenarios about level-ups. Scenarios don't know this
    // game's vocabulary; this does, once a level is actually recorded.
    private void LevelledUp(GameState g, string personId, int level)
    {
        // Kept whether or not one is due now: a work can begin because of
        // this, and what it begins with has to be written from what just
        // happened — which the runner doesn't know usefully by then
        if (!g.Scenarios.Any(r => !r.Over && r.Spec.Triggers.Any(t => t.When == "level")))
            return;
        // Level-ups are only recorded when some unfinished scenario listens for "level". Otherwise
        // there is nobody to tell.
        _levelUps.Add((personId, level));
        // Inside a scenario step the queue is left for later, so a delivery never starts in the
        // middle of another one.
        if (_scenarioSteps == 0) RunLevelUps(g);
    }

    private void RunLevelUps(GameState g)
    {
        // This is a re-entry guard. Deliveries can cause further level-ups, which are appended to
        // _levelUps. The loop re-reads Count on every pass, so they are delivered in this same
        // run, up to 60 entries.
        if (_levellingUp || _levelUps.Count == 0) return;
        _levellingUp = true;
        try
        {
            // More than a little of the same event in one delivery is a loop,
            // not an event (a conversation that summons someone who is then
            // hurried back to be told the same news).
            for (var i = 0; i < _levelUps.Count && i < 60; i++)
                foreach (var r in g.Scenarios.ToList())
                {
                    var (person, level) = _levelUps[i];
                    DeliverScenario(g, r, ScenarioEngine.LevelledUp(r, person, g.Day, _rng,
                        new ScenarioWorld(this, g, r) { LevelOf = (person, level) }));
                }
        }
        finally
        {
            // The queue is cleared even when a delivery throws. Anything not yet delivered is
            // dropped rather than replayed next time.
            _levelUps.Clear();
            _levellingUp = false;
        }
    }

    private void CharacterNewChapter(GameState g, NpcUser u)
    {
        var p = ProgressOf(u);
        NewChapter(p, u.FollowerCount);
        WriteJournal(u, g.Day, $"📖 Chapter {p.Chapter} begins: back to level 1, stats kept");
    }

    // Apply a submitted split, within what they actually have and what stats
    // are allowed to be.
    private static string SpendCharacterStats(NpcUser u, GenStatSpend spend, LevelRules rules)
    {
        // Returns null when nothing was spent. That covers no submission, rules that own stats, no
        // progress, or no points.
        if (spend == null || rules.RulesStats || u.Progress is not { StatPoints: > 0 } p) return null;
        var done = new List<string>();
        foreach (var (kind, want) in spend.All())
        {
            // The spend is the smallest of the request, the points left, and the room under the
            // cap of 40. For example, a stat at 38 asking for 5 with 10 points left gets 2.
            var n = Math.Min(Math.Min(want, p.StatPoints), MaxStat - p.Stats.Get(kind));
            if (n <= 0) continue;
            p.Stats.Add(kind, n);
            p.StatPoints -= n;
            done.Add($"+{n} {rules.Name(kind)}");
        }
        return done.Count > 0 ? "Grew: " + string.Join(", ", done) : null;
    }

    private void CharacterLikes(GameState g, NpcUser u, CharacterTurnResult r, IReadOnlyList<Post> recent)
    {
        foreach (var n in r.Like.Distinct().Take(3))
        {
            // The indices are 1-based positions in recent. Out-of-range numbers from the model are
            // ignored.
            if (n < 1 || n > recent.Count) continue;
            var post = recent[n - 1];
            // HashSet.Add returns false when this character already liked the post. That makes
            // each like count once, even across turns.
            if (post == null || post.AuthorId == u.Id || !post.LikedByUsers.Add(u.Id)) continue; // no self-likes, once each
            post.Likes++;
            // A like is small, but the author hears of it
            var liker = g.PlayerById(post.AuthorId);
            // Only a player author gets a notice. Likes on a character's post only change the
            // count.
            if (liker != null) liker.Notices.Add(new Notice
            {
                Day = CurrentDay, Kind = NoticeKind.Like, PostId = post.Id, UserId = u.Id,
                Text = "♥ " + u.Name + " liked your post."
            });
            InteractedWithOld(g, post, u.Id, u.FollowerCount, OldLikeChance);
        }
    }

    // A character passes someone's chirp on to their own followers, with an
    // optional comment of their own.
    internal bool CharacterRepost(GameState g, NpcUser u, Post post, string comment = null)
    {
        // One repost per character per post. Character ids are kept in BoostedByPlayers too, and
        // that set is the record checked here.
        if (post.AuthorId == u.Id || post.BoostedByPlayers.Contains(u.Id)) return false;
        InteractedWithOld(g, post, u.Id, u.FollowerCount, OldRepostChance);
        post.BoostedByPlayers.Add(u.Id);

        var added = CleanRepostComment(comment, u.Handle);
        if (added != null) AddRepostComment(g, post, u.Id, u.Handle, added);
        var gain = Boost(g, post, SafeCount(u.FollowerCount * CharMult(u, StatKind.Influence, 0.10)), u.Id, 1);
        post.Retweets++;
        post.BoostedAt = DateTime.UtcNow;
        // Before damping, the raw gain is random in 0..1+Influence. With Influence 3 that is 0 to
        // 4, and the total still stops at CountLimit.
        u.FollowerCount = Math.Min(CountLimit, u.FollowerCount + DampGain(_rng.Next(0, 2 + StatsFor(u).Stats.Influence), u.FollowerCount));
        Remember(u, $"Day {g.Day}: I reposted @{Prompts.HandleOf(g, post.AuthorId)}: {Prompts.Clip(post.Said, 100)}" + (RepostSaid(post, u.Id, 100) is { Length: > 0 } said ? " (I said" + said + ")" : ""), RepostCommentMax);

        // Being passed along is flattering, and the author may notice whose
        // audience grew; hosts hear it by name
        var owner = g.PlayerById(post.AuthorId);
        // A player author gets the opinion change, a standing note and a notice. A character
        // author only gets the opinion change, plus a memory if it is main.
        if (owner != null)
        {
            ChangeOpinion(g, owner, u, 2, "reposted my post");
            NoteStanding(g, owner.Id, $"@{u.Handle} reposted their post \"{Prompts.Clip(post.Text, 80)}\" to {Num(u.FollowerCount)} followers");
            owner.Notices.Add(new Notice
            {
                Day = CurrentDay, Kind = NoticeKind.Retweet, PostId = post.Id, UserId = u.Id,
                Text = $"⟲ {u.Name} reposted your post to their {Num(u.FollowerCount)} followers" + (gain > 0 ? $" (+{gain} followers for you)" : "")
                    + RepostSaid(post, u.Id, 100)
            });
        }
        else if (g.Users.TryGetValue(post.AuthorId, out var author))
        {
            ChangeOpinion(g, author, u, 2, "reposted my post");
            if (author.IsMain) Remember(author, $"Day {g.Day}: @{u.Handle} reposted my post" + RepostSaid(post, u.Id, 100), 260);
        }
        return true;
    }

    // Repair whatever a save brought with it: progress numbers that are out
    // of range for a character
    private static void SanitizeCharacterProgress(NpcUser u)
    {
        if (u.Progress is not { } p) return;
        // A NaN, infinite or below-1 scale would break the XP curve, so it is rebuilt from the
        // current follower count.
        if (!double.IsFinite(p.XpScale) || p.XpScale < 1) p.XpScale = ChapterXpScale(u.FollowerCount);
        // XP beyond what the top level needs, or a level outside 1..MaxLevel, resets the chapter's
        // progress to level 1. Chapter and stats are kept.
        if (p.Xp < 0 || p.Level < 1 || p.Level > MaxLevel || p.Xp > XpForLevel(MaxLevel + 1, p.XpScale))
        { p.Level = 1; p.Xp = 0; }
        if (p.Chapter < 1) p.Chapter = 1;
        p.StatPoints = Math.Clamp(p.StatPoints, 0, MaxBankedStatPoints);
        foreach (var k in Enum.GetValues<StatKind>())
        {
            var v = p.Stats.Get(k);
            // Stats only offer Add, so the out-of-range value is moved by the difference. For
            // example, 45 gets -5 and 0 gets +1.
            if (v < 1 || v > MaxStat) p.Stats.Add(k, Math.Clamp(v, 1, MaxStat) - v);
        }

        // Circle slots: whatever a story unlocks is recorded, not left as the
        // difference between the count and the number that level earns — because
        // any chapter-slot boost would otherwise read back as a story slot, and a
        // levelled one would vanish.
        p.StorySlots = Math.Clamp(p.StorySlots, 0, MaxStorySlots);
        p.ChapterSlots = Math.Clamp(p.ChapterSlots, 0, SlotsPerChapter);
        // The levelled share is kept within 1..8 by rewriting the total. Recorded story slots are
        // left as they are.
        if (LevelledSlots(p) is < 1 or > MaxCharacterSlots)
            p.CharacterSlots = Math.Clamp(LevelledSlots(p), 1, MaxCharacterSlots) + p.StorySlots;
    }

    public static int UsedSlots(GameState g, Player p)
        // Lent-out AI don't count against anyone's slot limit; they only ever
        // held a seat loaned to one person while that person worked them.
        => g.CircleOf(p.Id).Count(u => !u.LockedIn.Contains(p.Id));

    private static int LevelledSlots(IProgress p) => p.CharacterSlots - p.StorySlots;

    // The next level where a slot is due, honouring the cap. Every other level
    // is a chance, so nobody begins a chapter fully staffed.
    public static int? NextSlotLevel(IProgress p)
    {
        if (p.ChapterSlots >= SlotsPerChapter || LevelledSlots(p) >= MaxCharacterSlots) return null;
        // This finds the smallest odd level of 3 or more above the current one. Level 1 gives 3,
        // level 4 gives 5, and level 5 gives 7.
        var l = Math.Max(3, p.Level + 1);
        if (l % 2 == 0) l++;
        return l > MaxLevel ? null : l;
    }

    public static SlotInfo SlotsFor(GameState g, Player p)
        => new(UsedSlots(g, p), p.CharacterSlots, p.ChapterSlots, p.StorySlots, NextSlotLevel(p), LevelledSlots(p) >= MaxCharacterSlots);

    public SlotInfo Slots
    {
        get { lock (Sync) { return State is { } g && CurrentPlayer is { } p ? SlotsFor(g, p) : null; } }
    }

    public bool InMyCircle(NpcUser u) => !u.Left && u.CircleOf.Contains(PlayerId);

    private static bool TryUnlockSlot(IProgress p)
    {
        // These are the same limits as NextSlotLevel, so the level it promises is the one where a
        // slot actually unlocks.
        if (p.Level % 2 == 0 || p.Level < 3 || p.ChapterSlots >= SlotsPerChapter || LevelledSlots(p) >= MaxCharacterSlots) return false;
        p.CharacterSlots++; p.ChapterSlots++;
        return true;
    }
    private static void GrantStorySlot(IProgress p) { p.CharacterSlots++; p.StorySlots++; }  // the story pays for them, not the level

    private void JoinCircle(GameState g, NpcUser u, string ownerId)
    {
        u.IsMain = true;
        // Add returns false for an existing member. That way loyalty and scenario hooks run only
        // on a real join, while IsMain is set regardless.
        if (u.CircleOf.Add(ownerId)) { StartLoyaltyIn(g, u, ownerId); ScenarioCircled(g, ownerId, u.Id); }
    }

    private static void LeaveCircle(NpcUser u, string ownerId)
    {
        u.CircleOf.Remove(ownerId);
        u.LockedIn.Remove(ownerId);
        u.Positions.Remove(ownerId);
        u.Missions.Remove(ownerId);
        u.MissionTargets.Remove(ownerId);
        ForgetLoyalty(u, ownerId);
        // A Free character stays main even with no circle left.
        if (u.CircleOf.Count == 0 && !u.Free) u.IsMain = false;
    }

    // Ask someone in the current player's circle to help with one objective of
    // their active goal, or (no objective) release them from helping.
    public bool AskToHelp(string userId, int? objective)
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { Left: false } p || g.ActiveMilestoneOf(p.Id) is not { } m) return false;
            if (!g.Users.TryGetValue(userId, out var u) || u.Left || !u.CircleOf.Contains(p.Id)) return false;
            if (objective is { } i && (i < 0 || i >= m.Objectives.Count || !CanHelpWithGoal(g, u, p.Id))) return false;

            // The helper is removed from every objective first, so they help with at most one. A
            // null objective stops there, which releases them.
            foreach (var o in m.Objectives) o.Helpers.Remove(u.Id);
            if (objective is { } h)
            {
                m.Objectives[h].Helpers.Add(u.Id);
                Remember(u, $"Day {g.Day}: @{p.Handle} asked me to help with: {Prompts.Clip(m.Objectives[h].Text, MaxJournal)}", 200);
                p.Notices.Add(new Notice
                {
                    Day = CurrentDay, Kind = NoticeKind.System, UserId = u.Id,
                    Text = "You asked " + u.Name + " to help with: " + Prompts.Clip(m.Objectives[h].Text, 80)
                });
            }
            else
                Remember(u, $"Day {g.Day}: @{p.Handle} said they don't need my help with their goal any more", BioLength);
        }
        // Save and notify happen after the lock is released. SaveQuietly takes Sync on its own.
        SaveQuietly();
        Notify();
        return true;
    }

    private static string Who(GameState g, Player p) => g.Multiplayer ? "@" + p.Handle : "The player";

    /// <summary>Who is acting, per async flow: set by <see cref="ActAs"/>, put back by its scope.</summary>
    private static readonly AsyncLocal<Acting?> _acting = new();

    // Whoever is acting right now; the host when nobody is
    public string PlayerId => _acting.Value is not { } a
        ? State?.HostId ?? ""
        : a.Id ?? (a.Host ? State?.HostId ?? "" : "");
    public Player CurrentPlayer => State?.PlayerById(PlayerId);

    // Outside any acting scope the caller is the host.
    public bool ByHost => _acting.Value?.Host ?? true;

    /// <summary>
    /// The returned scope holds the previous acting value so it can be put back. Nested scopes
    /// unwind in order.
    /// </summary>
    public ActingScope ActAs(string playerId, bool host = false)
    {
        var prev = _acting.Value;
        _acting.Value = new Acting(playerId, host);
        return new ActingScope(prev);
    }

    // Compared in constant time, so the key can't be worked out from how long
    // a wrong guess takes.
    public bool IsHostKey(string key)
        => key is { Length: > 0 } && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(key), Encoding.ASCII.GetBytes(HostKey));

    // The existing games have one player, whose id has always been the host's
    private static Player LocalPlayer(GameState g)
        => g.PlayerById(g.HostId) ?? g.Players.Values.FirstOrDefault();

    // One notice for everyone — a thing that happens to the world rather than
    // to one person's post
    private static void Broadcast(GameState g, Func<Notice> make)
    {
        // make is called once per player, so each player gets a separate Notice object rather than
        // a shared one.
        foreach (var p in g.Players.Values) p.Notices.Add(make());
    }

    internal void SeedRandom(int seed) => _rng = new Random(seed);

    public GameState State { get; private set; }
    public string LastError { get; private set; }
    public event Action Changed;

    private readonly HashSet<string> _dmRepliesQueued = [];
    private readonly List<(string, int)> _levelUps = [];

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters, fresh for each service instance.
    /// </summary>
    public string HostKey { get; private set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    private Random _rng = new();
    internal TimeSpan TrickleDelay { get; set; } = TimeSpan.FromMilliseconds(1200); // simulated typing
    public object Sync { get; } = new();

    private readonly Channel<Job> _jobs = Channel.CreateUnbounded<Job>();
    private readonly List<string> _activeJobs = [];
    private readonly List<Job> _pending = [];                 // not yet begun
    private readonly HashSet<string> _runningKeys = [];       // where they are going: never two at one thing
    private readonly Dictionary<string, (string Id, DateTime Expires)> _loginKeys = [];

    internal TimeSpan AwayAfter { get; set; } = TimeSpan.FromMinutes(10);
    private readonly Dictionary<string, DateTime> _lastActive = [];
    private readonly HashSet<string> _loadingTags = [];

    // Which chirps somebody is currently working out replies to.
    private readonly HashSet<string> _loadingReplies = [];
    internal TimeSpan HostIdleQuiet { get; set; } = TimeSpan.FromSeconds(8);
    private DateTime _lastBusy = DateTime.UtcNow;

    // One entry per machine this host handed a job to. The lease is what lets
    // the host put it back in the queue if the machine never finishes — and if
    // somebody else does the work, that's all the host does with it.
    private readonly Dictionary<string, Lease> _leases = [];
    internal TimeSpan LeaseTimeout { get; set; } = TimeSpan.FromMinutes(4);
    internal TimeSpan IdleTick { get; set; } = TimeSpan.FromMilliseconds(500);
    private readonly HashSet<string> _promoting = [];

    // Someone's goal can stop working: there was nothing honest to write it
    // about at the time, or the writing itself failed. They speak for
    // themselves until this, then the host tries to word something again.
    private readonly Dictionary<string, DateTime> _restingUntil = [];

    internal double ResurfaceChance { get; set; } = 0.35;
    internal double OldLikeChance { get; set; } = 0.15;
    internal double OldReplyChance { get; set; } = 0.35;
    internal double OldRepostChance { get; set; } = 0.6;

    private readonly Dictionary<string, string> _recruiting = [];
    private readonly HashSet<string> _groupReplyDue = [];
    internal int MaxGroupResponders { get; set; } = 4;
    internal TimeSpan LendGrace { get; set; } = TimeSpan.FromSeconds(90);

    // Set the moment someone goes to work, NOT when the job begins running —
    // it can sit in the queue behind someone else's work for minutes. This way
    // the grace allowance covers that wait and only counts from when they
    // actually started, not when they asked to.
    private readonly Dictionary<string, DateTime> _lendGraceFrom = [];
    private DateTime _worldLendGraceFrom = DateTime.UtcNow;

    private HashSet<string> _sharingNow = [];

    // Someone's goal is being written for them, so nothing asks them to start another one
    private readonly HashSet<string> _generatingMilestoneFor = [];

    private readonly HashSet<string> _findingFor = []; // set only while the finding itself is running

    private readonly HashSet<string> _sceneJobs = [];   // Whose event scenes are running

    public Func<bool> CanPaint { get; set; } = () => false;

    private readonly HashSet<string> _asking = [];

    internal TimeSpan AutopilotQuiet { get; set; } = TimeSpan.FromSeconds(10);
    internal TimeSpan AutopilotMaxWait { get; set; } = TimeSpan.FromSeconds(60);
    private DateTime _autopilotQuietSince = DateTime.UtcNow;
    private DateTime _trendsExplainedAt = DateTime.MinValue; // MinValue = never
    private readonly Dictionary<string, Task<WebPage>> _writingPages = [];

    public GameService(LlmClient llm, SaveStore saves, Microsoft.Extensions.Logging.ILogger<GameService> log, SettingsStore settings, ComputePool pool)
    {
        _llm = llm;
        // Auto rather than a separate switch: the chosen route is already the statement of
        // intent, so asking again would just be a second setting to leave out of step
        _llm.PicturesAllowed = () => CharactersPostPictures;
        _llm.WebsitesNote = () => OtherWebsitesOn ? Prompts.WebsitesNote(KnownSites()) : null;

        _saves = saves;
        _settings = settings;
        _pool = pool;
        _log = log;
        _ = Task.Run(RunIdleLoopAsync);
        _ = Task.Run(WorkerLoop);
        _ = Task.Run(AutopilotLoopAsync);
        // A helper arriving might mean somebody can work for someone now; one
        // leaving may mean somebody is waiting for a machine that just went away
        _pool.Changed += () => _jobs.Writer.TryWrite(null);
        _pool.Changed += OnHelpersChanged;
        // Started once, for the whole process, so it's the same whichever world
        // happens to be loaded and however many times one is opened
        StartAwayTimer();
    }

    public ComputePool Pool => _pool;

    public IReadOnlyList<string> ActiveJobs
    {
        get { lock (_activeJobs) return _activeJobs.ToList(); }
    }

    public bool Busy
    {
        get { lock (_activeJobs) return _activeJobs.Count > 0; }
    }

    public bool LlmBusy
    {
        get
        {
            if (Busy || _askingAi) return true;
            lock (_loadingReplies)
                if (_loadingReplies.Count > 0) return true;
            lock (_loadingTags) return _loadingTags.Count > 0;
        }
    }

    private void Enqueue(string label, Func<Task> run, Action<Exception> onFail, string playerId = null)
    {
        // No work is queued without a loaded game or while in the lobby.
        if (State is null or { Lobby: true }) return;
        if (_pool.Workers.Count == 0) CancelIdle();
        lock (_activeJobs) _activeJobs.Add(label);
        lock (_pending)
            _pending.Add(new Job(label, State.Id, run, onFail, playerId != null ? "player:" + playerId : "world", playerId));
        _jobs.Writer.TryWrite(null);
        Notify();
    }

    private void EnqueueFor(string playerId, string label, Func<Task> run, Action<Exception> onFail)
        => Enqueue(label, run, onFail, playerId);

    // Items in the channel are only nudges; the queue itself is _pending, and
    // jobs sharing a key never run side by side
    private async Task WorkerLoop()
    {
        await foreach (var nudge in _jobs.Reader.ReadAllAsync())
        {
            while (true)
            {
                Job next;
                lock (_pending)
                {
                    // Nothing new starts once running keys reach the pool's capacity. Otherwise
                    // the oldest pending job whose key is free runs, which may overtake earlier
                    // jobs stuck behind a busy key.
                    next = _runningKeys.Count >= _pool.JobCapacity ? null : _pending.FirstOrDefault(j => !_runningKeys.Contains(j.Key));
                    if (next == null) break;
                    _pending.Remove(next);
                    _runningKeys.Add(next.Key);
                }
                // Runs without awaiting, so the loop keeps filling free slots in the same pass.
                _ = Task.Run(() => RunJobAsync(next));
            }
        }
    }

    private void Notify()
    {
        // A failing subscriber is logged rather than thrown, so the state change that triggered it
        // is not undone for the caller.
        try { Changed?.Invoke(); }
        catch (Exception ex) { _log.LogWarning(ex, "Change handler failed"); }
    }

    private void SaveQuietly()
    {
        if (State is null or { Lobby: true }) return;
        try
        {
            lock (Sync)
            {
                // Repair comes before placing and packing, so neither works from runaway numbers.
                // All of it happens under Sync so the saved state is consistent.
                if (Sanitize(State)) _log.LogWarning("Runaway numbers were repaired before saving");
                PlaceEveryone(State);
                PackStartingStats(State);
                _saves.Save(State);
            }
        }
        catch (Exception ex) { _log.LogWarning(ex, "Save failed"); }
    }

    public void ClearError()
    {
        LastError = null;
        Notify();
    }

    public List<SaveSummary> ListSaves()
    {
        // Only the host may see saves. Anyone else gets an empty list rather than an error.
        if (!ByHost) return [];
        return _saves.List();
    }
}
