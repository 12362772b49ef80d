using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brinobex.Game;

namespace Brinobex.Components.Shared;

/// <summary>Shown where no world is loaded: a guest whose world is gone
/// sees that notice, anyone else a link back to the main menu.</summary>
public class NoGame : ComponentBase
{
    [Inject] private PlayerGame Game { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only a guest without state sees WorldGone; a host without a world gets the menu link.
        if (Game.State == null && !Game.IsHost)
        {
            builder.OpenComponent<WorldGone>(0);
            builder.CloseComponent();
            return;
        }
        builder.AddMarkupContent(1, "<div class=\"nogame\"><p>No world is loaded.</p>\r\n    <a class=\"btn primary\" href=\"/\">Main menu</a></div>");
    }
}
