using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Brinobex.Components.Shared;

/// <summary>
/// The guest-closed screen. When we came from a home page we can go back to, a button--and a
/// short countdown--take them back there; otherwise the close text alone.
/// </summary>
public class WorldGone : ComponentBase, IDisposable
{
    [Inject]
    private NavigationManager Nav { get; set; } = default!;
    [Inject]
    private IJSRuntime JS { get; set; } = default!;
    [Inject]
    private PlayerGame Game { get; set; } = default!;

    /// <summary>
    /// The countdown starts at this value and drops by one each second, so with 10 the automatic
    /// return fires about ten seconds after the first render.
    /// </summary>
    private const int Wait = 10; // seconds before the screen goes home on its own
    private bool _canGoHome;
    private bool _checked;
    private int _seconds;
    private System.Threading.Timer? _timer;

    protected override void BuildRenderTree(RenderTreeBuilder __builder) { __builder.OpenElement(0, "div"); __builder.AddAttribute(1, "class", "nogame world-gone"); __builder.AddMarkupContent(2, "<h2>This game has closed</h2>\r\n    "); __builder.AddMarkupContent(3, "<p class=\"muted\">The host has gone back to their main menu, so their world isn't running right now. When they open it again, rejoin from <b>Friends' games</b> in your own Brinobex.</p>"); if (_canGoHome) { __builder.OpenElement(4, "button"); __builder.AddAttribute(5, "class", "btn primary"); __builder.AddAttribute(6, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GoHome)); __builder.AddMarkupContent(7, "⏏ Back to my Brinobex"); __builder.CloseElement(); if (_seconds > 0) { __builder.OpenElement(8, "p"); __builder.AddAttribute(9, "class", "muted small-note"); __builder.AddContent(10, "Going back in "); __builder.AddContent(11, _seconds); __builder.AddMarkupContent(12, "…"); __builder.CloseElement(); } } else if (_checked) { __builder.AddMarkupContent(13, "<p class=\"muted\">You can close this page.</p>"); } __builder.CloseElement(); }

    /// <summary>
    /// The JS check can only run after the first render, because JS interop isn't available while
    /// prerendering; later renders skip it so the timer is started once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;
        // Any failure leaves _canGoHome false, so the page falls back to the close text alone.
        try { _canGoHome = await JS.InvokeAsync<bool>("chirp.canGoHome", Game.GuestHome); }
        catch { } // cross-origin or no home: the close text alone
        // _checked keeps "You can close this page" hidden until the check has finished, so it
        // doesn't flash before the button appears.
        _checked = true;

        if (_canGoHome) // there is a way home: count down to it
        {
            _seconds = Wait;
            // The timer fires on a thread-pool thread, so each tick is marshalled onto the
            // renderer through InvokeAsync before it touches state.
            _timer = new System.Threading.Timer(
                _ => _ = InvokeAsync(Tick), null, 1000, 1000);
        }
        StateHasChanged();
    }

    private async Task Tick()
    {
        // Ticks that are already queued can still arrive after the count is stopped or the timer
        // is disposed; this guard turns them into no-ops.
        if (_seconds <= 0)
            return;
        if (Game.State is not null) // the game reconnected in time: stay
        {
            _seconds = 0;
            _timer?.Dispose();
            StateHasChanged();
            return;
        }
        // Home is triggered only on the tick that moves the count from 1 to 0, so it runs once
        // even if more ticks follow.
        if (--_seconds == 0)
            await GoHome();
        StateHasChanged();
    }

    private async Task GoHome()
    {
        // The count is zeroed first so the "Going back in" note goes away and Tick stops,
        // whichever way GoHome was reached.
        _seconds = 0;
        _timer?.Dispose();
        // A null link is passed through to chirp.goHome when there is no guest home; any JS
        // failure is swallowed because the page is leaving anyway.
        try { await JS.InvokeVoidAsync("chirp.goHome", Game.GuestHome is { } home ? PlayerSession.LeaveLink(home, Nav.BaseUri) : null); }
        catch { }
    }

    public void Dispose() => _timer?.Dispose();
}
