using Brinobex.Game.Dedicated;
using Brinobex.Game.Packs;

namespace Brinobex.Game;

/// <summary>
/// One web player's view of a shared game — their own character, feed and inbox on top of the host's
/// <see cref="GameService"/> engine.
/// </summary>
public class PlayerGame
{
    /// <summary>
    /// This message is returned, or thrown, by every action that needs MayAct, so all refusals read
    /// the same way.
    /// </summary>
    private const string Lacks = "Share your AI with this game to play: keep Brinobex running on your PC or phone, connected to this game.";

    private readonly GameService _game;
    private readonly PlayerSession _session;
    /// <summary>
    /// This becomes true the first time Lending reports Sharing, and it is never reset. It lets the
    /// page tell a browser that never shared (ShowSharePage) apart from one whose sharing dropped
    /// (LendDropped).
    /// </summary>
    private bool _sawSharing;

    public PlayerGame(GameService game, PlayerSession session)
    {
        _game = game; _session = session;
    }

    public GameService Engine => _game;

    /// <summary>
    /// This browser's player id — its real character's, or the host's in a host-only (spectator) game. Null
    /// before they've finished joining.
    /// </summary>
    public string? PlayerId
    {
        // A player token takes priority over host status. A host who also joined as a character
        // gets that character's id, and only a host with no character falls back to HostId.
        get
        {
            GameState? s = _game.State;
            if (s is null) { return null; }
            Player? me = _game.PlayerByToken(_session.Token);
            if (me is not null) { return me.Id; }
            // A host with no character still gets HostId, which is what lets a spectator act
            // through the engine.
            return _session.IsHost ? s.HostId : null;
        }
    }

    /// <summary>
    /// This is true with no world loaded, or when this browser reads as the world's host. A
    /// host-flagged session playing as a different character is not the host of that world.
    /// </summary>
    public bool IsHost => _session.IsHost && (_game.State is not { } s || PlayerId == s.HostId);

    // ---- the waiting room (see Arriving below) --------------------------------------------------------------

    /// <summary>The pending character while they wait to be let in.</summary>
    public Player? Arriving => _game.ArrivingByToken(_session.Token);

    /// <summary>The world they're arriving in. Null when not waiting.</summary>
    public GameState? ArrivingWorld => Arriving is not null ? _game.State : null;

    /// <summary>Finishes joining — the engine's answer, or a note to share their AI when they may not act.</summary>
    public string FinishJoin(string playAs, string name, string handle, string bio, string appearance)
        => MayAct ? _game.FinishJoin(_session.Token, playAs, name, handle, bio, appearance) : Lacks;

    // ---- riders (a spectating host looking through one existing character) ------------------------------------

    /// <summary>Whether this world is a multiplayer one.</summary>
    public bool IsMultiplayer => _game.State?.Multiplayer ?? false;

    /// <summary>The session's home for a guest. Null for the host.</summary>
    public string? GuestHome => IsHost ? null : _session.Home;

    /// <summary>The session's home for the host of a dedicated server. Null otherwise.</summary>
    public string? OperatorHome => IsHost && _game.Dedicated ? _session.Home : null;

    /// <summary>null until they've finished joining.</summary>
    public GameState? State => PlayerId is null ? null : _game.State;
    public Player? CurrentPlayer
    {
        get
        {
            string? id = PlayerId;
            // This looks up by PlayerId, so a spectating host gets HostId here, which may match no
            // player and give null.
            return id is null ? null : _game.State?.PlayerById(id);
        }
    }

    /// <summary>The id of the character a spectating host is riding (by handle) — a player, or a main or departed
    /// character. Null when not riding.</summary>
    public string? RideId
    {
        get
        {
            string? ride = _session.Ride;
            // Riding only applies while spectating. A leftover Ride value in the session is
            // ignored once the host has a live character.
            if (string.IsNullOrEmpty(ride) || !Spectating || _game.State is not { } s) { return null; }
            string clean = GameService.CleanHandle(ride);
            // Players are matched first, then NPCs. An NPC only matches when it is a main
            // character or has left. Any other NPC handle gives null, which means no riding.
            return s.Players.Values.FirstOrDefault(p => p.Handle == clean)?.Id
                ?? s.Users.Values.FirstOrDefault(u => u.Handle == clean && (u.IsMain || u.Left))?.Id;
        }
    }

    public bool Riding => RideId is not null;

    public Player? RidePlayer
    {
        get
        {
            string? id = RideId;
            return id is null ? null : _game.State?.PlayerById(id);
        }
    }

    /// <summary>The ridden character when it isn't a player.</summary>
    public NpcUser? RideUser
    {
        get
        {
            string? id = RideId;
            // This returns null when the ridden id belongs to a player. RideUser and RidePlayer
            // are never both set, and the DM and group methods use that to pick their branch.
            if (id is null || _game.State is not { } s || s.PlayerById(id) is not null) { return null; }
            return s.Users.GetValueOrDefault(id);
        }
    }

    /// <summary>Whose eyes the pages read through: the ridden character, "" for a spectator, else the player.</summary>
    public string? ViewId => RideId ?? (Spectating ? "" : PlayerId);

    public Player? ViewPlayer
    {
        get
        {
            string? id = ViewId;
            // ViewId of "" (a spectator) finds no player and gives null, the same as not having
            // joined.
            return id is null ? null : _game.State?.PlayerById(id);
        }
    }

    /// <summary>The ridden character dressed as a player, with its own direct messages.</summary>
    public Player? RideView
    {
        get
        {
            NpcUser? u = RideUser;
            // A new throwaway Player is built on every read. Any change to it, including to its
            // Dms, is not written back to the NPC.
            return u is null ? null : new Player
            {
                Id = u.Id, Handle = u.Handle, Name = u.Name, Bio = u.Bio, AvatarSeed = u.AvatarSeed, Left = u.Left,
                Dms = _game.CharacterThreads(u.Id),
            };
        }
    }

