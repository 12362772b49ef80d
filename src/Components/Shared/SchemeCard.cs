/*
 * Renders one scheme as a card. It shows a heading with the kind's name and the target, who runs
 * the scheme and a status word, a progress bar while it runs, and its steps in reverse order of
 * the list. At first only the last four steps show. The Earlier button raises the limit by ten per
 * click, and since _shown is kept in the component, the re-render after the click reveals the
 * extra steps. Nothing renders until G is set.
 */
using System.Linq;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

/// <summary>A scheme in progress or one that's resolved: the steps taken so far, and where it stands.
/// Shown on the scheme's page and on yours and its target's profiles, so "plotting" isn't an
/// invisible verb and you can find your schemes and spot one aimed at you.</summary>
public class SchemeCard : GameComponent
{
    [Parameter, EditorRequired] public Scheme Scheme { get; set; } = null!;
    /// <summary>
    /// Starts at 4 and is only ever increased, by More.
    /// </summary>
    private int _shown = 4;
    private void More() => _shown += 10;
    /// <summary>
    /// Any status other than the three named ones, including null, reads as called off without the
    /// exposure suffix; a running scheme at 40 that was exposed reads "40% · found out".
    /// </summary>
    private string StatusWord => Scheme.Status switch
    {
        "running" => $"{Scheme.Progress}%" + (Scheme.Exposed ? " · found out" : ""),
        "landed" => "came off" + (Scheme.Exposed ? " · found out" : ""),
        "failed" => "fell apart" + (Scheme.Exposed ? " · found out" : ""),
        _ => "called off"
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (G is null) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "scheme-card");

        __builder.OpenElement(2, "div");
        __builder.OpenElement(3, "b");
        // If Of returns null, the null-conditional gives null content and the bold tag renders
        // empty.
        __builder.AddContent(4, SchemeKinds.Of(Scheme.Kind)?.Name);
        __builder.CloseElement();
        // A custom scheme shows its own name in place of a target; otherwise a target handle
        // appears only when TargetId is non-empty.
        __builder.AddContent(5, Scheme.Custom is not null ? " " + Scheme.Custom.Name : (Scheme.TargetId.Length > 0 ? " @" + Prompts.HandleOf(G, Scheme.TargetId) : ""));
        __builder.AddMarkupContent(6, "\n");
        __builder.OpenElement(7, "small");
        __builder.AddAttribute(8, "class", "muted");
        __builder.AddMarkupContent(9, " · ");
        __builder.AddContent(10, Scheme.Solo ? "alone" : "by @" + Prompts.HandleOf(G, Scheme.AgentId));
        __builder.AddMarkupContent(11, " · ");
        __builder.AddContent(12, StatusWord);
        __builder.CloseElement();
        __builder.CloseElement();

        if (Scheme.Running)
        {
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "bar");
            __builder.AddAttribute(15, "title", Scheme.Progress.ToString() + "%");
            __builder.OpenElement(16, "i");
            __builder.AddAttribute(17, "style", "width:" + Scheme.Progress.ToString() + "%");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(18, "ul");
        __builder.AddAttribute(19, "class", "muted small-note");
        // The static Enumerable.Reverse yields the steps last-added first without changing
        // Scheme.Steps, and Take caps them at _shown.
        foreach (var s in Enumerable.Reverse(Scheme.Steps).Take(_shown))
        {
            __builder.OpenElement(20, "li");
            __builder.AddContent(21, "Day ");
            __builder.AddContent(22, s.Day);
            __builder.AddContent(23, ": ");
            __builder.AddContent(24, s.Text);
            // The format +0;-0 puts an explicit sign on both sides: 5 prints " (+5%)", -3 prints "
            // (-3%)", and zero prints nothing.
            __builder.AddContent(25, s.Change != 0 ? $" ({s.Change:+0;-0}%)" : "");
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // With 6 steps, 4 show and the button appears; one click sets _shown to 14 and the button
        // goes away.
        if (Scheme.Steps.Count > _shown)
        {
            __builder.OpenElement(26, "button");
            __builder.AddAttribute(27, "class", "btn ghost small");
            // The callback is bound to this component, so after More runs the component re-renders
            // with the new limit.
            __builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, More));
            __builder.AddContent(29, "Earlier");
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
