using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

// Shown to someone who opened a game in a plain web browser. Playing needs their own Brinobex
// app, running on a PC or phone, because the app shares its AI with the game. The page explains
// why, shows how to join from the app, and links to sharing the AI or going back home.
public class ShareAiFirst : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private PlayerGame Game { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals that Blazor uses to match elements between
        // renders, so each one must stay tied to its place in the code and not be reused.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pad share-ai-first");
        builder.AddMarkupContent(2, "<h1>✦ Play from your own Brinobex</h1>");
        // With no engine state the world name paragraph is left out, but the heading and the
        // instructions still render.
        if (Game.Engine.State is { } state)
        {
            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "muted");
            builder.AddContent(5, state.World.Name);
            builder.CloseElement();
        }
        builder.AddMarkupContent(6, "<p>To play in this game, join it from <b>Brinobex on your PC or phone</b> and keep it running: it shares its AI with the game while you play.</p>\r\n    ");
        builder.AddMarkupContent(7, "<p class=\"muted\">Why: the world runs on the host's PC, and every player's own AI writes part of what the characters say and do,\r\n        so the game stays fast with so much going on. A web browser alone has no AI to share, so it can't be used to play.</p>\r\n    ");
        builder.AddMarkupContent(8, "<ol><li>Open Brinobex on your PC or your Android phone.</li>\r\n        <li>On its main menu, choose <b>Join a friend's game</b> with the invite link, or <b>Rejoin</b> this game under Friends' games.</li>\r\n        <li>Leave Brinobex running while you play. If it stops sharing, you can still watch until it reconnects.</li></ol>\r\n    ");
        builder.AddMarkupContent(9, "<p class=\"muted\">⏳ Already in Brinobex? Waiting for it to connect: this page opens the game as soon as it does.</p>\r\n    ");
        builder.OpenElement(10, "p");
        // The share link needs a player (the current one, or the arriving one if there is none)
        // and a world. If either is missing, the paragraph holds only the back link.
        if ((Game.CurrentPlayer ?? Game.Arriving) is { } player && Game.Engine.State is { } current)
        {
            builder.OpenElement(11, "a");
            builder.AddAttribute(12, "class", "btn primary app-only");
            builder.AddAttribute(13, "href", "brinobex://settings?lend=" + Uri.EscapeDataString(Nav.BaseUri.TrimEnd('/'))
                + "&worker=" + Uri.EscapeDataString(player.WorkerToken)
                + "&handle=" + Uri.EscapeDataString(player.Handle)
                + "&world=" + Uri.EscapeDataString(current.World.Name));
            builder.AddMarkupContent(14, "🤝 Share my phone's AI with this game");
            builder.CloseElement();
        }
        builder.AddMarkupContent(15, "<a class=\"btn ghost app-only\" href=\"brinobex://home\">⏏ Back to my Brinobex</a>");
        // The second pair is shown only when Game.GuestHome is set, because both of its links are
        // built from that home.
        if (Game.GuestHome is { } home)
        {
            if ((Game.CurrentPlayer ?? Game.Arriving) is { } guest && Game.Engine.State is { } world)
            {
                builder.OpenElement(16, "a");
                builder.AddAttribute(17, "class", "btn primary not-app");
                builder.AddAttribute(18, "href", PlayerSession.LendLink(home, Nav.BaseUri, guest, world.World.Name));
                builder.AddMarkupContent(19, "🤝 Share my AI with this game");
                builder.CloseElement();
            }
            builder.OpenElement(20, "a");
            builder.AddAttribute(21, "class", "btn ghost not-app");
            builder.AddAttribute(22, "href", PlayerSession.LeaveLink(home, Nav.BaseUri));
            builder.AddMarkupContent(23, "⏏ Back to my Brinobex");
            builder.CloseElement();
        }
        // These close the paragraph opened with sequence 10 and then the outer div; their order
        // must match the Open calls.
        builder.CloseElement();
        builder.CloseElement();
    }
}