    /// <summary>
    /// Every engine call runs inside this scope, which makes the engine act as this browser's
    /// player; the scope is disposed when the call returns. PlayerId can be null before joining,
    /// and the engine then acts as nobody.
    /// </summary>
    private GameService.ActingScope Act() => _game.ActAs(PlayerId, IsHost);
    /// <summary>
    /// Do is for changes: it marks the player as active before acting, so the engine's away checks
    /// count this as activity. Reads use Act or See, which leave the activity mark alone.
    /// </summary>
    private GameService.ActingScope Do()
    {
        Touch();
        return Act();
    }
    /// <summary>
    /// See acts as whoever the pages read through (ViewId). That is the ridden character, "" for a
    /// spectator, or the player. It is for reads only; changes go through Do, which acts as the
    /// real PlayerId.
    /// </summary>
    private GameService.ActingScope See() => _game.ActAs(ViewId, IsHost);

    public event Action? Changed
    {
        add => _game.Changed += value;
        remove => _game.Changed -= value;
    }

    // ---- the title music ---------------------------------------------------------------------------------------

    /// <summary>The pack whose music the title page plays, with the world's theme — null when none is shown.</summary>
    public (PackProgress Pack, string? OwnMusic)? TitlePack { get; private set; }

    /// <summary>Tells the surface the title's music has changed.</summary>
    public event Action? TitlePackChanged;

    /// <summary>Shows a setting pack's music on the title page (a custom pack brings its own tracks); null clears it.</summary>
    public void ShowTitlePack(SettingPack? p)
    {
        // If the same pack and music mode are already shown, this returns early without raising
        // TitlePackChanged, so a repeated call doesn't restart the title music. Passing null while
        // nothing is shown also returns here, because null equals null.
        if (p?.Id == TitlePack?.Pack.Id && p?.Music == TitlePack?.Pack.Music) { return; }
        if (p is not { } s)
        {
            TitlePack = null;
        }
        else
        {
            (List<PackTrack> tracks, List<PackTrack> reserved) = s.Music == "custom"
                ? PackStore.MusicOf(s)
                : (new List<PackTrack>(), new List<PackTrack>());
            // Only a "custom" music pack loads its own tracks. For other packs both lists stay
            // empty and the title track lookup gets an empty list.
            TitlePack = (new PackProgress
            {
                Id = s.Id, Name = s.Name, Music = s.Music,
                MusicTracks = tracks, ReservedTracks = reserved,
                TitleMusic = PackStore.TitleTrack(s.TitleMusic, tracks.Concat(reserved).ToList())?.File ?? "",
            }, s.World.Theme);
        }
        // This is raised on every real change, clearing included, so the surface can stop or swap
        // the music.
        TitlePackChanged?.Invoke();
    }

    /// <summary>What the engine is doing in the background.</summary>
    public IReadOnlyList<string> ActiveJobs => _game.ActiveJobs;

    public bool Busy => _game.Busy;

    public string? LastError => _game.LastError;
    public void ClearError() => _game.ClearError();

    /// <summary>The one line everything's waiting on right now — shown while the world is moving.</summary>
    public string IdleActivity => _game.IdleActivity;

    // ---- reading (the shared feed) ---------------------------------------------------------------------------

    public List<Post> Timeline(int max = 200) => _game.Timeline(max);
    /// <summary>
    /// The feed-reading methods here either take no scope or use See. Only GoTo changes state, and
    /// it is the one that checks MayAct and uses Do.
    /// </summary>
    public List<Post> Nearby(int max = 200) { using var s = See(); return _game.Nearby(max); }
    public GameService.WhereView Whereabouts() { using var s = See(); return _game.MyWhereabouts(); }
    /// <summary>Moves made elsewhere, as seen by the viewed character.</summary>
    public List<GameService.ElsewhereMove> MovesElsewhere() { using var s = See(); return _game.MovesElsewhereFor(ViewId); }
    public bool CanEnter(Place place) { using var s = See(); return _game.CanEnterFor(ViewId, place); }
    /// <summary>
    /// The MayAct check comes before Do. A browser that isn't sharing its AI is neither marked
    /// active nor allowed to move.
    /// </summary>
    public string GoTo(string placeId) { if (!MayAct) { return Lacks; } using var s = Do(); return _game.GoTo(placeId); }

    public Place? PlaceById(string id) => _game.State?.Map?.Place(id);

    public List<(DayEvent Scene, bool Mine)> SeenScenes(int? day = null) { using var s = See(); return _game.SeenScenes(day); }

    public List<(Post Post, int Depth)> ThreadOf(string rootId) => _game.ThreadOf(rootId);
    public int ReplyCount(string postId) => _game.ReplyCount(postId);
    public List<Post> PostsWithTag(string tag) => _game.PostsWithTag(tag);

    /// <summary>A tag whose posts are loading or still short — ask again for more.</summary>
    public bool IsLoadingTag(string tag) => _game.IsLoadingTag(tag);
    /// <summary>
    /// The trailing false passed to the engine is fixed for every web caller; this wrapper doesn't
    /// let the page change it.
    /// </summary>
    public Task EnsureTagPostsAsync(string tag, bool force = false) => _game.EnsureTagPostsAsync(tag, force, false);
    public bool IsLoadingReplies(string postId) => _game.IsLoadingReplies(postId);
    public Task EnsureRepliesAsync(string postId) => _game.EnsureRepliesAsync(postId, false);
    public List<Post> PostsBy(string authorId) => _game.PostsBy(authorId);

    /// <summary>One post by id - to link to it.</summary>
    public Post? GetPost(string id) => _game.GetPost(id);
    public NpcUser? GetUser(string id) => _game.GetUser(id);
    public NpcUser? FindByHandle(string handle) => _game.FindByHandle(handle);

    public bool RefillingCandidates => _game.RefillingCandidates;

    public void EnsureCandidates() => _game.EnsureCandidates();

    /// <summary>Posts are being written for this person's page right now — ask again for more.</summary>
    public bool IsPromoting(string userId) => _game.IsPromoting(userId);
    public List<Player> WaitingFor() => _game.WaitingFor();
    public List<GameService.RankEntry> Ranking() => _game.Ranking();

    /// <summary>The note on why a trend is trending — for a character, a tag, or the whole feed.</summary>
    public string? TrendWhyFor(string? userId = null, string? tag = null) => _game.TrendWhyFor(userId, tag);
    public bool ExplainingTrends => _game.ExplainingTrends;
    public Task EnsureTrendNotesAsync() => _game.EnsureTrendNotesAsync();

