/*
 * Shows one table row per engine in the compute pool, with its name, what it lends, its model and
 * parallel count, measured speed, finished and failed calls, and current activity. The view is
 * redrawn whenever the pool raises Changed. A five-second timer also redraws while any engine has
 * a back-off time set, so the shown retry clock stays current. Dispose ends both the subscription
 * and the timer.
 */
namespace Brinobex.Components.Shared;

using Game.Compute;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

// Who is running this world's AI: every engine in the pool, what it lends, how
// fast it is, how much it has done and what it is doing now.
public class HelpersPanel : ComponentBase, IDisposable
{
    [Inject] private ComputePool Pool { get; set; } = null!;
    // Repaint every few seconds while any helper is backing off, so its
    // spelled-out clock keeps up with real time.
    private readonly System.Threading.Timer _tick;

    public HelpersPanel()
    {
        // The timer starts with the component and first fires after five seconds, then every five;
        // its callback runs on a thread-pool thread, which is why Redraw goes through InvokeAsync.
        _tick = new System.Threading.Timer(_ =>
        {
            if (Pool.Endpoints.Any(x => x.RestingUntil.HasValue)) Redraw();
        }, null, 5000, 5000);
    }

    protected override void OnInitialized()
    {
        // Subscribed here rather than in the constructor because injected properties such as Pool
        // are only set after construction.
        Pool.Changed += Redraw;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<h2 id=\"helpers\">Helpers for your multiplayer games</h2>\r\n");
        __builder.AddMarkupContent(1, "<p class=\"muted\">Everyone who joins your multiplayer games shares their AI with them (and their picture generation, if they choose), so the game stays fast.\r\n    Their devices only connect out to yours, and everything they send back is checked here.</p>");
        var endpoints = Pool.Endpoints;
        __builder.OpenElement(2, "table");
        __builder.AddAttribute(3, "class", "helpers");
        __builder.AddMarkupContent(4, "<thead><tr><th>Engine</th><th>Lends</th><th>Model</th><th>Speed</th><th>Done</th><th>Now</th></tr></thead>\r\n    ");
        __builder.OpenElement(5, "tbody");
        foreach (var e in endpoints)
        {
            __builder.OpenElement(6, "tr");
            __builder.AddAttribute(7, "class", e.Healthy ? "" : "muted");
            __builder.OpenElement(8, "td");
            __builder.OpenElement(9, "b");
            __builder.AddContent(10, e.Name);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\r\n                ");
            __builder.OpenElement(12, "td");
            // The host's own row shows a dash; other engines list what they lend with nulls
            // dropped, so one lending both reads "AI, pictures" and one lending neither gets an
            // empty cell.
            __builder.AddContent(13, e.IsHost
                ? "—"
                : string.Join(", ", new[] { e.LendsAi ? "AI" : null, e.LendsPictures ? "pictures" : null }.Where(x => x != null)));
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\r\n                ");
            __builder.OpenElement(15, "td");
            __builder.AddContent(16, e.TierName);
            __builder.AddContent(17, e.Parallel > 1 ? $" ×{e.Parallel}" : "");
            // The work-fit note appears only for engines lending AI, and only when the pool has
            // more than one engine.
            if (e.LendsAi && endpoints.Count > 1)
            {
                __builder.OpenElement(18, "small");
                __builder.AddAttribute(19, "class", "muted");
                __builder.AddMarkupContent(20, " · ");
                __builder.AddContent(21, WorkFor(e));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(22, "\r\n                ");
            __builder.OpenElement(23, "td");
            // Reads "not measured yet" until at least one call is done; after that it shows
            // seconds to one decimal and whole tokens per second.
            __builder.AddContent(24, e.Done > 0 ? $"{e.SecondsPerCall:0.0}s · {e.TokensPerSecond:0} tok/s" : "not measured yet");
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n                ");
            __builder.OpenElement(26, "td");
            // The Done cell carries the last error as a tooltip whenever there is one; the Now
            // cell below does so only while the engine is unhealthy.
            __builder.AddAttribute(27, "title", e.LastError != null ? "Last failure: " + e.LastError : null);
            __builder.AddContent(28, e.Done);
            __builder.AddContent(29, e.Failed > 0 ? $" ({e.Failed} failed)" : "");
            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\r\n                ");
            __builder.OpenElement(31, "td");
            __builder.AddAttribute(32, "title", e.LastError != null && !e.Healthy ? "Last failure: " + e.LastError : null);
            __builder.AddContent(33, Now(e));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        if (endpoints.Count == 1)
        {
            __builder.AddMarkupContent(34, "<p class=\"muted\">No helpers connected. In a multiplayer game, players share their AI once they join from their own Brinobex.</p>");
        }
    }

    // Which background work a helper's AI can take on: only some models can do
    // every one of the kinds the game sends for a character's turn or a scene.
    private string WorkFor(ComputeEndpoint e)
    {
        // The third value of the fit is ignored: a full fit gives the strongest label, else a fit
        // for turns gives the middle one, else light work.
        var (ok, turns, _) = Pool.BackgroundFit(e);
        return ok ? "strongest here: characters' turns, messages and scenes"
                  : turns ? "most work, not characters' turns"
                  : "light work: milestones, trends, side posts";
    }

    // What a helper is doing right this minute: disconnected, resting after
    // failures, work for players, the background task it holds, or "idle".
    private static string Now(ComputeEndpoint e)
    {
        // Checks run in order, so a disconnected engine never shows as resting, and a resting one
        // never shows its work.
        if (!e.Connected) return "disconnected: its app reconnects by itself";
        // Relies on RestingUntil having a value whenever Resting is true; the time is shown on the
        // local clock.
        if (e.Resting) return $"resting after {e.ConsecutiveFailures} failures in a row; " +
                              $"tried again at {e.RestingUntil!.Value.ToLocalTime():HH:mm:ss}";
        // Work for players wins over the background task: an engine with 2 foreground calls reads
        // "2 for players" even if it also holds a task.
        return e.ForegroundInFlight > 0 ? $"{e.ForegroundInFlight} for players"
             : e.Background is { } task ? task.Label
             : "idle";
    }

    private void Redraw() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Unhooks from the pool and stops the timer, so neither keeps calling Redraw on a disposed
        // component.
        Pool.Changed -= Redraw;
        _tick.Dispose();
    }
}
