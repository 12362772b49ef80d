/*
 * Renders one day event as a card from the Scene parameter and the game state G. The card has a
 * header with the day and the kind of event, a title and the opening text. Below that come one
 * numbered line per past round, the bystanders, and a list of participants with their trail, a
 * pending-decision note and any shared outcome. The final outcome comes last. Each part is gated
 * on the event's flags (Planned, Custom, HasScene, Resolved, Shared), so the same card serves an
 * event that is being written, under way or finished.
 */
using System.Collections.Generic;
using System.Linq;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

/// <summary>A day's event rendered as a scene (so it can appear as a modal): the setup, each generated
/// round, who did what, and where it stands.</summary>
public class SceneDetail : GameComponent
{
    /// <summary>
    /// EditorRequired only warns at design time; if a parent omits it, the first read of d in
    /// BuildRenderTree dereferences null.
    /// </summary>
    [Parameter, EditorRequired] public DayEvent Scene { get; set; } = null!;
    /// <summary>
    /// A participant id whose list item gets the focus class; null or an id outside ParticipantIds
    /// highlights nobody.
    /// </summary>
    [Parameter] public string? Focus { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Returning before any element is opened leaves the component empty rather than
        // half-built.
        if (G is null) return; var g = G; var d = Scene;

        __builder.OpenElement(0, "div");
        // When the event isn't planned the class string ends in a space, which a class list
        // ignores.
        __builder.AddAttribute(1, "class", "card scene-detail " + (d.Planned ? "planned" : ""));

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "modal-kicker");
        __builder.AddContent(4, g.DayLabel(d.Day));
        __builder.AddMarkupContent(5, " · ");
        // Planned events name the organizer's handle, falling back to the host id when OrganizerId
        // is null; otherwise the label says whether the event was staged by the viewer.
        __builder.AddContent(6, d.Planned ? "@" + Prompts.HandleOf(g, d.OrganizerId ?? g.HostId) + "'s plan: " + d.Topic : d.Custom ? "End-of-day event (staged by you)" : "End-of-day event");
        if (!d.Resolved)
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "pill new");
            // The pill only shows for unresolved events and tells apart one whose scene text
            // exists from one still being generated.
            __builder.AddContent(9, d.HasScene ? "under way" : "being written");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\n");

        __builder.OpenElement(11, "h3");
        // Without a scene, a planned event's topic stands in for the title, and anything else gets
        // a placeholder.
        __builder.AddContent(12, d.HasScene ? d.Title : (d.Planned ? d.Topic : "Something is about to happen…"));
        __builder.CloseElement();

        if (d.HasScene)
        {
            __builder.OpenElement(13, "p");
            __builder.AddAttribute(14, "class", "event-desc");
            __builder.AddContent(15, d.Opening);
            __builder.CloseElement();
        }

        if (d.Past.Count > 0)
        {
            // n is incremented before rendering, so the first entry of Past reads as Round 1.
            int n = 0;
            foreach (var r in d.Past)
            {
                n++;
                // Every iteration reuses the same sequence numbers, because Blazor expects one
                // fixed number per source position and diffs repeated elements by their order.
                __builder.OpenElement(16, "p");
                __builder.AddAttribute(17, "class", "muted");
                __builder.OpenElement(18, "b");
                __builder.AddContent(19, "Round ");
                __builder.AddContent(20, n);
                __builder.AddContent(21, ":");
                __builder.CloseElement();
                __builder.AddContent(22, " ");
                __builder.AddContent(23, r.Happened);
                __builder.CloseElement();
            }
        }

        if (d.InvolvedUserIds.Count > 0)
        {
            __builder.OpenElement(24, "small");
            __builder.AddAttribute(25, "class", "muted");
            __builder.AddContent(26, "Also there: ");
            __builder.AddContent(27, string.Join(", ", d.InvolvedUserIds.Select(id => "@" + Prompts.HandleOf(g, id))));
            __builder.CloseElement();
        }

        __builder.OpenElement(28, "ul");
        __builder.AddAttribute(29, "class", "scene-people");
        foreach (var p in d.ParticipantIds)
        {
            var trail = d.TrailOf(p);
            // A participant with no recorded outcome yields null here, which skips the outcome
            // paragraph below.
            SceneOutcome? o = d.Outcomes.GetValueOrDefault(p);
            __builder.OpenElement(30, "li");
            __builder.AddAttribute(31, "class", p == Focus ? "focus" : "");

            __builder.OpenElement(32, "a");
            __builder.AddAttribute(33, "href", "/u/" + Prompts.HandleOf(g, p));
            __builder.OpenElement(34, "b");
            __builder.AddContent(35, "@");
            __builder.AddContent(36, Prompts.HandleOf(g, p));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddContent(37, g.IsPlayer(p) ? " (player)" : "");

            if (trail is not null)
            {
                __builder.OpenElement(38, "blockquote");
                __builder.AddMarkupContent(39, "“");
                __builder.AddContent(40, trail);
                __builder.AddMarkupContent(41, "”");
                __builder.CloseElement();
            }

            // The deciding note appears only while the scene is live and the participant has no
            // entry in Intents, so it shows neither before the scene exists nor after resolution.
            if (d.HasScene && !d.Resolved && !d.Intents.ContainsKey(p))
            {
                __builder.AddMarkupContent(42, "<small class=\"muted\"> deciding…</small>");
            }

            // Outcomes stay hidden until the event is marked Shared, even when they are already
            // recorded.
            if (o is not null && d.Shared)
            {
                __builder.OpenElement(43, "p");
                __builder.AddAttribute(44, "class", "muted");
                __builder.AddContent(45, o.Text);
                // A zero change shows no badge. Only positives get an explicit plus, since the
                // number supplies its own minus: 3 prints " (+3 followers)" and -2 prints " (-2
                // followers)".
                if (o.FollowerChange != 0)
                {
                    __builder.OpenElement(46, "small");
                    __builder.AddAttribute(47, "class", o.FollowerChange > 0 ? "pos" : "neg");
                    __builder.AddContent(48, " (");
                    __builder.AddContent(49, o.FollowerChange > 0 ? "+" : "");
                    __builder.AddContent(50, o.FollowerChange);
                    __builder.AddContent(51, " followers)");
                    __builder.CloseElement();
                }
                foreach (var note in o.RelationshipNotes)
                {
                    __builder.OpenElement(52, "small");
                    __builder.AddMarkupContent(53, " · ");
                    __builder.AddContent(54, note);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
        __builder.CloseElement();

        // The closing summary needs both resolution and non-empty outcome text.
        if (d.Resolved && !string.IsNullOrEmpty(d.Outcome))
        {
            __builder.OpenElement(55, "p");
            __builder.AddAttribute(56, "class", "scene-outcome");
            __builder.AddMarkupContent(57, "<b>What happened:</b> ");
            __builder.AddContent(58, d.Outcome);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