    /// <summary>Whether the game has other websites to visit.</summary>
    public bool OtherWebsitesOn => State is not null && _game.OtherWebsitesOn;

    /// <summary>A saved web page by its address, or null if none is kept under it.</summary>
    public WebPage? WebPageAt(string address) => State is not null ? _game.WebPageAt(address) : null;

    /// <summary>A web page by its <paramref name="address"/>, fetched if needed. Null before they've joined.</summary>
    public Task<WebPage?> EnsureWebPageAsync(string address)
        => State is null ? Task.FromResult<WebPage?>(null) : _game.EnsureWebPageAsync(address, true);
    public List<Milestone> CompletedMilestones() => _game.CompletedMilestones();
    public List<GameService.Standing> Standings() => _game.Standings();

    /// <summary>This player's character reached the victory condition and it hasn't been announced yet.</summary>
    public bool VictoryUnannounced { get { using var s = Act(); return PlayerId is not null && _game.VictoryUnannounced; } }

    public void AcknowledgeVictory() { using var s = Do(); _game.AcknowledgeVictory(); }

    // ---- direct messages ---------------------------------------------------------------------------------------

    public List<DirectMessage> DmMessages(string userId)
    {
        // When riding an NPC, the DMs come straight from that character's threads, with no acting
        // scope. An unknown userId gives a new empty list instead of null.
        NpcUser? rode = RideUser;
        if (rode is not null)
        {
            return _game.CharacterThreads(rode.Id).TryGetValue(userId, out DmThread? t) ? t.Messages : new List<DirectMessage>();
        }
        using var s = See();
        return _game.DmMessages(userId);
    }

    public List<DmThread> DmThreads()
    {
        NpcUser? rode = RideUser;
        if (rode is not null)
        {
            // Threads are sorted newest first by their last message. An empty thread counts as
            // DateTime.MinValue, so it sorts last.
            return _game.CharacterThreads(rode.Id).Values.OrderByDescending(t => t.Messages.LastOrDefault()?.At ?? DateTime.MinValue).ToList();
        }
        using var s = See();
        return _game.DmThreads();
    }

    public List<Notice> Notices() { using var s = See(); return _game.Notices(); }
    public int UnreadNotices { get { using var s = See(); return _game.UnreadNotices; } }
    public int UnreadDms { get { using var s = See(); return _game.UnreadDms; } }
    public void MarkNoticesRead() { using var s = Do(); _game.MarkNoticesRead(); }
    public void MarkDmRead(string userId) { using var s = Do(); _game.MarkDmRead(userId); }

    /// <summary>Whether this player may act right now.</summary>
    public bool CanAct
    {
        get
        {
            // MayAct is checked first, so the engine's CanAct is never asked, and no scope is
            // opened, when this browser isn't sharing its AI.
            if (!MayAct) { return false; }
            using var s = Act();
            return PlayerId is not null && _game.CanAct;
        }
    }

    /// <summary>Leaves a line in the lobby.</summary>
    public void LobbySay(string text) { if (MayAct) { using var s = Do(); _game.LobbySay(text, IsHost); } }

    /// <summary>Picks a character, or makes a new one (optional name / handle / bio / look).</summary>
    public string LobbyChoose(string packHandle, string name = "", string handle = "", string bio = "", string appearance = "")
    {
        if (!MayAct) { return Lacks; }
        using var s = Do();
        return _game.LobbyChoose(packHandle, name, handle, bio, appearance);
    }

    /// <summary>Whether they've said they're ready in the lobby.</summary>
    public bool LobbyReady => PlayerId is { } me && _game.State?.LobbyReady.Contains(me) == true;

    /// <summary>The characters a player could join as.</summary>
    public List<GameService.PlayableCharacter> PlayableCharacters() => _game.PlayableCharacters();
    public string? Post(string text, string? replyToId = null, PictureDraft? picture = null, CallKind? callKind = null, string? callTarget = null)
    {
        if (!MayAct) { return null; }
        using var s = Do();
        return _game.Post(text, replyToId, picture, callKind, callTarget);
    }

    public void ToggleLike(string postId) { if (MayAct) { using var s = Do(); _game.ToggleLike(postId); } }
    public void ToggleRetweet(string postId, string? comment = null) { if (MayAct) { using var s = Do(); _game.ToggleRetweet(postId, comment); } }

    /// <summary>Whether this player may repost <paramref name="p"/> (see <see cref="GameService.CanRepost"/>).</summary>
    public bool CanRepost(Post p)
    {
        if (!MayAct) { return false; }
        using var s = Act();
        // The engine's Sync lock is held around this check, so the state can't change between the
        // PlayerId check and CanRepost.
        lock (_game.Sync) { return PlayerId is not null && _game.CanRepost(p); }
    }

    public void SendDm(string userId, string text, PictureDraft? picture = null) { if (MayAct) { using var s = Do(); _game.SendDm(userId, text, picture); } }
    public bool PicturesOn => _game.PicturesOn;

    /// <summary>What <see cref="GameService.CanPaint"/> says right now.</summary>
    public bool CanPaintPictures => _game.CanPaint();
    /// <summary>Whether a chat with <paramref name="otherId"/> is one between players — see <see cref="GameService.IsPlayerChat"/>.</summary>
    public bool IsPlayerChat(string otherId) { using var s = See(); return _game.IsPlayerChat(otherId); }

    /// <summary>The player behind a handle, if any.</summary>
    public Player? FindPlayerByHandle(string handle) { using var s = Act(); return _game.FindPlayerByHandle(handle); }

    /// <summary>Whether this player may message other players — not once their character has left.</summary>
    public bool CanMessagePlayers => PlayerId is not null && MayAct && CurrentPlayer is not { Left: true };

    // ---- stats and the My character page --------------------------------------------------------------------

    /// <summary>Spends a free point on this character (the engine fills in whose).</summary>
    public bool SpendStat(StatKind k) { if (!MayAct) { return false; } using var s = Do(); return _game.SpendStat(k); }

    // ---- main characters ---------------------------------------------------------------------------------------

    public int UsedCharacterSlots { get { using var s = Act(); return _game.UsedCharacterSlots; } }
    public bool CanAddCharacter { get { using var s = Act(); return _game.CanAddCharacter; } }

