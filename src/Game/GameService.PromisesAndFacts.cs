using System.Text.RegularExpressions;

namespace Brinobex.Game;

public partial class GameService
{
    // Keep the outcome matching what people see, in either direction, and remember the
    // state change with the other person instead of only in the transient history note.
    private void ApplyPromises(GameState g, IEnumerable<GenPromise> added, IEnumerable<GenPromiseUpdate> updates,
        NpcUser? onlyUser = null, IReadOnlyCollection<NpcUser>? allowed = null, Player? with = null)
    {
        // The character whose list a promise goes in: within onlyUser and allowed when either is
        // given, else anyone by handle.
        NpcUser? Resolve(string handle) =>
            onlyUser == null && allowed == null ? FindUser(g, handle) : ResolveFactSubject(onlyUser, allowed ?? [], handle);
        // A side of a promise as it is kept: a clean handle, with "you" meaning the player in
        // this exchange.
        string PromiseSide(string handle) =>
            with != null && CleanHandle(handle) == "you" ? with.Handle : CleanHandle(handle);
        var touched = new Dictionary<NpcUser, List<Promise>>();
        foreach (var d in updates ?? Enumerable.Empty<GenPromiseUpdate>())
        {
            var st = (d.Status ?? "").Trim().ToLowerInvariant();
            if (st is not ("kept" or "broken" or "cancelled")) continue;
            var u = Resolve(d.Handle);
            if (u == null) continue;
            // The open list is cached per user, so later updates index the same snapshot instead
            // of one that has shrunk.
            if (!touched.TryGetValue(u, out var open)) open = touched[u] = Prompts.OpenPromises(u);
            // Numbers are 1-based positions in this user's open list as it was the first time the
            // user was touched in the batch. Settling an earlier entry does not shift later
            // entries, because the cached list is reused.
            if (d.Number < 1 || d.Number > open.Count) continue;
            var p = open[d.Number - 1];
            // Promises that are already settled are skipped, so when the same promise is reported
            // twice in one batch only the first report counts.
            if (p.Status != "open") continue;   // both participants may speak in the same exchange
            p.Status = st; p.ResolvedDay = g.Day;
            var moved = "";
            if (st is "kept" or "broken")
            {
                if (FindUser(g, p.To) is { } owedTo)
                {
                    // A kept promise is worth +5 and a broken one -10. The notice that tells a
                    // player they are being held to a promise shows the same two values.
                    var delta = st == "kept" ? PromiseKeptOpinion : PromiseBrokenOpinion;
                    var why = (st == "kept" ? "kept" : "broke") + " their promise: " + Prompts.Clip(p.Text, 60);
                    if (FindUser(g, p.By) is { } promiser) ChangeOpinion(g, owedTo, promiser, delta, why);
                    else if (!owedTo.Left && PromisingPlayer(g, p.By) is { } byPlayer) moved = SettlePlayerPromise(g, owedTo, byPlayer, p, st, delta, why);
                }
                else if (PromisingPlayer(g, p.To) is { } toPlayer && FindUser(g, p.By) is { } promiserU)
                    ChangeOpinion(g, toPlayer, promiserU, st == "kept" ? PromiseKeptOpinion : PromiseBrokenOpinion,
                        (st == "kept" ? "kept" : "broke") + " their promise: " + Prompts.Clip(p.Text, 60));
            }
            // Loyalty is settled only when both sides resolve, either to a user or to a player.
            if (st is "kept" or "broken")
                if ((FindUser(g, p.By)?.Id ?? PromisingPlayer(g, p.By)?.Id) is { } byEdge &&
                    (FindUser(g, p.To)?.Id ?? PromisingPlayer(g, p.To)?.Id) is { } toEdge)
                    LoyaltyPromiseSettled(g, byEdge, toEdge, st == "kept");
            // The user's own saved memory is written in the first person. A player-side standing
            // move, if there was one, is appended to it.
            Remember(u, $"Day {g.Day}: {CharacterHistory.PromiseLine(p, u).Replace("you promised", "I promised")} - {st}" + moved, 200);
        }
        foreach (var pr in added ?? Enumerable.Empty<GenPromise>())
        {
            var text = Prompts.Clip(Prompts.CleanGenerated(pr.Text), 200);
            if (text.Length < 4) continue;
            var u = Resolve(pr.Handle); if (u == null) continue;
            var by = PromiseSide(pr.By); var to = PromiseSide(pr.To);
            // An exact duplicate of an open promise between the same two sides is ignored. The
            // text comparison is case-sensitive.
            if (u.Promises.Any(x => x.By == by && x.To == to && x.Text == text && x.Status == "open")) continue;
            u.Promises.Add(new Promise { Day = g.Day, By = by, To = to, Text = text });
            _log.LogInformation("Promise noted for @{Handle}: @{By} -> @{To}: {Text}", u.Handle, by, to, text);
            // The notice is sent only when a player made the promise to a non-player user who is
            // still present.
            if (FindUser(g, by) == null && PromisingPlayer(g, by) is { } owner &&
                FindUser(g, to) is { } holder && !holder.Left)
                owner.Notices.Add(new Notice
                {
                    Day = g.Day, Kind = NoticeKind.Relationship, UserId = holder.Id,
                    Text = $"🤝 {holder.Name} is holding you to your promise: {Prompts.Clip(text, 90)}. " +
                           $"Keeping it: {PromiseShown(owner, PromiseKeptOpinion):+0} with them; breaking it: {PromiseShown(owner, PromiseBrokenOpinion)}."
                });

            var op = Prompts.OpenPromises(u);
            // When there are more open promises than MaxOpenPromises, the oldest open ones lapse
            // first, which assumes the list is in insertion order. For example, with a cap of 5
            // and 7 open promises, entries 0 and 1 lapse.
            for (var i = 0; i < op.Count - MaxOpenPromises; i++)
            { op[i].Status = "lapsed"; op[i].ResolvedDay = g.Day; }
            var resolved = u.Promises.Where(p => p.Status != "open").ToList();
            // Only the newest 40 resolved promises are kept. Open promises are never removed here.
            foreach (var p in resolved.Take(Math.Max(0, resolved.Count - 40))) u.Promises.Remove(p);
        }
    }

