/*
 * Renders one timeline post as an article, built by hand in the render tree. Above the post come
 * an optional banner and any reposter comments. Then the author row (avatar, handle, day, place),
 * the text with its picture, link card or quote card, feedback shown only to the viewing author,
 * and an action bar. Author details come from the game's players first, then its users, with
 * placeholders when neither knows the id. Clicking the article opens the post page, while each
 * nested link and the action bar stop the click from bubbling up. Reposting is a two-step flow
 * kept in two fields: the button opens a comment box, and confirming passes the comment to
 * Game.ToggleRetweet.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brinobex.Game;

namespace Brinobex.Components.Shared;

public class PostCard : GameComponent
{
    /// <summary>
    /// Required, but BuildRenderTree still checks it for null and renders nothing if it is unset.
    /// </summary>
    [Parameter, EditorRequired] public Post Post { get; set; } = null!;
    [Parameter] public bool Highlight { get; set; }
    [Parameter] public bool ShowRepostBanner { get; set; }
    /// <summary>
    /// Defaults to true, so the "Replying to" line shows unless a parent turns it off.
    /// </summary>
    [Parameter] public bool ShowReplyContext { get; set; } = true;
    /// <summary>
    /// Read only by Open, so clicks still reach Open when false; they just don't navigate.
    /// </summary>
    [Parameter] public bool Clickable { get; set; } = true;

    /// <summary>
    /// Shared by the viewer's pending post and their pending repost comment, so both show the same
    /// animated note.
    /// </summary>
    private const string PendingNote =
        "<div class=\"verdict pending-note\"><span class=\"dots\"><i></i><i></i><i></i></span> The timeline is reacting…</div>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no game or post there is nothing to resolve names against, so the component renders
        // empty rather than throwing.
        if (G == null || Post == null) return;

        // Players win over users: the user lookup runs only when no player has this id. If both
        // lookups miss, the name and handle fall back to "unknown" and the avatar seed to "x".
        var player = G.PlayerById(Post.AuthorId);
        // Ownership is judged against Game.PlayerId, while the verdict and call blocks further
        // down compare against Game.ViewId.
        var mine = Post.AuthorId == Game.PlayerId;
        var npc = player != null ? null : Game.GetUser(Post.AuthorId);
        var name = player != null ? player.Name : npc?.Name ?? "unknown";
        var handle = player != null ? player.Handle : npc?.Handle ?? "unknown";
        var seed = player != null ? player.AvatarSeed : npc?.AvatarSeed ?? "x";
        // The parent post is fetched only when reply context is wanted; if it can't be found,
        // replyTo stays null and the line is skipped.
        var replyTo = Post.ReplyToId != null && ShowReplyContext ? Game.GetPost(Post.ReplyToId) : null;

        builder.OpenElement(0, "article");
        // The class string always has both slots, so a highlighted, non-pending post gets "post
        // highlight " with a trailing space.
        builder.AddAttribute(1, "class", "post " + (Highlight ? "highlight" : "") + " " + (Post.Pending ? "pending" : ""));
        // Whole-card click handler; the nested links and the action bar stop propagation so their
        // clicks don't also land here.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));

        // -- banner above the post --

        if (ShowRepostBanner && Post.ResurfacedDay is { } resurfacedDay && resurfacedDay >= G.Day - 1 && resurfacedDay > Post.Day)
        {
            // The resurfaced banner takes precedence over the repost banner. It needs a resurface
            // day no older than yesterday and later than the post's own day. For example, with
            // G.Day 10 and a post from day 3, a resurface on day 9 shows it, but one on day 8
            // falls through to the repost label.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "repost-banner");
            builder.AddMarkupContent(5, "🕰 ");
            builder.AddContent(6, ResurfacedLabel());
            builder.CloseElement();
        }
        else if (ShowRepostBanner && RepostLabel() is { } label)
        {
            // RepostLabel returns null when nobody nameable reposted, and then no banner is drawn.
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "repost-banner");
            builder.AddMarkupContent(9, "⟲ ");
            builder.AddContent(10, label);
            builder.CloseElement();
        }

        if (ShowRepostBanner || Highlight)
        {
            // RepostComments yields at most the three newest non-empty comments from reposters who
            // are still listed on the post.
            foreach (var (who, comment) in RepostComments())
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "repost-comment");
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "repost-comment-who");
                builder.AddContent(15, WhoName(who));
                builder.CloseElement();
                builder.AddContent(16, " ");
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "repost-comment-text");
                // Format turns URLs into links, and the MarkupString cast makes the result render
                // as HTML rather than escaped text.
                builder.AddContent(19, (MarkupString)Format(comment.Text));
                builder.CloseElement();
                // The pending note and the verdict appear only under the comment written by the
                // current viewer. Pending wins, and the verdict shows only once it has text.
                if (who == Game.ViewId && comment.Pending)
                {
                    builder.AddMarkupContent(20, PendingNote);
                }
                else if (who == Game.ViewId && !string.IsNullOrWhiteSpace(comment.Verdict))
                {
                    builder.OpenElement(21, "div");
                    // Picks the colour class from the sign of Appeal: positive is "good", negative
                    // is "bad", zero adds nothing.
                    builder.AddAttribute(22, "class", "verdict " + (comment.Appeal > 0 ? "good" : comment.Appeal < 0 ? "bad" : ""));
                    builder.OpenElement(23, "span");
                    builder.AddAttribute(24, "class", "appeal");
                    builder.AddContent(25, AppealLabel(comment.Appeal));
                    builder.CloseElement();
                    builder.AddContent(26, " ");
                    builder.AddContent(27, comment.Verdict);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // -- the post itself --

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "post-row");
        builder.OpenElement(30, "a");
        builder.AddAttribute(31, "href", "/u/" + handle);
        // Stops the avatar link's click from also triggering the article's Open handler.
        builder.AddEventStopPropagationAttribute(32, "onclick", true);
        builder.OpenComponent<Avatar>(33);
        builder.AddComponentParameter(34, "Seed", seed);
        builder.AddComponentParameter(35, "Name", name);
        builder.AddComponentParameter(36, "Size", 44);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n            ");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "post-body");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "post-head");
        builder.OpenElement(42, "a");
        builder.AddAttribute(43, "class", "name");
        builder.AddAttribute(44, "href", "/u/" + handle);
        builder.AddEventStopPropagationAttribute(45, "onclick", true);
        builder.AddContent(46, name);
        builder.CloseElement();
        // The star appears only for a non-player author marked as a main character who hasn't
        // left.
        if (npc != null && npc.IsMain && !npc.Left)
        {
            builder.AddMarkupContent(47, "<span class=\"badge-main\" title=\"Main character\">★</span>");
        }
        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "handle");
        // The hover title gives the raw day number, while the visible text comes from When using
        // both the day and CreatedAt.
        builder.AddAttribute(50, "title", "Day " + Post.Day.ToString());
        builder.AddContent(51, "@");
        builder.AddContent(52, handle);
        builder.AddMarkupContent(53, " · ");
        builder.AddContent(54, When(Post.Day, Post.CreatedAt));
        builder.CloseElement();
        // The place tag is optional; an unknown or missing place id simply omits it.
        var place = Game.PlaceById(Post.PlaceId);
        if (place != null)
        {
            builder.OpenElement(55, "a");
            builder.AddAttribute(56, "class", "handle place-tag");
            builder.AddAttribute(57, "href", "/map");
            builder.AddAttribute(58, "title", "Where they were when they posted");
            builder.AddEventStopPropagationAttribute(59, "onclick", true);
            builder.AddMarkupContent(60, "· 📍 ");
            builder.AddContent(61, place.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (replyTo != null)
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "replying-to");
            builder.AddContent(64, "Replying to ");
            builder.OpenElement(65, "a");
            builder.AddAttribute(66, "href", "/post/" + replyTo.Id);
            builder.AddEventStopPropagationAttribute(67, "onclick", true);
            builder.AddContent(68, "@");
            // The handle is looked up by author id through Prompts.HandleOf rather than from the
            // fetched post.
            builder.AddContent(69, Prompts.HandleOf(G, replyTo.AuthorId));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Posts with empty text skip the text block entirely, e.g. picture-only posts.
        if (Post.Text.Length > 0)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "post-text");
            builder.AddContent(72, (MarkupString)Format(Post.Text));
            builder.CloseElement();
        }

        // PictureView is always added, even when Picture is null, so it has to handle the empty
        // case itself.
        builder.OpenComponent<PictureView>(73);
        builder.AddComponentParameter(74, "Pic", Post.Picture);
        builder.CloseComponent();

        // A link card appears only for posts without their own picture. Its thumbnail is the first
        // page picture that has a file; if none has one, the card is text only.
        if (Post.Picture == null && LinkedPage() is { } page)
        {
            var picture = page.Pictures.FirstOrDefault(x => x.Picture.File != null)?.Picture;
            builder.OpenElement(75, "a");
            builder.AddAttribute(76, "class", "link-card");
            builder.AddAttribute(77, "href", GameService.WebRoute(page.Address));
            builder.AddEventStopPropagationAttribute(78, "onclick", true);
            if (picture != null)
            {
                builder.OpenElement(79, "img");
                builder.AddAttribute(80, "src", PictureFiles.Url(G.Id, picture));
                builder.AddAttribute(81, "alt");
                builder.AddAttribute(82, "loading", "lazy");
                builder.CloseElement();
            }
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "link-card-text");
            builder.OpenElement(85, "small");
            builder.AddMarkupContent(86, "🌐 ");
            builder.AddContent(87, page.Host);
            builder.CloseElement();
            builder.AddMarkupContent(88, "\r\n                            ");
            builder.OpenElement(89, "b");
            builder.AddContent(90, page.Title);
            builder.CloseElement();
            if (page.Summary.Length > 0)
            {
                builder.OpenElement(91, "span");
                // Page summaries are clipped to 140 characters here, while quoted post text below
                // is clipped to 280.
                builder.AddContent(92, Prompts.Clip(page.Summary, 140));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The quote card is drawn only while the quoted post can still be fetched; a dangling
        // QuoteOfId shows nothing.
        if (Post.QuoteOfId != null && Game.GetPost(Post.QuoteOfId) is { } quoted)
        {
            // Resolves the name the same way as the author: player first, then user, then
            // "unknown".
            var quotedName = G.PlayerById(quoted.AuthorId)?.Name ?? Game.GetUser(quoted.AuthorId)?.Name ?? "unknown";
            builder.OpenElement(93, "a");
            builder.AddAttribute(94, "class", "quote-card");
            builder.AddAttribute(95, "href", "/post/" + quoted.Id);
            builder.AddEventStopPropagationAttribute(96, "onclick", true);
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "quote-head");
            builder.OpenElement(99, "b");
            builder.AddContent(100, quotedName);
            builder.CloseElement();
            builder.AddContent(101, " ");
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "handle");
            builder.AddContent(104, "@");
            builder.AddContent(105, Prompts.HandleOf(G, quoted.AuthorId));
            builder.AddMarkupContent(106, " · day ");
            builder.AddContent(107, quoted.Day);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(108, "\r\n                        ");
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "quote-text");
            builder.AddContent(111, Prompts.Clip(quoted.Text, 280));
            builder.CloseElement();
            builder.CloseElement();
        }

        // -- how it went, for the author --

        if (Post.Pending && Post.AuthorId == Game.ViewId)
        {
            // While the post is pending, the author sees the note instead of a verdict. Afterwards
            // the verdict block shows only once Verdict has text.
            builder.AddMarkupContent(112, PendingNote);
        }
        else if (Post.AuthorId == Game.ViewId && !string.IsNullOrWhiteSpace(Post.Verdict))
        {
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "verdict " + (Post.Appeal > 0 ? "good" : Post.Appeal < 0 ? "bad" : ""));
            builder.OpenElement(115, "span");
            builder.AddAttribute(116, "class", "appeal");
            builder.AddContent(117, AppealLabel(Post.Appeal));
            builder.CloseElement();
            builder.AddContent(118, " ");
            builder.AddContent(119, Post.Verdict);
            builder.CloseElement();
        }

        // A call to action is shown to the viewing author in both states. Once settled, turnout is
        // formatted with N0 group separators, so 12345 reads "12,345" under an English culture.
        if (Post.AuthorId == Game.ViewId && Post.Call is { } call)
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "verdict call-note");
            builder.AddMarkupContent(122, "📣 ");
            builder.AddContent(123, call.Settled
                ? $"{call.Turnout:N0} answered your call: {call.Result}"
                : "Your call to action goes out when the post lands…");
            builder.CloseElement();
        }

        // -- actions --

        builder.OpenElement(124, "div");
        // The bar stops click propagation so that liking or reposting never opens the post. The
        // reply button calls Open itself.
        builder.AddAttribute(125, "class", "post-actions");
        builder.AddEventStopPropagationAttribute(126, "onclick", true);

        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "class", "act reply");
        builder.AddAttribute(129, "title", "Reply");
        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        builder.AddMarkupContent(131, "💬 ");
        builder.OpenElement(132, "span");
        // The count comes from Game.ReplyCount at render time rather than from a field on the
        // post.
        builder.AddContent(133, Game.ReplyCount(Post.Id));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(134, "\r\n                    ");

        builder.OpenElement(135, "button");
        builder.AddAttribute(136, "class", "act rt " + (RepostedByMe ? "on" : ""));
        // A signed-in viewer who may not repost someone else's post gets the out-of-actions hint.
        // Everyone else gets the repost or undo wording from RepostTitle.
        builder.AddAttribute(137, "title", Me != null && !mine && !Game.CanRepost(Post) ? "No actions left today" : RepostTitle());
        // Disabled for the viewer's own post, for anonymous viewers, and whenever Game.CanRepost
        // refuses.
        builder.AddAttribute(138, "disabled", mine || Me == null || !Game.CanRepost(Post));
        builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RepostClicked));
        builder.AddMarkupContent(140, "⟲ ");
        builder.OpenElement(141, "span");
        builder.AddContent(142, Num(Post.Retweets));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(143, "\r\n                    ");

        builder.OpenElement(144, "button");
        builder.AddAttribute(145, "class", "act like " + (Liked ? "on" : ""));
        builder.AddAttribute(146, "title", "Like");
        builder.AddAttribute(147, "disabled", mine || Me == null);
        // Likes skip any confirmation step and toggle straight through the game.
        builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.ToggleLike(Post.Id)));
        builder.AddContent(149, Liked ? "♥" : "♡");
        builder.AddContent(150, " ");
        builder.OpenElement(151, "span");
        builder.AddContent(152, Num(Post.Likes));
        builder.CloseElement();
        builder.CloseElement();

        // The scenario shortcut is offered only on other people's non-system posts, to a signed-in
        // viewer, when the game has at least one scenario.
        if (!mine && Me != null && G.Scenarios.Count > 0 && !Post.IsSystem)
        {
            builder.OpenComponent<ScenarioQuick>(153);
            builder.AddComponentParameter(154, "PersonId", Post.AuthorId);
            builder.AddComponentParameter(155, "Place", "post");
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The comment box exists only while _reposting is set by RepostClicked, and CancelRepost
        // or ConfirmRepost closes it again.
        if (_reposting)
        {
            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "repost-box");
            builder.AddEventStopPropagationAttribute(158, "onclick", true);
            builder.OpenElement(159, "textarea");
            builder.AddAttribute(160, "rows", "2");
            builder.AddAttribute(161, "maxlength", GameService.RepostCommentMax);
            builder.AddAttribute(162, "placeholder", "Add a comment (optional): it shows above the post, and the crowd judges it like a post");
            builder.AddAttribute(163, "value", BindConverter.FormatValue(_repostComment));
            // Binds on each keystroke, so _repostComment always holds what is typed;
            // SetUpdatesAttributeName lets Blazor keep the value attribute in step.
            builder.AddAttribute(164, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _repostComment = value, _repostComment));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(165, "\r\n                        ");
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "repost-box-actions");
            builder.OpenElement(168, "button");
            builder.AddAttribute(169, "class", "btn");
            builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRepost));
            builder.AddContent(171, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(172, "\r\n                            ");
            builder.OpenElement(173, "button");
            builder.AddAttribute(174, "class", "btn primary");
            builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmRepost));
            builder.AddMarkupContent(176, "⟲ Repost");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // These three closes end post-body, post-row and the article, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void Open()
    {
        // Does nothing when Clickable is false, which lets a parent show the card without it
        // opening its own page.
        if (Clickable) Nav.NavigateTo($"/post/{Post.Id}");
    }

    /// <summary>
    /// False for anonymous viewers, since the pattern match fails when PlayerId is null.
    /// </summary>
    private bool Liked => Game.PlayerId is { } pid && Post.LikedByPlayers.Contains(pid);

    // -- reposts --

    private bool _reposting;
    /// <summary>
    /// Holds the draft comment between opening the box and confirming; CancelRepost resets it to
    /// empty.
    /// </summary>
    private string _repostComment = "";

    private bool RepostedByMe => Game.PlayerId is { } pid && Post.RetweetedByPlayers.Contains(pid);

    private string RepostTitle()
    {
        if (!RepostedByMe) return "Repost, with a comment if you like (uses an action)";
        return "Undo your repost";
    }

    private void RepostClicked()
    {
        // An existing repost is undone at once without the box, and any open box is closed.
        // Otherwise the click just shows or hides the box.
        if (RepostedByMe) { _reposting = false; Game.ToggleRetweet(Post.Id); return; }
        _reposting = !_reposting;
    }

    private void CancelRepost() { _reposting = false; _repostComment = ""; }

    private void ConfirmRepost()
    {
        // The draft is copied first because CancelRepost clears it. The repost then goes through
        // only if it isn't already in place, so a double confirm can't undo it.
        var note = _repostComment;
        CancelRepost();
        if (!RepostedByMe) Game.ToggleRetweet(Post.Id, note);
    }

    // The reposters who put comments with it, showing above the post.
    private List<(string Who, RepostComment Comment)> RepostComments() =>
        Post.RepostComments
            .Where(kv => kv.Value.Text.Length > 0 &&
                         (Post.RetweetedByPlayers.Contains(kv.Key) || Post.RepostedBy.Contains(kv.Key)))
            .OrderByDescending(kv => kv.Value.At).Take(3)
            .Select(kv => (kv.Key, kv.Value)).ToList();

    /// <summary>
    /// The current player always reads as "You". Other ids fall back through players and users to
    /// "Someone".
    /// </summary>
    private string WhoName(string id) =>
        id == Game.PlayerId ? "You" : G?.PlayerById(id)?.Name ?? Game.GetUser(id)?.Name ?? "Someone";

    // -- reposts, and what day they're from --

    private string? RepostLabel()
    {
        // Only ids from RepostedBy are named here, through Game.GetUser, and ids it can't resolve
        // are dropped.
        var names = Post.RepostedBy
            .Select(id => Game.GetUser(id)?.Name)
            .Where(n => n != null).Select(n => n!).ToList();
        // The viewer leads the list when they reposted someone else's post. For example, the
        // viewer plus two named users gives "You and 2 others reposted".
        if (Game.PlayerId is { } pid && Post.RetweetedByPlayers.Contains(pid) && Post.AuthorId != Game.PlayerId)
            names.Insert(0, "You");
        return names.Count switch
        {
            0 => null,
            1 => $"{names[0]} reposted",
            2 => $"{names[0]} and {names[1]} reposted",
            _ => $"{names[0]} and {names.Count - 1} others reposted",
        };
    }

    private string ResurfacedLabel()
    {
        // When the resurfacer can't be named, the label reads "going around again" instead. For
        // example: "Resurfaced from day 3 · going around again".
        var who = Post.ResurfacedBy is { } rid ? Game.GetUser(rid)?.Name : null;
        return $"Resurfaced from day {Post.Day} · {(who != null ? $"{who} dug it up" : "going around again")}";
    }

    /// <summary>
    /// Thresholds run from high to low: 3 gives "Landed well", 0 gives "Meh", and -2 gives
    /// "Awkward". Anything below -2 falls to "Backlash".
    /// </summary>
    private static string AppealLabel(int? a) => a switch
    {
        >= 4 => "🔥 Viral",
        >= 2 => "👍 Landed well",
        >= 1 => "🙂 Liked",
        0 => "😐 Meh",
        -1 or -2 => "😬 Awkward",
        _ => "💀 Backlash",
    };

    // Turns the URLs in a post's text into links.
    private static string Format(string text) => TextFormat.Linkify(text);

    // The first page a post links to, only while Other Websites are on.
    private WebPage? LinkedPage() =>
        Game.OtherWebsitesOn
            ? GameService.WebAddressesIn(Post.Text).Select(Game.WebPageAt).FirstOrDefault(p => p != null)
            : null;
}