    /// <summary>Makes a candidate a main character of this player (the engine fills in whose). Returns them, or
    /// <c>null</c> when it couldn't.</summary>
    public NpcUser? AddMainCharacter(string candidateId)
    {
        if (!MayAct) { return null; }
        using var s = Do();
        // The extra arguments are fixed here, so web callers always add a main character the same
        // way.
        return _game.AddMainCharacter(candidateId, false, null, true);
    }

    /// <summary>The newest milestone they haven't been told about yet.</summary>
    public Milestone? UnannouncedMilestone { get { using var s = Act(); return _game.UnannouncedMilestone; } }
    public void AcknowledgeMilestone(Milestone m) { using var s = Do(); _game.AcknowledgeMilestone(m); }

    /// <summary>Sets an avatar's look in their own words — see <see cref="GameService.SetCustomAppearance"/>.</summary>
    public bool SetCustomAppearance(string seed, string appearance)
    {
        if (!MayAct) { return false; }
        using var s = Do();
        return _game.SetCustomAppearance(seed, appearance);
    }

    /// <summary>Whether this avatar may be restyled.</summary>
    public bool CanRestyle(string seed) { using var s = Act(); return _game.CanRestyle(seed); }

    public GameService.SearchResults Search(string query) { using var s = Do(); return _game.Search(query); }

    /// <summary>Whether this browser may act at all — while it shares its AI with the game (see <see cref="Lending"/>).</summary>
    public bool MayAct => Lending != GameService.Lending.NotSharing;

    /// <summary>Sharing was seen earlier in this session and has since stopped.</summary>
    public bool LendDropped => !MayAct && _sawSharing;
    /// <summary>
    /// Arriving?.Id is used when there is no PlayerId, so a browser still in the waiting room can
    /// share its AI and pass MayAct before FinishJoin. Reading this property can set _sawSharing.
    /// </summary>
    public GameService.Lending Lending
    {
        get
        {
            GameService d = _game;
            string? en = PlayerId ?? Arriving?.Id;
            // If both ids are null, the engine is asked about no player at all, with only the host
            // flag.
            GameService.Lending l = d.LendingOf(en, IsHost);
            if (l == GameService.Lending.Sharing) { _sawSharing = true; }
            return l;
        }
    }

    /// <summary>Whether to show the share-your-AI page: not sharing, and not seen sharing in this session.</summary>
    public bool ShowSharePage => !MayAct && !_sawSharing;

    /// <summary>
    /// Touch does nothing unless this browser may act, so a browser that isn't sharing never counts
    /// as active. Each Touch re-reads Lending.
    /// </summary>
    public void Touch() { if (MayAct) { _game.Touch(PlayerId); } }

    /// <summary>Whether this player has gone away — see <see cref="GameService.IsAway"/>.</summary>
    public bool IsAway(string? playerId) => _game.IsAway(playerId);

    // ---- actions (the engine acts as the caller) ------------------------------------------------------------

    /// <summary>Asks their AI a question and gets a reply back — the engine fills in whose.</summary>
    public Task<string> AskAsync(string question, CancellationToken ct = default)
    {
        if (!MayAct) { return Task.FromResult(Lacks); }
        using var s = Do();
        return _game.AskAsync(question, ct);
    }

    /// <summary>Talks a goal over with their AI — the engine fills in whose; see <see cref="GameService.DiscussGoalAsync"/>.</summary>
    public Task<GameService.GoalChatReply> DiscussGoalAsync(
        IReadOnlyList<(bool FromPlayer, string Text)> chat, string message, CancellationToken ct = default)
    {
        // Here, and in CreateCustomCandidateAsync, a refusal is a faulted task rather than a
        // returned note, so callers awaiting it must catch InvalidOperationException.
        if (!MayAct) { return Task.FromException<GameService.GoalChatReply>(new InvalidOperationException(Lacks)); }
        using var s = Do();
        return _game.DiscussGoalAsync(chat, message, ct);
    }

    /// <summary>This player's bookmarked pages.</summary>
    public List<Bookmark> Bookmarks() { using var s = Act(); return _game.Bookmarks(); }
    public bool IsBookmarked(string path) { using var s = Act(); return _game.IsBookmarked(path); }
    public void ToggleBookmark(string path, string title) { using var s = Do(); _game.ToggleBookmark(path, title); }
    public void RemoveBookmark(string path) { using var s = Do(); _game.RemoveBookmark(path); }

    /// <summary>Dismisses a candidate — the engine fills in whose.</summary>
    public void DismissCandidate(string candidateId) { if (MayAct) { using var s = Do(); _game.DismissCandidate(candidateId); } }

    /// <summary>Makes a candidate from their own name and/or description — their AI invents the rest. Fails when
    /// this browser may not act.</summary>
    public Task<CharacterCandidate?> CreateCustomCandidateAsync(string name, string description, CancellationToken ct, string? appearance = null)
    {
        if (!MayAct) { return Task.FromException<CharacterCandidate?>(new InvalidOperationException(Lacks)); }
        using var s = Do();
        return _game.CreateCustomCandidateAsync(name, description, ct, appearance);
    }

    /// <summary>Answers the waiting prompt — the engine fills in who.</summary>
    public void RespondToEvent(string response) { if (MayAct) { using var s = Do(); _game.RespondToEvent(response); } }

    /// <summary>Picks a scene option — the engine fills in whose.</summary>
    public void ChooseInScene(string choiceId) { if (MayAct) { using var s = Do(); _game.ChooseInScene(choiceId); } }

    /// <summary>The scene's choices this player may take.</summary>
    public List<SceneChoice> MyChoices() { using var s = Act(); return PlayerId is null ? [] : _game.MyChoices(); }

    /// <summary>The scene now going on.</summary>
    public DayEvent? ActiveScene { get { using var s = Act(); return _game.ActiveScene; } }

    /// <summary>Closes the scene's "what happened" panel — the engine fills in whose.</summary>
    public void AcknowledgeScene() { using var s = Do(); _game.AcknowledgeScene(); }
    /// <summary>Leaves the event without doing anything, then checks for players who've gone away.</summary>
    public void SkipEvent() { using (var s = Do()) { _game.SkipEvent(); } _game.CheckAwayPlayers(); }
    /// <summary>Skips the scene, then checks for players who've gone away.</summary>
    public void SkipScene() { using (var s = Do()) { _game.SkipScene(); } _game.CheckAwayPlayers(); }
    /// <summary>Retries generating the event after a failure.</summary>
    public void RetryEventGeneration() { if (MayAct) { using var s = Do(); _game.RetryEventGeneration(); } }

