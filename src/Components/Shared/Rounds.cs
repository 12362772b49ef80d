/*
 * Renders a DayEvent's past rounds for the viewer Me. Each round shows its prompt, Me's recorded
 * intent if there is one, and its outcome. Nothing renders when there are no past rounds.
 */
using System.Collections.Generic;
using System.Linq;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

// The story so far, each round under its own number; the latest round starts open.
public class Rounds : ComponentBase
{
    [Parameter, EditorRequired] public DayEvent Scene { get; set; } = null!;
    [Parameter, EditorRequired] public string Me { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Scene.Past.Count > 0)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "scene-rounds");
            // Select pairs each round with a 1-based number. With three rounds the numbers are 1,
            // 2 and 3, and the round numbered Past.Count is the last one.
            foreach (var (r, n) in Scene.Past.Select((r, i) => (r, i + 1)))
            {
                b.OpenElement(2, "details");
                b.AddAttribute(3, "class", "scene-round");
                b.AddAttribute(4, "open", n == Scene.Past.Count);
                b.OpenElement(5, "summary");
                b.AddContent(6, "Round ");
                b.AddContent(7, n);
                b.CloseElement();
                b.AddMarkupContent(8, "\n                ");
                b.OpenElement(9, "p");
                b.AddAttribute(10, "class", "muted");
                b.AddContent(11, r.Prompt);
                b.CloseElement();
                // GetValueOrDefault returns null when Me has no entry, and the { } pattern then
                // skips the quote; a stored null is skipped the same way.
                if (r.Intents.GetValueOrDefault(Me) is { } mine)
                {
                    b.OpenElement(12, "blockquote");
                    b.AddMarkupContent(13, "“");
                    b.AddContent(14, mine);
                    b.AddMarkupContent(15, "”");
                    b.CloseElement();
                }
                // While the scene is unresolved, an outcome whose text equals the scene's
                // Description is left out. Once the scene is resolved, every outcome is shown.
                if (Scene.Resolved || r.Happened != Scene.Description)
                {
                    b.OpenElement(16, "p");
                    b.AddContent(17, r.Happened);
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
    }
}
