/*
 * Renders the page for one post: the browser title, then either a missing-game placeholder, a
 * not-found message, or the post with its parent, a reply composer and its reply thread.
 * OnParametersSet starts loading replies for the routed Id without awaiting it. Rendering then
 * reads everything through Game.GetPost, ThreadOf, IsLoadingReplies and ReplyCount. While replies
 * are still loading, the remaining count is the post's reply count minus the thread entries
 * already present.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

[Route("/post/{Id}")]
public class PostDetail : GameComponent
{
    /// <summary>
    /// Filled from the {Id} route segment and passed on to every Game lookup.
    /// </summary>
    [Parameter] public string Id { get; set; } = "";

    // A ReplyToId link from a post on another page navigates here directly,
    // so the replies may not be loaded yet.
    protected override void OnParametersSet() => Game.EnsureRepliesAsync(Id);

    /// <summary>
    /// Falls back to "Post" when G is null or no post matches Id.
    /// </summary>
    private string PostTitle => G != null && Game.GetPost(Id) is { } p
        ? $"@{Prompts.HandleOf(G, p.AuthorId)}: {Prompts.Clip(p.Text, 40)}"
        : "Post";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title is emitted before any early return, so every branch still sets it.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, PostTitle);
            title.AddMarkupContent(3, " · Brinobex");
        }));
        builder.CloseComponent();

        // When G is null, NoGame replaces the whole body and nothing below renders.
        if (G == null)
        {
            builder.OpenComponent<NoGame>(4);
            builder.CloseComponent();
            return;
        }

        builder.AddMarkupContent(5, "<header class=\"page-head\"><a class=\"back\" href=\"javascript:history.back()\">←</a><h1>Post</h1></header>");

        var post = Game.GetPost(Id);
        if (post == null)
        {
            builder.AddMarkupContent(6, "<p class=\"muted pad\">That post doesn't exist.</p>");
            return;
        }

        // A ReplyToId that matches no loaded post shows no parent card.
        var parent = post.ReplyToId != null ? Game.GetPost(post.ReplyToId) : null;
        if (parent != null)
        {
            builder.OpenComponent<PostCard>(7);
            builder.AddComponentParameter(8, "Post", parent);
            builder.AddComponentParameter(9, "ShowReplyContext", true);
            builder.CloseComponent();
        }

        // The focused post is highlighted and not clickable, since this page already shows it.
        builder.OpenComponent<PostCard>(10);
        builder.AddComponentParameter(11, "Post", post);
        builder.AddComponentParameter(12, "Highlight", true);
        builder.AddComponentParameter(13, "Clickable", false);
        builder.AddComponentParameter(14, "ShowReplyContext", false);
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\r\n    ");

        builder.OpenComponent<Composer>(16);
        builder.AddComponentParameter(17, "ReplyToId", post.Id);
        builder.AddComponentParameter(18, "Compact", true);
        builder.AddComponentParameter(19, "ButtonText", "Reply");
        builder.AddComponentParameter(20, "Placeholder", "Reply to @" + Prompts.HandleOf(G, post.AuthorId) + "…");
        builder.CloseComponent();

        var thread = Game.ThreadOf(post.Id);
        foreach (var (reply, depth) in thread)
        {
            builder.OpenElement(21, "div");
            // Depth is capped at 4 for styling, so a depth-6 reply gets "depth-4".
            builder.AddAttribute(22, "class", "thread-item depth-" + Math.Min(depth, 4));
            // Keying by reply Id keeps each card matched to its reply as the thread grows.
            builder.SetKey(reply.Id);
            builder.OpenComponent<PostCard>(23);
            builder.AddComponentParameter(24, "Post", reply);
            builder.AddComponentParameter(25, "ShowReplyContext", depth > 1);
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (Game.IsLoadingReplies(post.Id))
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "replies-loading");
            builder.AddMarkupContent(28, "<span class=\"dots\"><i></i><i></i><i></i></span> Loading ");
            // For example, a reply count of 10 with 3 replies in the thread shows "Loading 7 more
            // replies…".
            builder.AddContent(29, Game.ReplyCount(post.Id) - thread.Count);
            builder.AddMarkupContent(30, " more replies…");
            builder.CloseElement();
        }
    }
}