    /// <summary>Whether they can plan a happening now — see <see cref="GameService.CanPlan"/>.</summary>
    public bool CanPlan
    {
        get
        {
            if (!MayAct) { return false; }
            using var s = Act();
            return PlayerId is not null && _game.CanPlan;
        }
    }

    /// <summary>Plans a happening, optionally at <paramref name="placeId"/>. The engine fills in whose.</summary>
    public DayEvent? CreatePlan(string topic, IEnumerable<string> inviteeIds, bool extended = false, string? placeId = null)
    {
        if (!MayAct) { return null; }
        using var s = Do();
        return _game.CreatePlan(topic, inviteeIds, extended, placeId);
    }

    /// <summary>Whether they may plan one for another day — see <see cref="GameService.CanPlanAhead"/>.</summary>
    public bool CanPlanAhead
    {
        get
        {
            if (!MayAct) { return false; }
            using var s = Act();
            return PlayerId is not null && _game.CanPlanAhead;
        }
    }

    /// <summary>Plans a happening on a later day, optionally at <paramref name="placeId"/>.</summary>
    public DayEvent? PlanAhead(string topic, IEnumerable<string> inviteeIds, int day, bool extended = false, string? placeId = null)
    {
        if (!MayAct) { return null; }
        using var s = Do();
        return _game.PlanAhead(topic, inviteeIds, day, extended, placeId);
    }

    /// <summary>Abandons a plan-ahead by id — see <see cref="GameService.CancelPlanAhead"/>.</summary>
    public bool CancelPlanAhead(string planId) { if (!MayAct) { return false; } using var s = Do(); return _game.CancelPlanAhead(planId); }

    /// <summary>Sets this player's character's biography. The engine fills in which character it is.</summary>
    public string SetPlayerBio(string bio) { if (!MayAct) { return Lacks; } using var s = Do(); return _game.SetPlayerBio(bio); }

    /// <summary>Planned happenings others have invited this player's character to.</summary>
    public List<DayEvent> PlayerInvitations() { using var s = See(); return _game.PlayerInvitations(); }

    /// <summary>The happening they've accepted.</summary>
    public DayEvent? AcceptedInvitation { get { using var s = See(); return _game.AcceptedInvitation; } }

    /// <summary>Answers an invitation — the engine fills in whose.</summary>
    public void AnswerInvitation(DayEvent plan, bool accept) { if (MayAct) { using var s = Do(); _game.AnswerInvitation(plan, accept); } }

    /// <summary>The player who organized a plan, if any.</summary>
    public Player? PlanOrganizerPlayer(DayEvent plan) { using var s = Act(); return _game.PlanOrganizerPlayer(plan); }

    /// <summary>They can see the world but not change it.</summary>
    public bool Watching { get { using var s = Act(); return _game.Watching; } }

    /// <summary>Ends this character's part of the day.</summary>
    public void EndMyDay() { using var s = Do(); _game.EndMyDay(); }

    // ---- group chats ---------------------------------------------------------------------------------------------

    /// <summary>The ridden character's group chats (see <see cref="RideUser"/>), else this player's own.</summary>
    public List<GroupChat> Groups()
    {
        NpcUser? rode = RideUser;
        if (rode is not null) { return _game.GroupsOf(rode.Id); }
        using var s = See();
        return _game.Groups();
    }
    public GroupChat? GetGroup(string id) => _game.GetGroup(id);

    /// <summary>A group's messages as the ridden character sees them, else as this player does.</summary>
    public List<GroupMessage> GroupMessages(string id)
    {
        NpcUser? rode = RideUser;
        if (rode is not null) { return _game.GroupMessagesOf(id, rode.Id); }
        using var s = See();
        return _game.GroupMessages(id);
    }
    public int UnreadGroups { get { using var s = See(); return _game.UnreadGroups; } }
    public void MarkGroupRead(string id) { using var s = Do(); _game.MarkGroupRead(id); }

    public GroupChat? CreateGroup(string name, IEnumerable<string> memberIds) { if (!MayAct) { return null; } using var s = Do(); return _game.CreateGroup(name, memberIds); }
    public bool InviteToGroup(string groupId, string memberId) { if (!MayAct) { return false; } using var s = Do(); return _game.InviteToGroup(groupId, memberId); }
    public bool KickFromGroup(string groupId, string memberId) { if (!MayAct) { return false; } using var s = Do(); return _game.KickFromGroup(groupId, memberId); }
    public bool LeaveGroup(string groupId) { if (!MayAct) { return false; } using var s = Do(); return _game.LeaveGroup(groupId); }

    public void SendGroupMessage(string groupId, string text, PictureDraft? picture = null)
    {
        if (MayAct) { using var s = Do(); _game.SendGroupMessage(groupId, text, picture); }
    }

    /// <summary>Whether any character is in a group — see <see cref="GameService.GroupHasCharacters"/>.</summary>
    public bool GroupHasCharacters(string groupId) => _game.GroupHasCharacters(groupId);

    // ---- your supporting characters ----------------------------------------------------------------------------

    /// <summary>The player's character slots (see <see cref="GameService.Slots"/>).</summary>
    public GameService.SlotInfo Slots { get { using var s = See(); return _game.Slots; } }

    /// <summary>
    /// The read happens under the engine lock so the circle can't change while it is being copied
    /// with ToList. A missing state gives an empty list.
    /// </summary>
    public List<NpcUser> MyCircle() { using var s = See(); lock (_game.Sync) { return _game.State?.CircleOf(ViewId).ToList() ?? []; } }

    /// <summary>Whether <paramref name="u"/> is in this player's circle.</summary>
    public bool InMyCircle(NpcUser u) { using var s = Act(); return PlayerId is not null && _game.InMyCircle(u); }

    /// <summary>Whether this player may promote <paramref name="u"/>.</summary>
    public bool CanPromote(NpcUser u) { using var s = Act(); return PlayerId is not null && _game.CanPromote(u); }

