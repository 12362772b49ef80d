/*
 * Lists the join asks the game holds for the person with the given id in a collapsible block. Each
 * ask shows its day, the asker's name (linked to their profile when their handle still resolves)
 * and the line built from its odds, roll and outcome. Only the first _shown asks render, and an
 * Earlier button raises that limit.
 */
namespace Brinobex.Components.Shared;

using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

// The record of who has asked to join this person's circle and what came of
// each ask, looked up by their id.
public class JoinAsks : GameComponent
{
    [Parameter, EditorRequired] public string ById { get; set; } = "";

    // The list can grow long, so show this much at first, more on each Earlier press.
    private const int Page = 10;
    /// <summary>
    /// The limit belongs to the component instance: it starts at Page and is not reset when ById
    /// changes.
    /// </summary>
    private int _shown = Page;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Fetched on every render, so new asks appear on the next redraw.
        var asks = Game.JoinAttemptsBy(ById);
        if (asks.Count > 0)
        {
            __builder.OpenElement(0, "details");
            __builder.AddAttribute(1, "class", "join-asks");
            __builder.OpenElement(2, "summary");
            __builder.AddAttribute(3, "class", "muted");
            __builder.AddMarkupContent(4, "🎲 Asks to join their circle (");
            __builder.AddContent(5, asks.Count);
            __builder.AddContent(6, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(7, "\r\n        ");
            __builder.OpenElement(8, "ul");
            foreach (var a in asks.Take(_shown))
            {
                __builder.OpenElement(9, "li");
                __builder.AddContent(10, "Day ");
                __builder.AddContent(11, a.Day);
                __builder.AddContent(12, ": asked ");
                // Falls back to unlinked text when no player with that handle is found.
                if (Game.FindByHandle(a.Handle) is not null)
                {
                    __builder.OpenElement(13, "a");
                    __builder.AddAttribute(14, "href", "/u/" + a.Handle);
                    __builder.AddContent(15, a.Name);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(16, "span");
                    __builder.AddContent(17, a.Name);
                    __builder.CloseElement();
                }
                __builder.AddMarkupContent(18, " · ");
                __builder.AddContent(19, GameService.JoinRollLine(a.Odds, a.Roll, a.Accepted));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            if (asks.Count > _shown)
            {
                __builder.OpenElement(20, "button");
                __builder.AddAttribute(21, "class", "btn ghost small");
                // Each press adds 20 to the limit: with 25 asks, 10 show first, and one press
                // shows all 25, which also removes the button because the count no longer exceeds
                // _shown.
                __builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _shown += 20));
                __builder.AddContent(23, "Earlier");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }
}
