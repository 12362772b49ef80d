/*
 * Spreads opinion shifts from speech, keeps short standing notes, asks the language model why
 * people and tags are trending, moves the tutorial along, tallies victory milestones and reads web
 * addresses written in posts. The trend path starts in EnsureTrendNotesAsync, which under Sync
 * picks the movers and tags that need a note and builds evidence with PersonEvidence and
 * TagEvidence. It then calls the model outside the lock and stores the answers keyed "@id" or
 * "#tag" for the current day, which TrendWhyFor reads back. For victory, ScoreMilestone appends
 * points, StandingsOf ranks everyone and DeclareWinner records the result once. The GameState is
 * shared under Sync, and _explainingTrends with _trendsExplainedAt keep more than one model call
 * from running at a time.
 */
using System.Text.RegularExpressions;
using Brinobex.Game.Packs;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>
    /// Moves each listener's opinion of the subject toward the speaker's verdict, but only for
    /// listeners who like the speaker; the speaker and the subject themselves are skipped, and an
    /// unknown speaker or zero impact changes nothing.
    /// </summary>
    internal static void OthersSwayed(GameState g, string speakerId, string subjectId, int impact)
    {
        if (impact == 0 || Speaker(g, speakerId) is not var (speaker, _, speakerHandle))
            return;
        double strength = StatMult(speaker, speaker.Stats.Influence, 0.15);
        foreach (var listener in g.Players.Values.Cast<IOpinions>().Concat(g.MainCharacters.Cast<IOpinions>()).Where(u => u.Id != speakerId && u.Id != subjectId).ToList())
        {
            int standsWith = listener.OpinionOf(speakerId);
            if (standsWith <= 0)
                continue;
            // The magnitude is rounded before the sign is put back, so praise and blame of equal
            // size move equally; e.g. impact -30, standsWith 60 and strength 1.0 give
            // 30*60/100*1.0/2 = 9, so shift is -9.
            int shift = Math.Sign(impact) * (int)Math.Round(Math.Abs(impact) * standsWith / 100.0 * strength / 2.0);
            if (shift != 0)
                ChangeOpinion(g, listener, subjectId, shift, $"what @{speakerHandle} said about them");
        }
    }
    public bool ExplainingTrends => _explainingTrends;
    /// <summary>
    /// Keeps the last 300 notes by dropping the oldest from the front; blank text is ignored, and
    /// text is trimmed and then clipped to 200 characters.
    /// </summary>
    private static void NoteStanding(GameState g, string id, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        g.StandingNotes.Add(new StandingNote { Day = g.Day, Id = id, Text = Prompts.Clip(text.Trim(), 200) });
        if (g.StandingNotes.Count > 300)
            g.StandingNotes.RemoveRange(0, g.StandingNotes.Count - 300);
    }
    /// <summary>
    /// Returns only a non-empty note written today, so yesterday's explanations vanish at day
    /// change even before they are pruned.
    /// </summary>
    public string? TrendWhyFor(string? userId = null, string? tag = null)
    {
        lock (Sync)
        {
            var g = State;
            if (g == null)
                return null;
            // A user id takes precedence over a tag, and a null tag is normalised as an empty one.
            var key = userId != null ? "@" + userId : "#" + NormalizeTag(tag ?? "");
            return g.TrendNotes.TryGetValue(key, out var n) && n.Day == g.Day && n.Text.Length > 0 ? n.Text : null;
        }
    }
    /// <summary>
    /// Asks for a fresh note when there is none for today, the direction flipped, or the change
    /// grew well past the noted one: with a noted change of 40, a new one must reach 40*1.5+20 =
    /// 80. Tags pass 0 and their notes are written without a Change, so a tag is refreshed only
    /// once per day.
    /// </summary>
    private static bool NeedsNewNote(GameState g, string key, long change) =>
        !g.TrendNotes.TryGetValue(key, out var note) || note.Day != g.Day || Math.Sign(note.Change) != Math.Sign(change)
        || Math.Abs(change) >= Math.Abs(note.Change) * 1.5 + 20;
    /// <summary>
    /// Takes the TrendMovers biggest absolute changes and adds every player who moved at all;
    /// DistinctBy keeps the first copy, so a player already among the top movers is not listed
    /// twice.
    /// </summary>
    private List<RankEntry> Movers(GameState g) => Ranking()
        .Where(r => r.Change != 0)
        .OrderByDescending(r => Math.Abs(r.Change))
        .Take(TrendMovers)
        .Concat(Ranking().Where(r => r.IsPlayer && r.Change != 0))
        .DistinctBy(r => r.Id)
        .ToList();
    /// <summary>
    /// Rate-limited to one run per 45 seconds and one at a time; the unlocked check is a cheap
    /// early exit, and the same check under Sync is the one that counts before the flag is set.
    /// </summary>
    public async Task EnsureTrendNotesAsync(CancellationToken ct = default)
    {
        var g = State;
        if (g == null || _explainingTrends || DateTime.UtcNow - _trendsExplainedAt < TimeSpan.FromSeconds(45))
            return;
        string system, prompt;
        List<RankEntry> people;
        List<string> tags;
        lock (Sync)
        {
            if (_explainingTrends)
                return;
            people = Movers(g).Where(r => NeedsNewNote(g, "@" + r.Id, r.Change)).ToList();
            tags = g.World.Trending.Select(NormalizeTag).Where(t => t.Length > 0).Distinct()
                .Where(t => NeedsNewNote(g, "#" + t, 0)).Take(8).ToList();
            if (people.Count == 0 && tags.Count == 0)
                return;
            system = Prompts.SystemNarrator(g.World);
            prompt = Prompts.TrendWhy(g, people.Select(r => (r.Handle, r.Name, r.Followers, r.Change, PersonEvidence(g, r))).ToList(),
                tags.Select(t => (t, TagEvidence(g, t))).ToList());
            // The flag is set inside the lock so a concurrent caller returns at the check above
            // instead of building a second prompt.
            _explainingTrends = true;
        }
        try
        {
            await TakeOverFromIdleAsync();
            Notify();
            var result = await _llm.ChatJsonAsync<TrendWhyResult>(system, prompt, ct);
            // If another game replaced State during the await, the answers belong to the old world
            // and are dropped; the finally block still clears the flag.
            if (!ReferenceEquals(State, g))
                return;
            lock (Sync)
            {
                foreach (var r in result.Reasons)
                {
                    var why = Prompts.Clip(Prompts.CleanGenerated(r.Why), BioLength);
                    var key = (r.Key ?? "").Trim();
                    if (why.Length == 0 || key.Length < 2)
                        continue;
                    // Answers are accepted only for keys that were asked about: a "#" key must be
                    // one of the requested tags, anything else must match a requested person's
                    // handle, and all other keys are ignored.
                    if (key[0] == '#' && tags.Contains(NormalizeTag(key)))
                        g.TrendNotes["#" + NormalizeTag(key)] = new TrendNote { Day = g.Day, Text = why };
                    else if (people.FirstOrDefault(p => SameHandle(p.Handle, key)) is { } person)
                        g.TrendNotes["@" + person.Id] = new TrendNote { Day = g.Day, Text = why, Change = person.Change };
                }
                // Notes from earlier days are pruned here, so the dictionary holds at most today's
                // notes after each run.
                foreach (var key in g.TrendNotes.Where(kv => kv.Value.Day < g.Day).Select(kv => kv.Key).ToList())
                    g.TrendNotes.Remove(key);
            }
            SaveQuietly();
        }
        catch (Exception ex) { _log.LogWarning(ex, "Couldn't explain what's trending"); }
        finally
        {
            // Resetting the flag and the timestamp in finally means a failed or cancelled call
            // also waits out the 45 seconds before retrying.
            _explainingTrends = false;
            _trendsExplainedAt = DateTime.UtcNow;
            Notify();
        }
    }
    /// <summary>
    /// Gathers, in order, up to 4 standing notes from today and yesterday, the person's 3
    /// most-liked posts today, 3 most-liked posts by others mentioning their handle, 2 old posts
    /// resurfaced today and 3 recent non-private chronicle lines naming them. System posts are left
    /// out of today's posts.
    /// </summary>
    private static List<string> PersonEvidence(GameState g, RankEntry r)
    {
        var evidence = new List<string>();
        var today = g.Posts.Where(p => p.Day == g.Day && !p.IsSystem).ToList();
        evidence.AddRange(g.StandingNotes.Where(n => n.Id == r.Id && n.Day >= g.Day - 1).TakeLast(4).Select(n => n.Text));
        evidence.AddRange(today.Where(p => p.AuthorId == r.Id).OrderByDescending(p => p.Likes).Take(3)
            .Select(p => $"their post ({p.Likes:N0} likes): {Prompts.Clip(p.Text, 140)}"));
        evidence.AddRange(today.Where(p => p.AuthorId != r.Id && p.Text.Contains("@" + r.Handle, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Likes).Take(3)
            .Select(p => $"@{Prompts.HandleOf(g, p.AuthorId)} about them: {Prompts.Clip(p.Text, 140)}"));
        evidence.AddRange(g.Posts.Where(p => p.AuthorId == r.Id && p.ResurfacedDay == g.Day).Take(2)
            .Select(p => $"their old post from day {p.Day} resurfaced: {Prompts.Clip(p.Text, MaxJournal)}"));
        evidence.AddRange(g.Chronicle.Where(c => c.Day >= g.Day - 1 && c.Text.Contains("@" + r.Handle, StringComparison.OrdinalIgnoreCase) && !IsPrivate(c.Text))
            .TakeLast(3).Select(c => "news: " + Prompts.Clip(c.Text, BioLength)));
        return evidence;
    }
    /// <summary>
    /// Uses the 4 most-liked tagged posts from today and yesterday, then the 2 latest non-private
    /// chronicle lines containing the tag.
    /// </summary>
    private List<string> TagEvidence(GameState g, string tag) =>
        PostsWithTag(tag).Where(p => p.Day >= g.Day - 1).OrderByDescending(p => p.Likes).Take(4)
            .Select(p => $"@{Prompts.HandleOf(g, p.AuthorId)} ({p.Likes:N0} likes): {Prompts.Clip(p.Text, 140)}")
            .Concat(g.Chronicle.Where(c => c.Day >= g.Day - 1 && c.Text.Contains("#" + tag, StringComparison.OrdinalIgnoreCase) && !IsPrivate(c.Text))
            .TakeLast(2).Select(c => "news: " + Prompts.Clip(c.Text, BioLength)))
            .ToList();
    /// <summary>
    /// Plain case-insensitive substring tests, so words such as "secretly" or "secretary" also mark
    /// a line private.
    /// </summary>
    internal static bool IsPrivate(string chronicle) =>
        chronicle.Contains("privately", StringComparison.OrdinalIgnoreCase) || chronicle.Contains("secret", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the host outside a dedicated server may start it; the generated world starts on the
    /// first tutorial step, with the "juniper" candidate as blogger (null if absent) and the listed
    /// rivals.
    /// </summary>
    public async Task<GameState> StartTutorialAsync(string name, string handle, string bio, IProgress<string> progress, CancellationToken ct)
    {
        if (!ByHost)
            throw new InvalidOperationException(OnlyHostMakesWorlds);
        if (Dedicated)
            throw new InvalidOperationException("Nobody plays from a dedicated server: the tutorial is in your own Brinobex.");
        var pack = PackStore.Tidy(TutorialWorld.Pack(), null)!;
        var setup = new WorldSetup { PlayerName = name, PlayerHandle = handle, PlayerBio = bio };
        FillSetup(setup, pack);
        progress.Report("Opening Thistledown...");
        var g = await GenerateWorldAsync(setup, progress, ct, pack);
        g.Tutorial = new TutorialProgress { Step = TutorialGuide.StepsFor(g)[0].Id };
        var blogger = g.Candidates.FirstOrDefault(c => c.Handle == "juniper")?.Id;
        var rivals = g.Candidates.Where(c => TutorialWorld.Rivals.Contains(c.Handle)).Select(c => c.Id).ToList();
        StartGame(g, blogger, rivals);
        return g;
    }
    public TutorialStep? TutorialNext() => ChangeTutorial(TutorialGuide.Advance);
    public TutorialStep? TutorialBack() => ChangeTutorial(TutorialGuide.Back);
    public void TutorialFinish() => ChangeTutorial(g => { TutorialGuide.Finish(g); return null; });
    /// <summary>
    /// A step without a Done check never counts as done; a null player id looks up the empty id.
    /// </summary>
    public bool TutorialTaskDone(TutorialStep step, string? playerId)
    {
        if (step.Done == null)
            return false;
        lock (Sync)
            return State is { } g && g.PlayerById(playerId ?? "") is { } player && step.Done(g, player);
    }
    /// <summary>
    /// Does nothing and returns null when there is no game or the tutorial is absent or finished;
    /// saving and notifying happen after the lock is released.
    /// </summary>
    private TutorialStep? ChangeTutorial(Func<GameState, TutorialStep?> change)
    {
        TutorialStep? step;
        lock (Sync)
        {
            if (State is not { } g || g.Tutorial is not { Finished: false })
                return null;
            step = change(g);
        }
        SaveQuietly();
        Notify();
        return step;
    }
    /// <summary>
    /// Targets are clamped, e.g. a MostOfTarget of 500 becomes 200 and a FirstToTarget of 0 becomes
    /// 1; any other mode gets default rules.
    /// </summary>
    public static VictoryRules RulesFor(WorldSetup s) => s.Victory switch
    {
        VictoryMode.FirstTo => new VictoryRules { Mode = VictoryMode.FirstTo, Target = Math.Clamp(s.FirstToTarget, 1, 50) },
        VictoryMode.MostOf => new VictoryRules { Mode = VictoryMode.MostOf, Target = Math.Clamp(s.MostOfTarget, 2, 200) },
        _ => new VictoryRules(),
    };
    /// <summary>
    /// An explicit setting wins; otherwise Sandbox worlds get Full and raced worlds AbandonOnly.
    /// </summary>
    public static GoalTalk GoalTalkFor(WorldSetup s) => s.GoalTalk ?? (s.Victory == VictoryMode.Sandbox ? GoalTalk.Full : GoalTalk.AbandonOnly);
    public List<Standing> Standings()
    {
        lock (Sync)
            return State is { } g ? StandingsOf(g) : [];
    }
    /// <summary>
    /// Ranks by milestones completed, then by who reached their last milestone earlier, then
    /// players before characters. LastScore is the index of the id's latest point, so if A and B
    /// both have 2 points with A's last at index 3 and B's at index 5, A ranks first; ids with no
    /// points get int.MaxValue.
    /// </summary>
    private static List<Standing> StandingsOf(GameState g)
    {
        var points = g.Victory.Points;
        // Ids come from players, characters still in the race, and anyone who has ever scored; an
        // id found as neither player nor user is left out.
        var ids = g.Players.Keys.Concat(g.MainCharacters.Where(u => g.InRace(u)).Select(u => u.Id)).Concat(points.Select(p => p.Id)).Distinct();
        var entries = new List<(Standing Standing, int LastScore)>();
        foreach (var id in ids)
        {
            var completed = points.Count(p => p.Id == id);
            var lastScore = completed == 0 ? int.MaxValue : points.FindLastIndex(p => p.Id == id);
            if (g.PlayerById(id) is { } player)
                entries.Add((new Standing(id, player.Name, player.Handle, player.AvatarSeed, true, completed), lastScore));
            else if (g.Users.TryGetValue(id, out var npc))
                entries.Add((new Standing(id, npc.Name, npc.Handle, npc.AvatarSeed, false, completed), lastScore));
        }
        return entries.OrderByDescending(x => x.Standing.Completed).ThenBy(x => x.LastScore)
            .ThenBy(x => x.Standing.IsPlayer ? 0 : 1).Select(x => x.Standing).ToList();
    }
    /// <summary>
    /// Points are recorded even when the world is not racing, but nothing is recorded once a winner
    /// is decided.
    /// </summary>
    internal void ScoreMilestone(GameState g, string id, string title, int day)
    {
        var v = g.Victory;
        if (v.Decided)
            return;
        v.Points.Add(new VictoryPoint { Id = id, Day = day, Title = Prompts.Clip(title, 80) });
        if (!v.Racing)
            return;
        var standings = StandingsOf(g);
        // FirstTo crowns the leader once anyone reaches the target; MostOf waits until the total
        // count of points across everyone reaches the target, e.g. the tenth point of a target of
        // 10, and then crowns whoever leads.
        Standing? winner = v.Mode switch
        {
            VictoryMode.FirstTo => standings.FirstOrDefault(s => s.Completed >= v.Target),
            VictoryMode.MostOf when v.Points.Count >= v.Target => standings.FirstOrDefault(),
            _ => null,
        };
        if (winner == null)
            return;
        DeclareWinner(g, winner.Id, winner.Name, winner.Handle, day, $"with {winner.Completed} completed milestone{(winner.Completed == 1 ? "" : "s")}");
    }
    /// <summary>
    /// Only the first call takes effect; clearing AnnouncedTo makes every player see the win
    /// afresh.
    /// </summary>
    internal void DeclareWinner(GameState g, string id, string name, string handle, int day, string how)
    {
        var v = g.Victory;
        if (v.Decided)
            return;
        v.WinnerId = id;
        v.WinnerName = name;
        v.WinnerHandle = handle;
        v.WonDay = day;
        v.WonBy = how;
        v.AnnouncedTo.Clear();
        var who = handle.Length > 0 ? $"@{handle} ({name})" : name;
        Chronicle(g, $"GAME WON - {who} won {g.World.Name} {how}.", day);
        // The notice links a user only when the id is a known user, and "team:" ids take the
        // plural verb.
        Broadcast(g, () => new Notice { Day = CurrentDay, Kind = NoticeKind.Level, UserId = g.Users.ContainsKey(id) ? id : null, Text = $"👑 {name} {(id.StartsWith("team:") ? "have" : "has")} won {g.World.Name}! ({how})" });
        _log.LogInformation("Game won by {Who} {How}", who, how);
    }
    public bool VictoryUnannounced
    {
        // True once a winner exists and this player has not yet acknowledged it.
        get { lock (Sync) return State is { Victory: { Decided: true } v } && !v.AnnouncedTo.Contains(PlayerId); }
    }
    public void AcknowledgeVictory()
    {
        lock (Sync)
        {
            if (State is { } g)
                g.Victory.AnnouncedTo.Add(PlayerId);
        }
        SaveQuietly();
        Notify();
    }
    /// <summary>A site's host: dot-separated names of letters, digits and inner hyphens, ending in a
    /// name of letters ("salvage.ponds").</summary>
    private static readonly Regex HostRule = new(@"^(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z]{2,}$", RegexOptions.Compiled);
    /// <summary>A page's path: "/" and then only what page names are made of.</summary>
    private static readonly Regex PathRule = new(@"^/[\w.~%+\-/]*$", RegexOptions.Compiled);
    /// <summary>A web address as people write it in a post ("harbourdaily.news/pier-fire",
    /// "https://www.bubbleforum.to/x"): not part of a word, a handle or a tag, and never ending on
    /// the sentence's full stop. It has no capturing groups, so it can sit inside a larger pattern.</summary>
    public static readonly Regex WebAddressPattern = new(
        @"(?<![\w@#./-])(?:https?://)?(?:www\.)?(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z]{2,}(?![\w-])(?:/[\w.~%+\-/]*[\w~%+\-/])?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// Reads a web address into its tidy `host` + `/path` form, accepting "https://www.bubbleforum.to/x?y" as the same place as "bubbleforum.to/x".
    public static (string Host, string Path)? ParseWebAddress(string? raw)
    {
        var s = (raw ?? "").Trim().ToLowerInvariant();
        s = Regex.Replace(s, @"^[a-z]+://", "");
        if (s.StartsWith("www."))
            s = s[4..];
        var cut = s.IndexOfAny(['?', '#']);
        if (cut >= 0)
            s = s[..cut];
        var slash = s.IndexOf('/');
        var host = (slash >= 0 ? s[..slash] : s).TrimEnd('.');
        var path = slash >= 0 ? s[slash..] : "/";
        // Repeated slashes collapse, and a trailing slash is dropped except on the root, so
        // "a.to//x/" becomes path "/x".
        path = Regex.Replace(path, "/{2,}", "/");
        if (path.Length > 1)
            path = path.TrimEnd('/');
        if (path.Length == 0)
            path = "/";
        // Hosts must be 4 to 80 characters and paths no longer than MaxJournal, and any ".." is
        // refused.
        if (host.Length is < 4 or > 80 || path.Length > MaxJournal || !HostRule.IsMatch(host) || !PathRule.IsMatch(path) || path.Contains(".."))
            return null;
        return (host, path);
    }
    /// <summary>
    /// The root path is omitted, so "bubbleforum.to/" and "bubbleforum.to" give the same address.
    /// </summary>
    public static string? WebAddress(string? raw) =>
        ParseWebAddress(raw) is var (host, path) ? host + (path == "/" ? "" : path) : null;
    public static string WebRoute(string address) => "/web?u=" + Uri.EscapeDataString(address);
    /// <summary>
    /// Every match needs a dot, so text without one is skipped; results are normalised, exclude
    /// addresses starting with ChirpHost and keep first-seen order without duplicates.
    /// </summary>
    public static List<string> WebAddressesIn(string? text)
    {
        var found = new List<string>();
        if (string.IsNullOrEmpty(text) || !text.Contains('.'))
            return found;
        foreach (Match m in WebAddressPattern.Matches(text))
            if (WebAddress(m.Value) is { } address && !address.StartsWith(ChirpHost) && !found.Contains(address))
                found.Add(address);
        return found;
    }
    /// <summary>The web addresses shared in these posts that the character hasn't read yet: none of
    /// their own, and none their memories already hold. Nothing while the world has no other websites.</summary>
    internal static List<string> UnreadLinks(GameState g, NpcUser u, IEnumerable<Post> recent) =>
        !g.OtherWebsites ? [] : recent.Where(p => p.AuthorId != u.Id).SelectMany(p => WebAddressesIn(p.Text)).Distinct()
            .Where(a => !u.Memories.Any(m => m.Contains(a, StringComparison.OrdinalIgnoreCase))).ToList();
    public bool OtherWebsitesOn => State is { OtherWebsites: true };
    /// <summary>
    /// Looks pages up by the normalised address, returning null when there is no game, the address
    /// does not parse or no page is stored.
    /// </summary>
    public WebPage? WebPageAt(string address)
    {
        lock (Sync)
            return State is not { } g || WebAddress(address) is not { } a ? null : g.WebPages.GetValueOrDefault(a);
    }
    /// <summary>
    /// Only the front page of a news, blog or forum site counts as stale once the day has moved
    /// past it.
    /// </summary>
    private static bool Stale(GameState g, WebPage p) =>
        p.Path == "/" && p.Day < g.Day && p.Kind is "news" or "blog" or "forum";
    /// <summary>
    /// The address is normalised the same way as page keys before the lookup under the
    /// _writingPages lock.
    /// </summary>
    public bool WritingWebPage(string address)
    {
        var a = WebAddress(address);
        lock (_writingPages)
            return a != null && _writingPages.ContainsKey(a);
    }
}
