/*
 * Renders the profile page for a route handle. It picks one of three subjects: the current player
 * (Me), an NpcUser found by that handle, or another Player in G.Players. If none matches it shows
 * a not-found line, and if G is null it shows the NoGame component. BuildRenderTree resolves the
 * subject once and draws a shared header. It then either hands off to RenderOtherPlayer or lays
 * out the banner, avatar, actions and details itself, and ends with Posts/Replies tabs and a post
 * list. When Me is null ("watching"), follow, message and relationship parts are hidden and
 * ride-along and mind links appear instead. Helpers take a base sequence number and use fixed
 * offsets from it, so each call site reserves a block of numbers.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

/// <summary>An account's profile at /u/{handle}:
/// the player themself or any account in the world.</summary>
[Route("/u/{Handle}")]
public class Profile : GameComponent
{
    /// <summary>
    /// Raw route value. Comparisons against handles go through GameService.CleanHandle, while the
    /// not-found message shows it exactly as typed.
    /// </summary>
    [Parameter] public string Handle { get; set; } = "";
    [Inject] SettingsStore Store { get; set; } = null!;

    /// <summary>
    /// 0 shows top-level posts and 1 shows replies. TabButton sets it, and OnParametersSet resets
    /// it to 0.
    /// </summary>
    int _tab;
    /// <summary>
    /// True between the first demote click and the confirm or cancel click. While true, the single
    /// demote button becomes a confirm/cancel pair.
    /// </summary>
    bool _confirmDemote;
    /// <summary>
    /// True while the bio textarea is shown. EditBio is wired up only on the player's own profile,
    /// so only that view can set it.
    /// </summary>
    bool _editingBio;
    /// <summary>
    /// Draft bio bound to the textarea. EditBio copies Me.Bio into it when editing starts, so
    /// Cancel simply drops the draft.
    /// </summary>
    string _bio = "";
    /// <summary>
    /// Message returned by SetPlayerBio. Null means the last save went through or no save has been
    /// tried.
    /// </summary>
    string? _bioError;

    string ProfileTitle
    {
        get
        {
            string h = GameService.CleanHandle(Handle);
            if (G == null) return "@" + h;
            if (Me != null && h == Me.Handle) return Me.Name + " (@" + h + ")";
            var user = Game.FindByHandle(h);
            if (user != null) return user.Name + " (@" + user.Handle + ")";
            var other = OtherPlayer();
            return other == null ? "@" + h : other.Name + " (@" + other.Handle + ")";
        }
    }

    /// <summary>
    /// Matches the cleaned handle against every player, excluding the current player's own Id. When
    /// Me is null, Me?.Id is null, so any player with that handle qualifies. Returns null when G is
    /// null.
    /// </summary>
    Player? OtherPlayer() => G?.Players.Values.FirstOrDefault(p => p.Handle == GameService.CleanHandle(Handle) && p.Id != Me?.Id);

    /// <summary>
    /// Runs on every parameter set, including the first. Navigating to another handle therefore
    /// starts on the Posts tab with no pending demote and no open editor. _bio and _bioError are
    /// left alone because EditBio resets them.
    /// </summary>
    protected override void OnParametersSet() { _tab = 0; _confirmDemote = false; _editingBio = false; }

    /// <summary>
    /// Loads the current bio and clears the old error before the editor opens, so reopening after
    /// Cancel starts from the saved text.
    /// </summary>
    void EditBio() { _bio = Me?.Bio ?? ""; _bioError = null; _editingBio = true; }
    /// <summary>
    /// A non-null return keeps the editor open with the message shown below it. Only a null return
    /// closes it.
    /// </summary>
    void SaveBio() { _bioError = Game.SetPlayerBio(_bio); if (_bioError == null) _editingBio = false; }

    /// <summary>
    /// Turns the seed's hash into a hue from 0 to 359, then builds a gradient to a darker hue 60
    /// degrees further on. Example: h = 330 gives a second hue of (330 + 60) % 360 = 30. On .NET,
    /// string hash codes vary between process runs, so the same seed's colours can change after a
    /// restart.
    /// </summary>
    static string BannerFor(string seed)
    {
        int h = Math.Abs(seed.GetHashCode()) % 360;
        return $"linear-gradient(135deg, hsl({h},60%,35%), hsl({(h + 60) % 360},60%,25%))";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is emitted before the G check, so the no-game page gets a title too.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, ProfileTitle);
            title.AddMarkupContent(3, " · Brinobex");
        }));
        builder.CloseComponent();
        if (G == null)
        {
            builder.OpenComponent<NoGame>(4);
            builder.CloseComponent();
            return;
        }

        // Me! is reached only when watching is false. Handle is cleaned before being compared with
        // the player's own handle.
        bool watching = Me == null;
        bool mine = !watching && GameService.CleanHandle(Handle) == Me!.Handle;
        // At most one of mine, user and other holds. user is skipped when mine is true, and other
        // is looked up only when neither of the first two matched.
        NpcUser? user = mine ? null : Game.FindByHandle(Handle);
        Player? other = mine || user != null ? null : OtherPlayer();

        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "page-head");
        // The back arrow uses browser history rather than a fixed route, so it returns to wherever
        // the visitor came from.
        builder.AddMarkupContent(7, "<a class=\"back\" href=\"javascript:history.back()\">←</a>\r\n    ");
        builder.OpenElement(8, "h1");
        // Falls back to "Unknown user" when no subject matched. In that case the not-found
        // paragraph below follows.
        builder.AddContent(9, mine ? Me!.Name : user?.Name ?? other?.Name ?? "Unknown user");
        builder.CloseElement();
        builder.CloseElement();

        // Other players get their own layout, tabs and posts, so the rest of this method never
        // sees them.
        if (other != null)
        {
            RenderOtherPlayer(builder, other, watching);
            return;
        }
        if (!mine && user == null)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "muted pad");
            builder.AddContent(12, "Nobody in ");
            builder.AddContent(13, G.World.Name);
            builder.AddContent(14, " goes by @");
            builder.AddContent(15, Handle);
            builder.AddContent(16, ".");
            builder.CloseElement();
            return;
        }

        // From here the subject is either Me (mine) or a non-null user; the user! uses rely on the
        // early return above. Sequence numbers 20 to 47 belong to this block.
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "profile");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "banner");
        builder.AddAttribute(24, "style", "background:" + BannerFor(mine ? Me!.AvatarSeed : user!.AvatarSeed));
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n    ");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "profile-top");
        // BigAvatar uses sequence numbers 28 to 32, so the next number here is 33.
        BigAvatar(builder, 28, mine ? Me!.AvatarSeed : user!.AvatarSeed, mine ? Me!.Name : user!.Name);
        builder.AddMarkupContent(33, "\r\n        ");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "profile-actions");
        // Branch order matters. A user who left gets the badge and, with a current player, a
        // follow button. When watching, a ride-along link appears for main characters. Another
        // active user gets circle actions, and the player's own profile links to progress.
        if (!mine && user!.Left)
        {
            builder.AddMarkupContent(36, "<span class=\"left-badge\">Left Brinobex</span>");
            if (!watching) IdPart<FollowButton>(builder, 37, "Id", user.Id);
        }
        else if (watching)
        {
            if (user!.IsMain || user.Left)
                LinkButton(builder, 39, "btn ride-ok", "/ride/" + user.Handle, "👁 See through their eyes", "Ride along as them: every page as they see it");
        }
        else if (!mine)
        {
            RenderCircleActions(builder, user!);
        }
        else
        {
            builder.AddMarkupContent(45, "<a class=\"btn\" href=\"/progress\">⬆ Level &amp; stats</a>");
        }
        builder.CloseElement();
        builder.CloseElement();

        // Own profile gets the bio editor and restyle panel; a user profile gets badges, notes and
        // the relationship bar.
        if (mine) RenderOwnDetails(builder);
        else RenderUserDetails(builder, user!, watching);

        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n\r\n");
        // RenderTabs uses sequence numbers 47 to 57.
        RenderTabs(builder, 47);
        // Tab 0 keeps posts with no ReplyToId and tab 1 keeps replies. mine is passed as
        // ShowRepostBanner, so PostCard receives true on the own profile and false on a user
        // profile.
        var posts = Game.PostsBy(mine ? Me!.Id : user!.Id)
            .Where(p => _tab == 0 ? p.ReplyToId == null : p.ReplyToId != null)
            .ToList();
        RenderPosts(builder, posts, mine);
    }

    /// <summary>
    /// Layout for a profile that belongs to another Player. It uses sequence numbers 60 to 145,
    /// which stay clear of the blocks used by BuildRenderTree.
    /// </summary>
    void RenderOtherPlayer(RenderTreeBuilder builder, Player other, bool watching)
    {
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "profile");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "banner");
        builder.AddAttribute(64, "style", "background:" + BannerFor(other.AvatarSeed));
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n        ");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "profile-top");
        BigAvatar(builder, 68, other.AvatarSeed, other.Name);
        builder.AddMarkupContent(73, "\r\n            ");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "profile-actions");
        builder.OpenElement(76, "span");
        builder.AddAttribute(77, "class", "badge-main");
        builder.AddContent(78, "Player");
        // Adds " · host" when this player's Id equals G.HostId.
        builder.AddContent(79, other.Id == G!.HostId ? " · host" : "");
        builder.CloseElement();
        if (other.Left) builder.AddMarkupContent(80, "<span class=\"left-badge\">Left Brinobex</span>");
        // Watching gets the ride-along link. Otherwise the message link needs both sides still
        // active, while the follow button below is shown whether or not they left.
        if (watching) LinkButton(builder, 81, "btn ride-ok", "/ride/" + other.Handle, "👁 See through their eyes");
        else if (!other.Left && !Me!.Left) LinkButton(builder, 86, "btn", "/messages/" + other.Id, "✉ Message");
        if (!watching) IdPart<FollowButton>(builder, 91, "Id", other.Id);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(93, "\r\n        ");
        builder.OpenElement(94, "h2");
        builder.AddContent(95, other.Name);
        builder.CloseElement();
        builder.AddMarkupContent(96, "\r\n        ");
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "handle");
        builder.AddContent(99, "@");
        builder.AddContent(100, other.Handle);
        builder.CloseElement();
        if (other.Left)
        {
            builder.OpenElement(101, "p");
            builder.AddAttribute(102, "class", "muted");
            builder.AddMarkupContent(103, "👋 Left Brinobex");
            // An empty LeftReason ends the line with a period; otherwise a colon and the reason
            // follow.
            builder.AddContent(104, other.LeftReason.Length > 0 ? ": " + other.LeftReason : ".");
            builder.CloseElement();
        }
        builder.OpenElement(105, "p");
        builder.AddContent(106, other.Bio);
        builder.CloseElement();
        builder.AddMarkupContent(107, "\r\n        ");
        // PlayerCounts uses sequence numbers 108 to 121.
        PlayerCounts(builder, 108, other.Followers, other.Level, other.Reputation);
        builder.AddMarkupContent(122, "\r\n        ");
        IdPart<JoinAsks>(builder, 123, "ById", other.Id);
        builder.AddMarkupContent(125, "\r\n        ");
        IdPart<ScenarioQuick>(builder, 126, "PersonId", other.Id);
        builder.AddMarkupContent(128, "\r\n        ");
        IdPart<MyOpinion>(builder, 129, "AboutId", other.Id);
        builder.AddMarkupContent(131, "\r\n        ");
        IdPart<ProgressRead>(builder, 132, "AboutId", other.Id);
        builder.CloseElement();
        builder.AddMarkupContent(134, "\r\n    ");
        RenderTabs(builder, 135);
        // The Replies tab also requires AuthorId to be this player. Take(100) runs after the
        // filter, so up to 100 matching posts are shown.
        var posts = Game.PostsBy(other.Id)
            .Where(p => _tab == 0 ? p.ReplyToId == null : p.ReplyToId != null && p.AuthorId == other.Id)
            .Take(100)
            .ToList();
        // Null leaves ShowRepostBanner unset, so PostCard keeps its own default.
        RenderPosts(builder, posts, null);
    }

    /// <summary>
    /// Reached only with a current player and a user who has not left. It has three parts: controls
    /// for a user already in the circle, then at most one join control (ask, promote or recruit
    /// block), then the Message and Follow buttons, which always render.
    /// </summary>
    void RenderCircleActions(RenderTreeBuilder builder, NpcUser user)
    {
        if (Game.InMyCircle(user))
        {
            // LockedIn holds player ids. The ?? "" keeps Contains from receiving null when
            // PlayerId is null.
            if (user.LockedIn.Contains(Game.PlayerId ?? ""))
            {
                builder.AddMarkupContent(150, "<span class=\"chip\" title=\"The story put them in your circle: only the story takes them out or lets them go. They use no slot.\">🔒 With you for now</span>");
            }
            else if (_confirmDemote)
            {
                builder.OpenElement(151, "button");
                builder.AddAttribute(152, "class", "btn danger");
                builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Game.DemoteToSide(user.Id); _confirmDemote = false; }));
                builder.AddContent(154, G!.Multiplayer ? "Remove from your circle?" : "Make side character?");
                builder.CloseElement();
                builder.AddMarkupContent(155, "\r\n                        ");
                builder.OpenElement(156, "button");
                builder.AddAttribute(157, "class", "btn ghost");
                builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDemote = false));
                builder.AddContent(159, "Cancel");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(160, "button");
                builder.AddAttribute(161, "class", "btn ghost");
                builder.AddAttribute(162, "title", G!.Multiplayer
                    ? "Take them out of your circle and free your slot. They keep their history with you (and stay in anyone else's circle)."
                    : "Step them back to an ordinary user and free their slot. They keep their history with you.");
                builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmDemote = true));
                builder.AddContent(164, G.Multiplayer ? "↓ Remove from your circle" : "↓ Make side character");
                builder.CloseElement();
            }
        }

        // Used when the game requires asking and the user can be promoted, or an ask or promotion
        // is already running. The button is disabled whenever CanAsk is false. The label shows
        // progress first, then the cooldown, then the plain prompt.
        if (!Game.InMyCircle(user) && Game.AsksToJoin
            && (Game.CanPromote(user) || Game.IsPromoting(user.Id) || Game.IsAsking(user.Id)))
        {
            int days = Game.AskCooldown(user.Id);
            builder.OpenElement(170, "button");
            builder.AddAttribute(171, "class", "btn");
            builder.AddAttribute(172, "disabled", !Game.CanAsk(user.Id));
            builder.AddAttribute(173, "title", "They decide for themselves. Asking uses one of today's actions.");
            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.AskToJoinAsync(user.Id)));
            if (Game.IsAsking(user.Id) || Game.IsPromoting(user.Id))
            {
                builder.AddMarkupContent(175, "<span><span class=\"dots\"><i></i><i></i><i></i></span> Asking…</span>");
            }
            else if (days > 0)
            {
                builder.OpenElement(176, "span");
                // Example: days = 1 reads "ask again in 1 day", and days = 3 reads "ask again in 3
                // days".
                builder.AddContent(177, "They said no (ask again in ");
                builder.AddContent(178, days);
                builder.AddContent(179, " day");
                builder.AddContent(180, days == 1 ? "" : "s");
                builder.AddContent(181, ")");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(182, "<span>★ Ask to join your circle</span>");
            }
            builder.CloseElement();
        }
        else if (!Game.InMyCircle(user) && (Game.CanPromote(user) || Game.IsPromoting(user.Id)))
        {
            builder.OpenElement(183, "button");
            builder.AddAttribute(184, "class", "btn");
            builder.AddAttribute(185, "disabled", Game.IsPromoting(user.Id));
            builder.AddAttribute(186, "title", "Bring them into your story as a main character (uses a character slot)");
            builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.PromoteToMainAsync(user.Id)));
            if (Game.IsPromoting(user.Id))
                builder.AddMarkupContent(188, "<span><span class=\"dots\"><i></i><i></i><i></i></span> Joining your story…</span>");
            else if (user.IsMain)
                builder.AddMarkupContent(189, "<span>★ Add to your circle</span>");
            else
                builder.AddMarkupContent(190, "<span>★ Make main character</span>");
            builder.CloseElement();
        }
        else if (!Game.InMyCircle(user) && !user.Left && G!.Recruiting)
        {
            string? block = Game.RecruitBlockFor(user.Id);
            if (block != null)
            {
                builder.OpenElement(191, "button");
                builder.AddAttribute(192, "class", "btn");
                // Adding an attribute with only a name sets it to true, which renders a plain
                // disabled attribute.
                builder.AddAttribute(193, "disabled");
                builder.AddAttribute(194, "title", "The scenario's rules decide who can join a circle, and when.");
                builder.AddMarkupContent(195, "🚫 ");
                builder.AddContent(196, block);
                builder.CloseElement();
            }
        }

        // Message and Follow render after whichever circle controls were shown.
        LinkButton(builder, 197, "btn", "/messages/" + user.Id, "✉ Message");
        builder.AddMarkupContent(202, "\r\n                ");
        IdPart<FollowButton>(builder, 203, "Id", user.Id);
    }

    /// <summary>
    /// Shows the current player's name, handle and bio, switching between the editor and the plain
    /// bio with its edit or lock control. It ends with the restyle panel, counts and join asks.
    /// </summary>
    void RenderOwnDetails(RenderTreeBuilder builder)
    {
        var me = Me!;
        builder.OpenElement(210, "h2");
        builder.AddContent(211, me.Name);
        builder.CloseElement();
        builder.AddMarkupContent(212, "\r\n        ");
        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "handle");
        builder.AddContent(215, "@");
        builder.AddContent(216, me.Handle);
        builder.CloseElement();
        if (_editingBio)
        {
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "bio-edit");
            builder.OpenElement(219, "textarea");
            // maxlength caps typing in the browser, and the counter below shows _bio.Length
            // against the same limit. SetPlayerBio can still reject the text with a message.
            builder.AddAttribute(220, "maxlength", GameService.BioLength);
            builder.AddAttribute(221, "rows", "3");
            builder.AddAttribute(222, "aria-label", "Your bio");
            // Two-way binding written out by hand. The value comes from _bio, oninput writes each
            // keystroke back so the counter updates live, and SetUpdatesAttributeName marks value
            // as changed by that event so the renderer keeps it in sync.
            builder.AddAttribute(223, "value", BindConverter.FormatValue(_bio));
            builder.AddAttribute(224, "oninput", EventCallback.Factory.CreateBinder(this, value => _bio = value!, _bio));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(225, "\r\n                ");
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "row");
            builder.OpenElement(228, "button");
            builder.AddAttribute(229, "class", "btn primary");
            builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveBio));
            builder.AddContent(231, "Save");
            builder.CloseElement();
            builder.OpenElement(232, "button");
            builder.AddAttribute(233, "class", "btn");
            builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editingBio = false));
            builder.AddContent(235, "Cancel");
            builder.CloseElement();
            builder.OpenElement(236, "span");
            builder.AddAttribute(237, "class", "muted");
            builder.AddContent(238, _bio.Length);
            builder.AddContent(239, "/");
            builder.AddContent(240, GameService.BioLength);
            builder.CloseElement();
            builder.CloseElement();
            if (_bioError != null)
            {
                builder.OpenElement(241, "p");
                builder.AddAttribute(242, "class", "alert");
                builder.AddContent(243, _bioError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(244, "p");
            builder.AddContent(245, me.Bio);
            // A locked bio shows a lock icon instead of the edit button, so the editor cannot be
            // opened.
            if (me.BioLocked)
            {
                builder.AddMarkupContent(246, "<span class=\"muted\" title=\"A story you're in has fixed your bio for now\">🔒</span>");
            }
            else
            {
                builder.OpenElement(247, "button");
                builder.AddAttribute(248, "class", "btn small");
                builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditBio));
                builder.AddMarkupContent(250, "✎ Edit bio");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // IsPlayer is true only here; the user profile's RestylePanel leaves it out.
        builder.OpenComponent<RestylePanel>(251);
        builder.AddComponentParameter(252, "Seed", me.AvatarSeed);
        builder.AddComponentParameter(253, "Appearance", me.Appearance);
        builder.AddComponentParameter(254, "IsPlayer", true);
        builder.CloseComponent();
        builder.AddMarkupContent(255, "\r\n        ");
        // PlayerCounts uses sequence numbers 256 to 269.
        PlayerCounts(builder, 256, me.Followers, me.Level, me.Reputation);
        builder.AddMarkupContent(270, "\r\n        ");
        IdPart<JoinAsks>(builder, 271, "ById", me.Id);
    }

    /// <summary>
    /// Details for an NpcUser profile, with sequence numbers 280 to 343. Everything after the
    /// RestylePanel is drawn only for main characters.
    /// </summary>
    void RenderUserDetails(RenderTreeBuilder builder, NpcUser user, bool watching)
    {
        builder.OpenElement(280, "h2");
        builder.AddContent(281, user.Name);
        if (user.Left)
            builder.AddMarkupContent(282, "<span class=\"badge-main gone\" title=\"Left Brinobex\">👋 Left Brinobex</span>");
        else if (user.IsMain)
            builder.AddMarkupContent(283, "<span class=\"badge-main\" title=\"Main character\">★ Main character</span>");
        builder.CloseElement();
        builder.AddMarkupContent(284, "\r\n        ");
        builder.OpenElement(285, "div");
        builder.AddAttribute(286, "class", "handle");
        builder.AddContent(287, "@");
        builder.AddContent(288, user.Handle);
        // "Follows you" needs a current player to compare against, so it is skipped when watching.
        if (!watching && user.Follows(Me!.Id))
            builder.AddMarkupContent(289, "<span class=\"follows\">Follows you</span>");
        builder.CloseElement();
        builder.AddMarkupContent(290, "\r\n        ");
        builder.OpenElement(291, "p");
        builder.AddContent(292, user.Bio);
        builder.CloseElement();
        if (watching)
        {
            // CircleNote is shown only when watching. IsNullOrEmpty guards the note[0] access, and
            // the first letter is upper-cased, turning "their goal" into "Their goal".
            string? note = GameService.CircleNote(G!, user);
            if (!string.IsNullOrEmpty(note))
            {
                builder.OpenElement(293, "p");
                builder.AddAttribute(294, "class", "muted");
                builder.AddMarkupContent(295, "★ ");
                builder.AddContent(296, char.ToUpperInvariant(note[0]) + note.Substring(1));
                builder.CloseElement();
            }
        }
        if (user.Left)
        {
            builder.OpenElement(297, "p");
            builder.AddAttribute(298, "class", "muted");
            builder.AddMarkupContent(299, "👋 Left Brinobex");
            builder.AddContent(300, string.IsNullOrEmpty(user.LeftReason) ? "." : ": " + user.LeftReason);
            builder.CloseElement();
        }
        builder.OpenElement(301, "div");
        builder.AddAttribute(302, "class", "counts");
        builder.OpenElement(303, "span");
        builder.OpenElement(304, "b");
        builder.AddContent(305, Num(user.FollowerCount));
        builder.CloseElement();
        builder.AddContent(306, " Followers");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(307, "\r\n        ");
        IdPart<MyOpinion>(builder, 308, "AboutId", user.Id);
        builder.AddMarkupContent(310, "\r\n        ");
        IdPart<ProgressRead>(builder, 311, "AboutId", user.Id);
        builder.AddMarkupContent(313, "\r\n        ");
        IdPart<JoinAsks>(builder, 314, "ById", user.Id);
        builder.AddMarkupContent(316, "\r\n        ");
        IdPart<ScenarioQuick>(builder, 317, "PersonId", user.Id);
        builder.OpenComponent<RestylePanel>(319);
        builder.AddComponentParameter(320, "Seed", user.AvatarSeed);
        builder.AddComponentParameter(321, "Appearance", user.Appearance);
        builder.CloseComponent();
        // Non-main users end here, without a relationship bar or mind link.
        if (!user.IsMain) return;
        if (!watching)
        {
            // Positive values fill rightward from the centre and negative values leftward, at half
            // the value in percent, so 100 reaches the edge. Example: rel = 40 gives
            // left:50%;width:20%, and rel = -30 gives right:50%;width:15%. Dividing by 2d keeps
            // halves, so 15 becomes 7.5.
            var rel = user.RelationshipWith(Me!.Id);
            builder.OpenElement(322, "div");
            builder.AddAttribute(323, "class", "relationship");
            builder.OpenElement(324, "div");
            builder.AddAttribute(325, "class", "rel-label");
            builder.AddContent(326, "Relationship: ");
            builder.OpenElement(327, "b");
            builder.AddContent(328, Prompts.RelationshipWord(rel));
            builder.CloseElement();
            builder.AddContent(329, " (");
            builder.AddContent(330, rel);
            builder.AddContent(331, ")");
            builder.CloseElement();
            builder.AddMarkupContent(332, "\r\n                ");
            builder.OpenElement(333, "div");
            builder.AddAttribute(334, "class", "rel-bar");
            builder.AddMarkupContent(335, "<div class=\"rel-mid\"></div>\r\n                    ");
            builder.OpenElement(336, "div");
            builder.AddAttribute(337, "class", "rel-fill " + (rel >= 0 ? "pos" : "neg"));
            builder.AddAttribute(338, "style", rel >= 0 ? $"left:50%;width:{rel / 2d}%" : $"right:50%;width:{-rel / 2d}%");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // Watching gets a link to this user's /eyes page instead of the relationship bar.
        if (watching)
        {
            builder.OpenElement(339, "p");
            builder.OpenElement(340, "a");
            builder.AddAttribute(341, "class", "btn ghost small");
            builder.AddAttribute(342, "href", "/eyes/" + user.Handle);
            builder.AddMarkupContent(343, "💭 Their mind: goal, story, what they know →");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Uses seq to seq + 10: the container takes seq and seq + 1, the first button takes seq + 2 to
    /// seq + 5, the whitespace takes seq + 6, and the second button takes seq + 7 to seq + 10.
    /// </summary>
    void RenderTabs(RenderTreeBuilder builder, int seq)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "tabs under");
        TabButton(builder, seq + 2, 0, "Posts");
        builder.AddMarkupContent(seq + 6, "\r\n    ");
        TabButton(builder, seq + 7, 1, "Replies");
        builder.CloseElement();
    }

    /// <summary>
    /// Each button captures its own tab value. A click sets _tab, the component re-renders, and the
    /// caller's post filter switches.
    /// </summary>
    void TabButton(RenderTreeBuilder builder, int seq, int tab, string label)
    {
        builder.OpenElement(seq, "button");
        builder.AddAttribute(seq + 1, "class", _tab == tab ? "on" : "");
        builder.AddAttribute(seq + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = tab));
        builder.AddContent(seq + 3, label);
        builder.CloseElement();
    }

    /// <summary>
    /// The loop repeats sequence numbers 401 to 403 for every post. SetKey(post.Id) lets the diff
    /// match cards by post id rather than by position when the list changes.
    /// </summary>
    static void RenderPosts(RenderTreeBuilder builder, List<Post> posts, bool? showRepostBanner)
    {
        if (posts.Count == 0) builder.AddMarkupContent(400, "<p class=\"muted pad\">Nothing here yet.</p>");
        foreach (var post in posts)
        {
            builder.OpenComponent<PostCard>(401);
            builder.AddComponentParameter(402, "Post", post);
            if (showRepostBanner != null) builder.AddComponentParameter(403, "ShowRepostBanner", showRepostBanner.Value);
            builder.SetKey(post.Id);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Uses seq to seq + 13. Level and reputation go through AddContent's object overload as their
    /// text form. Followers use N0, so 12345 shows as "12,345" under an English culture.
    /// </summary>
    static void PlayerCounts(RenderTreeBuilder builder, int seq, long followers, object level, object reputation)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "counts");
        builder.OpenElement(seq + 2, "span");
        builder.OpenElement(seq + 3, "b");
        builder.AddContent(seq + 4, followers.ToString("N0"));
        builder.CloseElement();
        builder.AddContent(seq + 5, " Followers");
        builder.CloseElement();
        builder.OpenElement(seq + 6, "span");
        builder.OpenElement(seq + 7, "b");
        builder.AddContent(seq + 8, "Lv ");
        builder.AddContent(seq + 9, level);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(seq + 10, "span");
        builder.AddContent(seq + 11, "Reputation ");
        builder.OpenElement(seq + 12, "b");
        builder.AddContent(seq + 13, reputation);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A 120-pixel Avatar using seq to seq + 4.
    /// </summary>
    static void BigAvatar(RenderTreeBuilder builder, int seq, string seed, string name)
    {
        builder.OpenComponent<Avatar>(seq);
        builder.AddComponentParameter(seq + 1, "Seed", seed);
        builder.AddComponentParameter(seq + 2, "Name", name);
        builder.AddComponentParameter(seq + 3, "Size", 120);
        builder.AddComponentParameter(seq + 4, "Class", "big-avatar");
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses seq to seq + 4; seq + 3 is skipped when there is no title. The label is added as
    /// markup, so it must already be valid markup.
    /// </summary>
    static void LinkButton(RenderTreeBuilder builder, int seq, string cssClass, string href, string label, string? title = null)
    {
        builder.OpenElement(seq, "a");
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddAttribute(seq + 2, "href", href);
        if (title != null) builder.AddAttribute(seq + 3, "title", title);
        builder.AddMarkupContent(seq + 4, label);
        builder.CloseElement();
    }

    /// <summary>
    /// Opens any component and sets one string parameter by name, using seq and seq + 1.
    /// </summary>
    static void IdPart<TComponent>(RenderTreeBuilder builder, int seq, string name, string id) where TComponent : IComponent
    {
        builder.OpenComponent<TComponent>(seq);
        builder.AddComponentParameter(seq + 1, name, id);
        builder.CloseComponent();
    }
}
