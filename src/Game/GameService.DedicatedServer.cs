using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Brinobex.Game.Compute;
using Brinobex.Game.Dedicated;

namespace Brinobex.Game;

/// <summary>
/// Holds the one running world and applies players' actions to it.
/// </summary>
public partial class GameService
{
    /// <summary>Brings a loaded world's numbers back into range. True when a player's numbers had to change.</summary>
    internal static bool Sanitize(GameState g)
    {
        // A world with no one in it, and no spectating, gets one default player so the host lookup
        // below has a key.
        if (g.Players.Count == 0 && !g.Spectated) g.Players["player"] = new Player { Id = "player" };
        // Dictionary keys are the source of truth for player ids.
        foreach (var (id, p) in g.Players) p.Id = id;
        if (g.Spectated) g.HostId = "";
        else if (!g.Players.ContainsKey(g.HostId)) g.HostId = g.Players.Keys.First();
        var changed = false;
        foreach (var p in g.Players.Values) changed |= SanitizePlayer(g, p);
        // Runs after every player is sanitized, since settling can depend on their corrected
        // numbers.
        foreach (var p in g.Players.Values) SettleLeftPlayer(g, p);
        foreach (var u in g.Users.Values)
        {
            if (u.FollowerCount < 0 || u.FollowerCount > CountLimit) u.FollowerCount = Math.Clamp(u.FollowerCount, 0L, CountLimit);
            SanitizeCharacterProgress(u);
        }
        foreach (var post in g.Posts)
        {
            if (post.Likes < 0 || post.Likes > CountLimit) post.Likes = Math.Clamp(post.Likes, 0L, CountLimit);
            if (post.Retweets < 0 || post.Retweets > CountLimit) post.Retweets = Math.Clamp(post.Retweets, 0L, CountLimit);
        }
        return changed;
    }

    private static bool SanitizePlayer(GameState g, Player p)
    {
        var changed = false;
        if (p.Followers > CountLimit || p.Followers < 0)
        {
            p.Followers = Math.Clamp(p.Followers, 0L, CountLimit);
            changed = true;
        }
        if (!double.IsFinite(p.XpScale) || p.XpScale < 1)
        {
            p.XpScale = ChapterXpScale(p.Followers);
            changed = true;
        }
        else if (p.Chapter > 1 && p.XpScale > ChapterXpScale(p.Followers) * 1.01 && p.Xp >= 0)
        {
            // An older save scaled experience too steeply; keep the same share of the level.
            var scale = ChapterXpScale(p.Followers);
            // Rescales experience by the ratio of the new scale to the old one, so the player
            // keeps the same share of the level; the result is capped at 2^60 so the product
            // cannot overflow a long.
            p.Xp = (long)Math.Min(p.Xp * (scale / p.XpScale), 1L << 60);
            p.XpScale = scale;
        }
        // Anything still out of range after rescaling, including experience past what the top
        // level needs, restarts the chapter at level 1 with no experience.
        if (p.Xp < 0 || p.Level < 1 || p.Level > MaxLevel || p.Xp > XpForLevel(MaxLevel + 1, p.XpScale))
        {
            p.Level = 1;
            p.Xp = 0;
            p.XpScale = ChapterXpScale(p.Followers);
            changed = true;
        }
        if (p.StatPoints < 0 || p.StatPoints > MaxBankedStatPoints)
        {
            p.StatPoints = Math.Clamp(p.StatPoints, 0, MaxBankedStatPoints);
            changed = true;
        }
        foreach (var stat in Enum.GetValues<StatKind>())
        {
            var value = p.Stats.Get(stat);
            if (value < 1 || value > MaxStat)
            {
                p.Stats.Add(stat, Math.Clamp(value, 1, MaxStat) - value);
                changed = true;
            }
        }
        if (p.StorySlots < 0 || p.StorySlots > MaxStorySlots)
        {
            p.StorySlots = Math.Clamp(p.StorySlots, 0, MaxStorySlots);
            changed = true;
        }
        if (p.ChapterSlots < 0 || p.ChapterSlots > SlotsPerChapter)
        {
            p.ChapterSlots = Math.Clamp(p.ChapterSlots, 0, SlotsPerChapter);
            changed = true;
        }
        // When the levelled slots fall out of 1..8, total slots are rebuilt as the clamped
        // levelled count plus the story slots.
        if (LevelledSlots(p) < 1 || LevelledSlots(p) > MaxCharacterSlots)
        {
            p.CharacterSlots = Math.Clamp(LevelledSlots(p), 1, MaxCharacterSlots) + p.StorySlots;
            changed = true;
        }
        // Reputation is always clamped, but it does not count as a change on its own, so there is
        // no notice.
        p.Reputation = Math.Clamp(p.Reputation, -100, 100);
        if (changed)
            p.Notices.Add(new Notice
            {
                Day = g.Day, Kind = NoticeKind.System,
                Text = $"⚖ Some of your numbers had grown past what {g.World.Name} can hold, so they were rebalanced: {p.Followers:N0} followers, level {p.Level}, {p.StatPoints} unspent stat points."
            });
        return changed;
    }