    private void ApplyFactChanges(GameState g, IEnumerable<GenFactChange> changes,
        NpcUser? onlyUser = null, IReadOnlyCollection<NpcUser>? allowed = null)
    {
        // When an allowed set is given, subjects are resolved only within it, together with
        // onlyUser. Changes whose subject cannot be resolved are dropped.
        foreach (var grp in changes.Select(c => (u: allowed == null ? ResolveFactSubject(g, c.Who) : ResolveFactSubject(onlyUser, allowed, c.Who), c))
                                   .Where(x => x.u != null)
                                   .GroupBy(x => x.u!))
        {
            var u = grp.Key;
            // Indices refer to the list as it was before this batch: a removal leaves a
            // gap so later indices still line up, and additions come after.
            var olds = u.Facts.ToList();
            var work = u.Facts.Select(f => (string?)f).ToList();
            var adds = new List<string>();
            foreach (var (_, ch) in grp)
            {
                var text = Prompts.Clip((ch.Text ?? "").Trim(), BioLength);
                var op = (ch.Op ?? "").Trim().ToLowerInvariant();
                // Index is 1-based against the snapshot taken before the batch.
                var inRange = ch.Index >= 1 && ch.Index <= olds.Count;
                if (op == "remove" && inRange) work[ch.Index - 1] = null;
                else if (op == "update" && inRange && text.Length > 0) work[ch.Index - 1] = text;
                else if (op is "add" or "update") { if (text.Length > 0) adds.Add(text); }
            }
            var final = work.Where(f => f != null).Select(f => f!).ToList();
            // An add that matches a fact still present is skipped, using a case-insensitive
            // comparison, so facts are not duplicated.
            foreach (var a in adds)
                if (!final.Any(f => string.Equals(f, a, StringComparison.OrdinalIgnoreCase)))
                    final.Add(a);
            // Past the cap, shed the oldest first.
            while (final.Count > MaxFacts) final.RemoveAt(0);
            // The comparison is ordered, so reordering alone counts as a change.
            if (!final.SequenceEqual(u.Facts))
            {
                // Only a new fact on a main character sets off the broadcast. Removals on their
                // own do not.
                if (u.IsMain && final.Except(u.Facts).Take(2).Count() > 0)
                    Broadcast(g, () => new Notice
                    {
                        Kind = NoticeKind.System,
                        Text = $"🔎 {u.Name} started writing in the register — something about you may no longer add up."
                    });
                u.Facts = final;
            }
        }
    }

