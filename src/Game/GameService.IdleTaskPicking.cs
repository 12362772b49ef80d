using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Brinobex.Game.Compute;

namespace Brinobex.Game;

/// <summary>Coordinates the game world, generation and persistence.</summary>
public partial class GameService
{
    /// <summary>Adds a chosen candidate to your team and has them introduce themselves
    /// publicly and report to you. Free additions skip the cap and the rival check.
    /// Only while recruiting; returns null when there's no room or no matching candidate.</summary>
    public NpcUser? AddMainCharacter(string candidateId, bool free = false, Player? forPlayer = null, bool intro = true)
    {
        // Both are assigned inside the lock and read after it, so the queued intro and the return
        // value work from the same user and player the lock saw.
        NpcUser user;
        Player p;
        lock (Sync)
        {
            if (State is not { Recruiting: true } || (forPlayer ?? CurrentPlayer) is not { } solo) return null;
            p = solo;
            if (!free && !CanAddCharacter) return null;
            var candidate = State.Candidates.FirstOrDefault(x => x.Id == candidateId);
            if (candidate is null) return null;
            // Recruiting a rival is out.
            if (!free && RecruitBlock(State, p.Id, p.Handle, candidate.Id, candidate.Handle) is not null) return null;
            // The candidate comes off the bench before the user is built, so the same id can't be
            // recruited twice.
            State.Candidates.Remove(candidate);
            user = NamedUser(State, candidate.Handle, candidate.Name, candidate.Bio);
            JoinCircle(State, user, p.Id);
            user.AvatarSeed = candidate.Id; // keep the face they were shown
            user.Personality = candidate.Personality;
            user.Storyline = candidate.Storyline;
            user.Appearance = candidate.Appearance;
            user.Custom = candidate.Custom;
            if (candidate.CircleMode.Length > 0) user.CircleMode = candidate.CircleMode;
            user.FollowsPlayers.Add(p.Id);
            Remember(user, $"Day {State.Day}: I became part of @{p.Handle}'s inner circle");
            // Recognisable accounts hold onto their audience — random candidates arrive small.
            user.FollowerCount = Math.Max(user.FollowerCount, _rng.Next(300, 5000));
            // The player's gain is one follower, passed through DampGain with their current
            // follower total.
            AddFollowers(p, DampGain(1, p.Followers));
            p.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Follow, UserId = user.Id, Text = $"{user.Name} (@{user.Handle}) followed you." });
        }

        // The ids are copied into locals so the queued intro captures plain strings and looks the
        // user and player up again when it runs.
        var uid = user.Id; var pid = p.Id;
        if (intro) EnqueueFor(pid, $"{user.Name} is saying hello", () => IntroAsync(pid, uid), _ => { });
        // These run outside the lock because they take Sync themselves and may queue more work or
        // notify listeners.
        EnsureCandidates();
        EnsureMilestone();
        Notify();
        return user;
    }

    /// <summary>When set, only background tasks whose key passes are picked.</summary>
    internal Func<string, bool>? IdleTaskFilter { get; set; }
    public string? IdleActivity { get; private set; }
    /// <summary>The in-flight background jobs (for the settings page).</summary>
    public IReadOnlyList<Lease> Leases
    {
        get { lock (_leases) return _leases.Values.ToList(); }
    }

    /// <summary>Set by Program: picks up an image job on this machine, true if one ran.</summary>
    public Func<bool>? ExternalIdleWork { get; set; }
    /// <summary>Set by Program: paints a picture on a machine that lends pictures, true if one was done.</summary>
    public Func<ComputeEndpoint, CancellationToken, Task<bool>>? PaintOn { get; set; }

    /// <summary>Player actions take precedence, immediately: marks the service busy and
    /// pre-empts the host's background job. See <see cref="ComputePool.Preempt"/>.</summary>
    private void CancelIdle()
    {
        _lastBusy = DateTime.UtcNow;
        var host = _pool.Host;
        if (host is not null) ComputePool.Preempt(host);
    }

    /// <summary>And for effect-deciding work (quiz answers, arena moments): cancel the
    /// job, then wait for the machine to actually free, up to ~3 s.</summary>
    private async Task TakeOverFromIdleAsync()
    {
        _lastBusy = DateTime.UtcNow;
        // Returns straight away when worker machines exist or the host has no background job. It
        // only waits when the host itself holds the job.
        if (_pool.Workers.Count > 0 || _pool.Host is not { Background: not null } host) return;
        CancelIdle();
        // Polls every 100 ms, at most 30 times, so the wait is bounded at about 3 s even if the
        // job ignores the cancel.
        for (var i = 0; i < 30 && host.Background is not null; i++) await Task.Delay(100);
    }

    /// <summary>Hands one background task to <paramref name="ep"/>: a world task if the machine
    /// lends AI and idle activity is on, otherwise a profile picture if it lends pictures.
    /// New (unpromised) tasks are counted per day.</summary>
    private void StartBackground(GameState g, ComputeEndpoint ep)
    {
        IdleTask? task = null;
        Lease? lease = null;
        lock (Sync)
        {
            // The counter resets once per in-game day, not per real day, so a fast-moving world
            // gets a fresh allowance each time the day advances.
            if (_idleDay != g.Day)
            {
                _idleDay = g.Day;
                _idleCount = 0;
            }
            if (ep.LendsAi && _settings.Llm.IdleActivity)
                task = PickIdleTask(g, allowNew: _idleCount < MaxNewIdleContentPerDay, ep);
            if (task == null && !ep.IsHost && ep.LendsPictures && PaintOn is { } paint)
                // Artwork — lowest priority, only when there's nothing else for this machine.
                task = new IdleTask("paint:" + ep.Id, "Painting a profile picture", 1,
                    ct => paint(ep, ct), Promised: true, WorkLoad.Normal);
            if (task == null) return;
            lock (_leases)
            {
                // A key already leased means the same task is running on another machine; the
                // method returns without leasing anything.
                if (_leases.ContainsKey(task.Key)) return;
                lease = new Lease(task.Key, task.Label, ep, LeaseTimeout);
                _leases[task.Key] = lease;
                ep.Background = lease;
            }
            // Only unpromised tasks use up the daily allowance of 30 new ones; promised tasks such
            // as turns, replies and tags can always be picked.
            if (!task.Promised) _idleCount++; // promised tasks don't count
        }
        IdleActivity = task.Label;
        Notify();
        _pool.RaiseChanged();
        // The task runs off the lock. Its finally block always releases the lease, stops lending
        // on the machine and logs the time, even after a cancel or an error.
        _ = Task.Run(async () =>
        {
            var recognised = false;
            try
            {
                await task.Run(lease.Cancellation);
                // Time counts as contributed only when the task finished without the lease being
                // recalled.
                recognised = !lease.Recalled;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Broadcast(g, () => new Notice { Day = CurrentDay, Kind = NoticeKind.System, Text = $"A background task hit a snag: {ex.Message}" }); }
            finally
            {
                await lease.DisposeAsync();
                // The status line names a task that is still running, or none.
                lock (_leases) { _leases.Remove(task.Key); IdleActivity = _leases.Values.FirstOrDefault()?.Label; }
                _pool.StopLending(ep);
                _pool.AccountTime(recognised, (DateTime.UtcNow - lease.StartedUtc).TotalMinutes);
                Notify();
                _pool.RaiseChanged();
            }
        });
    }

    /// <summary>The circle mode whose characters keep taking turns in idle time: a full character
    /// has turns of their own.</summary>
    private const string CircleChatty = "full";
    /// <summary>The circle mode of a helper, who never posts on their own before they have spoken.</summary>
    private const string CircleQuiet = "ally";
    /// <summary>How recently a main character must have posted (or been boosted) to keep taking turns
    /// in idle time.</summary>
    private static readonly TimeSpan MainChatterMarker = TimeSpan.FromDays(1);

    /// <summary>Whether the AI is free for a background task: no machine holds its key yet.</summary>
    private bool AiFor(string key)
    {
        lock (_leases) return !_leases.ContainsKey(key);
    }

    /// <summary>The idleness task list: character turns, replies to the day's threads, buzz,
    /// trending tags, group replies and — while new work is allowed — fresh comments and side
    /// posts. Trimmed to what <paramref name="ep"/> can carry, then picked at random by weight.</summary>
    private IdleTask? PickIdleTask(GameState g, bool allowNew, ComputeEndpoint? ep = null)
    {
        var tasks = new List<IdleTask>();
        // No turns while an event is pending, or while paused on autopilot.
        if (!AnyEventPending(g) && !(Paused && Autopilot(g)))
            foreach (var c in g.MainCharacters.Where(u => u.CircleMode == CircleChatty || g.SchemeList.Any(s => s.Running && s.AgentId == u.Id)
                                    || g.Posts.Any(p => p.AuthorId == u.Id
                                        && DateTime.UtcNow - (p.BoostedAt ?? p.CreatedAt) < MainChatterMarker)))
            {
                tasks.Add(new IdleTask("turn:" + c.Id, c.Name + " is up to something", 1, ct => CharacterTurnAsync(c.Id, ct), Promised: true, WorkLoad.Hard));
            }

        // Only the single most recently posted or boosted post from the last 3 days gets a
        // promised reply task.
        var unwritten = g.Posts
            .Where(p => DateTime.UtcNow - (p.BoostedAt ?? p.CreatedAt) < TimeSpan.FromDays(3))
            .OrderByDescending(p => p.BoostedAt ?? p.CreatedAt)
            .FirstOrDefault();
        if (unwritten != null)
            tasks.Add(new IdleTask("replies:" + unwritten.Id, $"People are replying to @{Prompts.HandleOf(g, unwritten.AuthorId)}'s post", 1,
                ct => EnsureRepliesAsync(unwritten.Id, fromIdle: true, ct), Promised: true, WorkLoad.Normal));

        // Readers still making up their minds — top up the backlog a little at a time.
        if (UnjudgedBuzz(g).Count >= 8 && AiFor("buzz"))
            tasks.Add(new IdleTask("buzz", "People are making up their minds", 1, ct => BuzzReviewAsync(ct), Promised: true, WorkLoad.Light));

        // The first trending tag longer than one character that no post carries yet gets a post
        // written for it.
        var tag = g.World.Trending.Select(NormalizeTag).FirstOrDefault(t => t.Length > 1 && PostsWithTag(t).Count == 0);
        if (tag != null)
            tasks.Add(new IdleTask("tag:" + tag, $"#{tag} is buzzing", 1, ct => EnsureTagPostsAsync(tag, fromIdle: true, ct: ct), Promised: true, WorkLoad.Light));

        tasks.AddRange(GroupReplyTasks(g, AiFor));

        if (allowNew)
        {
            // Fresh comments go to one of the top five unanswered posts from the last 2 days,
            // ranked with retweets counted three times as much as likes.
            var fresh = g.Posts
                .Where(p => DateTime.UtcNow - p.CreatedAt < TimeSpan.FromDays(2) && !Descendants(g, p.Id).Any())
                .OrderByDescending(p => p.Likes + p.Retweets * 3).Take(5).ToList();
            if (fresh.Count > 0)
            {
                var target = fresh[_rng.Next(fresh.Count)];
                tasks.Add(new IdleTask("replies:" + target.Id, $"New comments on @{Prompts.HandleOf(g, target.AuthorId)}'s post", 1,
                    ct => EnsureRepliesAsync(target.Id, fromIdle: true, ct), false, WorkLoad.Normal));
            }

            var postedToday = g.Posts.Where(p => p.CreatedAt.Date == DateTime.UtcNow.Date).Select(p => p.AuthorId).ToHashSet();
            var authors = g.Posts.Select(p => p.AuthorId).ToHashSet();
            // Someone who has posted before may post again only if they haven't posted today.
            // Someone who has never posted qualifies unless their circle mode is quiet.
            var side = g.Users.Values.Where(u => !u.Left
                && (authors.Contains(u.Id) ? !postedToday.Contains(u.Id) : u.CircleMode != CircleQuiet)).ToList();
            if (side.Count > 0)
            {
                var author = side[_rng.Next(side.Count)];
                tasks.Add(new IdleTask("side:" + author.Id, $"@{author.Handle} is posting", 1,
                    ct => SidePostAsync(author.Id, ct), false, WorkLoad.Light));
            }

        }
        if (IdleTaskFilter is { } only)
            tasks.RemoveAll(o => !only(o.Key));
        if (ep != null)
        {
            var (hard, normal, elsewhere) = _pool.BackgroundFit(ep);
            // Hard tasks need the hard slot and normal tasks need the normal slot. Light tasks
            // survive this filter.
            tasks.RemoveAll(o => o.Load == WorkLoad.Hard ? !hard : o.Load == WorkLoad.Normal && !normal);

            // Light work is left to other machines while this one still has heavier work to do.
            if (elsewhere && tasks.Any(o => o.Load != WorkLoad.Light))
                tasks.RemoveAll(o => o.Load == WorkLoad.Light);
        }
        if (tasks.Count == 0) return null;

        // Weighted pick. With weights 1, 1 and 2, a roll in 0..3 returns the first task for 0, the
        // second for 1 and the third for 2 or 3.
        var roll = _rng.Next(tasks.Sum(o => o.Weight));
        foreach (var t in tasks)
        {
            roll -= t.Weight;
            if (roll < 0) return t;
        }
        // Not reached while every weight is positive. It covers a total weight that never drives
        // the roll below zero.
        return tasks[^1];
    }

    private async Task SidePostAsync(string userId, CancellationToken ct)
    {
        var g = State!; string systemText, prompt;
        lock (Sync) { systemText = Prompts.SystemNarrator(g.World); prompt = Prompts.SidePost(g, g.Users[userId]); }
        var result = await _llm.ChatJsonAsync<SinglePostResult>(systemText, prompt, ct);
        // The world may have been replaced, or the task cancelled, while the model was answering;
        // in either case the result is dropped.
        if (!ReferenceEquals(State, g) || ct.IsCancellationRequested) return;
        var text = Prompts.CleanGenerated(result.Text);
        if (text.Length == 0) return;
        lock (Sync)
        {
            var u = g.Users[userId];
            // The author may have left during generation, so the check happens again under the
            // lock.
            if (!u.Left) AddCharacterPost(g, u, text, null);
        }
    }

    private static void Chronicle(GameState g, string? text, int? day = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        g.Chronicle.Add(new ChronicleEntry { Day = day ?? g.Day, Text = Prompts.Clip(text.Trim(), 300) });
        // Only the newest 500 entries are kept; the oldest drop from the front.
        if (g.Chronicle.Count > 500) g.Chronicle.RemoveRange(0, g.Chronicle.Count - 500);
    }

    /// <summary>Puts up to <paramref name="max"/> of the generated characters from
    /// <paramref name="newcomers"/> on the bench, skipping clashes with anyone already
    /// around; each brings their opening thread. Returns who was actually added.</summary>
    private List<string> AddNewcomers(GameState g, IEnumerable<GenNewcomer> newcomers, int max)
    {
        var taken = Names.Taken(g);
        var added = new List<string>();
        // Looks at two spare entries past the limit so a couple of name clashes can still fill the
        // quota.
        foreach (var c in newcomers.Where(c => !string.IsNullOrWhiteSpace(c.Name)).Take(max + 2))
        {
            if (added.Count >= max) break;
            if (Names.Clashes(c.Name, c.Bio + " " + c.Storyline, taken)) continue;
            // The name is added to the taken set right away, so two newcomers in the same batch
            // can't clash with each other.
            taken.Add(c.Name);
            var candidate = new CharacterCandidate
            {
                Handle = UniqueHandle(g, c.Handle.Length > 0 ? c.Handle : c.Name),
                Name = c.Name.Trim(), Bio = Prompts.CleanGenerated(c.Bio),
                Personality = c.Personality, Storyline = c.Storyline, Appearance = c.Appearance
            };
            g.Candidates.Add(candidate);
            added.Add(candidate.Name);
            if (!string.IsNullOrWhiteSpace(c.FirstPost))
                AddNpcPost(g, new GenPost { Handle = candidate.Handle, Name = candidate.Name, Bio = candidate.Bio, Text = c.FirstPost });
        }
        return added;
    }

    /// <summary>True while the AI is rolling a fresh batch of candidates.</summary>
    public bool RefillingCandidates => _refillingCandidates;

    /// <summary>Whenever someone still needs people to meet and nobody new is on offer,
    /// brings in another batch — from the pack if there is one, else from the AI.
    /// No-op in the lobby.</summary>
    public void EnsureCandidates()
    {
        var g = State;
        if (g is null || g.Lobby) return;
        // More people are needed when recruits don't come to you, or when some player still
        // present has an empty circle, or when a free main character with open slots has an empty
        // circle.
        var needed = !g.RecruitsComeToYou
                     || g.Players.Values.Any(p => !p.Left && !g.CircleOf(p.Id).Any())
                     || g.MainCharacters.Any(u => u.Free && !g.CircleOf(u.Id).Any() && FreeCircleSlotsLeft(g, u) > 0);
        if (g.Pack is not null)
        {
            List<string>? arrived;
            lock (Sync)
            {
                PackRelationships(g);
                // Pack newcomers arrive only when the bench is empty and someone needs them; the
                // relationships are still refreshed on every call.
                arrived = g.Candidates.Count == 0 && needed ? PackNewcomers(g, NewcomerBatch) : [];
                if (arrived.Count > 0)
                    Broadcast(g, () => new Notice { Day = CurrentDay, Kind = NoticeKind.System,
                        Text = $"✨ {arrived.Count} new people have arrived in {g.World.Name}. Meet them on the Characters page." });
            }
            if (arrived.Count > 0)
            {
                Notify();
                return;
            }
        }
        // The flag stops a second AI refill from being queued while one is pending. NewcomersAsync
        // clears it in its finally block.
        if (!needed || g.Candidates.Count > 0 || _refillingCandidates) return;
        _refillingCandidates = true;
        Enqueue("New faces are arriving…", () => NewcomersAsync(g), _ => { });
        Notify();
    }

    private async Task NewcomersAsync(GameState g)
    {
        try
        {
            string systemText, prompt;
            lock (Sync)
            {
                // This is checked again here because the bench may have been filled between
                // queueing and running.
                if (g.Candidates.Count > 0) return;
                systemText = Prompts.SystemNarrator(g.World); prompt = Prompts.Newcomers(g, LocalPlayer(g), NewcomerBatch);
            }
            var result = await _llm.ChatJsonAsync<NewcomersResult>(systemText, prompt);
            // A result that arrives after the world has been replaced is thrown away.
            if (!ReferenceEquals(State, g)) return;
            lock (Sync)
            {
                var added = AddNewcomers(g, result.Characters, 4).Count;
                if (added > 0)
                    Broadcast(g, () => new Notice { Day = CurrentDay, Kind = NoticeKind.System,
                        Text = $"✨ {added} new people have arrived in {g.World.Name}. Meet them on the Characters page." });
            }
        }
        finally { _refillingCandidates = false; }
    }

    /// <summary>Rewrites the appearance someone is drawn with — your own, or a custom-built
    /// character (candidate or already recruited). Returns false when the seed matches none.</summary>
    public bool SetCustomAppearance(string seed, string appearance)
    {
        lock (Sync)
        {
            if (State is null) return false;
            // The player's own seed wins first, then custom candidates, then custom users;
            // non-custom characters can't be restyled.
            if (CurrentPlayer is { } p && p.AvatarSeed == seed) p.Appearance = appearance.Trim();
            else if (State.AllCandidates.FirstOrDefault(c => c.Id == seed && c.Custom) is { } c) c.Appearance = appearance.Trim();
            else if (State.Users.Values.FirstOrDefault(u => u.AvatarSeed == seed && u.Custom) is { } u) u.Appearance = appearance.Trim();
            else return false;
        }
        SaveQuietly();
        Notify();
        return true;
    }

    public bool CanRestyle(string seed)
    {
        lock (Sync)
        {
            return State is not null && (CurrentPlayer?.AvatarSeed == seed
                || State.AllCandidates.Any(c => c.Id == seed && c.Custom)
                || State.Users.Values.Any(u => u.AvatarSeed == seed && u.Custom));
        }
    }

    /// <summary>Searches people, hashtags, players and post text — nothing needs an LLM.</summary>
    public SearchResults Search(string query)
    {
        var q = (query ?? "").Trim();
        lock (Sync)
        {
            var g = State;
            // Queries shorter than 2 characters after trimming return empty results without
            // scanning anything.
            if (g == null || q.Length < 2)
                return new SearchResults([], [], [], false, []);

            // A leading @ or # is stripped, so "@ann" and "ann" match the same handles and tags.
            var term = q.TrimStart('@', '#');
            bool Hit(string? s) => s != null && s.Contains(term, StringComparison.OrdinalIgnoreCase);

            var people = g.Users.Values
                .Where(u => Hit(u.Handle) || Hit(u.Name) || Hit(u.Bio)
                    || AvatarLook.KindFor(g.Avatars, u.AvatarSeed, u.Name, u.Bio, !u.IsMain).ToString().Contains(term, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(u => u.IsMain && !u.Left)
                // Golden featured before the rest.
                .ThenByDescending(u => u.FeaturedTier == 3).ThenByDescending(u => u.FollowerCount).Take(StartingCast).ToList();

            var tagRx = new Regex(@"#(\w+)");
            var tags = g.Posts.SelectMany(p => tagRx.Matches(p.Text).Select(m => m.Groups[1].Value))
                .Concat(g.World.Trending)
                .Where(t => Hit(t.TrimStart('#')))
                .GroupBy(t => t.ToLowerInvariant()).OrderByDescending(x => x.Count()).Select(x => x.First()).Take(10).ToList();

            var meId = CurrentPlayer?.Id;
            var playerHits = g.Players.Values.Where(p => !p.Left && Hit(p.Handle))
                .OrderByDescending(p => !p.Left).ThenByDescending(p => p.FeaturedTier == 3).Take(StartingCast).ToList();
            var authors = people.Select(u => u.Id).Concat(playerHits.Select(p => p.Id)).ToHashSet();
            if (meId != null && g.Players.TryGetValue(meId, out var me) && (Hit(me.Handle) || Hit(me.Name))) authors.Add(meId);

            // The current player's own posts turn up only when their handle or name matched, not
            // just because the text does.
            var posts = g.Posts.Where(p => (p.AuthorId != meId && Hit(p.Text)) || authors.Contains(p.AuthorId))
                .OrderByDescending(p => p.CreatedAt).Take(30).ToList();

            return new SearchResults(people, tags, posts,
                CurrentPlayer is { } cp && (Hit(cp.Handle) || Hit(cp.Name)),
                playerHits);
        }
    }

    /// <summary>Free-form AI search: composes an answer from the world.</summary>
    public async Task<string> AskAsync(string question, CancellationToken ct = default)
    {
        // Takes over the host first so the answer doesn't queue behind a background job.
        await TakeOverFromIdleAsync();
        var g = State ?? throw new InvalidOperationException("No world loaded.");
        string systemText, prompt;
        lock (Sync)
        {
            systemText = "You are the friendly, knowledgeable help assistant inside a social-media game. Respond with ONLY a single JSON object matching the requested shape. No markdown, no commentary. Handles are short, lowercase, no spaces, no @ symbol.";
            prompt = Prompts.AiSearch(g, CurrentPlayer ?? throw new InvalidOperationException("Only players can ask."), question.Trim(), false);
        }
        _askingAi = true;
        try
        {
            var result = await _llm.ChatJsonAsync<AiAnswerResult>(systemText, prompt, ct);
            return Fallback(Prompts.CleanGenerated(result.Answer), "I couldn't find an answer to that.");
        }
        finally { _askingAi = false; _lastBusy = DateTime.UtcNow; }
    }
}
