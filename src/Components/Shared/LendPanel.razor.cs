/*
 * Lets a player lend this device's AI to a friend's game and shows how that lending is going. On
 * start it loads the stored lend settings, subscribes to the worker's change event and turns an
 * optional landing query into a pending offer. Rendering draws the offer card while an offer is
 * pending, and below it either a "not in a game" note or the live status, stats and controls.
 * Every edit copies the current settings, changes the copy, saves it and reads the result back
 * from the store. Dispose removes the event subscription.
 */
using Brinobex.Game;
using Brinobex.Game.Compute;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Text.Json;

namespace Brinobex.Components.Shared;

/// <summary>
/// How a player lends their device to a friend's game. When a shared link brings them here, it
/// shows the offer card. After that it shows the standing "Sharing" screen: the link's state,
/// what is lent and how much, and the way back into the game.
/// </summary>
public class LendPanel : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AvatarService Avatars { get; set; } = null!;
    /// <summary>
    /// Supplies the connection state, message and job counters shown below; its Changed event is
    /// what triggers a redraw while the panel is open.
    /// </summary>
    [Inject] private WorkerClient Worker { get; set; } = null!;
    [Inject] private SettingsStore Store { get; set; } = null!;

    /// <summary>
    /// The panel's view of Store.Lend. Edits never change this object in place: they change a copy
    /// and replace this field after saving.
    /// </summary>
    private LendSettings _lend = new();
    /// <summary>
    /// Set only by OnInitialized from a valid landing link. While it is non-null the offer card is
    /// drawn, and AcceptOffer or "Not now" clears it.
    /// </summary>
    private LendSettings? _offer;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<h2 id=\"lend\">Sharing with a friend's game</h2>");
        // No return after the card, so the rest of the panel still renders beneath it, which is
        // usually the "not in a friend's game" note for a first-time visitor.
        if (_offer is { } offer)
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "card");
            __builder.OpenElement(3, "p");
            __builder.AddContent(4, "Share this ");
            __builder.AddContent(5, AppPlatform.Device);
            __builder.AddContent(6, "'s AI with ");
            __builder.OpenElement(7, "b");
            // The world name is preferred; when it is empty the host URL is shown instead, already
            // cut down to scheme, host and port by OnInitialized.
            __builder.AddContent(8, offer.HostWorld.Length > 0 ? offer.HostWorld : offer.HostUrl);
            __builder.CloseElement();
            __builder.AddContent(9, " as ");
            __builder.OpenElement(10, "b");
            __builder.AddContent(11, "@");
            __builder.AddContent(12, offer.PlayerHandle);
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "?\r\n            Everyone in a multiplayer game shares their AI: yours answers some of the game's AI work, so everyone plays fast. Your engine stays on this ");
            __builder.AddContent(14, AppPlatform.Device);
            __builder.AddContent(15, "; it only connects out to the host.");
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\r\n        ");
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "row");
            __builder.OpenElement(19, "button");
            __builder.AddAttribute(20, "class", "btn primary");
            __builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptOffer));
            __builder.AddContent(22, "Share my ");
            __builder.AddContent(23, AppPlatform.Device);
            __builder.AddContent(24, "'s AI");
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n            ");
            __builder.OpenElement(26, "button");
            __builder.AddAttribute(27, "class", "btn ghost");
            // Only drops the offer and saves nothing, so reloading the same landing link parses
            // the query again and shows the card again.
            __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _offer = null; }));
            __builder.AddContent(29, "Not now");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Status and controls need a host. They are drawn when Lending is set or a host URL is
        // stored, and skipped only when both are missing.
        if (!_lend.Lending && _lend.HostUrl.Length == 0)
        {
            __builder.AddMarkupContent(30, "<p class=\"muted\">Not in a friend's game. To play in one, join it with <a href=\"/\">Join a friend's game</a> on the main menu,\r\n        or use \"Share your AI\" in the ⋯ menu while you're in their game.</p>");
            return;
        }

        __builder.OpenElement(31, "p");
        // Any state other than the three named ones falls to the "Not connected" branch.
        // Worker.Message is then appended after whichever badge was chosen.
        switch (Worker.State)
        {
            case LendState.Connected:
                __builder.AddMarkupContent(32, "<span class=\"pos\">● Connected.</span>");
                break;
            case LendState.Connecting:
                __builder.AddMarkupContent(33, "<span>◌ Connecting…</span>");
                break;
            case LendState.Off:
                __builder.AddMarkupContent(34, "<span class=\"muted\">○ Paused.</span>");
                break;
            default:
                __builder.AddMarkupContent(35, "<span class=\"neg\">● Not connected.</span>");
                break;
        }
        __builder.AddContent(36, Worker.Message);
        __builder.CloseElement();
        __builder.AddMarkupContent(37, "\r\n    ");

        __builder.OpenElement(38, "p");
        __builder.AddAttribute(39, "class", "muted");
        __builder.AddContent(40, "Host: ");
        __builder.AddContent(41, _lend.HostUrl);
        __builder.AddContent(42, " ");
        __builder.AddContent(43, _lend.HostWorld.Length > 0 ? "(" + _lend.HostWorld + ")" : "");
        __builder.AddMarkupContent(44, " · you play as @");
        __builder.AddContent(45, _lend.PlayerHandle);
        __builder.AddMarkupContent(46, " ·\r\n        ");
        __builder.AddContent(47, Worker.JobsDone);
        __builder.AddContent(48, " jobs done");
        // Optional parts appear only when they mean something. The failure count shows only above
        // zero, and the average only once a job is done, so it never shows an average over no
        // jobs. For example, AverageSeconds 2.345 renders as " · 2.3s each".
        __builder.AddContent(49, Worker.JobsFailed > 0 ? $", {Worker.JobsFailed} failed" : "");
        __builder.AddContent(50, Worker.JobsDone > 0 ? $" · {Worker.AverageSeconds:0.0}s each" : "");
        __builder.AddContent(51, Worker.Running > 0 ? $" · {Worker.Running} running now" : "");
        __builder.CloseElement();
        __builder.AddMarkupContent(52, "\r\n    ");

        __builder.OpenElement(53, "p");
        __builder.AddAttribute(54, "class", "muted");
        __builder.AddContent(55, "This ");
        __builder.AddContent(56, AppPlatform.Device);
        __builder.AddContent(57, "'s AI writes some of the game's posts, replies and scenes: everyone in a multiplayer game shares theirs, so it stays fast.");
        __builder.CloseElement();
        __builder.AddMarkupContent(58, "\r\n    ");

        __builder.OpenElement(59, "label");
        __builder.AddAttribute(60, "class", "check");
        __builder.OpenElement(61, "input");
        __builder.AddAttribute(62, "type", "checkbox");
        __builder.AddAttribute(63, "checked", _lend.LendPictures);
        // The stored LendPictures value is still shown as the checked state while disabled;
        // turning profile pictures on re-enables it.
        __builder.AddAttribute(64, "disabled", !Avatars.Enabled);
        __builder.AddAttribute(65, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Change(l => { l.LendPictures = (bool)e.Value!; })));
        __builder.CloseElement();
        __builder.AddMarkupContent(66, "\r\n        ");
        __builder.OpenElement(67, "span");
        __builder.AddMarkupContent(68, "<b>Lend my picture generation</b>: paints profile pictures for the game.");
        __builder.AddContent(69, Avatars.Enabled ? "" : " (Turn profile pictures on above first.)");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(70, "\r\n    ");

        __builder.OpenElement(71, "label");
        __builder.AddMarkupContent(72, "At most\r\n        ");
        __builder.OpenElement(73, "select");
        __builder.AddAttribute(74, "value", _lend.MaxParallel);
        // The option values are the strings "1" to "4", so int.Parse yields 1 to 4.
        __builder.AddAttribute(75, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Change(l => { l.MaxParallel = int.Parse((string)e.Value!); })));
        for (var n = 1; n <= 4; n++)
        {
            __builder.OpenElement(76, "option");
            __builder.AddAttribute(77, "value", n);
            __builder.AddContent(78, n);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(79, " jobs at once\r\n    ");
        __builder.CloseElement();
        __builder.AddMarkupContent(80, "\r\n    ");

        __builder.OpenElement(81, "div");
        __builder.AddAttribute(82, "class", "row");
        __builder.OpenElement(83, "button");
        __builder.AddAttribute(84, "class", "btn primary");
        __builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToGame));
        __builder.AddMarkupContent(86, "▶ Back to ");
        __builder.AddContent(87, _lend.HostWorld.Length > 0 ? _lend.HostWorld : "the game");
        __builder.CloseElement();
        __builder.AddMarkupContent(88, "\r\n        ");
        __builder.OpenElement(89, "button");
        __builder.AddAttribute(90, "class", "btn ghost");
        __builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Stop));
        __builder.AddContent(92, "Leave this game (stops sharing with it)");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Start from the stored settings. The subscription made on the next line must be undone in
        // Dispose.
        _lend = Store.Lend;
        Worker.Changed += Redraw;
        // The landing link from a friend's game: ?lend=<host url>&worker=<token>&handle=<you>&world=<world>.
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(Nav.Uri).Query);
        // An offer is made only when both lend and worker are present and the host parses as an
        // absolute http or https URL. Handle and world are optional and default to empty.
        // GetLeftPart(Authority) keeps scheme, host and port and drops any path or query.
        if (query["lend"] is string host && query["worker"] is string token && Uri.TryCreate(host, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
            _offer = new LendSettings
            {
                HostUrl = uri.GetLeftPart(UriPartial.Authority),
                WorkerToken = token,
                PlayerHandle = query["handle"] ?? "",
                HostWorld = query["world"] ?? "",
            };
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so Changed may be raised
    /// from any thread.
    /// </summary>
    private void Redraw() => InvokeAsync(StateHasChanged);

    private void Save(LendSettings l)
    {
        // The saved object is not kept. _lend is re-read from the store, so the panel shows
        // whatever the store actually holds after saving.
        Store.Save(l);
        _lend = Store.Lend;
    }

    /// <summary>Edits from the checkbox and the jobs-at-once picker.</summary>
    private void Change(Action<LendSettings> edit)
    {
        // Copy first, so the object currently in _lend is not mutated by the edit.
        var l = Copy(_lend);
        edit(l);
        Save(l);
    }

    /// <summary>"Share my AI": remember the host and drop the offer.</summary>
    private void AcceptOffer()
    {
        // The offer card is the only place that wires this handler, and it renders only while
        // _offer is set.
        var offer = _offer!;
        // LendPictures and MaxParallel carry over from the current settings; only the four host
        // fields are taken from the offer.
        var l = Copy(_lend);
        l.HostUrl = offer.HostUrl;
        l.WorkerToken = offer.WorkerToken;
        l.PlayerHandle = offer.PlayerHandle;
        l.HostWorld = offer.HostWorld;
        Save(l);
        _offer = null;
    }

    /// <summary>
    /// Back into the friend's game to play: through the page script where it can, else a full
    /// navigation to the host's feed.
    /// </summary>
    private async Task BackToGame()
    {
        // Trailing slashes are trimmed so that appending "/feed" never produces a double slash for
        // a stored host that ends in '/'.
        var host = _lend.HostUrl.TrimEnd('/');
        var url = host + "/feed";
        // A JSException, for example when the page script lacks this function, falls back to a
        // full page load of the same URL. Other exceptions are not caught.
        try { await JS.InvokeVoidAsync("chirp.enterGame", url); }
        catch (JSException) { Nav.NavigateTo(url, forceLoad: true); }
    }

    /// <summary>Walk away: keep the device but forget the host.</summary>
    private void Stop() => Change(l => { l.HostUrl = l.WorkerToken = l.HostWorld = l.PlayerHandle = ""; });

    /// <summary>
    /// Only these six properties carry into the copy. A settable property left out here would come
    /// back at its default after any Change, AcceptOffer or Stop.
    /// </summary>
    private static LendSettings Copy(LendSettings l) => new()
    {
        HostUrl = l.HostUrl,
        WorkerToken = l.WorkerToken,
        HostWorld = l.HostWorld,
        PlayerHandle = l.PlayerHandle,
        LendPictures = l.LendPictures,
        MaxParallel = l.MaxParallel,
    };

    /// <summary>
    /// Without this unsubscribe the worker would keep calling Redraw on a panel that is gone.
    /// </summary>
    public void Dispose() => Worker.Changed -= Redraw;
}