    /// <summary>Gives a main character up as a supporting one — the engine fills in whose.</summary>
    public void DemoteToSide(string userId) { if (MayAct && PlayerId is not null) { using var s = Do(); _game.DemoteToSide(userId); } }

    /// <summary>Asks someone to help at <paramref name="objective"/> (see <see cref="GameService.AskToHelp"/>).</summary>
    public bool AskToHelp(string userId, int? objective = null)
    {
        if (!MayAct) { return false; }
        using var s = Do();
        return PlayerId is not null && _game.AskToHelp(userId, objective);
    }

    /// <summary>Whether this world asks a would-be character to join.</summary>
    public bool AsksToJoin => _game.AsksToJoin;
    public bool SchemesOn => _game.SchemesOn;

    /// <summary>The scheme the player's character may start with <paramref name="agentId"/> and
    /// <paramref name="targetId"/> (<see cref="GameService.MySchemeOffer"/>).</summary>
    public GameService.SchemeOffer? SchemeOffer(string kind, string? agentId, string? targetId)
    { using var s = See(); return _game.MySchemeOffer(kind, agentId, targetId); }

    /// <summary>Starts a scheme — the engine fills in whose; returns the decline to show, or null once it's running.</summary>
    public string? StartScheme(string kind, string? agentId, string? targetId)
    {
        // The refusal here is its own line, not Lacks, because a non-null return means "declined"
        // to the caller.
        if (!MayAct) { return "You can't scheme now."; }
        using var s = Do();
        return _game.StartMyScheme(kind, agentId, targetId);
    }

    /// <summary>Gives a character a position — the engine fills in whose.</summary>
    public bool SetPosition(string userId, string position)
    {
        if (!MayAct) { return false; }
        using var s = Do();
        return _game.SetMyPosition(userId, position);
    }

    /// <summary>The schemes their character is involved in.</summary>
    public List<Scheme> MySchemes() { using var s = See(); return _game.MySchemes(); }

    /// <summary>Calls off one of the character's schemes — null on success, the decline to show otherwise.</summary>
    public string? CallOffScheme(string schemeId) { if (!MayAct) { return "You can't do that now."; } using var s = Do(); return _game.CallOffMyScheme(schemeId); }

    /// <summary>What calling off one of the player's character's schemes would cost them.</summary>
    public string CallOffCost(string schemeId) { using var s = See(); return _game.MyCallOffCost(schemeId); }

    /// <summary>Who holds <paramref name="position"/>, as the player's character sees it.</summary>
    public NpcUser? PositionHolder(string position) { using var s = See(); return _game.MyPositionHolder(position); }

    /// <summary>The possible targets of a scheme of <paramref name="kind"/>.</summary>
    public List<(string Id, string Name, string Handle)> SchemeTargets(string kind) { using var s = See(); return _game.MySchemeTargets(kind); }

    /// <summary>Gives a character a mission (the engine fills in whose); null on success, the decline otherwise.</summary>
    public string? SetMission(string userId, string mission, string? targetId = null)
    {
        if (!MayAct) { return "You can't do that now."; }
        using var s = Do();
        return _game.SetMyMission(userId, mission, targetId);
    }

    /// <summary>The recruit offers their character has.</summary>
    public List<RecruitOffer> MyOffers() { using var s = See(); return _game.MyOffers(); }

    /// <summary>The scheme secrets their character holds.</summary>
    public List<SchemeSecret> MySecrets() { using var s = See(); return _game.MySecrets(); }

    /// <summary>The made-up people their character knows of.</summary>
    public List<MadeUpPerson> MyMadeUp() { using var s = See(); return _game.MyMadeUp(); }

    /// <summary>What their character has found toward its goals, per scheme kind.</summary>
    public List<(string KindName, string Goal, List<string> Points)> MyGoalFinds() { using var s = See(); return _game.MyGoalFinds(); }

    /// <summary>Accepts an offer — the engine fills in whose.</summary>
    public Task<string> AcceptOffer(string offerId)
    {
        if (!MayAct) { return Task.FromResult(Lacks); }
        using var s = Do();
        return _game.RecruitAsync(offerId);
    }

    /// <summary>Whether the player's character follows a character, for the page's toggle.</summary>
    public bool IsFollowing(string id) { using var s = See(); return _game.IsFollowing(id); }

    /// <summary>Follows a character, or stops — the engine fills in whose.</summary>
    public void SetFollowing(string id, bool follow) { if (MayAct) { using var s = Do(); _game.SetFollowing(id, follow); } }

    /// <summary>What the player's character follows — each a type, a name, an anchor, where, and whether it's new.</summary>
    public List<(string Type, string Name, string Anchor, string Where, bool New)> MyFollowing()
    { using var s = See(); return _game.MyFollowing(); }

    /// <summary>May character <paramref name="id"/> be asked right now.</summary>
    public bool CanAsk(string id) { using var s = Act(); return PlayerId is not null && _game.CanAsk(id); }

    /// <summary>Whether character <paramref name="id"/> is being asked right now.</summary>
    public bool IsAsking(string id) => _game.IsAsking(id);

    /// <summary>Seconds until <paramref name="id"/> can be asked again.</summary>
    public int AskCooldown(string id) { using var s = Act(); return _game.AskCooldown(id); }

    /// <summary>Why this player's character can't recruit <paramref name="id"/>, or null.</summary>
    public string? RecruitBlockFor(string id) { using var s = Act(); return PlayerId is null ? null : _game.RecruitBlockFor(id); }

    /// <summary>The viewed character's progress toward <paramref name="id"/> (see <see cref="GameService.ProgressReadingFor"/>).</summary>
    public GameService.ProgressReading ProgressReadingOf(string id) { using var s = See(); return _game.ProgressReadingFor(ViewId, id); }

    /// <summary>The join attempts at a character this player may see — accepted ones, their own, or all while spectating.</summary>
    public List<JoinAttempt> JoinAttemptsBy(string id)
        => _game.JoinAttemptsBy(id).Where(a => a.Accepted || Spectating || a.ById == PlayerId).ToList();

