using System.Security.Cryptography;
using Brinobex.Game.Packs;

namespace Brinobex.Game;

public partial class GameService
{
    // ==================== Save management ====================

    /// <summary>Copies a world into a new multiplayer world the host hosts - its story,
    /// its cast, their avatars, and the exact map already made for it. Nobody arrives until
    /// they have the new world's join code. Null when the world can't be copied.</summary>
    public string? CopyAsMultiplayer(string id)
    {
        if (!ByHost) return null;
        var clone = _saves.Load(id);
        // Only a world that is not already multiplayer can be copied; a missing save or a
        // multiplayer one gives null.
        if (clone is null || clone.Multiplayer) return null;
        var source = clone.Id;
        // Takes the first 12 of the GUID's 32 hex digits in "N" format, so the new id has no
        // dashes and is usable as a folder name.
        clone.Id = Guid.NewGuid().ToString("N")[..12];
        clone.Multiplayer = true;
        clone.JoinCode = NewJoinCode();
        clone.CreatedAt = DateTime.UtcNow;

        var oldAvatars = Path.Combine(DataPaths.Avatars, source);
        if (Directory.Exists(oldAvatars))
        {
            var folder = Path.Combine(DataPaths.Avatars, clone.Id);
            Directory.CreateDirectory(folder);
            // The true flag overwrites any file already in the target folder instead of throwing.
            foreach (var file in Directory.GetFiles(oldAvatars))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            // The keys are copied to a list first because assigning through the indexer while
            // enumerating the live Keys collection throws. Each stored avatar path is moved from
            // the old world's folder to the new one's, matching the files copied above.
            foreach (var key in clone.AvatarImages.Keys.ToList())
                clone.AvatarImages[key] = clone.AvatarImages[key]
                    .Replace("/avatars/" + source + "/", "/avatars/" + clone.Id + "/");
        }
        var oldPics = Path.Combine(DataPaths.Pictures, source);
        if (Directory.Exists(oldPics))
        {
            var folder = Path.Combine(DataPaths.Pictures, clone.Id);
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(oldPics))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        }
        _saves.Save(clone);
        _log.LogInformation("Copied world {Old} as multiplayer world {New}", source, clone.Id);
        return clone.Id;
    }

    public void DeleteSave(string id)
    {
        if (!ByHost) return;
        // The open world is dropped first when it is the one being deleted.
        if (State?.Id == id) { State = null; }
        _saves.Delete(id);
        // Deleting a folder that was never created throws; swallowing it lets the remaining
        // cleanup and Notify still run.
        try { Directory.Delete(Path.Combine(DataPaths.Avatars, id), true); } catch { }
        try { Directory.Delete(Path.Combine(DataPaths.Pictures, id), true); } catch { }
        Notify();
    }

    public void SaveNow() => SaveQuietly();

    /// <summary>Telling the screen something changed - without persisting anything of its own.</summary>
    public void RaiseChanged() => Notify();

    /// <summary>Sets how the current player looks, then saves quietly and tells the screen.</summary>
    public void SetPlayerAppearance(string appearance)
    {
        lock (Sync)
        {
            var nowPlaying = CurrentPlayer;
            if (nowPlaying is not null) nowPlaying.Appearance = appearance.Trim();
        }
        SaveQuietly();
        Notify();
    }

    /// <summary>Opens an existing world on the host's computer only.</summary>
    public bool Load(string id)
    {
        if (!ByHost) return false;
        var s = _saves.Load(id);
        if (s is null) return false;

        // The previous world's friend session, workers and queued work are cleared before State is
        // replaced.
        LeaveFriendsGame();
        DropWorkers();
        ForgetQueuedWorldWork();

        lock (Sync)
        {
            if (Sanitize(s)) _log.LogWarning("Save {Id} had runaway numbers; repaired on load", s.Id);
            State = s;
            // A world served from the dedicated machine is joined open from the start -
            // there is no one at its keyboard to have "left" it.
            if (Server is { } served)
            {
                s.HostId = "";
                s.Spectated = true;
                s.Multiplayer = true;
                s.JoinCode = served.JoinCode;
                // The machine opens the world everyone is in.
                served.CurrentWorldId = s.Id;
                _serverStore?.Save(served);
            }
            Paused = false;
            AutopilotNote = null;
            _autopilotFailures = 0;
            // A world saved after everyone's chance was decided comes back the same way,
            // not decided all over again.
            _pausedForWin = s.Victory.Decided ? s.Id : null;
            // This has to run before the loop below clears Pending, or these character posts could
            // no longer be picked out and would never be settled.
            if (s.CharacterPostsJudged)
                foreach (var p in s.Posts
                    .Where(p => s.Users.ContainsKey(p.AuthorId) && p.Pending).ToList())
                    SettleCharacterPost(s, p, 0, null);
            // A generation that was running when the process stopped is gone with it.
            foreach (var p in s.Posts) p.Pending = false;
            SettleWaitingRepostComments(s);
            // Everything else that was resolving dies with the process that was doing it.
            foreach (var p in s.Players.Values)
            {
                foreach (var thread in p.Dms.Values) thread.Typing = false;
                foreach (var ev in p.Events) ev.Resolving = false;
            }
            // Runs after the pending flags are cleared, so replies are seeded for every post as it
            // now stands.
            foreach (var p in s.Posts) SeedReplies(s, p);
            // Worlds saved before these two fields get them here, once. A save that
            // already has them is left as it is.
            if (s.FollowersAtDayStart.Count == 0) SnapshotFollowers(s);
            // MinValue is the unset default, which marks a save from before this field existed.
            if (s.BuzzReviewedAt == DateTime.MinValue) s.BuzzReviewedAt = DateTime.UtcNow;
            BackfillDays(s);
            MigrateCharacterGoals(s);
            foreach (var run in s.Scenarios) ScenarioEngine.MarkMoves(run);
            EnsureScenarioPlaces(s);
            PlaceEveryone(s);
            PackStartingStats(s);
            OneSeatPerPosition(s);
            // A milestone with no owner goes to whoever completed it and is still here,
            // otherwise to the host.
            foreach (var flag in s.Milestones.Where(m => m.OwnerId is null))
                flag.OwnerId = flag.CompletedBy
                    .FirstOrDefault(s.Players.ContainsKey) ?? s.HostId;
            // The filter guarantees Text is non-null, which is why the null-forgiving operator is
            // used.
            foreach (var p in s.Posts.Where(p => p.Text is not null))
                p.Text = Prompts.CleanGenerated(p.Text!);
            // Only what was written back to the players is cleaned; their own words keep their
            // text.
            foreach (var m in s.Players.Values.SelectMany(p => p.Dms.Values)
                .SelectMany(t => t.Messages).Where(m => !m.FromPlayer))
                m.Text = Prompts.CleanGenerated(m.Text);
        }
        Notify();

        // Anyone who left in the middle of answering the morning's invitations is
        // asked again now.
        foreach (var player in s.Players.Values)
        {
            var plan = player.Plan;
            if (plan is null || plan.InvitesAnswered) continue;
            // The id and plan are copied to locals so each queued job uses this player's values,
            // not whatever the loop variable holds later.
            var pid = player.Id;
            EnqueueFor(pid, "Invitations are being answered",
                async () => await InviteResponsesAsync(pid, plan),
                ex => _log.LogWarning(ex, "Lost the invitation answers"));
        }
        // Characters' plans still waiting on answers are picked up again too.
        foreach (var cp in s.CharacterPlans.Where(cp => !cp.InvitesAnswered).ToList())
            Enqueue("Invitations are being answered",
                async () => await CharacterInviteResponsesAsync(cp),
                ex => { _log.LogWarning(ex, "Lost the Tonight plan"); ResumeNight(s); });
        // The lock is taken again because the enqueuing above ran outside it.
        lock (Sync)
        {
            // With someone in the game, every action chosen and no event pending, the
            // night starts; otherwise it carries on from wherever it was.
            if (s.Players.Count > 0
                && s.Players.Values.All(p => p.ActionsToday >= s.ActionsPerDay)
                && !AnyEventPending(s))
                StartNight(false);
            else
                ResumeNight(s);   // pick up from wherever the night was reached
        }
        EnsureCandidates();
        EnsureMilestone();
        return true;
    }

    // ==================== World creation ====================

    public Task<GameState> GenerateWorldAsync(WorldSetup setup, IProgress<string> progress, CancellationToken ct)
    {
        if (!ByHost) throw new InvalidOperationException(OnlyHostMakesWorlds);
        return GenerateWorldAsync(setup, progress, ct, null);
    }

    private async Task<GameState> GenerateWorldAsync(WorldSetup setup, IProgress<string> progress,
        CancellationToken ct, SettingPack? given)
    {
        var g = new GameState
        {
            ActionsPerDay = Math.Clamp(setup.ActionsPerDay, 3, MaxOpenPromises),
            Multiplayer = setup.Multiplayer,
            Victory = RulesFor(setup),
            Avatars = new AvatarRules
            {
                Style = AvatarLook.Styles.Any(s => s.Key == setup.AvatarStyle) || setup.AvatarStyle == "custom"
                    ? setup.AvatarStyle
                    : "photo",
                CustomStyle = Prompts.Clip((setup.CustomAvatarStyle ?? "").Trim(), MaxJournal),
                // Abstract avatars only when the setup asks for them.
                AllowAbstract = setup.AbstractAvatars,
            },
        };
        if (g.Multiplayer) g.JoinCode = NewJoinCode();
        g.Spectated = setup.Spectate;
        g.NoCircles = setup.NoCircles;
        // NoCircles overrides the other circle options, so full, story and loyalty circles can
        // never be on alongside it.
        g.FullCircles = setup.FullCircles && !setup.NoCircles;
        g.StoryCircles = setup.StoryCircles && !setup.NoCircles;
        g.StartDate = setup.StartDate;
        g.StoryDates = setup.StoryDates;
        g.AskToJoin = setup.AskToJoin;
        g.CircleLoyalty = setup.CircleLoyalty && !setup.NoCircles;
        g.Schemes = setup.Schemes;
        g.SchemesDriveOut = setup.SchemesDriveOut;
        g.HelpNeedsPosition = setup.HelpNeedsPosition;
        g.ScoutRecruits = setup.ScoutRecruits;
        // Waiting for everyone and being public only apply to multiplayer worlds.
        g.WaitForAll = setup.Multiplayer && setup.WaitForAll;
        g.Public = setup.Multiplayer && setup.Public;
        g.WaitForCharacters = setup.WaitForCharacters;
        g.Rumours = setup.Rumours;
        g.OtherWebsites = setup.OtherWebsites;
        g.EvidenceJudging = setup.EvidenceJudging;
        g.RivalFocus = setup.RivalFocus;
        g.NightPushback = setup.NightPushback;
        g.TrackProperties = setup.TrackProperties;
        g.GoalTalk = GoalTalkFor(setup);
        g.GoalTalkDaily = setup.GoalTalkDaily;
        g.AskForHelp = setup.AskForHelp;
        g.ReadProgress = setup.ReadProgress;
        g.CharacterPostsJudged = setup.CharacterPostsJudged;
        g.NightRolls = setup.NightRolls;
        g.CallsToAction = setup.CallsToAction;
        g.InfluenceSways = setup.InfluenceSways;
        g.ResilienceCushions = setup.ResilienceCushions;
        g.DistantWitnessesSeeWho = setup.DistantWitnessesSeeWho;
        g.MovesElsewhere = setup.MovesElsewhere;
        g.SideCharactersMove = setup.SideCharactersMove;
        g.Scenarios = ScenariosFor(setup);
        g.ScenesWait = setup.ScenesWait;

        var me = new Player();
        // When spectating, the host is not a player and HostId stays unset. The player object is
        // still filled in, and it gets the welcome notice below.
        if (!g.Spectated)
        {
            g.Players[me.Id] = me;
            g.HostId = me.Id;
        }
        me.Name = string.IsNullOrWhiteSpace(setup.PlayerName) ? "Newcomer" : setup.PlayerName.Trim();
        me.Handle = CleanHandle(string.IsNullOrWhiteSpace(setup.PlayerHandle) ? me.Name : setup.PlayerHandle);
        // The cleaned handle is written back into the setup, so the caller sees the handle
        // actually used.
        setup.PlayerHandle = me.Handle;
        me.Bio = setup.PlayerBio?.Trim() ?? "";
        me.Appearance = setup.PlayerAppearance?.Trim() ?? "";

        // A pack is the whole story. It replaces the LLM calls below it: the
        // world, the characters, and the posts already on screen.
        var pack = given ?? (setup.PackId is { Length: > 0 } id ? PackStore.Load(id) : null);
        WorldGenResult? world = null;
        // When a pack is given but PackWorld returns null, the world still comes from the language
        // model below, while the pack's cast and posts are used after that.
        var worldFromPack = pack is not null && PackWorld(pack, setup) is { } grounded
            ? (Action<GameState>)(s => s.World = grounded) : null;
        if (worldFromPack is not null)
        {
            worldFromPack(g);
        }
        else
        {
            progress.Report("Dreaming up the world and its main characters...");
            world = await _llm.ChatJsonAsync<WorldGenResult>(
                "You are a creative game designer. Respond with ONLY a single JSON object matching " +
                "the requested shape. No markdown, no commentary. Handles are short, lowercase, no " +
                "spaces, no @ symbol.",
                Prompts.WorldGen(setup), ct);
            g.World = new World
            {
                Name = Fallback(world.WorldName, "Somewhere"),
                Theme = setup.Theme,
                Setting = world.Setting,
                Tone = world.Tone,
                Situation = world.Situation,
                Trending = CleanTags(world.Trending),
            };
            WorldGenCalendarDates(g, world.CalendarDates);
        }

        if (pack is not null)
        {
            g.Pack = StartPack(g, pack);
            // A spectating host never takes a pack character; an empty or unmatched PlayAs leaves
            // the host as their own player.
            var playAs = g.Spectated
                ? null
                : string.IsNullOrEmpty(setup.PlayAs) ? null
                : pack.MainCharacters.Concat(pack.SideCharacters)
                    .FirstOrDefault(c => c.Handle == setup.PlayAs);
            if (playAs is not null)
            {
                HostPlaysAs(g, me, playAs);
                // HostPlaysAs may change the handle, so the setup is updated again.
                setup.PlayerHandle = me.Handle;
            }
            // The character the host plays is left out of both reserved lists so it is never held
            // back a second time.
            g.Pack.Reserved = pack.MainCharacters
                .Where(c => c.Reserved && c.Handle != playAs?.Handle).ToList();
            g.Pack.ReservedSide = pack.SideCharacters
                .Where(c => c.Reserved && c.Handle != playAs?.Handle).ToList();
            g.Pack.Circle = pack.MainCharacters
                .Where(c => !c.Reserved && (c.StartsInCircle || c.Group.Length > 0)).ToList();
            g.Pack.Arrivals = pack.MainCharacters.Where(c => c.ArrivesDay > 0).ToList();
            g.Pack.SideArrivals = pack.SideCharacters.Where(c => c.ArrivesDay > 0).ToList();
            // The character the host plays is the host, so it is neither a side character nor a
            // candidate as well.
            foreach (var side in pack.SideCharacters.Where(c => c.ArrivesDay == 0 && c.Handle != playAs?.Handle))
                PackSideCharacter(g, side);

            var opening = pack.MainCharacters.Where(c => c.ArrivesDay == 0 && c.Handle != playAs?.Handle).ToList();
            // The first StartingCast opening characters become candidates and the rest wait in
            // MainQueue in pack order.
            foreach (var c in opening.Take(StartingCast)) PackCandidate(g, c);
            g.Pack.MainQueue = [.. opening.Skip(StartingCast)];
        }

        g.Map = await DrawMapAsync(g, setup, pack, progress, ct);
        EnsureScenarioPlaces(g);

        var taken = Names.Taken(g);
        void Accept(IEnumerable<GenCharacter> characters)
        {
            foreach (var c in characters)
            {
                // Handles are normalised to trimmed lowercase without a leading @. Entries that
                // end up empty, match an existing user, or repeat a candidate are skipped
                // silently.
                var handle = c.Handle.Trim().ToLowerInvariant().TrimStart('@');
                var name = c.Name.Trim();
                if (handle.Length == 0 || name.Length == 0 || FindUser(g, handle) is not null
                    || g.Candidates.Any(x => x.Handle == handle)) continue;
                g.Candidates.Add(new CharacterCandidate
                {
                    Handle = handle, Name = name, Bio = c.Bio.Trim(), Personality = c.Personality.Trim(),
                    Storyline = c.Storyline.Trim(), Appearance = c.Appearance.Trim()
                });
                taken.Add(name);
            }
        }
        Accept(world?.Characters ?? []);

        // At most two extra requests. An empty reply stops early, and fewer than StartingCast
        // candidates may remain.
        for (int attempt = 0; attempt < 2 && g.Candidates.Count < StartingCast; attempt++)
        {
            progress.Report("Inventing more people to meet...");
            var more = await _llm.ChatJsonAsync<NewcomersResult>(
                Prompts.SystemNarrator(g.World), Prompts.Newcomers(g, null, StartingCast - g.Candidates.Count), ct);
            if (more.Characters.Count == 0) break;
            Accept(more.Characters);
        }

        var feed = new List<GenPost>();
        if (pack?.Posts is { Count: > 0 })
        {
            // Posts by characters who arrive later or are held back wait for them.
            var later = g.Pack.Arrivals.Concat(g.Pack.SideArrivals).Concat(g.Pack.Reserved)
                .Concat(g.Pack.ReservedSide).Select(c => c.Handle).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var pp in pack.Posts.Where(p => MatchesSite(p.Site, setup) && !later.Contains(p.Handle)))
            {
                var handle = PackHandle(g, pp.Handle);
                var known = FindUser(g, handle);
                var (h, n, bio) = known is not null ? (known.Handle, known.Name, known.Bio)
                    : g.Candidates.FirstOrDefault(c => c.Handle == handle) is { } cc ? (cc.Handle, cc.Name, cc.Bio)
                    : (handle, handle, "");
                feed.Add(new GenPost { Handle = h, Name = n, Bio = bio, Text = pp.Text });
            }
        }
        else
        {
            progress.Report("Populating the timeline with locals...");
            var handlesInUse = g.Candidates.Select(c => c.Handle).Concat(g.Users.Values.Select(u => u.Handle));
            var takenNames = g.Candidates.Select(c => c.Name)
                .Concat(g.Users.Values.Select(u => u.Name)).Concat(g.Players.Values.Select(p => p.Name));
            var pop = await _llm.ChatJsonAsync<PopulationResult>(
                Prompts.SystemNarrator(g.World), Prompts.Population(g.World, handlesInUse, takenNames), ct);
            var names = Names.Taken(g);
            foreach (var u in pop.Users) names.Add(u.Name);
            Names.AddSpare(g.SpareNames, pop.SpareNames, names);
            foreach (var u in pop.Users) GetOrCreateUser(g, u.Handle, u.Name, u.Bio);
            feed = pop.Posts;
        }

        // Posts are spaced 7 minutes apart and the first sits 7 minutes after this start. With 10
        // posts it starts 70 minutes back, and they land from 63 minutes ago up to now. Blank
        // posts are skipped but still counted here, so the last post can fall short of now.
        var t = DateTime.UtcNow.AddMinutes(-feed.Count * 7);
        foreach (var gp in feed.Where(p => !string.IsNullOrWhiteSpace(p.Text)))
        {
            var user = GetOrCreateUser(g, gp.Handle, gp.Name, gp.Bio);
            t = t.AddMinutes(7);
            var post = new Post
            {
                AuthorId = user.Id, Text = gp.Text.Trim(), Day = 1, CreatedAt = t,
                Likes = _rng.Next(0, 60), Retweets = _rng.Next(0, StartingCast),
            };
            g.Posts.Add(post);
            SeedReplies(g, post);
        }

        if (g.Pack is not null) PackMorning(g);

        me.Notices.Add(new Notice
        {
            Day = CurrentDay, Kind = NoticeKind.System,
            Text = $"Welcome to {g.World.Name}! Make your first post.",
        });
        return g;
    }

    /// <summary>Whether a pack's opening post may go on this world's timeline: one that shares a web
    /// address only where other websites can be reached.</summary>
    private static bool MatchesSite(string? site, WorldSetup setup) => site is null || setup.OtherWebsites;

    /// <summary>Starts a generated world on the host's computer: the picked characters join,
    /// the pack's circles, leaders, scenarios and relationships are laid out, and it's saved.</summary>
    public void StartGame(GameState draft, string? candidateId, IReadOnlyCollection<string>? worldsOwn = null)
    {
        // A dedicated machine never starts a world from here.
        if (!ByHost || Dedicated) return;
        lock (Sync)
        {
            // False means this draft is already the running world, so nothing below is repeated.
            if (!EnterWorld(draft)) return;
            foreach (var id in WorldsOwnPicks(draft, worldsOwn ?? Array.Empty<string>(), candidateId))
            {
                var pick = draft.Candidates.FirstOrDefault(c => c.Id == id);
                if (pick is not null) AddFreeMainCharacter(draft, pick);
            }
        }
        // The chosen candidate is added after the first lock is released, and only if it is still
        // among the draft's candidates. It joins the draft's host: the caller may have been acting
        // as the player of the world open before this one.
        if (candidateId is not null && draft.Candidates.Any(c => c.Id == candidateId))
            AddMainCharacter(candidateId, true, LocalPlayer(draft), true);
        lock (Sync)
        {
            // ToList snapshots the players because laying out circles may change the collection.
            foreach (var player in draft.Players.Values.ToList()) PackStartingCircle(draft, player);
            PackGroupLeaders(draft);
            StartScenarios(draft);
            PackRelationships(draft);
            EnsureScenarioPlaces(draft);
            PlaceEveryone(draft);
            PackStartingStats(draft);
            SnapshotFollowers(draft);
        }
        EnsureMilestone();
        SaveQuietly();
        Notify();
    }

    /// <summary>Closes the open world. A dedicated machine keeps its world open.</summary>
    public void Close()
    {
        if (!ByHost) return;
        if (Dedicated) return;
        State = null;
        Paused = false;
        AutopilotNote = null;
        DropWorkers();
        ForgetQueuedWorldWork();
        Notify();
    }

    /// <summary>Opens a multiplayer world as a lobby, where players gather before it starts.</summary>
    public void OpenLobby(GameState draft)
    {
        if (!ByHost || Dedicated) return;
        lock (Sync)
        {
            // Single-player drafts never become lobbies, and State is left unchanged.
            if (!draft.Multiplayer) return;
            draft.Lobby = true;
            // The host counts as ready from the start; a spectated world has no HostId and adds no
            // one.
            if (draft.HostId.Length > 0) draft.LobbyReady.Add(draft.HostId);
            State = draft;
            Paused = false;
            AutopilotNote = null;
            _autopilotFailures = 0;
        }
        LeaveFriendsGame();
        DropWorkers();
        ForgetQueuedWorldWork();
        Notify();
    }

    /// <summary>Makes the world the current one. Leaving a lobby, anyone who wasn't ready
    /// (other than the host) waits among the arriving. False when it's already running.</summary>
    private bool EnterWorld(GameState draft)
    {
        // The same instance means the host is leaving this world's own lobby. Any other draft
        // simply replaces the current world.
        if (ReferenceEquals(State, draft))
        {
            // A running world that is not a lobby is left as it is.
            if (!draft.Lobby) return false;
            draft.Lobby = false;
            foreach (var notReady in draft.Players.Values
                .Where(p => !draft.LobbyReady.Contains(p.Id) && p.Id != draft.HostId).ToList())
            {
                draft.Players.Remove(notReady.Id);
                draft.Arriving.Add(notReady);
            }
            foreach (var player in draft.Players.Values) Touch(player.Id);
            SpareNamesForStandIns(draft);
            return true;
        }
        State = draft;
        draft.Lobby = false;
        Paused = false;
        AutopilotNote = null;
        _autopilotFailures = 0;
        LeaveFriendsGame();
        DropWorkers();
        ForgetQueuedWorldWork();
        SpareNamesForStandIns(draft);
        return true;
    }

    /// <summary>Eight characters, without the ones easily mistaken for each other.</summary>
    private static string NewJoinCode()
    {
        // 32 symbols, leaving out I, O, 0 and 1. Eight picks give 32^8, about 1.1 trillion codes,
        // each drawn uniformly by a cryptographic generator.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return string.Concat(Enumerable.Range(0, 8)
            .Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]));
    }
}
