namespace Brinobex.Components.Shared;

using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

// Keep track of someone. Nobody is told; the only thing it changes is what this
// player sees, a list on the following page and a Following tab in the places
// people are talked about.
public class FollowButton : GameComponent
{
    [Parameter] public string Id { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Hidden with no signed-in player, no id, or on the player's own profile, since following
        // yourself has no meaning.
        if (Me != null && Id.Length > 0 && Id != Me.Id)
        {
            var on = Game.IsFollowing(Id);
            __builder.OpenElement(0, "button");
            __builder.AddAttribute(1, "class", "btn " + (on ? "" : "ghost"));
            __builder.AddAttribute(2, "title",
                on ? "Stop keeping track of them" : "Keep track of them: they appear on your Following page and in the Following feed. Nobody is told.");
            // The new value is the opposite of the state captured at render, so a click always
            // asks for the flip of what was shown.
            __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.SetFollowing(Id, !on)));
            __builder.AddContent(4, on ? "✓ Following" : "＋ Follow");
            __builder.CloseElement();
        }
    }
}