    /// <summary>Asks to join as a character; null when they may not.</summary>
    public Task<GameService.JoinAnswer?> AskToJoinAsync(string id)
    {
        // The join and help requests use Act, not Do, so asking doesn't mark the player active.
        // The task is started inside the scope, and the scope ends when this method returns, not
        // when the task completes.
        if (PlayerId is null || !MayAct) { return Task.FromResult<GameService.JoinAnswer?>(null); }
        using var s = Act();
        return _game.AskToJoinAsync(id);
    }

    /// <summary>Their chances in the night event <paramref name="s"/>; null before they've joined.</summary>
    public List<(string Name, double Percent)>? MyNightChances(DayEvent s) { using var a = Act(); return PlayerId is null ? null : _game.MyNightChances(s); }

    /// <summary>Their character's grit; 0 before they've joined.</summary>
    public int MyGrit() { using var s = Act(); return PlayerId is null ? 0 : _game.MyGrit(); }

    /// <summary>The chance their own character's check gives a scene choice, or null.</summary>
    public (string Name, double Percent)? MyChoiceChance(SceneChoice c) { using var s = Act(); return PlayerId is not null ? _game.MyChoiceChance(c) : null; }

    /// <summary>Whether the world offers asking for help (see <seealso cref="GameService.AsksForHelp"/>).</summary>
    public bool AsksForHelp => _game.AsksForHelp;

    /// <summary>The help offer for <paramref name="userId"/> at <paramref name="objective"/>; see <seealso cref="GameService.HelpOfferFor"/>.</summary>
    public GameService.HelpOffer? HelpOfferFor(string userId, int objective) { using var s = Act(); return PlayerId is null ? null : _game.HelpOfferFor(userId, objective); }

    /// <summary>Asks <paramref name="userId"/> for help at <paramref name="objective"/>, optionally in their own <paramref name="words"/>.</summary>
    public Task<GameService.HelpAnswer?> AskForHelpAsync(string userId, int objective, string? words = null)
    {
        if (PlayerId is null || !MayAct) { return Task.FromResult<GameService.HelpAnswer?>(null); }
        using var s = Act();
        return _game.AskForHelpAsync(userId, objective, words);
    }

    // ---- bringing a character back as a main one ---------------------------------------------------------------

    /// <summary>Brings character <paramref name="userId"/> back as a main character of this player.</summary>
    public Task<bool> PromoteToMainAsync(string userId)
    {
        if (PlayerId is null || !MayAct) { return Task.FromResult(false); }
        using var s = Act();
        return _game.PromoteToMainAsync(userId, true);
    }

    // Host only.
    public void ForceNight() { if (IsHost) { using var s = Do(); _game.ForceNight(); } }
    public void DontWaitInScene() { if (IsHost) { using var s = Do(); _game.DontWaitInScene(); } }

    public List<SaveSummary> ListSaves() { if (!IsHost) { return []; } using var s = Act(); return _game.ListSaves(); }

    /// <summary>Deletes a saved game — host only.</summary>
    public void DeleteSave(string id) { if (IsHost) { using var s = Act(); _game.DeleteSave(id); } }

    /// <summary>Copies a saved game as a multiplayer one — host only; the new game's id, or <c>null</c>.</summary>
    public string? CopyAsMultiplayer(string id) { if (!IsHost) { return null; } using var s = Act(); return _game.CopyAsMultiplayer(id); }

    /// <summary>Loads a saved game — host only.</summary>
    public bool Load(string id)
    {
        if (!IsHost) { return false; }
        // Touch runs after the scope closes and re-reads PlayerId, because loading a save can
        // change which player this token maps to.
        using (var s = Act()) { if (!_game.Load(id)) { return false; } }
        _game.Touch(PlayerId);
        return true;
    }

    // ---- life minigames (scenarios) -------------------------------------------------------------------------

    /// <summary>The viewed character's scenarios with their choices.</summary>
    public List<(ScenarioRun Run, List<ScenarioChoice> Beats)> MyScenarios() { using var s = See(); return _game.ScenariosFor(ViewId); }

    /// <summary>Does one scenario action.</summary>
    public string DoScenarioAction(string scenarioId, string actionId, string? targetId)
    {
        if (!MayAct) { return Lacks; }
        using var s = Do();
        return _game.DoScenarioAction(scenarioId, actionId, targetId);
    }

    /// <summary>
    /// This has no acting scope. The player id is passed in explicitly, and may be null before
    /// joining.
    /// </summary>
    public bool IsWinner() => _game.IsWinner(PlayerId);

    // ---- the host's wizard (host only) -------------------------------------------------------------------------

    /// <summary>
    /// Revises a scenario draft against its description. See <see cref="GameService.KeepFixingScenarioAsync"/>; host only.
    /// </summary>
    public Task<ScenarioDraft> KeepFixingScenarioAsync(ScenarioDraft draft, string description, IProgress<string> progress, CancellationToken ct)
    {
        if (!IsHost) { throw new InvalidOperationException("Only the host can create worlds."); }
        using var s = Act();
        return _game.KeepFixingScenarioAsync(draft, description, progress, ct);
    }

    /// <summary>
    /// Designs a whole world from <paramref name="description"/>. Host only; throws for anyone else.
    /// </summary>
    public Task<ScenarioDraft> DesignScenarioAsync(string description, string? theme, IProgress<string> progress, CancellationToken ct)
    {
        if (!IsHost) { throw new InvalidOperationException("Only the host can create worlds."); }
        using var s = Act();
        return _game.DesignScenarioAsync(description, theme, progress, ct);
    }

    /// <summary>Closes this game — host only.</summary>
    public void Close() { if (IsHost) { using var s = Act(); _game.Close(); } }

    /// <summary>Whether this is a dedicated setup (see <see cref="GameService.Dedicated"/>).</summary>
    public bool Dedicated => _game.Dedicated;

    /// <summary>The dedicated server's status — null when not dedicated.</summary>
    public string? ServerStatus => _game.Dedicated ? _game.ServerStatus : null;

    /// <summary>The server setup (host only); null for anyone else.</summary>
    public ServerConfig? Server => IsHost ? _game.Server : null;

    /// <summary>Saves the server setup. Host only.</summary>
    public void SaveServer(ServerConfig c) { if (IsHost) { using var s = Act(); _game.SaveServer(c); } }

