/*
 * Shows a one-line read of how far along a person seems, with a bar marking a range rather than a
 * single point. Game.ProgressReadingOf supplies the phrase and the low and high bounds; when it
 * returns null, nothing is drawn.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brinobex.Game;

namespace Brinobex.Components.Shared;

// How far along someone seems towards what they're working on, never
// what it is. Your Empathy decides how finely you read it, and a low one
// can misjudge it.
public class ProgressRead : GameComponent
{
    /// <summary>
    /// Identifies whose progress is read; it is passed straight to Game.ProgressReadingOf.
    /// </summary>
    [Parameter, EditorRequired] public string AboutId { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var reading = Game.ProgressReadingOf(AboutId);
        // A null reading means there is nothing to show, so the component renders empty.
        if (reading is null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "relationship progress-read");
        builder.AddAttribute(2, "title", "How far along they seem towards what they're working on now, as you read them. Your Empathy decides how finely you read it, and a low one can misjudge it. What they're working towards stays theirs.");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rel-label");
        builder.AddContent(5, "Seems ");
        builder.OpenElement(6, "b");
        builder.AddContent(7, reading.Phrase);
        builder.CloseElement();
        builder.AddContent(8, " whatever they're working towards");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n        ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "rel-bar");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "read-band");
        // The band starts at Low and spans High minus Low, both treated as percentages of the bar.
        // For example, Low 30 and High 60 give "left:30%;width:30%".
        builder.AddAttribute(14, "style", "left:" + reading.Low.ToString() + "%;width:" + (reading.High - reading.Low).ToString() + "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
