/*
 * Shows one modal for a resolved milestone. It renders nothing when Me is null, while
 * Me.EventPending is true, or when Game.UnannouncedMilestone is null. Only
 * MilestoneStatus.Completed counts as achieved and gets the reward, chapter, consequence and
 * evidence block; every other status gets the bypassed text. Both actions call
 * Game.AcknowledgeMilestone with the milestone captured at render, and "See goals" also follows
 * its link.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

/// <summary>
/// Announces a milestone the player has resolved, whether achieved or bypassed. It shows the
/// reason, and for an achievement the follower reward, the new chapter, the consequences and
/// the evidence that earned it. Shown once per milestone, after any pending event.
/// </summary>
public class MilestoneModal : GameComponent
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var p = Me;
        // Checked before the milestone is read, so a pending event always takes the screen first
        // and the milestone waits for a later render.
        if (p is null || p.EventPending) return;
        var m = Game.UnannouncedMilestone;
        if (m is null) return;
        // Any status other than Completed, not just one named bypass status, renders the bypassed
        // variant.
        var won = m.Status == MilestoneStatus.Completed;
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "modal-backdrop");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "modal event milestone-modal " + (won ? "won" : ""));
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "modal-kicker");
        __builder.AddContent(6, won ? "Milestone achieved" : "Milestone bypassed");
        __builder.AddMarkupContent(7, " · day ");
        __builder.AddContent(8, m.ResolvedDay);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n            ");
        __builder.OpenElement(10, "h2");
        __builder.AddContent(11, won ? "🏆" : "↪");
        __builder.AddContent(12, " ");
        __builder.AddContent(13, m.Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n            ");
        __builder.OpenElement(15, "p");
        __builder.AddAttribute(16, "class", "event-desc");
        __builder.AddContent(17, m.Reason);
        __builder.CloseElement();
        if (won)
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "outcome-stats");
            __builder.OpenElement(20, "span");
            __builder.AddAttribute(21, "class", "pos");
            __builder.AddContent(22, "+");
            // A null reward renders as "+0". The reputation figure is fixed text, not read from
            // the milestone.
            __builder.AddContent(23, m.FollowerReward.GetValueOrDefault());
            __builder.AddMarkupContent(24, " followers · reputation +10");
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n                    ");
            __builder.OpenElement(26, "span");
            __builder.AddMarkupContent(27, "📖 Chapter ");
            // Read from Me at render time; Me is known non-null here through the check on p.
            __builder.AddContent(28, Me.Chapter);
            __builder.AddContent(29, " begins: back to level 1, stats and followers kept.");
            __builder.CloseElement();
            foreach (var c in m.Consequences)
            {
                __builder.OpenElement(30, "span");
                __builder.AddContent(31, c);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\r\n                ");
            __builder.OpenComponent<EvidenceList>(33);
            // The evidence passed on is what m.EvidenceSeenBy returns for the milestone's own
            // OwnerId, not for the viewer.
            __builder.AddComponentParameter(34, "Items", m.EvidenceSeenBy(m.OwnerId));
            __builder.CloseComponent();
        }
        else
        {
            __builder.AddMarkupContent(35, "<p class=\"muted\">That goal no longer fits the story. A new one is being set from what&#39;s happening now.</p>");
        }
        __builder.OpenElement(36, "div");
        __builder.AddAttribute(37, "class", "modal-actions");
        __builder.OpenElement(38, "a");
        __builder.AddAttribute(39, "class", "btn ghost");
        __builder.AddAttribute(40, "href", "/goals");
        // The click handler has no preventDefault, so acknowledging and following the href to
        // /goals both happen on one click.
        __builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.AcknowledgeMilestone(m)));
        __builder.AddContent(42, "See goals");
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\r\n                ");
        __builder.OpenElement(44, "button");
        __builder.AddAttribute(45, "class", "btn primary");
        __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.AcknowledgeMilestone(m)));
        __builder.AddContent(47, "Continue");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