    /// <summary>Adds a world to the rotation (see <see cref="GameService.AddToRotation"/>) — host only.</summary>
    public void AddToRotation(WorldSetup setup, bool now = false) { if (IsHost) { using var s = Act(); _game.AddToRotation(setup, now); } }

    /// <summary>Moves on to the next world (see <see cref="GameService.NextWorldNow"/>). Host only.</summary>
    public void NextWorldNow() { if (IsHost) { using var s = Act(); _game.NextWorldNow(); } }

    /// <summary>Builds a game from a setup. Host only.</summary>
    public Task<GameState> GenerateWorldAsync(WorldSetup setup, IProgress<string> progress, CancellationToken ct)
    {
        if (!IsHost) { throw new InvalidOperationException("Only the host can create worlds."); }
        using var s = Act();
        return _game.GenerateWorldAsync(setup, progress, ct);
    }

    /// <summary>Puts a made game up for everyone to join (see <see cref="GameService.OpenLobby"/>) — host only.</summary>
    public void OpenLobby(GameState draft) { if (IsHost) { using var s = Act(); _game.OpenLobby(draft); } }

    /// <summary>Starts a generated game as the chosen character. Host only.</summary>
    public void StartGame(GameState draft, string candidateId, IReadOnlyCollection<string>? worldsOwn = null) { if (IsHost) { using (var s = Act()) { _game.StartGame(draft, candidateId, worldsOwn); } _game.Touch(PlayerId); } }

    /// <summary>Starts the Tutorial world (see <see cref="GameService.StartTutorialAsync"/>) — host only; throws for anyone else.</summary>
    public async Task<GameState> StartTutorialAsync(string name, string handle, string bio, IProgress<string> progress, CancellationToken ct)
    {
        if (!IsHost) { throw new InvalidOperationException("Only the host can create worlds."); }
        Task<GameState> starting;
        // Only the synchronous start of the task runs inside the acting scope. The await is
        // outside it, so later engine work does not run as this player.
        using (var s = Act()) { starting = _game.StartTutorialAsync(name, handle, bio, progress, ct); }
        GameState result = await starting;
        // PlayerId is read after the tutorial has started, so Touch uses the new world's id for
        // this session.
        _game.Touch(PlayerId);
        return result;
    }

    // ---- the Tutorial world's web instructions (TutorialGuide) ---------------------------------------------

    /// <summary>The step the player is on right now.</summary>
    public TutorialStep? TutorialStep => TutorialGuide.Current(_game.State, PlayerId);

    /// <summary>
    /// This is read for the player's own id, not ViewId, so tutorial hints don't change while
    /// riding.
    /// </summary>
    public bool Shows(string key) => TutorialGuide.Shows(_game.State, PlayerId, key);

    /// <summary>Whether the step's task has been done.</summary>
    public bool TutorialTaskDone(TutorialStep step) => _game.TutorialTaskDone(step, PlayerId);

    /// <summary>Moves the player on to the next step.</summary>
    public TutorialStep? TutorialNext() => TutorialStep is not null ? _game.TutorialNext() : null;

    /// <summary>Steps the player back one.</summary>
    public TutorialStep? TutorialBack() => TutorialStep is not null ? _game.TutorialBack() : null;

    /// <summary>Ends the walk-through.</summary>
    public void TutorialFinish() { if (TutorialStep is not null) { _game.TutorialFinish(); } }

    // ---- running a world nobody's playing (the spectate view) ----------------------------------------------

    /// <summary>
    /// Whether the host is watching the world without a character in it — a spectated game they have no character in,
    /// or one whose character has left.
    /// </summary>
    public bool Spectating => IsHost && _game.State is { } s && (s.Spectated && CurrentPlayer is null || CurrentPlayer is { Left: true });

    /// <summary>Whether the day's stopped (<see cref="GameService.Paused"/>).</summary>
    public bool Paused => _game.Paused;

    /// <summary>The engine's latest autopilot note (<see cref="GameService.AutopilotNote"/>) — null until it has one.</summary>
    public string? AutopilotNote => _game.AutopilotNote;
    /// <summary>
    /// Pausing, ending the day and staging or removing night events need Spectating, not just
    /// IsHost. A host who is playing a character can't do them.
    /// </summary>
    public void SetPaused(bool paused) { if (Spectating) { using var s = Act(); _game.SetPaused(paused); } }

    // Host settings.
    public void SetWaitForAll(bool on) { if (IsHost) { using var s = Do(); _game.SetWaitForAll(on); } }
    public void SetPublic(bool on) { if (IsHost) { using var s = Do(); _game.SetPublic(on); } }
    public void SetWaitForCharacters(bool on) { if (IsHost) { using var s = Do(); _game.SetWaitForCharacters(on); } }

    /// <summary>Ends the day now (see <see cref="GameService.EndDayNow"/>) — only while spectating.</summary>
    public void EndDayNow() { if (Spectating) { using var s = Act(); _game.EndDayNow(); } }

    /// <summary>
    /// Makes a candidate the world's own character. Host only; returns false otherwise or when the engine declines.
    /// </summary>
    public bool MakeWorldsOwn(string candidateId) { if (!IsHost) { return false; } using var s = Act(); return _game.MakeWorldsOwn(candidateId); }

    // ---- night events ------------------------------------------------------------------------------------------

    /// <summary>Stages a night event (see <see cref="GameService.StageNightEvent"/>) — only while spectating (<see cref="Spectating"/>).</summary>
    public string StageNightEvent(IReadOnlyCollection<string> peopleIds, string text, string title, string? goal = null, string? placeId = null)
    {
        if (!Spectating) { return "Only a host who is watching the world can stage night events."; }
        using var s = Act();
        return _game.StageNightEvent(peopleIds, text, title, goal, placeId);
    }

    /// <summary>Removes a staged night event — only while spectating (see <see cref="GameService.RemoveNightEvent"/>).</summary>
    public void RemoveNightEvent(string id) { if (Spectating) { using var s = Act(); _game.RemoveNightEvent(id); } }

    /// <summary>Starts a game nobody's a character in (see <see cref="GameService.StartSpectatedGame"/>). Host only.</summary>
    public void StartSpectatedGame(GameState draft, IReadOnlyCollection<string> candidateIds) { if (IsHost) { using var s = Act(); _game.StartSpectatedGame(draft, candidateIds); } }
}
