/*
 * Renders the viewer's notifications as a list of links. Each link carries an icon, an avatar, the
 * notice text and its time. When Me is null, the page shows the ride user's Eyes view if one
 * exists, or else a spectator note. Each notice's sender is looked up first as an NPC user and
 * then as a player. That lookup decides which avatar is shown and which link builder is used.
 * Leaving the page marks the notices read.
 */
using System.Collections.Generic;
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

[Route("/notifications")]
public class Notifications : GameComponent
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Notifications · Brinobex")));
        builder.CloseComponent();

        if (G == null)
        {
            builder.OpenComponent<NoGame>(3);
            builder.CloseComponent();
            return;
        }

        if (Me == null)
        {
            // With a ride user set, the page shows the Eyes component for that handle with Section
            // 3 instead of this list.
            NpcUser ride = Game.RideUser;
            if (ride != null)
            {
                builder.OpenComponent<Eyes>(4);
                builder.AddComponentParameter(5, "Handle", ride.Handle);
                builder.AddComponentParameter(6, "Section", (int?)3);
                builder.CloseComponent();
                return;
            }
        }

        if (Me == null)
        {
            builder.AddMarkupContent(7, "<div class=\"pad\"><p class=\"muted\">You're watching this world, not playing in it. Open someone's profile and choose <b>👁 See through their eyes</b> for their messages and plans.</p></div>");
            return;
        }

        builder.AddMarkupContent(8, "<header class=\"page-head\"><h1>Notifications</h1></header>");

        List<Notice> notices = Game.Notices();
        // The empty prompt does not end the method; the loop below simply runs zero times.
        if (notices.Count == 0)
        {
            builder.AddMarkupContent(9, "<p class=\"muted pad\">Nothing yet. Go post something!</p>");
        }

        foreach (Notice notice in notices)
        {
            NpcUser user = notice.UserId != null ? Game.GetUser(notice.UserId) : null;
            // A player is looked up only when no NPC user matches, so an Id matching both resolves
            // to the NPC.
            Player player = user == null ? G.PlayerById(notice.UserId) : null;

            builder.OpenElement(10, "a");
            // An unread Like notice gets the class "notice unread k-like". A read one keeps an
            // empty slot in place of "unread".
            builder.AddAttribute(11, "class", "notice " + (notice.Read ? "" : "unread") + " k-" + notice.Kind.ToString().ToLowerInvariant());
            // Player senders use PlayerLink; all other notices use Link, which accepts a null
            // user.
            builder.AddAttribute(12, "href", player != null ? PlayerLink(notice, player) : Link(notice, user));

            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "nicon");
            builder.AddContent(15, Icon(notice.Kind));
            builder.CloseElement();

            if (user != null)
            {
                builder.OpenComponent<Avatar>(16);
                builder.AddComponentParameter(17, "Seed", user.AvatarSeed);
                builder.AddComponentParameter(18, "Name", user.Name);
                builder.AddComponentParameter(19, "Size", 30);
                builder.CloseComponent();
            }
            else if (player != null)
            {
                builder.OpenComponent<Avatar>(20);
                builder.AddComponentParameter(21, "Seed", player.AvatarSeed);
                builder.AddComponentParameter(22, "Name", player.Name);
                builder.AddComponentParameter(23, "Size", 30);
                builder.CloseComponent();
            }

            builder.OpenElement(24, "span");
            builder.AddAttribute(25, "class", "ntext");
            builder.AddContent(26, notice.Text);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n        ");
            builder.OpenElement(28, "small");
            builder.AddContent(29, When(notice.Day, notice.At));
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// After base cleanup, notices are marked read on leaving the page, so they still show as
    /// unread while the list is on screen.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        if (Game.UnreadNotices > 0) Game.MarkNoticesRead();
    }

    /// <summary>
    /// The checks run in priority order and the first match wins. For example, a Like with no Link,
    /// a PostId of "p1" and a known user resolves to "/post/p1" before the profile check. A notice
    /// that matches no check falls back to this page.
    /// </summary>
    static string Link(Notice n, NpcUser u)
    {
        if (!string.IsNullOrEmpty(n.Link)) return n.Link;
        if (n.Kind == NoticeKind.Dm && u != null) return "/messages/" + u.Id;
        if (n.PostId != null) return "/post/" + n.PostId;
        if (u != null) return "/u/" + u.Handle;
        if (n.Kind == NoticeKind.Level) return "/progress";
        if (n.Kind == NoticeKind.Event) return "/world";
        return "/notifications";
    }

    /// <summary>
    /// Unlike Link, this ignores the notice's own Link field; a DM goes to the player's message
    /// thread, otherwise the post or the profile.
    /// </summary>
    static string PlayerLink(Notice n, Player p)
    {
        if (n.Kind == NoticeKind.Dm) return "/messages/" + p.Id;
        if (n.PostId != null) return "/post/" + n.PostId;
        return "/u/" + p.Handle;
    }

    /// <summary>
    /// Notice kinds not listed here fall through to the "✦" icon.
    /// </summary>
    static string Icon(NoticeKind k) => k switch
    {
        NoticeKind.Like => "♥",
        NoticeKind.Retweet => "⟲",
        NoticeKind.Reply => "💬",
        NoticeKind.Follow => "➕",
        NoticeKind.Unfollow => "➖",
        NoticeKind.Relationship => "❤",
        NoticeKind.Level => "⬆",
        NoticeKind.Event => "🌙",
        NoticeKind.Dm => "✉",
        _ => "✦",
    };
}