    /// <summary>Total experience needed to reach a level.</summary>
    public static long XpForLevel(int level, double scale = 1)
        => level > 1 ? (long)Math.Min(Math.Round(60 * Math.Pow(level - 1, 1.7) * Math.Clamp(scale, 1, 1e6)), 1L << 61) : 0;

    internal void StartNewChapter(Player p)
    {
        NewChapter(p, p.Followers);
        p.Notices.Add(new Notice
        {
            Day = CurrentDay, Kind = NoticeKind.Level,
            Text = $"📖 Chapter {p.Chapter} begins: you're back to level 1 with your stats, your {p.CharacterSlots} character slots and {p.Followers:N0} followers."
                + (LevelledSlots(p) < MaxCharacterSlots ? " Levelling up can unlock up to 3 more slots this chapter." : "")
                + $" Stat points now count for {p.StatEfficiency:P0}."
        });
    }

    private static void NewChapter(IProgress p, long followers)
    {
        p.Chapter++;
        p.Level = 1;
        p.Xp = 0;
        p.XpScale = ChapterXpScale(followers);
        p.ChapterSlots = 0;
    }

    /// <summary>How much steeper levelling gets in a new chapter, growing with followers but levelling off.</summary>
    public static double ChapterXpScale(long followers)
    {
        // Clamping first keeps negative or oversized follower counts from giving a scale outside
        // the intended curve.
        double f = Math.Clamp(followers, 0L, CountLimit);
        // Grows about linearly for small counts and flattens near FollowerSoftCap, never below 1;
        // for example, zero followers gives 1.
        return Math.Max(1, f / 150 * FollowerSoftCap / (FollowerSoftCap + f));
    }

