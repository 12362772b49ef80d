/*
 * Renders the home timeline page with three tabs: everything, a followed set, and posts near the
 * viewer's current location. The selected tab lives in _tab, which the tab buttons set. Each
 * render reads the viewer's whereabouts once and passes them to Posts. Posts then picks which
 * timeline to show and filters it. A missing game replaces the whole page with the NoGame
 * component, and the timelines are never queried in that case.
 */
using System.Linq;
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

/// <summary>The main timeline: For you = everything, Following = your circle plus whoever you follow (the cast when just watching), Nearby = where you are.</summary>
[Route("/feed")]
public class Feed : GameComponent
{
    /// <summary>
    /// Tab index: 0 is For you, 1 is Following (or The cast), 2 is Nearby; it is kept per component
    /// instance and only changed by the tab buttons.
    /// </summary>
    private int _tab;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Home · Brinobex")));
        builder.CloseComponent();

        if (G == null)
        {
            builder.OpenComponent<NoGame>(3);
            builder.CloseComponent();
            return;
        }

        // Whereabouts is only asked for when the game has a map and there is a viewer; otherwise
        // where stays null, which hides the Nearby button and makes Posts ignore tab 2.
        GameService.WhereView? where = G.Map != null && ViewerId != null ? Game.Whereabouts() : null;

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "page-head");
        builder.AddMarkupContent(6, "<h1>Home</h1>\r\n    ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "tabs");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", _tab == 0 ? "on" : "");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = 0));
        builder.AddContent(12, "For you");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", _tab == 1 ? "on" : "");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = 1));
        // Without a player of your own this tab is labelled The cast, and Posts fills it with main
        // characters and players instead of your circle.
        builder.AddContent(17, Me == null ? "The cast" : "Following");
        builder.CloseElement();

        if (where?.HereMap != null)
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", _tab == 2 ? "on" : "");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = 2));
            builder.AddContent(21, "Nearby");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The location note needs a known Here; the link text prefers the map's name and falls
        // back to the place's own name.
        if (_tab == 2)
        {
            var here = where?.Here;
            if (here != null)
            {
                builder.OpenElement(22, "p");
                builder.AddAttribute(23, "class", "pad muted");
                builder.AddContent(24, "Posts made around ");
                builder.OpenElement(25, "a");
                builder.AddAttribute(26, "href", "/map");
                builder.AddContent(27, where!.HereMap?.Name ?? here.Name);
                builder.CloseElement();
                builder.AddMarkupContent(28, ". You're at 📍 ");
                builder.AddContent(29, here.Name);
                builder.AddContent(30, ".");
                builder.CloseElement();
            }
        }

        // The composer is shown on every tab, above the posts.
        builder.OpenComponent<Composer>(31);
        builder.CloseComponent();

        foreach (var post in Posts(where))
        {
            builder.OpenComponent<PostCard>(32);
            builder.AddComponentParameter(33, "Post", post);
            builder.AddComponentParameter(34, "ShowRepostBanner", true);
            // Keying each card by post id lets the renderer keep a card tied to its post when the
            // list changes order or tab.
            builder.SetKey(post.Id);
            builder.CloseComponent();
        }
    }

    private System.Collections.Generic.IEnumerable<Post> Posts(GameService.WhereView? where)
    {
        // If _tab is still 2 but there is no HereMap, this falls through and the full timeline is
        // shown, because _tab is not 1.
        if (_tab == 2 && where?.HereMap != null)
            return Game.Nearby(200);
        var all = Game.Timeline(200);
        if (_tab != 1) return all;
        // "Following": your circle's posts plus anyone you chose to follow.
        var mains = (Me == null
            ? G!.MainCharacters.Select(m => m.Id).Concat(G.Players.Keys)
            : Game.MyCircle().Select(m => m.Id).Concat(Me.Following)).ToHashSet();
        // The viewer's own posts always pass, even when their id is not in the set. The HashSet
        // merges duplicates from the two concatenated sources: circle {a, b} plus following {b, c}
        // gives {a, b, c}.
        return all.Where(p => p.AuthorId == Game.PlayerId || mains.Contains(p.AuthorId));
    }
}
