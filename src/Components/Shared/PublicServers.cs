/*
 * Lists public games fetched from the official server list and joins one of them. Nothing loads
 * until the Find button calls Open, which sets _open and runs Load. Load fetches /api/servers with
 * a 10-second limit and fills either _servers or _error. Join passes the chosen entry's join value
 * to WorkerClient.JoinAsync and hands the reply to JoinFriend.GoInAsync with the store, JS runtime
 * and navigation manager. A failed join shows its message and enables the buttons again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Brinobex.Game;
using Brinobex.Game.Compute;
using Brinobex.Game.ServerList;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Brinobex.Components.Shared;

public class PublicServers : ComponentBase
{
    [Inject] private WorkerClient Worker { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private SettingsStore Store { get; set; } = null!;

    /// <summary>
    /// _open means the list has been requested, _loading that a fetch is running, and _busy that a
    /// join is running; _busy disables every Join button.
    /// </summary>
    private bool _open, _loading, _busy;
    private string? _error, _joinError;
    private List<ListedServer> _servers = new();
    /// <summary>
    /// The entry being joined. Each row compares itself with it by reference to label its button
    /// "Joining…".
    /// </summary>
    private ListedServer? _joining;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card public-servers");
        b.AddMarkupContent(2, "<h2>Public servers</h2>");
        if (!_open)
        {
            b.AddMarkupContent(3, "<p class=\"muted\">Games anyone can join: dedicated servers and other players' multiplayer worlds, on any network.</p>\n        ");
            b.OpenElement(4, "button");
            b.AddAttribute(5, "class", "btn");
            b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
            b.AddMarkupContent(7, "🌐 Find public servers");
            b.CloseElement();
        }
        else
        {
            // Shows one status at a time: loading beats an error, and "no servers" appears only
            // when neither applies. The list container below renders in every case, even when
            // empty.
            if (_loading)
            {
                b.AddMarkupContent(8, "<p class=\"muted\">Looking…</p>");
            }
            else if (_error != null)
            {
                b.OpenElement(9, "div");
                b.AddAttribute(10, "class", "alert");
                b.AddContent(11, _error);
                b.CloseElement();
            }
            else if (_servers.Count == 0)
            {
                b.AddMarkupContent(12, "<p class=\"muted\">No public servers right now.</p>");
            }
            b.OpenElement(13, "div");
            b.AddAttribute(14, "class", "saves");
            foreach (var s in _servers)
            {
                b.OpenElement(15, "div");
                b.AddAttribute(16, "class", "save");
                b.OpenElement(17, "div");
                b.OpenElement(18, "b");
                b.AddContent(19, s.Name);
                b.CloseElement();
                // Any Kind other than "server" is shown as a hosted world.
                if (s.Kind == "server")
                    b.AddMarkupContent(20, "<span class=\"badge-mp\">🖧 Server</span>");
                else
                    b.AddMarkupContent(21, "<span class=\"badge-mp\">👥 Hosted</span>");
                b.OpenElement(22, "small");
                b.AddContent(23, s.World);
                b.AddMarkupContent(24, " · ");
                b.AddContent(25, s.Players);
                b.AddContent(26, " playing");
                b.AddContent(27, s.Lobby ? " · lobby open" : "");
                b.AddContent(28, s.Relayed ? " · through the relay" : "");
                b.CloseElement();
                // Empty descriptions are skipped, so no blank line is drawn.
                if (s.Description.Length > 0)
                {
                    b.OpenElement(29, "small");
                    b.AddAttribute(30, "class", "muted");
                    b.AddContent(31, s.Description);
                    b.CloseElement();
                }
                b.CloseElement();
                b.AddMarkupContent(32, "\n                    ");
                b.OpenElement(33, "div");
                b.AddAttribute(34, "class", "save-actions");
                b.OpenElement(35, "button");
                b.AddAttribute(36, "class", "btn primary");
                b.AddAttribute(37, "disabled", _busy);
                // The lambda captures s. Each foreach iteration gets its own variable, so each
                // button joins its own row.
                b.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Join(s)));
                b.AddContent(39, _joining == s ? "Joining…" : "Join");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            if (_joinError != null)
            {
                b.OpenElement(40, "div");
                b.AddAttribute(41, "class", "alert");
                b.AddContent(42, _joinError);
                b.CloseElement();
            }
            b.OpenElement(43, "div");
            b.AddAttribute(44, "class", "row");
            b.OpenElement(45, "button");
            b.AddAttribute(46, "class", "btn ghost");
            // Refresh is disabled while a fetch is running, so it can't start a second one from
            // this button.
            b.AddAttribute(47, "disabled", _loading);
            b.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
            b.AddMarkupContent(49, "↻ Refresh");
            b.CloseElement();
            b.AddMarkupContent(50, "\n            ");
            b.AddMarkupContent(51, "<small class=\"muted\">From the official server list.</small>");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private async Task Open()
    {
        _open = true;
        await Load();
    }

    private async Task Load()
    {
        _loading = true;
        _error = null;
        // Renders now, so "Looking…" and the disabled Refresh show while the request is in flight.
        // The event callback renders again once Load completes.
        StateHasChanged();
        try
        {
            // The token cancels the request after 10 seconds. The cancellation exception that
            // follows reaches the catch like any other failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var reply = await Http.GetFromJsonAsync<ServerListReply>(
                $"{ServerListWire.DefaultAddress}/api/servers", ServerListWire.Json, cts.Token);
            // A null reply or a null Servers list becomes an empty list, which renders as "No
            // public servers right now."
            _servers = reply?.Servers ?? new();
        }
        catch (Exception ex)
        {
            // Old results are cleared, so the error never sits above an earlier list.
            _servers = new();
            _error = $"Can't reach the server list at {ServerListWire.DefaultAddress}: {ex.Message}";
        }
        _loading = false;
    }

    private async Task Join(ListedServer s)
    {
        _busy = true;
        _joining = s;
        _joinError = null;
        try
        {
            // CancellationToken.None gives this join no time limit of its own.
            var reply = await WorkerClient.JoinAsync(Http, s.Join, Store.Joined, CancellationToken.None);
            await JoinFriend.GoInAsync(reply, Store, JS, Nav);
        }
        catch (Exception ex)
        {
            // Only a failure resets _busy and _joining. After a successful handoff they stay set,
            // and every Join button stays disabled.
            _joinError = ex.Message;
            _busy = false;
            _joining = null;
        }
    }
}
