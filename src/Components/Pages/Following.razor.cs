/*
 * Lists the people the current player follows. Each row has an avatar, a name, a handle linking to
 * the profile, and an Unfollow button. Rows come as tuples from Game.MyFollowing, and Unfollow
 * calls Game.SetFollowing with false. Watchers, who have no player, get a short note instead. A
 * missing game gets the NoGame component.
 */
using System.Linq;
using Brinobex.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

/// <summary>Who you follow. Following is always one-sided: they're never told.</summary>
[Route("/following")]
public class Following : GameComponent
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Following · Brinobex")));
        builder.CloseComponent();

        if (G == null)
        {
            builder.OpenComponent<NoGame>(3);
            builder.CloseComponent();
            return;
        }

        // With no player of your own there is no follow list, so the page stops after the note.
        if (Me == null)
        {
            builder.AddMarkupContent(4, "<div class=\"pad\"><p class=\"muted\">You're watching this world, not playing in it.</p></div>");
            return;
        }

        builder.AddMarkupContent(5, "<header class=\"page-head\"><h1>Following</h1></header>\r\n\r\n");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pad");

        var following = Game.MyFollowing();
        builder.AddMarkupContent(8, "<p class=\"muted small-note\">Follow anyone from their profile to keep track of them. Their posts show in Home's <b>Following</b> tab, with your circle's. Nobody is told who you follow.</p>");
        // The empty note is extra; the empty people container below is still rendered.
        if (following.Count == 0)
            builder.AddMarkupContent(9, "<p class=\"muted\">You aren't following anyone yet.</p>");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "people");
        // Rows carry no SetKey, so between renders they are matched by position, and removing one
        // row shifts the rest.
        foreach (var (id, name, handle, seed, active) in following)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "mini-user");

            builder.OpenElement(14, "a");
            // Both the avatar and the name link to the same profile address, built from the
            // handle.
            builder.AddAttribute(15, "href", "/u/" + handle);
            builder.OpenComponent<Avatar>(16);
            builder.AddComponentParameter(17, "Seed", seed);
            builder.AddComponentParameter(18, "Name", name);
            builder.AddComponentParameter(19, "Size", 34);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n                ");

            builder.OpenElement(21, "div");
            builder.OpenElement(22, "a");
            builder.AddAttribute(23, "href", "/u/" + handle);
            builder.OpenElement(24, "b");
            builder.AddContent(25, name);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(26, "small");
            builder.AddContent(27, "@");
            builder.AddContent(28, handle);
            // An inactive account keeps its row but gets a left Brinobex note after the handle.
            builder.AddContent(29, active ? "" : " · left Brinobex");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n                    ");
            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "btn small ghost");
            // The callback is created with this component as receiver, so the page re-renders
            // after the handler runs. The row then disappears once MyFollowing no longer returns
            // that id.
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.SetFollowing(id, false)));
            builder.AddContent(34, "Unfollow");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
