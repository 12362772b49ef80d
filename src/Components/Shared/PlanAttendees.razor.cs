/*
 * Lists the people on one plan. An organiser row comes first when one can be resolved, then one
 * row per invite with avatar, name, an outcome label and, if asked for, the reply in quotes. The
 * organiser is looked up with GetUser when OrganizerId is set, and through PlanOrganizerPlayer
 * when it is not. Each invitee is matched as the current player, then through PlayerById, then
 * through GetUser, and an invitee that none of these finds is skipped. With no invites, no
 * OrganizerId and no other player organising, only a short "Just you." note is shown.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

// Who said what about one plan, with the replies they gave beside their name.
public class PlanAttendees : GameComponent
{
    [Parameter, EditorRequired] public DayEvent Plan { get; set; } = null!;
    [Parameter] public bool ShowReplies { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The player organiser is looked up only when the plan has no OrganizerId. It counts as
        // another organiser only when that player is not the current player.
        var fromPlayer = Plan.OrganizerId is null ? Game.PlanOrganizerPlayer(Plan) : null;
        bool otherOrganizer = fromPlayer is not null && fromPlayer.Id != Game.PlayerId;

        if (Plan.Invites.Count == 0 && Plan.OrganizerId is null && !otherOrganizer)
        {
            builder.AddMarkupContent(0, "<div class=\"muted small-note\">Just you.</div>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "invites");

        string? organizerSeed = null, organizerName = null;
        bool hasOrganizer = false;
        // GetUser is tried first; the player lookups below run only when it returns null.
        var npcOrganizer = Plan.OrganizerId is null ? null : Game.GetUser(Plan.OrganizerId);
        if (npcOrganizer is not null)
        {
            organizerSeed = npcOrganizer.AvatarSeed;
            organizerName = npcOrganizer.Name;
            hasOrganizer = true;
        }
        else
        {
            var id = Plan.OrganizerId;
            // For example, with OrganizerId null and another player organising, fromPlayer is
            // used. With OrganizerId set to another player's id that GetUser doesn't know,
            // PlayerById supplies the organiser. If the id is the current player's, no organiser
            // row is drawn.
            var playerOrganizer = otherOrganizer
                ? fromPlayer
                : (id is not null && id != Game.PlayerId ? G?.PlayerById(id) : null);
            if (playerOrganizer is not null)
            {
                organizerSeed = playerOrganizer.AvatarSeed;
                organizerName = playerOrganizer.Name;
                hasOrganizer = true;
            }
        }

        if (hasOrganizer)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "invite yes");
            builder.OpenComponent<Avatar>(5);
            builder.AddComponentParameter(6, "Seed", organizerSeed);
            builder.AddComponentParameter(7, "Name", organizerName);
            builder.AddComponentParameter(8, "Size", 26);
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\n");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "iname");
            builder.AddContent(12, organizerName);
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n");
            builder.AddMarkupContent(14, "<span class=\"istate\">organiser</span>");
            builder.CloseElement();
        }

        // One line per person: name, then outcome, then (beside it) what they said.
        foreach (var invite in Plan.Invites)
        {
            bool mine = invite.UserId == Game.PlayerId;
            var player = mine ? null : G?.PlayerById(invite.UserId);
            // GetUser is consulted only for invitees who are neither the current player nor found
            // by PlayerById.
            var npc = mine || player is not null ? null : Game.GetUser(invite.UserId);
            if (!mine && player is null && npc is null) continue;

            bool person = mine || player is not null;
            // An unanswered invite reads "none" only for someone matched through GetUser, and only
            // once InvitesAnswered is set; players stay at "wait" until they answer. For example,
            // with InvitesAnswered true and Accepted null, a GetUser match shows "no reply" while
            // a player shows "deciding".
            string outcome = invite.Accepted switch
            {
                true => "yes",
                false => "no",
                null => !person && Plan.InvitesAnswered ? "none" : "wait",
            };
            // npc is non-null on this fallback, because invitees matched by none of the lookups
            // were skipped above.
            string name = mine ? "You" : player?.Name ?? npc!.Name;
            string seed = mine ? Me.AvatarSeed : player?.AvatarSeed ?? npc!.AvatarSeed;
            string label = outcome switch
            {
                "yes" => "✓ coming",
                "no" => "✗ declined",
                "none" => "no reply",
                _ => person ? "deciding" : "…",
            };

            builder.OpenElement(15, "div");
            // The outcome word also serves as the row's CSS class: yes, no, none or wait.
            builder.AddAttribute(16, "class", "invite " + outcome);
            // The reply is set as the tooltip even when ShowReplies is off, so it can still be
            // seen on hover.
            builder.AddAttribute(17, "title", invite.Reply);
            builder.OpenComponent<Avatar>(18);
            builder.AddComponentParameter(19, "Seed", seed);
            // For the current player the row's text reads "You", while the avatar receives the
            // real name.
            builder.AddComponentParameter(20, "Name", mine ? Me.Name : name);
            builder.AddComponentParameter(21, "Size", 26);
            builder.CloseComponent();
            builder.AddMarkupContent(22, "\n");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "iname");
            builder.AddContent(25, name);
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "istate");
            builder.AddContent(29, label);
            builder.CloseElement();
            if (ShowReplies && !string.IsNullOrEmpty(invite.Reply))
            {
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "ireply");
                builder.AddMarkupContent(32, "“");
                builder.AddContent(33, invite.Reply);
                builder.AddMarkupContent(34, "”");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
