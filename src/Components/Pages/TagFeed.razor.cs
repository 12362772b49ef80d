/*
 * Renders the feed for the hashtag in the route: a title, a header with the post count, a composer
 * that adds the tag to new posts, the tagged posts as cards, and a button that asks for more.
 * OnParametersSet starts Game.EnsureTagPostsAsync each time parameters are set. Every render reads
 * its state back from Game.PostsWithTag and Game.IsLoadingTag, not from that call. When G is null,
 * only the title and NoGame render.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

[Route("/tag/{Tag}")]
public class TagFeed : GameComponent
{
    [Parameter]
    public string Tag { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each integer passed to the builder is a fixed sequence number for that source position,
        // and Blazor's diff uses it to match old and new frames. When editing, keep them constant
        // and increasing in source order.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "#");
            title.AddContent(3, Tag);
            title.AddMarkupContent(4, " · Brinobex");
        }));
        builder.CloseComponent();

        if (G == null)
        {
            builder.OpenComponent<NoGame>(5);
            builder.CloseComponent();
            return;
        }

        List<Post> posts = Game.PostsWithTag(Tag);
        bool loading = Game.IsLoadingTag(Tag);
        // Both sides go through GameService.NormalizeTag, so a route tag and a trending entry that
        // normalize to the same string count as a match. Any match adds the "Trending in" prefix.
        bool isTrending = G.World.Trending.Any(t => GameService.NormalizeTag(t) == GameService.NormalizeTag(Tag));

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "page-head");
        builder.AddMarkupContent(8, "<a class=\"back\" href=\"javascript:history.back()\">←</a>\r\n    ");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h1");
        builder.AddContent(11, "#");
        builder.AddContent(12, Tag);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "small");
        builder.AddAttribute(15, "class", "muted");
        builder.AddContent(16, isTrending ? "Trending in " + G.World.Name + " · " : "");
        builder.AddContent(17, posts.Count);
        builder.AddContent(18, " posts");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n\r\n");

        builder.OpenComponent<Composer>(20);
        builder.AddComponentParameter(21, "Placeholder", "Join the conversation on #" + Tag + "… (the tag is added for you)");
        builder.AddComponentParameter(22, "AppendTag", Tag);
        builder.CloseComponent();

        if (loading)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "replies-loading");
            builder.AddMarkupContent(25, "<span class=\"dots\"><i></i><i></i><i></i></span> People are posting about #");
            builder.AddContent(26, Tag);
            builder.AddMarkupContent(27, "…");
            builder.CloseElement();
        }

        foreach (var post in posts)
        {
            builder.OpenComponent<PostCard>(28);
            builder.AddComponentParameter(29, "Post", post);
            // SetKey ties each PostCard to its post Id, so when posts are added or reordered
            // Blazor keeps each existing card with its own post.
            builder.SetKey(post.Id);
            builder.CloseComponent();
        }

        // While loading, the note above stands in for this block. The empty message appears only
        // once loading is over with zero posts.
        if (!loading)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "tag-more");
            if (posts.Count == 0)
            {
                builder.OpenElement(32, "p");
                builder.AddAttribute(33, "class", "muted");
                builder.AddContent(34, "No one's posted about #");
                builder.AddContent(35, Tag);
                builder.AddContent(36, " yet.");
                builder.CloseElement();
            }
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "btn");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, More));
            builder.AddContent(40, "More posts about #");
            builder.AddContent(41, Tag);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override void OnParametersSet()
    {
        // Called with false here and with true from More. Navigating from one tag to another
        // reuses the component and runs this again with the new Tag.
        Game.EnsureTagPostsAsync(Tag, false);
    }

    private void More() => Game.EnsureTagPostsAsync(Tag, true);
}