    internal void GainXp(Player p, long followerXp, double baseXp, bool rules = false)
    {
        var levelRules = LevelRules.Of(State);
        // If the world grants experience only by its rules, ordinary gains are ignored.
        if (levelRules.RulesXp && !rules) return;
        // Rule-driven gains are not capped at one level per call.
        foreach (var (level, points, slot) in AddXp(p, followerXp, baseXp, State?.NoCircles != true, levelRules.PointsPerLevel, !rules))
        {
            var text = levelRules.PointsPerLevel == 0
                ? $"Level up! You reached level {level}."
                : points < levelRules.PointsPerLevel
                    ? $"Level up! You reached level {level}{(points > 0 ? $" (+{points} stat point{(points == 1 ? "" : "s")})" : "")}. You can only hold 30 unspent stat points, so spend some on the Progress page."
                    : $"Level up! You reached level {level} (+{points} stat point{(points == 1 ? "" : "s")}).";
            if (slot) text += $" You can now add another main character! ({p.ChapterSlots} of 3 new slots this chapter)";
            p.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Level, Text = text });
            if (State is { } g) LevelledUp(g, p.Id, level);
        }
    }

    /// <summary>Adds experience and returns each level reached, with the stat points given and whether a slot opened.</summary>
    private static List<(int Level, int Points, bool Slot)> AddXp(IProgress p, long followerXp, double baseXp, bool slots, int points = 2, bool capped = true)
    {
        List<(int Level, int Points, bool Slot)> ups = [];
        // The base experience is multiplied by the chapter scale and the follower experience is
        // not; the sum is capped at 2^60 so the long conversion cannot overflow. Negative parts
        // count as zero.
        var gain = (long)Math.Min(Math.Max(0L, followerXp) + Math.Max(0, baseXp) * Math.Max(1, p.XpScale), 1L << 60);
        if (p.Level >= MaxLevel) return ups;
        // Experience for just the next level. With scale 1, going from level 1 to 2 needs 60 and
        // from 2 to 3 needs about 135.
        var step = XpForLevel(p.Level + 1, p.XpScale) - XpForLevel(p.Level, p.XpScale);
        // Capped gains can carry at most one level at a time.
        p.Xp += capped
            ? Math.Clamp(gain, 0L, Math.Max(1L, step))
            : Math.Clamp(gain, 0L, Math.Max(0L, XpForLevel(MaxLevel, p.XpScale) - p.Xp));
        // An uncapped gain can pass several levels in one call, so keep levelling until the
        // experience falls short of the next threshold.
        while (p.Level < MaxLevel && p.Xp >= XpForLevel(p.Level + 1, p.XpScale))
        {
            p.Level++;
            // Stat points are never pushed past 30 unspent; when the cap is near, a level gives
            // fewer points or none.
            var got = Math.Max(0, Math.Min(points, MaxBankedStatPoints - p.StatPoints));
            p.StatPoints += got;
            ups.Add((p.Level, got, slots && TryUnlockSlot(p)));
        }
        return ups;
    }

    private double Jitter() => JitterHook?.Invoke() ?? 0.75 + _rng.NextDouble() * 0.5;

    /// <summary>Replaces the random spread, for tests.</summary>
    internal Func<double>? JitterHook { get; set; }

    internal PostNumbers ScorePost(IProgress who, long followers, int rawAppeal)
    {
        var stats = who.Stats;
        var appeal = AdjustedAppeal(who, rawAppeal, stats.Wit);
        var reach = (followers + 40) * StatMult(who, stats.Influence, 0.08);
        // Positive appeal raises the like rate linearly. Negative appeal lowers it, but it never
        // drops below 0.5%.
        var rate = appeal >= 0 ? 0.06 + 0.05 * appeal : Math.Max(0.005, 0.03 + 0.005 * appeal);
        var likes = SafeCount(reach * rate * StatMult(who, stats.Charisma, 0.1) * Jitter());
        var retweets = appeal > 0
            ? SafeCount(likes * (0.08 + 0.025 * Eff(who, stats.Influence)) * Jitter())
            : Jitter() >= 1 ? 1 : 0;
        var gained = appeal >= 0
            ? DampGain((likes * 0.15 + retweets * 1.2 + appeal) * StatMult(who, stats.Charisma, 0.08) * Jitter(), followers)
            : -SafeCount((1 + followers * 0.015 * -appeal) * ResilienceMult(who, stats.Resilience) * Jitter());
        // A post can never cost more followers than the author has.
        return new PostNumbers(likes, retweets, Math.Max(gained, -followers));
    }

    /// <summary>A stat's effect, with diminishing returns past ten points.</summary>
    private static double Eff(IProgress p, int stat)
    {
        double raw = Math.Max(0, stat - 1);
        // Past ten points each extra point adds less, on a log curve. A raw value of 14 gives 10 +
        // 4·ln 2, about 12.8.
        var soft = raw <= 10 ? raw : 10 + 4 * Math.Log(1 + (raw - 10) / 4);
        // StatEfficiency scales the whole bonus, so a stat at 1 always gives exactly 1.
        return 1 + soft * p.StatEfficiency;
    }

    private static double StatMult(IProgress p, int stat, double per) => 1 + per * (Eff(p, stat) - 1);

    private static double ResilienceMult(IProgress p, int res) => Math.Max(0.35, 1 - 0.1 * (Eff(p, res) - 1));

    private static double AdjustedAppeal(IProgress p, int raw, int wit)
        => Math.Clamp(Math.Clamp(raw, -5, 5) + 0.15 * (Eff(p, wit) - 1), -5, 6);

    public static string CleanHandle(string? s)
    {
        // Strips a leading @, lowercases, and drops everything except a-z, 0-9 and underscore, so
        // any input gives a handle of at most 20 characters, possibly empty.
        s = Regex.Replace((s ?? "").Trim().TrimStart('@').ToLowerInvariant(), "[^a-z0-9_]", "");
        return s.Length <= 20 ? s : s[..20];
    }

    private static bool SameHandle(string a, string b) => CleanHandle(a) == CleanHandle(b);

    /// <summary>Rewrites mentions of renamed handles to their current ones.</summary>
    internal static string WithAliases(GameState g, string text)
    {
        if (g.HandleAliases.Count == 0 || !text.Contains('@')) return text;
        // Lookups use the cleaned handle, so a mention in a different case still matches its
        // alias.
        return Regex.Replace(text, @"@(\w+)",
            m => g.HandleAliases.TryGetValue(CleanHandle(m.Groups[1].Value), out var alias) ? "@" + alias : m.Value);
    }

    internal static string UniqueHandle(GameState g, string seed)
    {
        bool Taken(string x) => g.Players.Values.Any(p => p.Handle == x)
            || g.Users.Values.Any(u => u.Handle == x)
            || g.AllCandidates.Any(c => c.Handle == x);
        var handle = CleanHandle(seed);
        // A seed that cleans to nothing still gets a usable handle.
        if (handle.Length == 0) handle = "user";
        if (!Taken(handle)) return handle;
        // Adds suffixes 2, 3 and so on until a handle is free. Every handle in use is counted,
        // candidates included.
        for (var n = 2; ; n++)
            if (!Taken(handle + n)) return handle + n;
    }

    private static List<string> CleanTags(IEnumerable<string> tags)
        => tags.Select(t => Regex.Replace(t ?? "", @"[#\s]", "")).Where(t => t.Length > 0).Distinct().Take(6).ToList();

    private static string Fallback(string? s, string f) => string.IsNullOrWhiteSpace(s) ? f : s.Trim();

    internal static int GritOf(IProgress who) => (int)Math.Floor((Eff(who, who.Stats.Resilience) - 1) / 2);

    internal static double NameCushion(IProgress who) => 1 / (1 + 0.1 * (Eff(who, who.Stats.Resilience) - 1));

    // Resilience can keep a follower or reputation loss small.
    internal static int NameChange(GameState g, IProgress who, int delta)
        => delta < 0 && g.ResilienceCushions ? Math.Min(-1, (int)Math.Round(delta * NameCushion(who))) : delta;

    internal static long FollowersSpared(IProgress who, long loss)
        => loss < 0 ? SafeCount(-loss * (1 / ResilienceMult(who, who.Stats.Resilience) - 1)) : 0;

    internal static string SparedNote(GameState g, IProgress who, long loss)
        => g.ResilienceCushions && FollowersSpared(who, loss) is var spared and > 0
            ? $" (Resilience spared about {spared:N0})"
            : "";

    internal static string NameNote(int asked, int applied)
        => applied < 0 ? $"reputation {applied}" + (asked < applied ? $" (Resilience spared {applied - asked})" : "") : "";

    // Dedicated server.
    public bool Dedicated { get; private set; }
    public ServerConfig? Server { get; private set; }
    /// <summary>Set when the server's folder is no good.</summary>
    public string? ServerProblem => _serverStore?.Problem;
    /// <summary>What the server is doing now, eg building the next world.</summary>
    public string? ServerStatus { get; private set; }

    public void StartDedicated(ServerStore store, bool runLoop = true)
    {
        _serverStore = store;
        HostKey = store.AdminKey();
        var conf = store.Load();
        if (conf.JoinCode.Length == 0) conf.JoinCode = NewJoinCode();
        store.Save(conf);
        Server = conf;
        Dedicated = true;
        // Whether this machine lends its AI to the rest follows the saved settings.
        var host = _pool.Host;
        if (host != null) host.LendsAi = conf.OwnAi;
        // Carry on from where the process stopped, rather than opening a new lobby over a world
        // that was running or finished.
        var current = conf.CurrentWorldId;
        if (!string.IsNullOrEmpty(current) && _saves.Load(current) != null)
        {
            Load(current);
            var s = State;
            if (s != null) { s.JoinCode = conf.JoinCode; s.Multiplayer = true; }
            _log.LogInformation("Dedicated server: carrying on with {World}", State?.World.Name);
        }
        if (runLoop) _ = Task.Run(DedicatedLoopAsync);
    }

    public void SaveServer(ServerConfig c)
    {
        if (!ByHost || !Dedicated || _serverStore == null) return;
        lock (Sync)
        {
            // The join code, current world and place in the rotation stay as the server has them; a
            // caller cannot replace them.
            c.JoinCode = Server?.JoinCode ?? c.JoinCode;
            c.CurrentWorldId = Server?.CurrentWorldId;
            c.Next = Server?.Next ?? c.Next;
            _serverStore.Save(c);
            Server = c;
            var host = _pool.Host;
            if (host != null) host.LendsAi = c.OwnAi;
            var s = State;
            if (s != null)
            {
                if (c.WaitForAll is { } wa) s.WaitForAll = wa;
                if (c.WaitForCharacters is { } wc) s.WaitForCharacters = wc;
            }
        }
        _pool.RaiseChanged();
        Notify();
    }

    /// <summary>Add a world setup to the rotation. With <paramref name="now"/>, move to it at once.</summary>
    public void AddToRotation(WorldSetup setup, bool now = false)
    {
        if (!ByHost || Server == null) return;
        var copy = CopySetup(setup);
        lock (Sync)
        {
            if (Server.Rotation.Count >= 200) return;
            // Putting the setup at Next makes it the next one built. The clamp stops a stale Next
            // from going past the end of the list.
            var at = now ? Math.Min(Server.Next, Server.Rotation.Count) : Server.Rotation.Count;
            Server.Rotation.Insert(at, copy);
            if (now) Server.Next = at;
        }
        SaveServer(Server);
        if (now) NextWorldNow();
    }

    /// <summary>Finish the current world and move on.</summary>
    public void NextWorldNow()
    {
        if (!ByHost || !Dedicated) return;
        lock (Sync)
        {
            _wonWorld = State?.Id;
            // MinValue makes the finished world look as if it was seen long ago, so the loop moves
            // on at once.
            _wonSeenAt = DateTime.MinValue;
            _forceNext = true;
        }
    }

    /// <summary>True when any lent AI is available.</summary>
    public bool AiAvailable => _pool.Endpoints.Any(e => e.LendsAi && e.Healthy);

    private async Task Build(bool wait)
    {
        _forceNext = false;
        // The rotation entry being made, to tell afterwards whether it was taken out meanwhile:
        // NextSetup hands back a copy.
        WorldSetup? entry;
        lock (Sync) entry = Server!.Rotation.Count == 0 ? null
            : Server.Rotation[Server.Mode == ServerMode.Sandbox ? 0 : Server.Next % Server.Rotation.Count];
        var setup = NextSetup();
        ServerStatus = $"Building the next world{(setup.PackId is { Length: > 0 } ? "" : ": " + Prompts.Clip(setup.Theme, 80))}…";
        Notify();
        _building = Task.Run(async () =>
        {
            try
            {
                var s = await BuildWorldAsync(setup);
                lock (Sync)
                {
                    // The setup was removed from the rotation during the build, so the new world
                    // is thrown away and not shown.
                    if (entry != null && !Server!.Rotation.Contains(entry)) { _saves.Delete(s.Id); return; }
                    ServerStatus = null;
                }
                // The people here come along into its lobby.
                OpenServerLobby(s);
                // Finishing people's turns alone while they are away achieves nothing.
                lock (Sync) Paused = s.Victory.Racing;
                Notify();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Dedicated server could not make the next world");
                lock (Sync) ServerStatus = $"Could not make the next world: {ex.Message}";
                Notify();
            }
        });
        // Tests need to know the world exists. In production this runs on its own time.
        if (wait) await _building;
    }

    /// <summary>Makes a dedicated server's next world from its setup, with nobody at the keyboard,
    /// and saves it.</summary>
    private async Task<GameState> BuildWorldAsync(WorldSetup setup)
    {
        var s = await GenerateWorldAsync(setup,
            new Progress<string>(step => _log.LogInformation("Dedicated server: {Step}", step)), CancellationToken.None, null);
        _saves.Save(s);
        return s;
    }

    /// <summary>How often the dedicated server looks at its lobby and its world.</summary>
    internal TimeSpan DedicatedTick { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>The next world to make, from the rotation.</summary>
    internal WorldSetup NextSetup()
    {
        var server = Server!;
        WorldSetup setup;
        lock (Sync)
        {
            // In Sandbox mode this always takes the first entry, and Next does not move.
            setup = server.Rotation.Count == 0 ? new WorldSetup() : CopySetup(server.Rotation[server.Mode == ServerMode.Sandbox ? 0 : server.Next % server.Rotation.Count]);
            // Only Rotation mode moves forward, wrapping around at the end of the list.
            if (server.Mode == ServerMode.Rotation && server.Rotation.Count > 0) server.Next = (server.Next + 1) % server.Rotation.Count;
            _serverStore?.Save(server);
        }
        // A server is for people spectating, however it was configured.
        setup.Multiplayer = true;
        setup.Spectate = true;
        // These blanks clear whatever player identity was configured, so no one is seated
        // automatically.
        setup.PlayerName = setup.PlayerHandle = setup.PlayerBio = setup.PlayerAppearance = "";
        setup.PlayAs = null;
        // In this mode the world never ends.
        if (server.Mode == ServerMode.Sandbox) setup.Victory = VictoryMode.Sandbox;
        if (server.WaitForAll is { } wa) setup.WaitForAll = wa;
        if (server.WaitForCharacters is { } wc) setup.WaitForCharacters = wc;
        // A setup with no start date begins today.
        setup.StartDate ??= DateOnly.FromDateTime(DateTime.Today);
        return setup;
    }

    /// <summary>
    /// A JSON round trip gives a separate copy, so later edits do not touch the rotation entry.
    /// </summary>
    private static WorldSetup CopySetup(WorldSetup s) =>
        JsonSerializer.Deserialize<WorldSetup>(JsonSerializer.Serialize(s, LlmClient.JsonOpts), LlmClient.JsonOpts)
         ?? new WorldSetup();

    private void ApplyServerWaits(GameState? g)
    {
        if (g == null || Server == null) return;
        if (Server.WaitForAll is { } wa) g.WaitForAll = wa;
        if (Server.WaitForCharacters is { } wc) g.WaitForCharacters = wc;
    }

    /// <summary>Open up while producing the next world.</summary>
    private void OpenGathering()
    {
        lock (Sync)
        {
            State = new GameState
            {
                Multiplayer = true, Spectated = true, Lobby = true, Gathering = true, JoinCode = Server!.JoinCode
            };
            State.World.Name = Server!.Name;
            State.World.Situation = "A Brinobex server. The next world is made as soon as someone lends their AI to it.";
        }
        Notify();
    }

    /// <summary>Take over a gathering world and let people choose their characters.</summary>
    private void OpenServerLobby(GameState draft)
    {
        SaveQuietly();
        lock (Sync)
        {
            draft.JoinCode = Server!.JoinCode;
            draft.Lobby = true;
            ApplyServerWaits(draft);
            var old = State;
            if (old != null)
                // Bring across the people who are still around, without their characters.
                foreach (var p in old.Players.Values.Concat(old.Arriving).Where(p => old.Gathering || IsSharingAi(p.Id) || !IsAway(old, p)))
                    if (!draft.Players.ContainsKey(p.Id))
                    {
                        // Only identity and tokens carry over, so everyone picks a new character.
                        draft.Players[p.Id] = new Player { Id = p.Id, Token = p.Token, WorkerToken = p.WorkerToken, Name = "", Handle = "" };
                        Touch(p.Id);
                    }
            if (draft.Players.Count > 0)
                draft.LobbyChat.Add(new LobbyMessage { Text = $"{draft.World.Name} is ready. Choose who you play." });
            State = draft;
            Paused = false;
            AutopilotNote = null;
            _autopilotFailures = 0;
            _firstReadyAt = null;
            _wonWorld = null;
            // The lobby world is new and not yet saved as current, so a restart will not resume
            // it.
            Server.CurrentWorldId = null;
            _serverStore?.Save(Server);
        }
        ForgetQueuedWorldWork();
        Notify();
    }

    /// <summary>The free characters still present whose circles this character belongs to.</summary>
    internal static List<NpcUser> LeadersOf(GameState g, NpcUser u) => u.CircleOf.Select(id => g.Users.GetValueOrDefault(id)).OfType<NpcUser>().Where(l => l.Free && !l.Left).ToList();

    /// <summary>Recruits already at the door, so the same circle slot is not offered to two of them.</summary>
    private int RecruitsPending(string leaderId) => _recruiting.Values.Count(v => v == leaderId);

    /// <summary>Circle slots a character still has free. Recruiting must be on.</summary>
    internal int FreeCircleSlotsLeft(GameState g, NpcUser leader)
    {
        if (!g.Recruiting || !leader.Free || leader.Left) return 0;
        // Recruits already on their way use up slots before they arrive, so the same slot is not
        // offered twice.
        return Math.Max(0, ProgressOf(leader).CharacterSlots - g.CircleOf(leader.Id).Count() - RecruitsPending(leader.Id));
    }

    /// <summary>People a character could ask to join, highest scored first.</summary>
    internal List<NpcUser> Recruitable(GameState g, NpcUser leader, int max = 6)
    {
        if (!leader.Free || leader.Left) return [];
        var known = new Dictionary<string, int>();
        foreach (var c in CharacterDms.CharacterConversations(g, leader.Id).TakeLast(60))
        {
            var id = c.FromId == leader.Id ? c.ToId : c.FromId;
            // A direct conversation scores 3 and counts for more than a reply link, which scores
            // 1.
            known[id] = Math.Max(known.GetValueOrDefault(id), 3);
        }
        var authors = new Dictionary<string, string>();
        // TryAdd keeps the first author for each post id.
        foreach (var p in g.Posts) authors.TryAdd(p.Id, p.AuthorId);
        foreach (var p in g.Posts.Where(p => p.ReplyToId != null).TakeLast(600))
            if (authors.TryGetValue(p.ReplyToId!, out var them))
            {
                if (p.AuthorId == leader.Id) known[them] = Math.Max(known.GetValueOrDefault(them), 1);
                else if (them == leader.Id) known[p.AuthorId] = Math.Max(known.GetValueOrDefault(p.AuthorId), 1);
            }
        var notes = string.Join(" ", leader.Memories.TakeLast(20).Concat(leader.Facts));
        return g.Users.Values
            .Where(u => u.Id != leader.Id && u.Free && !u.Left && !NotInterested(leader, u))
            .Select(u => (u, s: (int)Math.Round((double)u.FollowerCount / (FollowerSoftCap / 10))
                 + (known.GetValueOrDefault(u.Id) is var f and > 0 ? f
                    : RecruiterSkill(leader, u.Id) * 3 + (notes.Contains($"@{u.Handle}", StringComparison.OrdinalIgnoreCase) ? 2 : 0))))
            .Where(x => x.s > 0).OrderByDescending(x => x.s).ThenByDescending(x => x.u.FollowerCount)
            .Take(max).Select(x => x.u).ToList();
    }

    /// <summary>Someone a character won't ask in: already in its circle, leading it, or someone who
    /// dislikes it.</summary>
    private static bool NotInterested(NpcUser leader, NpcUser u)
        => u.CircleOf.Contains(leader.Id) || leader.CircleOf.Contains(u.Id) || u.RelationshipWith(leader.Id) <= -25;

    /// <summary>How well a character can approach someone it has no dealings with: its Charisma's
    /// night bonus, and one more when it already thinks well of them.</summary>
    private static int RecruiterSkill(NpcUser leader, string id)
        => NightBonus(StatsFor(leader), StatKind.Charisma) + (leader.RelationshipWith(id) > 0 ? 1 : 0);

    /// <summary>Days until a character who turned this person down may be asked again.</summary>
    internal static int CharacterJoinCooldown(GameState g, NpcUser leader, string id)
        => leader.JoinRefusals.TryGetValue(id, out var at) ? Math.Max(0, at + AskAgainAfterDays - g.Day) : 0;

    internal bool CharacterAsksToJoin(GameState g, NpcUser leader)
        => g.AskToJoin && (g.CircleOf(leader.Id).Any() || RecruitsPending(leader.Id) > 0);

    /// <summary>Candidates the character could approach, unless recruits already come to its circle.</summary>
    internal static List<CharacterCandidate> NewFacesFor(GameState g, NpcUser leader, int max = 2)
        => g.RecruitsComeToYou && g.CircleOf(leader.Id).Any()
            ? []
            : g.Candidates.Where(c => CharacterJoinCooldown(g, leader, c.Id) == 0).Take(max).ToList();
}
