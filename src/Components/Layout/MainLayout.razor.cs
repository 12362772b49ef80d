/*
 * Builds the app's whole page frame in code and picks one main view on each render from the game
 * and runtime state: the share page, character creation, AI setup, the lobby, a spectator shell, a
 * player shell, or a plain page. The background frame, music player, world look and error banner
 * are added on every render, whichever view is chosen. The component subscribes to game, runtime
 * and navigation events in OnInitialized and removes the same four handlers in Dispose.
 * SendToLobby runs after the first render, on each game change and on each navigation. Each
 * builder helper opens a region at the caller's sequence number, so its own sequence numbers can
 * restart at zero.
 */
using System.Text.Json;
using Brinobex.Components.Shared;
using Brinobex.Game;
using Brinobex.Game.Packs;
using Brinobex.Game.Runtime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Layout;

/// <summary>
/// Implements IDisposable so the event handlers attached in OnInitialized can be detached when the
/// layout goes away.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] Microsoft.AspNetCore.Components.NavigationManager Nav { get; set; } = null!;
    [Inject] PlayerGame Game { get; set; } = null!;
    [Inject] RuntimeManager Runtime { get; set; } = null!;
    /// <summary>
    /// Holds the ShowSetup value from the last render or initialization. OnRuntimeChanged compares
    /// against it so it re-renders only when setup visibility actually changes.
    /// </summary>
    bool _setup;

    /// <summary>
    /// Static brand markup that both the spectator and the player navigation bars start with.
    /// </summary>
    const string Brand = "<a class=\"brand\" href=\"/feed\"><span class=\"logo\">✦</span> Brinobex</a>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Refreshes the cached setup flag here, so the next runtime change is compared against
        // what this render actually shows.
        _setup = ShowSetup;
        builder.OpenComponent<BrowserFrame>(0);
        builder.CloseComponent();

        // The music theme comes from the pack's Music value when it is set and is not "custom".
        // Otherwise it falls back to the title pack's second item, then the running world's theme.
        // With Music "custom" and no title pack, the world theme is used.
        var music = MusicPack?.Music;
        builder.OpenComponent<MusicPlayer>(1);
        builder.AddComponentParameter(2, "Theme", !string.IsNullOrEmpty(music) && music != "custom"
            ? music
            : Game.TitlePack?.Item2 ?? Game.State?.World.Theme);
        builder.AddComponentParameter(3, "Pack", MusicPack);
        // Title music plays while a pack is being launched from the main menu or while the game
        // sits in its lobby.
        builder.AddComponentParameter(4, "Title", Game.TitlePack != null || Game.State is { Lobby: true });
        // Scene music is passed only during play. In the lobby, or with no game state, it is null.
        builder.AddComponentParameter(5, "SceneMusic", Game.State is { Lobby: false } ? Game.ActiveScene?.Music : null);
        builder.CloseComponent();

        builder.OpenComponent<WorldLook>(6);
        builder.AddComponentParameter(7, "Theme", Game.State?.World.Theme);
        builder.AddComponentParameter(8, "Look", Game.State?.Pack?.Look);
        builder.AddComponentParameter(9, "Css", Game.State?.Pack?.LookCss);
        builder.CloseComponent();

        // The order of this chain decides which view wins. For example, a host in the lobby who
        // still needs AI setup gets AiSetup, because that check comes before the lobby check.
        if (Game.ShowSharePage)
            Solo(builder, 10, b => { b.OpenComponent<ShareAiFirst>(0); b.CloseComponent(); });
        else if (Game.Arriving != null)
            Solo(builder, 11, b => { b.OpenComponent<CreateCharacter>(0); b.CloseComponent(); });
        else if (ShowSetup)
        {
            // AiSetup is the only main view placed directly in the tree rather than wrapped in the
            // solo container.
            builder.OpenComponent<AiSetup>(12);
            builder.CloseComponent();
        }
        else if (Game.State is { Lobby: true })
            Solo(builder, 13, Body);
        else if (Game.Spectating && Game.State is { } watched)
            SpectatorShell(builder, 14, watched);
        else if (Game.State is { } state && Game.CurrentPlayer is { } me)
            PlayerShell(builder, 15, state, me);
        else
        {
            // Fallback when there is no game state, or no current player outside the lobby and
            // spectator cases: the routed page alone, plus the engine banner.
            Solo(builder, 16, Body);
            builder.OpenComponent<EngineBanner>(17);
            builder.CloseComponent();
        }

        // Blazor's standard error element, which the framework script reveals on an unhandled
        // error. It offers a reload link and a dismiss control.
        builder.AddMarkupContent(18, "<div id=\"blazor-error-ui\" data-nosnippet>\r\n    An unhandled error has occurred.\r\n    <a href=\".\" class=\"reload\">Reload</a>\r\n    <span class=\"dismiss\">🗙</span></div>");
    }

    protected override void OnInitialized()
    {
        // Each of these four subscriptions has a matching removal in Dispose. A handler added here
        // without one would keep calling into a disposed component.
        Game.Changed += OnChanged;
        Game.TitlePackChanged += OnTitlePackChanged;
        Nav.LocationChanged += OnNavigated;
        Runtime.Changed += OnRuntimeChanged;
        // Primes the cached setup flag before the first render, so an early runtime change
        // compares against the right value.
        _setup = ShowSetup;
        // Touch is called once at startup and again on every navigation.
        Game.Touch();
    }

    void OnChanged()
    {
        // Game events may arrive off the renderer's context, so the work is marshalled through
        // InvokeAsync. SendToLobby runs before the re-render, so a switch into lobby mode
        // redirects waiting players. The returned task is discarded on purpose.
        _ = InvokeAsync(() => { SendToLobby(); StateHasChanged(); });
    }

    /// <summary>
    /// Title pack changes only need a re-render, since SendToLobby does not depend on the title
    /// pack.
    /// </summary>
    void OnTitlePackChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>The pack whose soundtrack plays: the running world's, or the
    /// one being launched from the main menu.</summary>
    PackProgress? MusicPack => Game.TitlePack?.Item1 ?? Game.State?.Pack;

    /// <summary>Everything needs an AI, and on your own Brinobex it's yours to
    /// configure. (On someone else's it lives in Settings, with its note.)</summary>
    bool ShowSetup =>
        Runtime.NeedsSetup && Game.IsHost &&
        !Nav.ToBaseRelativePath(Nav.Uri).StartsWith("settings", StringComparison.OrdinalIgnoreCase) &&
        Game.Engine is not { Dedicated: true, Server.OwnAi: false };

    /// <summary>
    /// Recomputes ShowSetup and toggles the cache only when it differs. Example: the host is on
    /// /feed and NeedsSetup becomes true. ShowSetup is then true while the cache is false, so the
    /// cache flips and AiSetup appears on the next render.
    /// </summary>
    void OnRuntimeChanged()
    {
        // No change in setup visibility means no re-render, so frequent runtime notifications stay
        // cheap.
        if (ShowSetup == _setup) return;
        _setup = !_setup;
        _ = InvokeAsync(StateHasChanged);
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // The lobby check runs once after the first render. Later checks come from the game-change
        // and navigation handlers.
        if (firstRender) SendToLobby();
    }

    /// <summary>Players between games wait in the lobby; the host stays put.</summary>
    void SendToLobby()
    {
        // Redirects only when all of these hold: the state is in lobby mode, this user is not the
        // host, and there is a current player. Spectators and hosts stay where they are.
        if (Game.State is not { Lobby: true } || Game.IsHost || Game.CurrentPlayer == null) return;
        // The case-insensitive prefix test treats "lobby" and any sub-path as already there.
        // Without it, the navigation handler, which calls this method again, would keep
        // redirecting.
        if (!Nav.ToBaseRelativePath(Nav.Uri).StartsWith("lobby", StringComparison.OrdinalIgnoreCase))
            Nav.NavigateTo("/lobby");
    }

    /// <summary>
    /// Runs after every URL change, including the redirect made by SendToLobby. The prefix check
    /// then stops it from going further.
    /// </summary>
    void OnNavigated(object? sender, LocationChangedEventArgs e)
    {
        Game.Touch();
        SendToLobby();
    }

    /// <summary>
    /// Detaches exactly the handlers attached in OnInitialized.
    /// </summary>
    public void Dispose()
    {
        Game.Changed -= OnChanged;
        Game.TitlePackChanged -= OnTitlePackChanged;
        Nav.LocationChanged -= OnNavigated;
        Runtime.Changed -= OnRuntimeChanged;
    }

    string AppSettingsLink(Player p, GameState g) =>
        "brinobex://settings?lend=" + Uri.EscapeDataString(Nav.BaseUri.TrimEnd('/')) +
        "&worker=" + Uri.EscapeDataString(p.WorkerToken) + "&handle=" + Uri.EscapeDataString(p.Handle) +
        "&world=" + Uri.EscapeDataString(g.World.Name);

    /// <summary>Whether this game shows a given feature, by key.</summary>
    bool S(string key) => Game.Shows(key);

    /// <summary>
    /// Closes the game first, then goes to the root, so the root page renders with no running game.
    /// </summary>
    void ExitToMenu()
    {
        Game.Close();
        Nav.NavigateTo("/");
    }

    /// <summary>The frame for someone watching the world, or riding along with one of its people.</summary>
    void SpectatorShell(RenderTreeBuilder b, int seq, GameState sg)
    {
        // The ride values are read once, so every part of this frame agrees on who is being
        // ridden.
        var rideP = Game.RidePlayer;
        var rideUser = Game.RideUser;
        var rideId = Game.RideId;
        // Prefers the ridden player and falls back to the ridden user. The null-forgiving access
        // relies on one of them being set whenever RideName is called.
        string RideName() => rideP?.Name ?? rideUser!.Name;

        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        // Adds "riding" only while riding along. Otherwise the class string just ends in a space.
        b.AddAttribute(1, "class", "shell spectating " + (rideId != null ? "riding" : ""));

        b.OpenElement(2, "nav");
        b.AddAttribute(3, "class", "leftnav");
        b.AddMarkupContent(4, Brand);
        NavItem(b, 5, "/feed", Label("🏠", "Home"));
        NavItem(b, 6, "/search", Label("🔍", "Search"));
        // Items that only make sense from one person's point of view appear only while riding
        // along. Unread pills show only when the ridden one is a player.
        if (rideId != null)
        {
            // Riding a non-player user relabels this entry "Their days" and shows no unread count.
            NavItem(b, 7, "/notifications", Label("🔔", rideP != null ? "Notifications" : "Their days", p =>
            {
                if (rideP != null && Game.UnreadNotices > 0) AddPill(p, 0, Game.UnreadNotices);
            }));
            NavItem(b, 8, "/messages", Label("✉", "Messages", p =>
            {
                if (rideP != null && Game.UnreadDms > 0) AddPill(p, 0, Game.UnreadDms);
            }));
            NavItem(b, 9, "/plan", Label("📅", "Plans"));
            if (rideP != null) NavItem(b, 10, "/progress", Label("⬆", "Progress"));
            // The Mind link uses the ridden player's handle, or the ridden user's handle when no
            // player is being ridden.
            NavItem(b, 11, "/eyes/" + (rideP?.Handle ?? rideUser!.Handle), Label("💭", "Mind"));
        }
        NavItem(b, 12, "/trending", Label("📈", "Trending"));
        NavItem(b, 13, "/nights", Label("🌙", "Nights", p =>
        {
            // During the night, a "now" pill marks the Nights entry.
            if (sg.Night) AddPill(p, 0, "now", "pill new");
        }));
        NavItem(b, 14, "/goals", Label("🏁", "Goals"));
        if (sg.Map != null) NavItem(b, 15, "/map", Label("🗺\uFE0F", "Map"));
        if (sg.Scenarios.Count > 0)
        {
            // The scenario engine supplies one menu icon and label covering all running scenarios.
            var (icon, label) = ScenarioEngine.MenuEntry(sg.Scenarios);
            NavItem(b, 16, "/scenario", Label(icon, label));
        }
        // Adds one navigation entry per panel the engine offers for each scenario, as seen by the
        // ridden id (null when not riding), on the current day. Every entry reuses sequence 17
        // inside the loop.
        foreach (var run in sg.Scenarios)
            foreach (var (panel, _) in ScenarioEngine.PanelsFor(run, rideId, sg.Day, new GameScenarioReader(sg)))
                NavItem(b, 17, "/scenario/" + run.Spec.Id + "/" + panel.Id,
                    Label(panel.Icon.Length > 0 ? panel.Icon : "▸", panel.Label));
        // The Characters entry is hidden while the world is recruiting.
        if (!sg.Recruiting) NavItem(b, 18, "/circle", Label("★", "Characters"));
        NavItem(b, 19, "/world", Label("🌍", "World"));
        // The calendar appears when the world has a start date or at least one calendar entry.
        if (sg.StartDate.HasValue || sg.Calendar.Count > 0) NavItem(b, 20, "/calendar", Label("📅", "Calendar"));
        NavItem(b, 21, "/leaderboard", Label("🏆", "Leaderboard"));
        b.AddMarkupContent(22, "<div class=\"spacer\"></div>");
        if (Game.Dedicated) NavItem(b, 23, "/server", Label("🖧", "Server"), "navitem small");
        // When an operator home is known, a plain link leads back to its server list.
        if (Game.OperatorHome is { } home) Link(b, 24, "navitem small", home + "/servers", "⏏", "Back to my Brinobex");
        NavItem(b, 25, "/settings", Label("⚙", "Settings"), "navitem small");
        MainMenuLink(b, 26);
        // The identity card has three forms: the ridden person with a release link, a player who
        // has left with a link to ride their own pages, or a plain spectator card.
        if (rideId != null)
        {
            b.OpenElement(27, "a");
            b.AddAttribute(28, "class", "me-card spectator-card riding-card ride-ok");
            b.AddAttribute(29, "href", "/release");
            b.AddAttribute(30, "title", "Stop riding along and watch everything again");
            // The avatar falls back to the ridden user's seed in the same way RideName falls back
            // to their name.
            AddAvatar(b, 31, rideP?.AvatarSeed ?? rideUser!.AvatarSeed, RideName(), 34);
            b.OpenElement(32, "div");
            b.OpenElement(33, "b");
            b.AddContent(34, "👁 " + RideName());
            b.CloseElement();
            b.AddMarkupContent(35, "<small>↩ Release</small>");
            b.CloseElement();
            b.CloseElement();
        }
        else if (Game.CurrentPlayer is { Left: true } gone)
        {
            b.OpenElement(36, "a");
            b.AddAttribute(37, "class", "me-card spectator-card ride-ok");
            b.AddAttribute(38, "href", "/ride/" + gone.Handle);
            b.AddAttribute(39, "title", "See your own notifications and messages, as you left them");
            b.AddMarkupContent(40, "<span class=\"eye\">👁</span><div><b>Spectating</b><small>👋 You've left · your pages</small></div>");
            b.CloseElement();
        }
        else
            b.AddMarkupContent(41, "<div class=\"me-card spectator-card\"><span class=\"eye\">👁</span><div><b>Spectating</b><small>You're not in this world</small></div></div>");
        b.CloseElement();

        b.OpenElement(42, "main");
        b.AddAttribute(43, "class", "center");
        // While riding along, a banner above the page names the ridden person and offers the
        // release link.
        if (rideId != null)
        {
            b.OpenElement(44, "div");
            b.AddAttribute(45, "class", "ride-banner");
            b.AddContent(46, "👁 Riding along as ");
            b.OpenElement(47, "b");
            b.AddContent(48, RideName());
            b.CloseElement();
            b.AddContent(49, ": you see what they see. Nothing here acts for them. ");
            b.AddMarkupContent(50, "<a class=\"ride-ok\" href=\"/release\">↩ Release</a>");
            b.CloseElement();
        }
        b.AddContent(51, Body);
        b.CloseElement();

        b.OpenElement(52, "aside");
        b.AddAttribute(53, "class", "rightbar");
        b.OpenElement(54, "div");
        b.AddAttribute(55, "class", "card daycard");
        // The cast is materialised once, because it is used for both the move counts and the cast
        // card.
        var cast = sg.MainCharacters.ToList();
        // Counts only turns taken on the current day, capped at the daily allowance. Example:
        // three cast members and 4 actions per day give 12 moves. One member with TurnsDay equal
        // to today and 6 turns used counts 4, and the two whose TurnsDay is older count 0. That
        // gives 4 made and a meter at 33.
        var made = cast.Sum(m => m.TurnsDay == sg.Day ? Math.Min(m.TurnsUsed, sg.ActionsPerDay) : 0);
        // Math.Max keeps the divisor at least 1 when the cast is empty or the allowance is zero.
        var moves = Math.Max(1, cast.Count * sg.ActionsPerDay);
        DayRow(b, 56, sg);
        if (sg.Night)
        {
            b.OpenElement(57, "small");
            // At night, shows resolved scenes against all scenes instead of the move meter. A
            // suffix is added while night events are still being handed out.
            b.AddContent(58, $"🌙 Night: {sg.Scenes.Count(s => s.Resolved)} of {sg.Scenes.Count} scenes played out" +
                (sg.NightEventsReady ? "" : " (more being handed out)"));
            b.CloseElement();
        }
        else
        {
            // Capped at 100 so the meter cannot overflow when made exceeds moves.
            Meter(b, 59, Math.Min(100, made * 100 / moves));
            b.OpenElement(60, "small");
            b.AddContent(61, $"{made} of {moves} moves made today");
            b.CloseElement();
        }
        // Players count as playing unless the game marks them away. While anyone is playing, the
        // pace note replaces the pause and end-day controls.
        var playing = sg.Players.Values.Where(p => !Game.IsAway(p.Id)).ToList();
        if (playing.Count > 0)
        {
            b.OpenElement(62, "small");
            b.AddAttribute(63, "class", "muted waiting");
            b.AddContent(64, "🎮 " + Handles(playing) + " playing: the world keeps their pace.");
            b.CloseElement();
            // In multiplayer with someone still to finish, it lists them and offers the force
            // button, with the night flag deciding its wording.
            if (sg.Multiplayer && Game.WaitingFor() is { Count: > 0 } waiting)
            {
                b.OpenElement(65, "small");
                b.AddAttribute(66, "class", "muted waiting");
                b.AddContent(67, "Waiting for " + Handles(waiting) + "…");
                b.CloseElement();
                ForceNightButton(b, 68, sg.Night);
            }
        }
        else
        {
            // With nobody playing, the spectator drives the clock directly. Only one of Resume or
            // Pause shows, depending on Game.Paused.
            b.OpenElement(69, "div");
            b.AddAttribute(70, "class", "spectate-controls");
            if (Game.Paused)
            {
                b.OpenElement(71, "button");
                b.AddAttribute(72, "class", "btn primary small");
                b.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.SetPaused(false)));
                b.AddContent(74, "▶ Resume");
                b.CloseElement();
            }
            else
            {
                b.OpenElement(75, "button");
                b.AddAttribute(76, "class", "btn ghost small");
                b.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.SetPaused(true)));
                b.AddAttribute(78, "title", "Stop the characters after what they're doing now");
                b.AddContent(79, "⏸ Pause");
                b.CloseElement();
            }
            b.OpenElement(80, "button");
            b.AddAttribute(81, "class", "btn ghost small");
            // EndDayNow serves both phases. The title and label change with the night flag to say
            // what it will do.
            b.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Game.EndDayNow));
            b.AddAttribute(83, "title", sg.Night
                ? "Stop waiting: the next day begins once tonight's scenes are done"
                : "End the day now: moves not made yet are lost");
            b.AddContent(84, "⏩ " + (sg.Night ? "On to the next day" : "End the day"));
            b.CloseElement();
            b.CloseElement();
        }
        if (Game.AutopilotNote is { } note)
        {
            b.OpenElement(85, "small");
            b.AddAttribute(86, "class", "muted waiting");
            b.AddContent(87, "⚠ " + note);
            b.CloseElement();
        }
        b.CloseElement();

        // Spectators get the invite card in its non-host form.
        if (sg.Multiplayer) InviteCard(b, 88, sg, false);
        if (sg.Night && sg.Scenes.Count > 0)
        {
            b.OpenElement(89, "a");
            b.AddAttribute(90, "class", "card tonight-card");
            b.AddAttribute(91, "href", "/nights");
            b.AddMarkupContent(92, "<h3>Tonight</h3>");
            foreach (var scene in sg.Scenes)
            {
                b.OpenElement(93, "div");
                b.AddAttribute(94, "class", "scene-line");
                b.OpenElement(95, "span");
                // Scene markers: ✓ means resolved, … means the scene exists but is unresolved, ✎
                // means it is not yet written.
                b.AddContent(96, scene.Resolved ? "✓" : scene.HasScene ? "…" : "✎");
                b.CloseElement();
                b.AddContent(97, " ");
                b.OpenElement(98, "b");
                // Falls back from the scene title to the planned topic, then to a placeholder.
                b.AddContent(99, scene.HasScene ? scene.Title : scene.Planned ? scene.Topic : "Being written");
                b.CloseElement();
                b.OpenElement(100, "small");
                // Participant ids are turned into handles through Prompts.HandleOf.
                b.AddContent(101, string.Join(", ", scene.ParticipantIds.Select(id => "@" + Prompts.HandleOf(sg, id))));
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.OpenElement(102, "div");
        b.AddAttribute(103, "class", "card");
        b.AddMarkupContent(104, "<h3>The cast</h3>");
        foreach (var npc in cast)
        {
            // The milestone and circle note are computed before the lambda, so each row's fragment
            // captures its own values.
            var milestone = sg.ActiveMilestoneOf(npc.Id);
            var circleNote = GameService.CircleNote(sg, npc);
            MiniUser(b, 105, npc.Handle, npc.AvatarSeed, npc.Name, d =>
            {
                d.OpenElement(0, "b");
                d.AddContent(1, npc.Name);
                d.CloseElement();
                if (!string.IsNullOrEmpty(circleNote))
                {
                    d.OpenElement(2, "small");
                    d.AddContent(3, circleNote);
                    d.CloseElement();
                }
                d.OpenElement(4, "small");
                d.AddContent(5, MilestoneLine(milestone));
                d.CloseElement();
            });
        }
        // Players are listed after the cast with a "(player)" tag, but with no circle note.
        foreach (var player in sg.Players.Values)
        {
            var milestone = sg.ActiveMilestoneOf(player.Id);
            MiniUser(b, 106, player.Handle, player.AvatarSeed, player.Name, d =>
            {
                d.OpenElement(0, "b");
                d.AddContent(1, player.Name + " ");
                d.AddMarkupContent(2, "<small>(player)</small>");
                d.CloseElement();
                d.OpenElement(3, "small");
                d.AddContent(4, MilestoneLine(milestone));
                d.CloseElement();
            });
        }
        b.CloseElement();
        Happening(b, 107, sg);
        b.CloseElement();
        b.CloseElement();

        b.OpenComponent<EngineBanner>(108);
        b.CloseComponent();
        // Spectators get no idle tooltip, and their error hint doesn't point to settings.
        JobsAndError(b, 109, null, "(click to dismiss)");
        b.CloseRegion();
    }

    /// <summary>The frame for a player in the world.</summary>
    void PlayerShell(RenderTreeBuilder b, int seq, GameState g, Player me)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "shell");

        b.OpenElement(2, "nav");
        b.AddAttribute(3, "class", "leftnav");
        b.AddMarkupContent(4, Brand);
        NavItem(b, 5, "/feed", Label("🏠", "Home"));
        // S delegates to Game.Shows, so each entry below can be hidden per game by its key.
        if (S("search")) NavItem(b, 6, "/search", Label("🔍", "Search"));
        if (S("trending")) NavItem(b, 7, "/trending", Label("📈", "Trending"));
        if (S("notifications"))
            NavItem(b, 8, "/notifications", Label("🔔", "Notifications", p =>
            {
                // The notices pill is capped at 99. The messages pill below adds direct and group
                // unread counts with no cap.
                if (Game.UnreadNotices > 0) AddPill(p, 0, Math.Min(99, Game.UnreadNotices));
            }));
        if (S("messages"))
            NavItem(b, 9, "/messages", Label("✉\uFE0F", "Messages", p =>
            {
                var unread = Game.UnreadDms + Game.UnreadGroups;
                if (unread > 0) AddPill(p, 0, unread);
            }), match: NavLinkMatch.Prefix);
        // A player who has left loses Plans, along with Circle, Following and Progress below.
        if (!me.Left && S("plans"))
            NavItem(b, 10, "/plan", Label("📅", "Plans", p =>
            {
                // A pending invitation takes priority over the "tonight" pill. That pill shows
                // when the player has their own plan or has accepted an invitation.
                if (InvitedTonight(me)) AddPill(p, 0, "invite");
                else if (me.Plan != null || Game.AcceptedInvitation != null) AddPill(p, 1, "tonight", "pill new");
            }));
        if (S("goals")) NavItem(b, 11, "/goals", Label("🏁", "Goals"));
        if (g.Map != null && S("map")) NavItem(b, 12, "/map", Label("🗺\uFE0F", "Map"));
        if (g.Scenarios.Count > 0 && S("scenario"))
        {
            var (icon, label) = ScenarioEngine.MenuEntry(g.Scenarios);
            NavItem(b, 13, "/scenario", Label(icon, label, p =>
            {
                // The scenario menu pill appears when any of the player's scenarios has an entry
                // whose Action.Panel is empty.
                if (Game.MyScenarios().Any(x => x.Item2.Any(c => c.Action.Panel.Length == 0)))
                    AddPill(p, 0, "move", "pill new");
            }));
            foreach (var run in g.Scenarios)
                foreach (var (panel, move) in ScenarioEngine.PanelsFor(run, me.Id, g.Day, new GameScenarioReader(g)))
                    NavItem(b, 14, "/scenario/" + run.Spec.Id + "/" + panel.Id,
                        Label(panel.Icon.Length > 0 ? panel.Icon : "▸", panel.Label, p =>
                        {
                            if (move) AddPill(p, 0, "move", "pill new");
                        }));
        }
        if (!me.Left)
        {
            if (S("characters"))
                NavItem(b, 15, "/circle", Label("★", g.NoCircles ? "Characters" : "Circle", p =>
                {
                    // The "new" pill needs a free character slot, plus one of these: recruits
                    // don't come to the player, there is an offer waiting, or the circle is empty.
                    if (Game.CanAddCharacter &&
                        (!g.RecruitsComeToYou || Game.MyOffers().Count > 0 || Game.MyCircle().Count == 0))
                        AddPill(p, 0, "new", "pill new");
                }));
            if (S("following")) NavItem(b, 16, "/following", Label("👥", "Following"));
            if (S("progress"))
                NavItem(b, 17, "/progress", Label("⬆", "Progress", p =>
                {
                    if (me.StatPoints > 0) AddPill(p, 0, me.StatPoints);
                }));
        }
        if (S("world")) NavItem(b, 18, "/world", Label("🌍", "World"));
        if ((g.StartDate.HasValue || g.Calendar.Count > 0) && S("calendar"))
            NavItem(b, 19, "/calendar", Label("📅", "Calendar"));
        if (g.Multiplayer && S("leaderboard")) NavItem(b, 20, "/leaderboard", Label("🏆", "Leaderboard"));
        if (S("profile")) NavItem(b, 21, "/u/" + me.Handle, Label("👤", "Profile"));
        b.AddMarkupContent(22, "<div class=\"spacer\"></div>");
        // The host gets in-page settings and the main-menu link. Guests get both app-only deep
        // links and, when a guest home is known, not-app links. The app-only and not-app classes
        // separate the two sets.
        if (Game.IsHost)
        {
            if (S("settings")) NavItem(b, 23, "/settings", Label("⚙", "Settings"), "navitem small");
            MainMenuLink(b, 24);
        }
        else
        {
            Link(b, 25, "navitem small app-only", AppSettingsLink(me, g), "⚙", "Settings");
            b.AddMarkupContent(26, "<a class=\"navitem small app-only\" href=\"brinobex://home\">⏏ <span>Main menu</span></a>");
            if (Game.GuestHome is { } home)
            {
                Link(b, 27, "navitem small not-app", PlayerSession.LendLink(home, Nav.BaseUri, me, g.World.Name), "⚙", "Settings");
                Link(b, 28, "navitem small not-app", PlayerSession.LeaveLink(home, Nav.BaseUri), "⏏", "Main menu");
            }
        }
        // The identity card links to the player's profile and notes when they have left and are
        // only watching.
        if (S("profile"))
        {
            b.OpenElement(29, "a");
            b.AddAttribute(30, "class", "me-card");
            b.AddAttribute(31, "href", "/u/" + me.Handle);
            AddAvatar(b, 32, me.AvatarSeed, me.Name, 38);
            b.OpenElement(33, "div");
            b.OpenElement(34, "b");
            b.AddContent(35, me.Name);
            b.CloseElement();
            b.OpenElement(36, "small");
            b.AddContent(37, "@" + me.Handle + (me.Left ? " · 👋 watching" : ""));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(38, "main");
        b.AddAttribute(39, "class", "center");
        // Having left takes priority over a dropped AI lend. Only one of the two banners shows.
        if (me.Left)
        {
            b.OpenElement(40, "div");
            b.AddAttribute(41, "class", "alert left-banner");
            b.AddMarkupContent(42, "👋 <b>You've left Brinobex</b>");
            // Appends the leaving reason after a colon when there is one, otherwise a full stop.
            b.AddContent(43, me.LeftReason.Length > 0 ? ": " + me.LeftReason : ".");
            b.AddMarkupContent(44, " <small>You're watching now: you can read everything public, your messages and your notifications, but you can't post, message, make plans or take part in nights.</small>");
            b.CloseElement();
        }
        else if (Game.LendDropped)
            b.AddMarkupContent(45, "<div class=\"alert left-banner\">🔌 <b>Your Brinobex stopped sharing its AI with this game</b>\r\n                    <small>You're watching until it reconnects: keep Brinobex running on your PC or phone, connected to this game. You can read everything, but you can't post, message, make plans or take part in nights meanwhile.</small></div>");
        b.OpenComponent<TutorialCard>(46);
        b.CloseComponent();
        b.AddContent(47, Body);
        b.CloseElement();

        b.OpenElement(48, "aside");
        b.AddAttribute(49, "class", "rightbar");
        if (S("day")) DayCard(b, 50, g, me);
        // Only the host sees the invite card, and it carries the firewall hint.
        if (g.Multiplayer && Game.IsHost) InviteCard(b, 51, g, true);
        if (S("stats")) StatsCard(b, 52, me);
        // The status card appears only when the player has at least one property.
        if (S("status") && g.PropertiesOf(me.Id) is { Count: > 0 } properties) StatusCard(b, 53, properties);
        if (S("goal") && g.ActiveMilestoneOf(me.Id) is { } goal) GoalCard(b, 54, goal);
        if (S("happening")) Happening(b, 55, g);
        if (S("ranking")) RankingCard(b, 56, me);
        if (S("people")) PeopleCard(b, 57, g, me);
        b.CloseElement();
        b.CloseElement();

        b.OpenComponent<EngineBanner>(58);
        b.CloseComponent();
        b.OpenComponent<EventModal>(59);
        b.CloseComponent();
        b.OpenComponent<MilestoneModal>(60);
        b.CloseComponent();
        b.OpenComponent<VictoryModal>(61);
        b.CloseComponent();
        // Players get an idle tooltip and an error hint that points to the LLM connection
        // settings.
        JobsAndError(b, 62, "The world keeps going while you're idle. Anything you do takes priority.",
            "(check Settings → LLM connection · click to dismiss)");
        b.CloseRegion();
    }

    void DayCard(RenderTreeBuilder b, int seq, GameState g, Player me)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card daycard");
        DayRow(b, 2, g);
        // Example: 3 of 5 actions used gives a meter at 60. Math.Max guards a zero allowance, and
        // Math.Min caps at 100 if actions exceed it.
        Meter(b, 3, Math.Min(100, me.ActionsToday * 100 / Math.Max(1, g.ActionsPerDay)));
        b.OpenElement(4, "small");
        // The first matching case wins: left, then event pending, then ready for night, then the
        // count of remaining actions.
        b.AddContent(5, me.Left ? "👋 You've left Brinobex: watching."
            : me.EventPending ? "The day is over…"
            : me.ReadyForNight ? "You've finished your day."
            : $"{g.ActionsPerDay - me.ActionsToday} actions left today");
        b.CloseElement();
        if (g.Multiplayer)
        {
            // Waiting is computed once and reused for the waiting text and the host's force
            // button.
            var waiting = Game.WaitingFor();
            if (!me.Left)
            {
                // The end-day button shows until the player is ready or has an event pending.
                // After that they see whom the night is waiting on, unless an event is pending.
                if (!me.ReadyForNight && !me.EventPending)
                {
                    b.OpenElement(6, "button");
                    b.AddAttribute(7, "class", "btn ghost small end-day");
                    b.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Game.EndMyDay));
                    b.AddAttribute(9, "title", "Skip your remaining actions: the night starts once everyone is done");
                    b.AddContent(10, "🌙 End my day");
                    b.CloseElement();
                }
                else if (waiting.Count > 0 && !me.EventPending)
                {
                    b.OpenElement(11, "small");
                    b.AddAttribute(12, "class", "muted waiting");
                    b.AddContent(13, "Waiting for " + Handles(waiting) + " to finish their day…");
                    b.CloseElement();
                }
            }
            // The away list shows other players who haven't left and are marked away. It excludes
            // this player.
            var away = g.Players.Values.Where(p => p.Id != me.Id && !p.Left && Game.IsAway(p.Id)).ToList();
            if (away.Count > 0)
            {
                b.OpenElement(14, "small");
                b.AddAttribute(15, "class", "muted waiting");
                b.AddAttribute(16, "title", "No sign of them for 10 minutes: days and nights go on without them until they're back");
                b.AddContent(17, "💤 Away: " + Handles(away) + " (not waited for)");
                b.CloseElement();
            }
            // The host can force the night only once their own day or night is done and others are
            // still waited on. A pending event changes the button to "start the next day".
            if (Game.IsHost && waiting.Count > 0 && (me.ReadyForNight || me.NightDone))
                ForceNightButton(b, 18, me.EventPending);
        }
        // Only invitations marked accepted count as coming. Unanswered ones, with a null answer,
        // are not counted.
        if (me.Plan is { } plan)
        {
            b.OpenElement(19, "a");
            b.AddAttribute(20, "class", "tonight");
            b.AddAttribute(21, "href", "/plan");
            b.AddContent(22, "📅 Tonight: " + Prompts.Clip(plan.Topic ?? "", 50) + " ");
            b.OpenElement(23, "small");
            b.AddContent(24, $"({plan.Invites.Count(i => i.Accepted == true)} coming)");
            b.CloseElement();
            b.CloseElement();
        }
        var accepted = Game.AcceptedInvitation;
        // The organizer's name comes from looking up OrganizerId as a user, falling back to the
        // plan's organizing player. If neither is found, no "Going to" line is shown.
        var organizer = accepted == null ? null
            : (accepted.OrganizerId is { } organizerId ? Game.GetUser(organizerId)?.Name : null)
              ?? Game.PlanOrganizerPlayer(accepted)?.Name;
        // Without a named accepted plan, a pending invitation shows an answer prompt instead.
        if (accepted != null && organizer != null)
        {
            b.OpenElement(25, "a");
            b.AddAttribute(26, "class", "tonight");
            b.AddAttribute(27, "href", "/plan");
            b.AddContent(28, "📅 Going to " + organizer + "'s: " + Prompts.Clip(accepted.Topic ?? "", 40));
            b.CloseElement();
        }
        else if (InvitedTonight(me))
            b.AddMarkupContent(29, "<a class=\"tonight\" href=\"/plan\">📅 You've been invited out tonight. Answer?</a>");
        // Shows the make-plans prompt when the player has no plan of their own, can plan and Plans
        // is enabled. This check is separate from the lines above, so it can appear alongside
        // them.
        if (me.Plan == null && Game.CanPlan && S("plans"))
            b.AddMarkupContent(30, "<a class=\"tonight muted\" href=\"/plan\">📅 No plans tonight. Make some?</a>");
        b.CloseElement();
        b.CloseRegion();
    }

    static void StatsCard(RenderTreeBuilder b, int seq, Player me)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card stats");
        b.OpenElement(2, "div");
        b.OpenElement(3, "b");
        // N0 formats the follower count with group separators and no decimals.
        b.AddContent(4, me.Followers.ToString("N0"));
        b.CloseElement();
        b.AddMarkupContent(5, "<small>Followers</small>");
        b.CloseElement();
        b.OpenElement(6, "div");
        b.OpenElement(7, "b");
        b.AddContent(8, "Lv " + me.Level);
        b.CloseElement();
        b.OpenElement(9, "small");
        // The chapter appears only beyond chapter 1. XP is shown against the threshold for the
        // next level, at this player's XP scale.
        b.AddContent(10, (me.Chapter > 1 ? $"Ch {me.Chapter} · " : "") +
            $"{me.Xp} / {GameService.XpForLevel(me.Level + 1, me.XpScale)} XP");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(11, "div");
        b.OpenElement(12, "b");
        // A reputation of zero gets the "pos" class.
        b.AddAttribute(13, "class", me.Reputation >= 0 ? "pos" : "neg");
        b.AddContent(14, me.Reputation);
        b.CloseElement();
        b.AddMarkupContent(15, "<small>Reputation</small>");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    static void StatusCard(RenderTreeBuilder b, int seq, List<PersonProperty> properties)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card status-card");
        b.AddMarkupContent(2, "<small class=\"muted\">Status</small>");
        b.OpenElement(3, "ul");
        foreach (var property in properties)
        {
            b.OpenElement(4, "li");
            // The tooltip names the day the property began, and its source when one is set.
            b.AddAttribute(5, "title", property.Source.Length > 0
                ? $"Since day {property.Day}: {property.Source}"
                : $"Since day {property.Day}");
            b.OpenElement(6, "span");
            b.AddAttribute(7, "class", "status-icon");
            b.AddAttribute(8, "aria-hidden", "true");
            b.AddContent(9, property.Shown);
            b.CloseElement();
            b.AddContent(10, " " + property.Text);
            // Properties that fade are flagged as wearing off.
            if (property.Fades) b.AddMarkupContent(11, "<small class=\"muted\"> · wearing off</small>");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    static void GoalCard(RenderTreeBuilder b, int seq, Milestone goal)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "a");
        b.AddAttribute(1, "class", "card goal-card");
        b.AddAttribute(2, "href", "/goals");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "row");
        b.AddMarkupContent(5, "<small class=\"muted\">🏁 Current goal</small>");
        b.OpenElement(6, "small");
        b.AddContent(7, goal.Progress + "%");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(8, "b");
        b.AddContent(9, goal.Title);
        b.CloseElement();
        // The meter receives the goal's progress as it is. The Meter helper does no clamping.
        Meter(b, 10, goal.Progress);
        b.CloseElement();
        b.CloseRegion();
    }

    void RankingCard(RenderTreeBuilder b, int seq, Player me)
    {
        // The full ranking is used both for the rank and for the total count. Only the first five
        // are listed.
        var ranking = Game.Ranking();
        // FindIndex gives -1 when the player is absent, so rank becomes 0 and the position line is
        // hidden.
        var rank = ranking.FindIndex(r => r.Id == me.Id) + 1;
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.AddMarkupContent(2, "<h3>Most followed</h3>");
        foreach (var entry in ranking.Take(5))
            MiniUser(b, 3, entry.Handle, entry.AvatarSeed, entry.Name, d =>
            {
                d.OpenElement(0, "b");
                d.AddContent(1, entry.Name + (entry.Id == me.Id ? " (you)" : ""));
                d.CloseElement();
                d.OpenElement(2, "small");
                d.AddContent(3, entry.Followers.ToString("N0") + " followers");
                d.CloseElement();
            });
        b.OpenElement(4, "a");
        b.AddAttribute(5, "class", "trend");
        b.AddAttribute(6, "href", "/trending");
        if (rank > 0)
        {
            b.OpenElement(7, "small");
            b.AddContent(8, $"You're #{rank} of {ranking.Count}");
            b.CloseElement();
        }
        b.AddMarkupContent(9, "<b>See who's rising →</b>");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    void PeopleCard(RenderTreeBuilder b, int seq, GameState g, Player me)
    {
        // Worlds without circles show their main characters. Otherwise the player's own circle is
        // shown.
        var people = g.NoCircles ? g.MainCharacters.ToList() : Game.MyCircle();
        // An empty or null list returns before any region opens, so the card is left out entirely.
        if (people is not { Count: > 0 }) return;
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.OpenElement(2, "h3");
        b.AddContent(3, g.NoCircles ? "The world's own" : "Your people");
        b.CloseElement();
        foreach (var npc in people)
            MiniUser(b, 4, npc.Handle, npc.AvatarSeed, npc.Name, d =>
            {
                // Shows the relationship in words next to its raw value, as seen from this
                // player's id.
                var relationship = npc.RelationshipWith(me.Id);
                d.OpenElement(0, "b");
                d.AddContent(1, npc.Name);
                d.CloseElement();
                d.OpenElement(2, "small");
                d.AddContent(3, $"{Prompts.RelationshipWord(relationship)} ({relationship})");
                d.CloseElement();
            });
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>How friends on the network join; the host also sees the firewall hint.</summary>
    void InviteCard(RenderTreeBuilder b, int seq, GameState g, bool host)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card invite");
        b.AddMarkupContent(2, "<h3>Invite players</h3>");
        // Addresses are fetched only when LAN play is enabled. With none available, the not-open
        // hint is shown instead.
        var addresses = Lan.Enabled ? Lan.Addresses() : null;
        if (addresses is { Count: > 0 })
        {
            b.AddMarkupContent(3, "<p class=\"muted\">Friends on the same network open this link:</p>");
            // At most two addresses are listed, each as a full join link built from the address,
            // the LAN port and the world's join code.
            foreach (var address in addresses.Take(2))
            {
                b.OpenElement(4, "code");
                b.AddAttribute(5, "class", "invite-link");
                b.AddContent(6, $"http://{address}:{Lan.Port}/join/{g.JoinCode}");
                b.CloseElement();
            }
            b.OpenElement(7, "small");
            b.AddAttribute(8, "class", "muted");
            b.AddContent(9, "Code ");
            b.OpenElement(10, "b");
            b.AddContent(11, g.JoinCode);
            b.CloseElement();
            // Only the host variant adds the firewall hint and the note about internet play.
            b.AddContent(12, host
                ? ". " + Lan.FirewallHint + " Internet play (Tailscale etc.) isn't supported yet."
                : ".");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(13, "p");
            b.AddAttribute(14, "class", "muted");
            b.AddContent(15, Lan.NotOpenHint);
            b.CloseElement();
        }
        // The host always sees the player list, even when empty. Others see it only when it has
        // players, with away players marked.
        if (host || g.Players.Count > 0)
        {
            b.OpenElement(16, "small");
            b.AddAttribute(17, "class", "muted");
            b.AddContent(18, "Players: " + string.Join(", ",
                g.Players.Values.Select(p => "@" + p.Handle + (!host && Game.IsAway(p.Id) ? " (away)" : ""))));
            b.CloseElement();
        }
        b.OpenElement(19, "label");
        b.AddAttribute(20, "class", "check small");
        b.OpenElement(21, "input");
        b.AddAttribute(22, "type", "checkbox");
        b.AddAttribute(23, "checked", g.WaitForAll);
        // The checkbox's change value is cast to bool and sent to SetWaitForAll. Its checked state
        // is read back from the game on each render.
        b.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Game.SetWaitForAll((bool)e.Value!)));
        b.CloseElement();
        b.AddMarkupContent(25, " <span>Wait for all players <small class=\"muted\">(the day waits for anyone away)</small></span>");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    void Happening(RenderTreeBuilder b, int seq, GameState g)
    {
        // The tags are copied under the engine's lock, so a character's turn can't change them
        // while they are walked.
        List<string> tags;
        lock (Game.Engine.Sync) tags = g.World.Trending.ToList();
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.AddMarkupContent(2, "<h3>What's happening</h3>");
        b.OpenElement(3, "p");
        b.AddAttribute(4, "class", "situation");
        b.AddContent(5, g.World.Situation);
        b.CloseElement();
        foreach (var tag in tags)
        {
            b.OpenElement(6, "a");
            b.AddAttribute(7, "class", "trend");
            // The tag is escaped so characters such as spaces or slashes stay inside one path
            // segment.
            b.AddAttribute(8, "href", "/tag/" + Uri.EscapeDataString(tag));
            b.OpenElement(9, "small");
            b.AddContent(10, "Trending in " + g.World.Name);
            b.CloseElement();
            b.OpenElement(11, "b");
            b.AddContent(12, "#" + tag);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>What the engine is busy with, and the last error until it's dismissed.</summary>
    void JobsAndError(RenderTreeBuilder b, int seq, string? idleTitle, string hint)
    {
        b.OpenRegion(seq);
        var jobs = Game.ActiveJobs;
        if (jobs.Count > 0)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "jobs");
            b.AddMarkupContent(2, "<span class=\"dots\"><i></i><i></i><i></i></span>");
            // Shows the first job and counts the rest. Example: three jobs show the first one
            // followed by "(+2 more)".
            b.AddContent(3, jobs[0] + (jobs.Count > 1 ? $" (+{jobs.Count - 1} more)" : ""));
            b.CloseElement();
        }
        else if (Game.IdleActivity is { } idle)
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "jobs idle");
            if (idleTitle != null) b.AddAttribute(6, "title", idleTitle);
            b.AddContent(7, "✦ " + idle + "…");
            b.CloseElement();
        }
        // The error toast stays until clicked, and ClearError removes it. The hint is added as
        // markup, not as text.
        if (Game.LastError != null)
        {
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "toast error");
            b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Game.ClearError));
            b.AddContent(11, "⚠ " + Game.LastError + " ");
            b.AddMarkupContent(12, "<small>" + hint + "</small>");
            b.CloseElement();
        }
        b.CloseRegion();
    }

    void ForceNightButton(RenderTreeBuilder b, int seq, bool nightPending)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", "btn ghost small");
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Game.ForceNight));
        // The nightPending flag switches the button between starting the night and moving on past
        // unanswered night events.
        b.AddAttribute(3, "title", nightPending
            ? "Players who haven't answered their night event let it pass"
            : "Start the night for everyone now");
        b.AddContent(4, "⏩ " + (nightPending ? "Don't wait: start the next day" : "Start the night now"));
        b.CloseElement();
        b.CloseRegion();
    }

    void MainMenuLink(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "a");
        b.AddAttribute(1, "class", "navitem small");
        b.AddAttribute(2, "href", "/");
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitToMenu));
        // The browser's default navigation is suppressed, so the click runs ExitToMenu. That
        // closes the game before navigating to the root.
        b.AddEventPreventDefaultAttribute(4, "onclick", true);
        b.AddMarkupContent(5, "⏏ <span>Main menu</span>");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// True when any player invitation has an invite for this player's id that is still unanswered,
    /// meaning its answer is null.
    /// </summary>
    bool InvitedTonight(Player me) =>
        Game.PlayerInvitations().Any(p => p.Invites.Any(i => i.UserId == me.Id && !i.Accepted.HasValue));

    static string Handles(IEnumerable<Player> players) => string.Join(", ", players.Select(p => "@" + p.Handle));

    /// <summary>
    /// Clips the milestone title to 40 characters and adds its progress. Without a milestone, shows
    /// a fixed placeholder.
    /// </summary>
    static string MilestoneLine(Milestone? milestone) =>
        milestone != null ? $"🏁 {Prompts.Clip(milestone.Title, 40)} · {milestone.Progress}%" : "no milestone yet";

    /// <summary>
    /// Wraps a fragment in the solo container. A null fragment leaves the container empty.
    /// </summary>
    static void Solo(RenderTreeBuilder b, int seq, RenderFragment? content)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "solo");
        b.AddContent(2, content);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Match is passed to NavLink only when given, so NavLink keeps its own default otherwise.
    /// </summary>
    static void NavItem(RenderTreeBuilder b, int seq, string href, RenderFragment content,
        string cls = "navitem", NavLinkMatch? match = null)
    {
        b.OpenRegion(seq);
        b.OpenComponent<NavLink>(0);
        b.AddComponentParameter(1, "class", cls);
        b.AddComponentParameter(2, "href", href);
        if (match != null) b.AddComponentParameter(3, "Match", match.Value);
        b.AddComponentParameter(4, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment with the icon, the label in a span, then the optional extra content,
    /// which is how pills are attached to nav entries.
    /// </summary>
    static RenderFragment Label(string icon, string label, RenderFragment? extra = null) => b =>
    {
        b.AddContent(0, icon + " ");
        b.OpenElement(1, "span");
        b.AddContent(2, label);
        b.CloseElement();
        b.AddContent(3, extra);
    };

    /// <summary>
    /// The value is an object, so counts and words such as "new" or "tonight" both render through
    /// AddContent.
    /// </summary>
    static void AddPill(RenderTreeBuilder b, int seq, object value, string cls = "pill")
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "b");
        b.AddAttribute(1, "class", cls);
        b.AddContent(2, value);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// A plain anchor styled like a nav entry, for targets that NavLink shouldn't highlight, such
    /// as deep links and external homes.
    /// </summary>
    static void Link(RenderTreeBuilder b, int seq, string cls, string href, string icon, string label)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "a");
        b.AddAttribute(1, "class", cls);
        b.AddAttribute(2, "href", href);
        b.AddContent(3, icon + " ");
        b.OpenElement(4, "span");
        b.AddContent(5, label);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    static void AddAvatar(RenderTreeBuilder b, int seq, string seed, string name, int size)
    {
        b.OpenRegion(seq);
        b.OpenComponent<Avatar>(0);
        b.AddComponentParameter(1, "Seed", seed);
        b.AddComponentParameter(2, "Name", name);
        b.AddComponentParameter(3, "Size", size);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// A compact profile link: a 34-pixel avatar, then the caller's details fragment inside a div.
    /// </summary>
    static void MiniUser(RenderTreeBuilder b, int seq, string handle, string seed, string name, RenderFragment details)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "a");
        b.AddAttribute(1, "class", "mini-user");
        b.AddAttribute(2, "href", "/u/" + handle);
        AddAvatar(b, 3, seed, name, 34);
        b.OpenElement(4, "div");
        b.AddContent(5, details);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The day label comes from the state's own DayLabel for the current day, shown beside the
    /// world name.
    /// </summary>
    static void DayRow(RenderTreeBuilder b, int seq, GameState g)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row");
        b.OpenElement(2, "b");
        b.AddContent(3, g.DayLabel(g.Day));
        b.CloseElement();
        b.OpenElement(4, "span");
        b.AddContent(5, g.World.Name);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Writes the percent straight into an inline width. Callers are responsible for keeping it
    /// within 0 to 100.
    /// </summary>
    static void Meter(RenderTreeBuilder b, int seq, int percent)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "meter");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "style", "width:" + percent + "%");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }
}