    /// <summary>Whose facts a change names: anyone by handle.</summary>
    private static NpcUser? ResolveFactSubject(GameState g, string? who) => FindUser(g, who);

    /// <summary>Whose facts a change names, among onlyUser and the allowed people only.</summary>
    private static NpcUser? ResolveFactSubject(NpcUser? onlyUser, IReadOnlyCollection<NpcUser> allowed, string? who) =>
        allowed.Prepend(onlyUser).OfType<NpcUser>().FirstOrDefault(u => SameHandle(u.Handle, who ?? ""));

    private static void RecordExchange(NpcUser u, string text)
    {
        u.PublicExchanges.Add(text);
        // Only the latest 20 exchanges are kept.
        if (u.PublicExchanges.Count > MaxExchanges) u.PublicExchanges.RemoveAt(0);
    }

    // Each new character introduces themselves with a DM and a post.
    private async Task IntroAsync(string playerId, string userId)
    {
        // State and the player are captured before the await. The identity check after the await
        // relies on this captured reference.
        GameState g = State!; Player me = g.Players[playerId];
        string sys, prompt; NpcUser u; IntroResult r;
        // Prompts are built under the lock. The model call runs outside it, so other work is not
        // blocked while the request is in flight.
        lock (Sync)
        {
            sys = Prompts.SystemNarrator(g.World);
            prompt = Prompts.Intro(g, me, g.Users[userId]);
        }
        r = await _llm.ChatJsonAsync<IntroResult>(sys, prompt);
        if (State != g) return;   // restarted while the request was in flight — drop the reply
        lock (Sync)
        {
            // The user is looked up again after the await instead of reusing an earlier reference.
            u = g.Users[userId];
            if (!string.IsNullOrWhiteSpace(r.Dm))
            {
                var t = Thread(me, userId);
                t.Messages.Add(new DirectMessage { Day = CurrentDay, Text = Prompts.CleanGenerated(r.Dm) });
                t.Unread = true;
                me.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.Dm, UserId = u.Id, Text = "New message from " + u.Name });
            }
            if (!string.IsNullOrWhiteSpace(r.Post))
            {
                var p = new Post { AuthorId = u.Id, Text = Prompts.CleanGenerated(r.Post), Day = g.Day, Likes = _rng.Next(5, 80), Retweets = _rng.Next(0, 15) };
                g.Posts.Add(p);
                // A fresh character's opening post should come with something under it,
                // same as any other user's post.
                SeedReplies(g, p);
            }
        }
    }

    // A non-player user posts as themselves. A post under a handle that belongs to a
    // player is dropped: the model put words in that person's mouth.
    private Post? AddNpcPost(GameState g, GenPost gp, string? replyToId = null, DateTime? at = default)
    {
        // This comparison goes through SameHandle, so it follows whatever matching rules that
        // method applies.
        if (g.Players.Values.Any(p => SameHandle(gp.Handle, p.Handle))) return null;
        var u = GetOrCreateUser(g, gp.Handle, gp.Name, gp.Bio);
        var text = WithAliases(g, Prompts.CleanGenerated(gp.Text));
        var pic = Attach(g, u, ref text, gp.Picture);
        // This check comes after GetOrCreateUser and Attach, so a post from a departed user is
        // still dropped even if a user was found or a picture was attached.
        if (u.Left) return null;
        var p = new Post { AuthorId = u.Id, Text = text, Day = g.Day, ReplyToId = replyToId,
                           Picture = pic, CreatedAt = at ?? DateTime.UtcNow,
                           Likes = _rng.Next(0, replyToId == null ? 40 : 8),
                           Retweets = replyToId == null ? _rng.Next(0, 8) : 0 };
        if (u.IsMain)
            TagPost(g, p);
        else
        {
            // The named place if THIS game has it (the model copies it from the map it's
            // shown, so a real name means a real place). Secret places are never attached.
            var map = g.Map?.FindPlace(gp.Place);
            if (map != null && !Secret(g, map))
                p.PlaceId = map.Id;
        }
        g.Posts.Add(p);
        SeedReplies(g, p);
        return p;
    }

    // Saved games whose notices and DMs predate the per-item day field are dated from
    // the "Day N begins." notices: the latest one at or before each item gives its day.
    private static void BackfillDays(GameState s)
    {
        foreach (var p in s.Players.Values)
        {
            var starts = p.Notices.Select(x => (x.At, m: Regex.Match(x.Text, @"^Day (\d+) begins\."))).Where(x => x.m.Success)
                                  .Select(x => (x.At, n: int.Parse(x.m.Groups[1].Value))).OrderBy(x => x.At).ToList();
            // With no "Day N begins." notice at or before the time, the default tuple has n = 0,
            // so the item falls back to day 1.
            int DayAt(DateTime at) { var s = starts.LastOrDefault(x => x.At <= at); return s.n > 0 ? s.n : 1; }
            // Only items with Day 0 are filled in. Items that already have a day are left as they
            // are.
            foreach (var n in p.Notices.Where(n => n.Day == 0)) n.Day = DayAt(n.At);
            foreach (var m in p.Dms.Values.SelectMany(t => t.Messages).Where(m => m.Day == 0)) m.Day = DayAt(m.At);
        }
    }

    // How many replies a top-level post by a non-player user is seeded with: the
    // author's follower count, being a main character, the post's likes and some luck
    // decide it, clamped to between none and eight.
    private void SeedReplies(GameState g, Post p)
    {
        // Only once per post, and only for top-level posts by non-player users.
        if (p.SeededReplies != null || p.ReplyToId != null || g.IsPlayer(p.AuthorId) || p.IsSystem) return;
        // An unknown author is marked as seeded with zero replies, so the post is not looked at
        // again.
        if (!g.Users.TryGetValue(p.AuthorId, out var author)) { p.SeededReplies = 0; return; }
        // Centred somewhere around a reply or two on its own; being popular, the post's
        // likes, and the luck of the draw nudge it up or down.
        var raw = Math.Log10(author.FollowerCount + 1) - 0.5
            + (author.IsMain ? 1.5 : 0) + p.Likes / 40.0 + (_rng.NextDouble() * 3 - 1);
        // Setting this marks the post as seeded, even when the count is 0.
        p.SeededReplies = Math.Clamp((int)Math.Round(raw), 0, 8);
    }

    // Lookup or creation. An existing handle always returns that user — never overwrite
    // one. A roster candidate with the handle comes in as themselves. Otherwise a new
    // user is created; a name or handle that clashes with someone existing gets a
    // distinct one, and the handle asked for is aliased to it.
    internal NpcUser GetOrCreateUser(GameState g, string? handle, string? name, string? bio)
    {
        var existing = FindUser(g, handle);
        if (existing != null) return existing;

        var cand = g.AllCandidates.FirstOrDefault(c => SameHandle(c.Handle, handle));
        if (cand != null)
        {
            var u = new NpcUser { Handle = cand.Handle, Name = cand.Name, Bio = cand.Bio, AvatarSeed = cand.Id,
                                  FollowerCount = _rng.Next(300, 5000) };
            g.Users[u.Id] = u;
            return u;
        }

        var wantedHandle = handle;
        var wantedName = name;
        var handleText = string.IsNullOrWhiteSpace(handle) ? name : handle;
        handle = UniqueHandle(g, handleText);
        var taken = Names.Taken(g);
        var (resolved, introduced) = Names.Distinct(name, bio, handle, taken, g.SpareNames);
        name = resolved;
        var bioClash = Names.HandleClashes(handle, bio, taken);
        if (bioClash) handle = UniqueHandle(g, Names.HandleFor(name));
        // So later mentions of the wanted handle still land here instead of on a stranger.
        var wantedTag = CleanHandle(string.IsNullOrWhiteSpace(wantedHandle) ? wantedName : wantedHandle);
        // The alias is keyed by the cleaned form of the requested handle, or of the name when no
        // handle was given, so FindUser redirects later mentions.
        if (handle != wantedTag && wantedTag.Length > 0) g.HandleAliases[wantedTag] = handle;
        if (!string.Equals(name, wantedName?.Trim(), StringComparison.Ordinal) || handle != wantedTag)
            _log.LogInformation("New user: \"{Wanted}\" @{Asked} clashes with someone existing; created \"{Name}\" @{Handle}",
                wantedName, wantedTag, name, handle);

        var created = new NpcUser { Handle = handle, Name = name, Bio = bio ?? "", RenamePending = introduced,
                                    FollowerCount = (int)Math.Round(Math.Pow(PromoterDailyBase, 1 + _rng.NextDouble() * 3)) };
        g.Users[created.Id] = created;
        // More spare names are queued when one was just used, or when the requested name had to
        // change and fewer than four spare names are left.
        if (introduced || (!string.IsNullOrWhiteSpace(wantedName) &&
            !string.Equals(name, wantedName.Trim(), StringComparison.Ordinal) &&
            g.SpareNames.Count < SpareNamesLow)) QueueSpareNames(g);
        return created;
    }

    // A user whose name the model chose. Without a name, or when the handle is already
    // taken or belongs to a roster candidate, this falls back to GetOrCreateUser;
    // otherwise the name is kept as given under a unique handle.
    internal NpcUser? NamedUser(GameState g, string? handle, string? name, string? bio)
    {
        if (string.IsNullOrWhiteSpace(name) || FindUser(g, handle) != null ||
            g.AllCandidates.Any(c => SameHandle(c.Handle, handle)))
            return GetOrCreateUser(g, handle, name, bio);
        // The name is kept exactly as given, but the handle can still be changed to keep it
        // unique. No alias is recorded.
        var wanted = UniqueHandle(g, string.IsNullOrWhiteSpace(handle) ? name : handle);
        var created = new NpcUser { Handle = wanted, Name = name!.Trim(), Bio = bio ?? "",
                                    FollowerCount = (int)Math.Round(Math.Pow(PromoterDailyBase, 1 + _rng.NextDouble() * 3)) };
        g.Users[created.Id] = created;
        return created;
    }

    internal static NpcUser? FindUser(GameState g, string? handle)
    {
        var h = CleanHandle(handle);
        if (h.Length == 0) return null;
        // The alias is followed one step only.
        if (g.HandleAliases.TryGetValue(h, out var to)) h = to;   // renamed-away old name
        // The handle match is exact and ordinal after cleaning.
        return g.Users.Values.FirstOrDefault(u => u.Handle == h);
    }

    // Empathy scales gains and Resilience softens losses; a non-zero request always
    // moves at least one point.
    internal static int StandingChange(IProgress whose, int delta)
    {
        if (delta == 0) return 0;
        var stats = whose.Stats;
        var moved = (int)Math.Round(delta > 0 ? delta * StatMult(whose, stats.Empathy, 0.15) : delta * ResilienceMult(whose, stats.Resilience));
        // For example, a -1 request that scales down to a rounded 0 still moves the standing by
        // -1.
        return moved != 0 ? moved : Math.Sign(delta);
    }

    // Applies a standing-with-people change directly but notifies nobody. The changed
    // amount can differ from the request after the Empathy/Resilience scaling and clamping.
    private static int MoveStanding(NpcUser u, Player p, int delta)
    {
        if (delta == 0) return 0;
        var before = u.RelationshipWith(p.Id);
        u.SetRelationship(p.Id, before + StandingChange(p, delta));
        // The returned value is what actually changed after SetRelationship, which can be smaller
        // than the request.
        return u.RelationshipWith(p.Id) - before;
    }

    // Moves standing and, when asked, tells the player how far it actually moved.
    private int ChangeRelationship(Player p, NpcUser u, int delta, string reason, bool notify)
    {
        var moved = MoveStanding(u, p, delta);
        // No notice is sent when clamping leaves the standing where it was.
        if (notify && moved != 0)
            p.Notices.Add(new Notice { Kind = NoticeKind.Relationship, UserId = u.Id,
                Text = $"{u.Name} {(moved > 0 ? "warmed to you" : "cooled on you")} ({(moved > 0 ? "+" : "")}{moved})" +
                       (string.IsNullOrWhiteSpace(reason) ? "" : ": " + reason) });
        return moved;
    }

    // Adds a clipped note to a user's memories, keeping the latest 200.
    private static void Remember(NpcUser u, string note, int maxLen = 120)
    {
        note = Prompts.Clip(note.Trim(), maxLen);
        if (note.Length == 0) return;
        u.Memories.Add(note);
        if (u.Memories.Count > MaxMemories) u.Memories.RemoveAt(0);
    }

    // The model habitually calls the player "the player". Saved memories name the player
    // by handle instead, and a note that doesn't mention them at all is prefixed with it.
    private static string AboutPlayer(Player p, string note)
    {
        note = note.Trim();
        // A note that already mentions the player's handle is returned trimmed and otherwise
        // unchanged.
        if (NpcUser.Mentions(note, p.Handle)) return note;
        var obj = Regex.Replace(note, @"\bthe player\b", "@" + p.Handle, RegexOptions.IgnoreCase);
        // When the note contains no "the player" to replace, it is prefixed with the player's
        // handle.
        return obj != note ? obj : "@" + p.Handle + ": " + note;
    }

    // Basic game-state machinery

    // Records every follower count as it stands at the start of the day.
    private static void SnapshotFollowers(GameState g)
    {
        // The snapshot is cleared first, so anyone who is no longer present is left out of it.
        g.FollowersAtDayStart.Clear();
        foreach (var p in g.Players.Values) g.FollowersAtDayStart[p.Id] = p.Followers;
        foreach (var u in g.Users.Values) g.FollowersAtDayStart[u.Id] = u.FollowerCount;
    }

    // Rankings

    // Everyone still in the game, players and users alike, ranked by followers.
    public List<RankEntry> Ranking()
    {
        lock (Sync)
        {
            var g = State;
            if (g == null) return new();
            // Departed players and users are excluded. Sorting is stable, so tied counts keep
            // players ahead of users.
            // Change is today's: the count now against the one the day began with.
            long Change(string id, long now) => now - g.FollowersAtDayStart.GetValueOrDefault(id, now);
            return g.Players.Values.Where(p => !p.Left).Select(p => new RankEntry(p.Id, p.Handle, p.Name, p.AvatarSeed, p.Followers, Change(p.Id, p.Followers), true, false))
                .Concat(g.Users.Values.Where(u => !u.Left).Select(u => new RankEntry(u.Id, u.Handle, u.Name, u.AvatarSeed, u.FollowerCount, Change(u.Id, u.FollowerCount), false, u.IsMain)))
                .OrderByDescending(r => r.Followers).ToList();
        }
    }

    // Buzz Review

    // Everyone a post might be about: each player still in the game and each main character.
    private static List<(string Id, string Handle, string Name)> BuzzSubjects(GameState g) =>
        g.Players.Values.Where(p => !p.Left).Select(p => (p.Id, p.Handle, p.Name))
            .Concat(g.MainCharacters.Select(u => (u.Id, u.Handle, u.Name))).ToList();

    // Posts since the last review that mention a subject by handle or name, or quote one
    // of their posts — their own posts don't count. Oldest first, 40 at a time.
    private static List<Post> UnjudgedBuzz(GameState g)
    {
        var subjects = BuzzSubjects(g);
        // The cut-off comparison is strict, so a post stamped exactly at BuzzReviewedAt is not
        // reviewed again.
        return g.Posts.Where(p => p.CreatedAt > g.BuzzReviewedAt && !p.IsSystem && p.Text.Length > 0)
                      .Where(p => subjects.Any(s => p.AuthorId != s.Id &&
                          (p.Text.Contains("@" + s.Handle, StringComparison.OrdinalIgnoreCase) ||
                           (s.Name.Length >= 3 && p.Text.Contains(s.Name, StringComparison.OrdinalIgnoreCase)) ||
                           (p.QuoteOfId != null && g.Posts.FirstOrDefault(x => x.Id == p.QuoteOfId)?.AuthorId == s.Id))))
                      .OrderBy(p => p.CreatedAt).Take(40).ToList();
    }

    internal long TalkFollowers(IProgress who, long followers, double impact) =>
        Math.Max(impact > 0 ? DampGain((PromoterDailyBase + followers * 0.01 * impact)
                               * StatMult(who, who.Stats.Charisma, 0.05) * Jitter(), followers)
                            : -SafeCount((5 + followers * 0.008 * -impact)
                               * ResilienceMult(who, who.Stats.Resilience) * Jitter()), -followers);

    internal long MilestoneFollowers(GameState g, IProgress who, long followers, bool player) =>
        DampGain(Math.Max(50, followers * 0.15) * StatMult(who, who.Stats.Charisma, 0.05) * Jitter(), followers);

    private static void AddFollowers(Player p, long delta) =>
        p.Followers = Math.Clamp(p.Followers + Math.Clamp(delta, -CountLimit, CountLimit), 0, CountLimit);

    private static long SafeCount(double v) =>
        double.IsFinite(v) ? (long)Math.Clamp(Math.Round(v), -1e15, 1e15) : 0;

    // Large accounts gain more slowly: a gain shrinks as the current count grows and is
    // capped at 8% of it (at least 50). Losses pass through undamped, and any real gain
    // is worth at least one follower.
    internal static long DampGain(double gain, long current)
    {
        // Non-finite input gives zero, and a loss comes back unchanged apart from rounding and the
        // ±1e15 clamp.
        if (!double.IsFinite(gain) || gain <= 0) return SafeCount(gain);
        current = Math.Clamp(current, 0, CountLimit);
        // The damping factor is FollowerSoftCap / (FollowerSoftCap + current), so an account at
        // the soft cap keeps half of a gain before the 8% limit is applied. For example, at 1,000
        // followers the limit is max(50, 80) = 80, and at 100 it is max(50, 8) = 50.
        var damped = SafeCount(Math.Min(gain * FollowerSoftCap / (FollowerSoftCap + current),
                                        Math.Max(50, current * 0.08)));
        // Rounding can turn a small damped gain into zero, so a request of one or more is still
        // worth a follower.
        if (damped < 1 && gain >= 1) damped = 1;
        // A gain never pushes the total past CountLimit, and the result is never negative.
        return Math.Max(0, Math.Min(damped, CountLimit - current));
    }
}
