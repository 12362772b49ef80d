namespace Brinobex.Components.Shared;

using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

// Worlds, settings and the AI are host-run, so on a copy playing someone else's
// world they say so and give the way back; with no world at all, it says so.
public class HostOnly : ComponentBase
{
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] PlayerGame Game { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Without any world loaded the page shows the world-gone view instead of the host-only
        // message.
        if (Game.Engine.State == null)
        {
            __builder.OpenComponent<WorldGone>(0);
            __builder.CloseComponent();
            return;
        }
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "pad");
        __builder.AddMarkupContent(3, "<h1>Only the host can do that</h1>\r\n    ");
        __builder.AddMarkupContent(4, "<p class=\"muted\">Worlds, settings and the AI engine are run by the player hosting this game on their PC. <a href=\"/feed\">Back to the timeline</a></p>\r\n    ");
        __builder.OpenElement(5, "p");
        // The app-only link uses the app's own scheme; the not-app link below covers browsers.
        __builder.AddMarkupContent(6, "<a class=\"btn ghost app-only\" href=\"brinobex://home\">⏏ Back to my Brinobex</a>");
        // Only a guest with a known home gets the browser link back; otherwise only the app link
        // and the timeline link remain.
        if (Game.GuestHome is { } home)
        {
            __builder.OpenElement(7, "a");
            __builder.AddAttribute(8, "class", "btn ghost not-app");
            __builder.AddAttribute(9, "href", PlayerSession.LeaveLink(home, Nav.BaseUri));
            __builder.AddMarkupContent(10, "⏏ Back to my Brinobex");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
