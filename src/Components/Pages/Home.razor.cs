/*
 * Renders the start menu as a hand-built Blazor render tree. It shows a hero block of navigation
 * links, a notice while this install is sharing its AI with another game, join and public-server
 * panels, and the saved worlds, each with play, host-copy and two-step delete buttons. Non-hosts
 * see only the page title and a HostOnly component. Two fields hold the page's state, the cached
 * save list (reloaded after each copy or delete) and the id waiting for delete confirmation, and
 * rendering reads both. Events from the worker client and the settings store redraw the page while
 * it is alive, and Dispose detaches them.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Brinobex.Game.Compute;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

[Route("/")]
public class Home : GameComponent
{
    /// <summary>
    /// Supplies the lending connection state shown in the sharing notice, and raises Changed when
    /// that state moves.
    /// </summary>
    [Inject] private WorkerClient Worker { get; set; } = default!;
    /// <summary>
    /// Holds the current lending details read by RenderLending, and raises LendChanged when they
    /// change.
    /// </summary>
    [Inject] private SettingsStore Store { get; set; } = default!;

    /// <summary>
    /// Cached copy of the saves, so rendering does not query storage. It is refreshed after any
    /// action that adds or removes a save.
    /// </summary>
    private List<SaveSummary> _saves = [];
    /// <summary>
    /// Id of the one save whose Delete button has been clicked once, or null. A single field means
    /// at most one row shows the confirm button at a time.
    /// </summary>
    private string? _confirmDelete;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Runs after base.OnInitialized so the services set up by the base component are ready
        // before the saves are read.
        _saves = Game.ListSaves();
        // Reads the "left" query parameter. For example "/?left=abc" yields "abc", and a URL
        // without it yields null.
        var leftHost = System.Web.HttpUtility.ParseQueryString(new Uri(Nav.Uri).Query)["left"];
        // Lending for the named host is stopped only on a host and only when the parameter holds a
        // non-empty value.
        if (IsHost && !string.IsNullOrEmpty(leftHost)) Store.StopLending(leftHost);
        Worker.Changed += Redraw;
        Store.LendChanged += Redraw;
    }
    /// <summary>
    /// Store and worker events can fire outside the renderer's dispatcher, so StateHasChanged is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void Redraw() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Passes null instead of a specific host, unlike the query-string path in OnInitialized.
    /// </summary>
    private void StopSharing() => Store.StopLending(null);
    /// <summary>
    /// Detaches both handlers so the services stop holding a reference to a page that is gone.
    /// </summary>
    public override void Dispose() { base.Dispose(); Worker.Changed -= Redraw; Store.LendChanged -= Redraw; }

    private void Load(string id)
    {
        // Navigates to the feed only when Load reports success. On failure the menu stays as it
        // is.
        if (Game.Load(id)) Nav.NavigateTo("/feed");
    }

    private void HostCopy(string id)
    {
        var copyId = Game.CopyAsMultiplayer(id);
        // The list is reloaded even when no copy id came back, so whatever the copy step saved
        // still shows up.
        _saves = Game.ListSaves();
        // Opens the new copy at once, reusing Load's success check before it navigates.
        if (copyId != null) Load(copyId);
    }

    private void Delete(string id)
    {
        Game.DeleteSave(id);
        _saves = Game.ListSaves();
        // Clears the confirmation so the next render shows a plain Delete button again.
        _confirmDelete = null;
    }

    /// <summary>
    /// Creating the callback with this as receiver makes Blazor re-render this component after the
    /// handler runs. That is how the delete-confirm toggle becomes visible without an explicit
    /// StateHasChanged.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Sequence numbers are fixed literals that climb in render order across the helper methods
    /// (hero 6–23, lending 24–42, panels 43–45, saves 46–92). Blazor's diffing matches frames by
    /// these numbers, so new elements need unused numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Brinobex")));
        builder.CloseComponent();

        // The page title is added before this check, so non-hosts still get a tab title.
        if (!IsHost)
        {
            builder.OpenComponent<HostOnly>(3);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "menu");

        RenderHero(builder);
        RenderLending(builder);

        builder.OpenComponent<JoinFriend>(43);
        builder.CloseComponent();
        builder.AddMarkupContent(44, "\r\n    ");
        builder.OpenComponent<PublicServers>(45);
        builder.CloseComponent();

        if (_saves.Count > 0) RenderSaves(builder);

        builder.CloseElement();
    }

    private void RenderHero(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "menu-hero");
        builder.AddMarkupContent(8, "<div class=\"logo big\">✦</div>\r\n        ");
        builder.AddMarkupContent(9, "<h1>Brinobex</h1>\r\n        ");
        builder.AddMarkupContent(10, "<p>A social network where everyone else is imagined. Build a world, post into it, make friends and enemies, go viral — or get ratioed.</p>\r\n        ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "menu-actions");
        builder.AddMarkupContent(13, "<a class=\"btn primary big\" href=\"/new\">Create a new world</a>");
        // The Resume link appears only when a game is loaded, and it names that world.
        if (G != null)
        {
            builder.OpenElement(14, "a");
            builder.AddAttribute(15, "class", "btn big");
            builder.AddAttribute(16, "href", "/feed");
            builder.AddContent(17, "Resume ");
            builder.AddContent(18, G.World.Name);
            builder.CloseElement();
        }
        // Dedicated servers leave out the tutorial link and, further down, show a link to this
        // server in place of the dedicated-servers page.
        if (!Game.Dedicated)
            builder.AddMarkupContent(19, "<a class=\"btn big\" href=\"/tutorial\" title=\"Learn the game in a ready-made world, one menu at a time, then keep playing there\">📘 Tutorial</a>");
        builder.AddMarkupContent(20, "<a class=\"btn ghost\" href=\"/packs\">📦 Setting packs</a>\r\n            ");
        builder.AddMarkupContent(21, "<a class=\"btn ghost\" href=\"/settings\">⚙ LLM settings</a>");
        if (Game.Dedicated)
            builder.AddMarkupContent(22, "<a class=\"btn ghost\" href=\"/server\">🖧 This server</a>");
        else
            builder.AddMarkupContent(23, "<a class=\"btn ghost\" href=\"/servers\" title=\"Install Brinobex on a Linux server that runs games for others, and manage it\">🖧 Dedicated servers</a>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderLending(RenderTreeBuilder builder)
    {
        var lend = Store.Lend;
        // When nothing is being lent, no card is drawn and none of the sequence numbers 24–42 are
        // emitted.
        if (lend == null || !lend.Lending) return;

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "card lending-now");

        builder.OpenElement(26, "p");
        builder.AddMarkupContent(27, "🤝 Sharing your AI with ");
        builder.OpenElement(28, "b");
        // Falls back to the host URL when the world name is empty.
        builder.AddContent(29, lend.HostWorld.Length > 0 ? lend.HostWorld : lend.HostUrl);
        builder.CloseElement();
        // The " as @handle" suffix appears only when a player handle was recorded.
        builder.AddContent(30, lend.PlayerHandle.Length > 0 ? " as @" + lend.PlayerHandle : "");
        builder.AddMarkupContent(31, "\r\n                ");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "muted");
        builder.AddMarkupContent(34, "· ");
        builder.AddContent(35, Worker.State == LendState.Connected ? "connected" : "not connected");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(36, "\r\n            ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "row");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "btn ghost");
        builder.AddAttribute(41, "onclick", Click(StopSharing));
        builder.AddContent(42, "Leave that game (stop sharing)");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderSaves(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(46, "<h2>Saved worlds</h2>\r\n        ");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "saves");
        foreach (var s in _saves)
        {
            // Converted to local time and formatted with the "g" short date-and-time pattern of
            // the current culture.
            var savedAt = s.SavedAt.ToLocalTime().ToString("g");

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "save");

            builder.OpenElement(51, "div");
            builder.OpenElement(52, "b");
            builder.AddContent(53, s.WorldName);
            builder.CloseElement();
            if (s.Multiplayer)
                builder.AddMarkupContent(54, "<span class=\"badge-mp\">👥 Multiplayer</span>");
            if (s.Spectated)
            {
                builder.OpenElement(55, "small");
                builder.AddMarkupContent(56, "👁 Watching · Day ");
                builder.AddContent(57, s.Day);
                builder.AddMarkupContent(58, " · ");
                builder.AddContent(59, s.Cast);
                builder.AddMarkupContent(60, " characters playing · ");
                builder.AddContent(61, savedAt);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(62, "small");
                builder.AddContent(63, "@");
                builder.AddContent(64, s.PlayerHandle);
                builder.AddMarkupContent(65, " · Day ");
                builder.AddContent(66, s.Day);
                builder.AddMarkupContent(67, " · Lv ");
                builder.AddContent(68, s.Level);
                builder.AddMarkupContent(69, " · ");
                builder.AddContent(70, s.Followers.ToString("N0"));
                builder.AddMarkupContent(71, " followers · ");
                builder.AddContent(72, savedAt);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(73, "\r\n                    ");
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "save-actions");

            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "class", "btn primary");
            // Each foreach iteration has its own s, so every button's lambda captures the id of
            // its own row.
            builder.AddAttribute(78, "onclick", Click(() => Load(s.Id)));
            builder.AddContent(79, s.Spectated ? "Watch" : "Play");
            builder.CloseElement();

            // Only single-player saves can be copied as multiplayer, and only where the platform
            // allows hosting.
            if (!s.Multiplayer && AppPlatform.CanHost)
            {
                builder.OpenElement(80, "button");
                builder.AddAttribute(81, "class", "btn");
                builder.AddAttribute(82, "title", "Make a multiplayer copy of this world (the original stays single-player) and open it");
                builder.AddAttribute(83, "onclick", Click(() => HostCopy(s.Id)));
                builder.AddMarkupContent(84, "👥 Host as multiplayer");
                builder.CloseElement();
            }

            // The first click on Delete only marks the row. A second click on "Really delete?"
            // actually deletes it.
            if (_confirmDelete == s.Id)
            {
                builder.OpenElement(85, "button");
                builder.AddAttribute(86, "class", "btn danger");
                builder.AddAttribute(87, "onclick", Click(() => Delete(s.Id)));
                builder.AddContent(88, "Really delete?");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "class", "btn ghost");
                builder.AddAttribute(91, "onclick", Click(() => _confirmDelete = s.Id));
                builder.AddContent(92, "Delete");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
