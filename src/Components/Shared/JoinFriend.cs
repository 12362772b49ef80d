/*
 * Lets this device join a friend's hosted game from a pasted invite link, or rejoin one it joined
 * before from the list kept in the settings store. Both paths call a static WorkerClient method
 * and then GoInAsync. GoInAsync records the game, merges this device's lending settings into the
 * returned ones, saves them and sends the browser to the login URL with a home address attached.
 * While a call is pending, _busy disables the action buttons; on failure the message shows in the
 * matching alert and _busy clears.
 */
namespace Brinobex.Components.Shared;

using Game;
using Game.Compute;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

// Join a game a friend hosts on their network: paste their invite, land in their
// world as a guest (Game/Compute/WorkerClient), and from then on this device shares
// its AI with their game. Also the list of friends' games joined before: one tap
// rejoins, no link to track down.
using System.Net.Http;

public class JoinFriend : ComponentBase
{
    [Inject] WorkerClient Worker { get; set; } = null!;
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] HttpClient Http { get; set; } = null!;
    [Inject] Game.SettingsStore Store { get; set; } = null!;

    /// <summary>
    /// Whether the invite form is showing instead of the short pitch and its opening button.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Set at the start of a join or rejoin and cleared only on failure, so after a success the
    /// buttons stay disabled while GoInAsync hands over.
    /// </summary>
    private bool _busy;
    private string? _error;
    private string _link = "";
    /// <summary>
    /// Rejoin errors show under the list, kept apart from _error, which shows inside the invite
    /// form.
    /// </summary>
    private string? _rejoinError;
    /// <summary>
    /// The list entry being rejoined, matched by reference so only its button reads Rejoining….
    /// </summary>
    private Game.JoinedGame? _rejoining;
    /// <summary>
    /// The entry whose Forget was pressed once; its row swaps Forget for a Really forget? button,
    /// and arming another entry moves the prompt there.
    /// </summary>
    private Game.JoinedGame? _confirmForget;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The Friends' games heading and list render only when at least one joined game is
        // remembered.
        if (Store.Joined.Count > 0)
        {
            __builder.AddMarkupContent(0, "<h2>Friends' games</h2>\r\n    ");
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "saves");
            foreach (var j in Store.Joined)
            {
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", "save");
                __builder.OpenElement(5, "div");
                __builder.OpenElement(6, "b");
                __builder.AddContent(7, Fallback(j.WorldName, "A friend's world"));
                __builder.CloseElement();
                __builder.AddContent(8, " ");
                __builder.AddMarkupContent(9, "<span class=\"badge-mp\">👥 Multiplayer</span>\r\n                    ");
                __builder.OpenElement(10, "small");
                __builder.AddContent(11, "@");
                __builder.AddContent(12, j.Handle);
                __builder.AddMarkupContent(13, " · hosted at ");
                __builder.AddContent(14, j.HostUrl);
                __builder.AddMarkupContent(15, " · last played ");
                // Last played is converted to local time and shown in the culture's short date and
                // short time form.
                __builder.AddContent(16, j.LastPlayed.ToLocalTime().ToString("g"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(17, "\r\n                ");
                __builder.OpenElement(18, "div");
                __builder.AddAttribute(19, "class", "save-actions");
                __builder.OpenElement(20, "button");
                __builder.AddAttribute(21, "class", "btn primary");
                // Every Rejoin button is disabled while any join or rejoin is pending; the Forget
                // buttons are not.
                __builder.AddAttribute(22, "disabled", _busy);
                __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Rejoin(j)));
                __builder.AddContent(24, ReferenceEquals(_rejoining, j) ? "Rejoining…" : "Rejoin");
                __builder.CloseElement();
                if (ReferenceEquals(_confirmForget, j))
                {
                    __builder.OpenElement(25, "button");
                    __builder.AddAttribute(26, "class", "btn danger");
                    __builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Forget(j)));
                    __builder.AddContent(28, "Really forget?");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(29, "button");
                    __builder.AddAttribute(30, "class", "btn ghost");
                    __builder.AddAttribute(31, "title", "Remove it from this list (you won't be able to rejoin as @" + j.Handle + ")");
                    __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmForget = j));
                    __builder.AddContent(33, "Forget");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            if (_rejoinError is not null)
            {
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "alert");
                __builder.AddContent(36, _rejoinError);
                __builder.CloseElement();
            }
        }
        __builder.OpenElement(37, "div");
        __builder.AddAttribute(38, "class", "card join-friend");
        __builder.AddMarkupContent(39, "<h2>Join a friend's game</h2>");
        if (!_open)
        {
            __builder.OpenElement(40, "p");
            __builder.AddAttribute(41, "class", "muted");
            __builder.AddContent(42, "Got an invite link from a friend on your network? Join from here: your ");
            __builder.AddContent(43, AppPlatform.Device);
            __builder.AddContent(44, " shares its AI with their game, so it runs fast for everyone.");
            __builder.CloseElement();
            __builder.AddMarkupContent(45, "\r\n        ");
            __builder.OpenElement(46, "button");
            __builder.AddAttribute(47, "class", "btn");
            __builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = true));
            __builder.AddContent(49, "Join a friend's game");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(50, "label");
            __builder.AddContent(51, "Invite link ");
            __builder.OpenElement(52, "input");
            __builder.AddAttribute(53, "placeholder", "http://192.168.1.20:5283/join/ABCD2345");
            __builder.AddAttribute(54, "disabled", _busy);
            // Two-way binding: the input shows _link, a change event writes the new text back, and
            // SetUpdatesAttributeName tells the renderer that the browser itself updates value.
            __builder.AddAttribute(55, "value", BindConverter.FormatValue(_link));
            __builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, __value => _link = __value, _link));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(57, "\r\n        ");
            __builder.AddMarkupContent(58, "<small class=\"muted\">Once you're in, you choose who you play: one of their story's people, or someone of your own (in the lobby, if their game hasn't started yet).</small>\r\n        ");
            __builder.OpenElement(59, "small");
            __builder.AddAttribute(60, "class", "muted");
            __builder.AddContent(61, "While you play, this ");
            __builder.AddContent(62, AppPlatform.Device);
            __builder.AddContent(63, " shares its AI with their game: with everyone's AI working together, multiplayer stays fast.");
            __builder.CloseElement();
            __builder.AddMarkupContent(64, "\r\n        ");
            __builder.OpenElement(65, "small");
            __builder.AddAttribute(66, "class", "muted");
            __builder.AddContent(67, "Played in this world from this ");
            __builder.AddContent(68, AppPlatform.Device);
            __builder.AddContent(69, " before? You'll come back as the same player.");
            __builder.CloseElement();
            if (_error is not null)
            {
                __builder.OpenElement(70, "div");
                __builder.AddAttribute(71, "class", "alert");
                __builder.AddContent(72, _error);
                __builder.CloseElement();
            }
            __builder.OpenElement(73, "div");
            __builder.AddAttribute(74, "class", "row");
            __builder.OpenElement(75, "button");
            __builder.AddAttribute(76, "class", "btn primary");
            // Join stays disabled while busy, or while the link is empty or only whitespace.
            __builder.AddAttribute(77, "disabled", _busy || string.IsNullOrWhiteSpace(_link));
            __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Join));
            __builder.AddContent(79, _busy ? "Joining…" : "Join");
            __builder.CloseElement();
            __builder.AddMarkupContent(80, "\r\n            ");
            __builder.OpenElement(81, "button");
            __builder.AddAttribute(82, "class", "btn ghost");
            __builder.AddAttribute(83, "disabled", _busy);
            __builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
            __builder.AddContent(85, "Cancel");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    async Task Join()
    {
        _busy = true;
        _error = null;
        try
        {
            // The remembered games are passed along with the link and the HTTP client; any
            // exception from here or from GoIn lands in the catch below.
            var r = await WorkerClient.JoinAsync(Http, _link, Store.Joined);
            await GoIn(r);
        }
        catch (Exception e)
        {
            // Only the exception message is shown, and _busy is cleared so the form can be used
            // again.
            _error = e.Message;
            _busy = false;
        }
    }

    // Rejoin a game from the list, as the same player as before.
    private async Task Rejoin(Game.JoinedGame j)
    {
        _busy = true;
        _rejoining = j;
        _rejoinError = null;
        try
        {
            var r = await WorkerClient.RejoinAsync(Http, j);
            await GoIn(r);
        }
        catch (Exception e)
        {
            _rejoinError = e.Message;
            _busy = false;
            // Clearing _rejoining puts the row's button back to Rejoin.
            _rejoining = null;
        }
    }

    /// <summary>
    /// Instance shortcut that hands the injected store, JS runtime and navigation manager to the
    /// static GoInAsync.
    /// </summary>
    private Task GoIn(WorkerClient.JoinResult r) => GoInAsync(r, Store, JS, Nav);

    // Remove someone from this device's rejoin list; afterwards this game no
    // longer offers to come back as them.
    private void Forget(Game.JoinedGame j)
    {
        // Also clears the pending confirmation, so no row stays armed after the entry is gone.
        Store.ForgetJoined(j);
        _confirmForget = null;
    }

    /// <summary>Remember the game, keep this device's own picture-lending and
    /// parallel settings over the host's, then go in through the page script,
    /// telling the host where home is; falls back to a full page load if the
    /// script call fails.</summary>
    public static async Task GoInAsync(WorkerClient.JoinResult r, Game.SettingsStore Store,
        Microsoft.JSInterop.IJSRuntime JS, Microsoft.AspNetCore.Components.NavigationManager Nav)
    {
        // The game is remembered before any navigation is tried.
        Store.RememberJoined(r.Game);
        var own = Store.Lend;
        // The host-supplied lending settings are kept, except picture lending and parallel count,
        // which come from this device's saved settings; the merged result is then saved.
        r.Lend.LendPictures = own.LendPictures;
        r.Lend.MaxParallel = own.MaxParallel;
        Store.Save(r.Lend);
        // Appends home as a query parameter: a login URL that already has a '?' gets "&home=", one
        // without gets "?home=". The base URI first loses its trailing slash and is then
        // percent-escaped.
        var url = r.LoginUrl + (r.LoginUrl.Contains('?') ? "&" : "?")
                  + "home=" + Uri.EscapeDataString(Nav.BaseUri.TrimEnd('/'));
        // Only a JSException from the script call triggers the forced full page load of the same
        // URL; other exceptions reach the caller.
        try { await JS.InvokeVoidAsync("chirp.enterGame", url); }
        catch (JSException) { Nav.NavigateTo(url, forceLoad: true); }
    }

    /// <summary>
    /// Null, empty or whitespace-only names fall back to the given text, so a world without a name
    /// reads "A friend's world".
    /// </summary>
    private static string Fallback(string? s, string whenBlank) =>
        string.IsNullOrWhiteSpace(s) ? whenBlank : s;
}
