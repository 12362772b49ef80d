/*
 * Renders the messages page as two columns: a conversation list on the left, and on the right one
 * of five views. These are the group-creation form, a group chat, a direct thread with another
 * player, a direct thread with a character of the world, or an empty prompt. The route parameters
 * UserId and GroupId pick the thread, BuildRenderTree resolves them, and each section is drawn by
 * a helper that opens its own region so its sequence numbers start again at 0. Typed text, the
 * attached picture, the picked members and the invite choice live in fields shared by every view,
 * and the event handlers pass them to Game methods and then clear them. OnParametersSet marks a
 * newly opened thread read and resets the scroll counter, and OnAfterRenderAsync scrolls the
 * message pane to the bottom whenever the number of visible lines changes.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Brinobex.Components.Pages;

/// <summary>Direct messages with the main characters, plus a moment in a stranger's DMs.</summary>
[Route("/messages")]
[Route("/messages/{UserId}")]
[Route("/messages/group/{GroupId}")]
public class Messages : GameComponent
{
    /// <summary>
    /// Used only by OnAfterRenderAsync, to call the chirp.scrollBottom script on the message pane.
    /// </summary>
    [Inject] IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Set by the /messages/{UserId} route; the id can name either a character or another player,
    /// and the render code decides which by lookup.
    /// </summary>
    [Parameter] public string? UserId { get; set; }
    /// <summary>
    /// Set by the /messages/group/{GroupId} route; no route sets both this and UserId.
    /// </summary>
    [Parameter] public string? GroupId { get; set; }
    /// <summary>
    /// Text of the compose box; every compose box on the page binds to this one field, so a draft
    /// is not kept per thread, and Send and SendGroup clear it after handing it to Game.
    /// </summary>
    string _msg = "";
    string _find = "";
    /// <summary>
    /// Name typed into the group-creation form; StartCreating blanks it each time the form opens.
    /// </summary>
    string _groupName = "";
    /// <summary>
    /// Id chosen in the owner's Add someone select; an empty value keeps the Add button disabled,
    /// and Invite clears it after the call.
    /// </summary>
    string _invite = "";
    /// <summary>
    /// Ids ticked in the group-creation form; Toggle keeps its size below GroupChat.MaxMembers, and
    /// the Create button needs at least 2.
    /// </summary>
    readonly HashSet<string> _picked = [];
    /// <summary>
    /// Message-line count seen at the last scroll; -1 can never match a real count, which is 0 or
    /// more, so setting it to -1 forces the next render to scroll.
    /// </summary>
    int _lastCount = -1;
    /// <summary>
    /// Picture attached to the next message, shared by every compose box like _msg and cleared
    /// after sending.
    /// </summary>
    PictureDraft? _pic;
    /// <summary>
    /// Player whose messages are shown when you aren't playing yourself; BuildRenderTree sets it
    /// from Game.RideView on each render while base.Me is null and clears it otherwise.
    /// </summary>
    Player? _view;

    /// <summary>
    /// Hides the inherited Me for the code in this class: your own player when you have one,
    /// otherwise the view in _view; code in the base class still sees base.Me.
    /// </summary>
    protected new Player? Me => base.Me ?? _view;

    // A picture can stand on its own as a message, but a message needs either words or a picture.
    bool NoContent => string.IsNullOrWhiteSpace(_msg) && (_pic?.IsEmpty ?? true);

    /// <summary>
    /// The group's name when GroupId resolves, 'Messages with' a character's or else a player's
    /// name when UserId resolves, and plain 'Messages' for anything else, including an unknown id.
    /// </summary>
    string Title => GroupId is not null && Game.GetGroup(GroupId) is { } cg ? cg.Name
        : UserId is not null && Game.GetUser(UserId) is { } cu ? "Messages with " + cu.Name
        : UserId is not null && G?.PlayerById(UserId) is { } cp ? "Messages with " + cp.Name
        : "Messages";

    /// <summary>Every player in the world who isn't you and hasn't left for good.</summary>
    IEnumerable<Player> OtherPlayers() =>
        G!.Players.Values.Where(p => p.Id != Me!.Id && !p.Left);

    /// <summary>True while you have no direct conversation with this person yet.</summary>
    bool NoChatYet(string id) =>
        !Me!.Dms.TryGetValue(id, out var d) || d.Messages.Count == 0;

    /// <summary>
    /// One conversation per group plus any direct message there is, newest first.
    /// A group with no messages yet counts from the moment it was created.
    /// </summary>
    IEnumerable<Row> Rows() =>
        Game.DmThreads().Select(t => new Row(
                t.Messages.LastOrDefault()?.At ?? DateTime.MinValue, Dm: t, Group: null))
            .Concat(Game.Groups().Select(c => new Row(
                Game.GroupMessages(c.Id).LastOrDefault()?.At ?? c.CreatedAt, Dm: null, Group: c)))
            .OrderByDescending(r => r.At);

    /// <summary>
    /// Everyone you could add to a group: the main characters, people DM'd so
    /// far, and players still in the game.
    /// </summary>
    List<(string Id, string Name, string Handle, string Seed, bool Main)> People()
    {
        // Tuples rather than users or players, because the list mixes entries from
        // G.MainCharacters, Game.GetUser and G.Players.
        var list = new List<(string Id, string Name, string Handle, string Seed, bool Main)>();
        // Main characters go in first, and DistinctBy keeps the first entry for each Id, so a main
        // character keeps Main set to true even if a later loop adds the same id.
        foreach (var u in G!.MainCharacters)
            list.Add((u.Id, u.Name, u.Handle, u.AvatarSeed, true));
        foreach (var t in Game.DmThreads())
        {
            // A thread whose id isn't a character gets null here and is skipped; if it belongs to
            // a player, the player loop below adds it.
            var u = Game.GetUser(t.UserId);
            // Characters who have left are dropped, and main characters are skipped because the
            // first loop already added them.
            if (u is not null && !u.Left && !u.IsMain)
                list.Add((u.Id, u.Name, u.Handle, u.AvatarSeed, false));
        }
        // Everybody else in the world, not just players you've ridden with.
        foreach (var p in G!.Players.Values.Where(p => p.Id != Me!.Id && !p.Left))
            list.Add((p.Id, p.Name, p.Handle, p.AvatarSeed, false));
        // Keeps the first entry per Id, so the order is main characters, then DM partners, then
        // the remaining players.
        return list.DistinctBy(x => x.Id).ToList();
    }

    /// <summary>
    /// Handle lookup is delegated to Prompts.HandleOf with the current world.
    /// </summary>
    string HandleOf(string id) => Prompts.HandleOf(G, id);

    /// <summary>
    /// Looks the id up as a player first, then in G.Users, and shows '?' when it is neither, so an
    /// id missing from both still renders.
    /// </summary>
    string NameOf(string id) =>
        G!.PlayerById(id)?.Name ?? (G.Users.TryGetValue(id, out var u) ? u.Name : "?");
    /// <summary>
    /// Same lookup order as NameOf, but an unknown id is used as its own avatar seed, so it still
    /// gets a consistent avatar.
    /// </summary>
    string SeedOf(string id) =>
        G!.PlayerById(id)?.AvatarSeed ?? (G.Users.TryGetValue(id, out var u) ? u.AvatarSeed : id);

    /// <summary>
    /// Builds the page top-down: title, then either a notice or the two-column layout; each early
    /// return ends rendering, so the helpers after it can rely on G and Me being set.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // The title is added before the early returns, so it appears with the notices as well as
        // with the full page.
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t =>
        {
            t.AddContent(2, Title);
            t.AddContent(3, " · Brinobex");
        }));
        b.CloseComponent();

        // Without a world there is nothing to list, so NoGame takes over the page.
        if (G is null)
        {
            b.OpenComponent<NoGame>(4);
            b.CloseComponent();
            return;
        }

        // Must run before the Me check below: Me falls back to _view, so this line decides whether
        // someone who isn't playing sees another player's messages or the watching notice.
        _view = base.Me is null ? Game.RideView : null;
        // Both base.Me and the ride view are null here, so only the watching notice is shown.
        if (Me is null)
        {
            b.AddMarkupContent(5, "<div class=\"pad\"><p class=\"muted\">You're watching this world, not playing in it. Open someone's profile and choose <b>👁 See through their eyes</b> for their messages and plans.</p></div>");
            return;
        }
        // Captured once so every helper below receives the same non-null player.
        var me = Me;

        b.OpenElement(6, "div");
        // has-thread marks that the right column has something open, either a thread from the
        // route or the creation form.
        b.AddAttribute(7, "class", "dm-layout " + (UserId is not null || GroupId is not null || _creating ? "has-thread" : ""));
        RenderList(b, 8, me);

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "dm-thread");
        // Order matters: the form wins over the route; a group shows only if WasEverMember is true
        // for you, otherwise the empty prompt appears; an id of any other player is tried before
        // the character lookup, so it opens the player thread.
        if (_creating)
            RenderCreate(b, 11);
        else if (GroupId is not null && Game.GetGroup(GroupId) is { } chat && chat.WasEverMember(me.Id))
            RenderGroup(b, 12, me, chat);
        else if (UserId is not null && G.PlayerById(UserId) is { } player && player.Id != me.Id)
            RenderPlayerThread(b, 13, me, player);
        else if (UserId is not null && Game.GetUser(UserId) is { } user)
            RenderUserThread(b, 14, me, user);
        else
            b.AddMarkupContent(15, "<div class=\"dm-empty\"><h2>Select a message</h2><p class=\"muted\">Chat with main characters to build your relationship, slide into a stranger's DMs, or start a group chat.</p></div>");
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>The left column: finding someone, the conversations and people to start one with.</summary>
    void RenderList(RenderTreeBuilder b, int region, Player me)
    {
        // The region gives this list its own sequence numbers, so the 0 to 40 below don't clash
        // with the caller's.
        b.OpenRegion(region);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "dm-list");
        b.AddMarkupContent(2, "<header class=\"page-head\"><h1>Messages</h1></header>");

        // The search box and the New group button appear only when you haven't left and Riding is
        // false.
        if (!me.Left && !Riding)
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "dm-new");
            b.OpenElement(5, "input");
            b.AddAttribute(6, "placeholder", "Message someone: @handle");
            // Enter runs FindKey; other keys only update _find through the oninput binder below.
            b.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, FindKey));
            b.AddAttribute(8, "value", BindConverter.FormatValue(_find));
            // Binding on oninput keeps _find current with every keystroke, so FindKey reads the
            // full text when Enter is pressed.
            b.AddAttribute(9, "oninput", EventCallback.Factory.CreateBinder(this, v => _find = v ?? "", _find));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.OpenElement(10, "button");
            b.AddAttribute(11, "class", "btn small");
            b.AddAttribute(12, "title", "Start a group chat");
            b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCreating));
            b.AddContent(14, "👥 New group");
            b.CloseElement();
            // Set by FindKey when no handle matches, and cleared on the next successful search.
            if (_findError is not null)
            {
                b.OpenElement(15, "small");
                b.AddAttribute(16, "class", "neg");
                b.AddContent(17, _findError);
                b.CloseElement();
            }
            b.CloseElement();
        }

        // Rows come newest first; a DM thread whose id is neither a character nor a player is
        // skipped, and characters are tried before players here, the reverse of the thread choice
        // in BuildRenderTree.
        foreach (var row in Rows())
        {
            if (row.Group is { } group)
                RenderGroupRow(b, 18, me, group);
            else if (row.Dm is { } dm && Game.GetUser(dm.UserId) is { } user)
                RenderUserRow(b, 19, dm, user);
            else if (row.Dm is { } playerDm && G!.PlayerById(playerDm.UserId) is { } player)
                RenderPlayerRow(b, 20, playerDm, player);
        }

        // NoChatYet is also true for a thread that exists but holds no messages, so such a person
        // is suggested as well as listed among the rows.
        var mains = G!.MainCharacters.Where(m => NoChatYet(m.Id)).ToList();
        var players = OtherPlayers().Where(p => NoChatYet(p.Id)).ToList();
        // The block is skipped when both lists are empty, and under the same left and Riding
        // conditions as the search box.
        if (!me.Left && !Riding && (mains.Count > 0 || players.Count > 0))
        {
            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "dm-suggest");
            b.AddMarkupContent(23, "<small>Start a chat</small>");
            foreach (var main in mains)
            {
                b.OpenElement(24, "a");
                b.AddAttribute(25, "class", "mini-user");
                b.AddAttribute(26, "href", "/messages/" + main.Id);
                // Avatar sizes on this page: 30 in lists and pickers, 44 in conversation rows, 36
                // in thread headers, and 28 in the member panel and group lines.
                AddAvatar(b, 27, main.AvatarSeed, main.Name, 30);
                b.AddContent(28, " ");
                b.OpenElement(29, "b");
                b.AddContent(30, main.Name);
                b.CloseElement();
                b.CloseElement();
            }
            foreach (var player in players)
            {
                b.OpenElement(31, "a");
                b.AddAttribute(32, "class", "mini-user");
                b.AddAttribute(33, "href", "/messages/" + player.Id);
                b.AddAttribute(34, "title", "Another player");
                AddAvatar(b, 35, player.AvatarSeed, player.Name, 30);
                b.AddContent(36, " ");
                b.OpenElement(37, "b");
                b.AddContent(38, player.Name);
                b.CloseElement();
                b.AddContent(39, " ");
                b.AddMarkupContent(40, "<small>player</small>");
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// One list entry for a group: the row is sorted by its latest message of any kind, but the
    /// preview skips system lines and shows the latest message someone wrote.
    /// </summary>
    void RenderGroupRow(RenderTreeBuilder b, int region, Player me, GroupChat group)
    {
        var last = Game.GroupMessages(group.Id).LastOrDefault(m => !m.System);
        // Chooses between the live and the left state of the row: the typing preview and the you
        // left tag depend on it.
        bool member = group.IsMember(me.Id);

        b.OpenRegion(region);
        b.OpenElement(0, "a");
        // on marks the group that is open now; unread comes from the group's own UnreadBy set for
        // your id.
        b.AddAttribute(1, "class", "dm-row " + (group.Id == GroupId ? "on" : "") + " " + (group.UnreadBy.Contains(me.Id) ? "unread" : ""));
        b.AddAttribute(2, "href", "/messages/group/" + group.Id);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "group-avatar");
        // Up to two current members other than you stand in for the group's avatar; a group where
        // you are alone shows none.
        foreach (var id in group.CurrentIds.Where(id => id != me.Id).Take(2))
            AddAvatar(b, 5, SeedOf(id), NameOf(id), 30);
        b.CloseElement();
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "dm-row-body");
        b.OpenElement(8, "div");
        b.OpenElement(9, "b");
        b.AddContent(10, group.Name);
        b.CloseElement();
        b.AddContent(11, " ");
        b.OpenElement(12, "small");
        b.AddContent(13, "👥 " + group.Current.Count() + (member ? "" : " · you left"));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(14, "small");
        b.AddAttribute(15, "class", "preview");
        // Preview, checked in order: typing… only for current members, nothing when no one has
        // written yet, else You or @handle and the text, with a picture label when the text is
        // empty, passed to Prompts.Clip with 44 where direct rows use 50.
        b.AddContent(16, group.Typing && member ? "typing…"
            : last is null ? ""
            : (last.AuthorId == me.Id ? "You" : "@" + HandleOf(last.AuthorId)) + ": "
              + Prompts.Clip(last.Text.Length > 0 ? last.Text : "📷 a picture", 44));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// One list entry for a DM with a character; the star shows only for a main character who
    /// hasn't left.
    /// </summary>
    void RenderUserRow(RenderTreeBuilder b, int region, DmThread dm, NpcUser user)
    {
        var last = dm.Messages.LastOrDefault();

        b.OpenRegion(region);
        b.OpenElement(0, "a");
        b.AddAttribute(1, "class", "dm-row " + (dm.UserId == UserId ? "on" : "") + " " + (dm.Unread ? "unread" : ""));
        b.AddAttribute(2, "href", "/messages/" + user.Id);
        AddAvatar(b, 3, user.AvatarSeed, user.Name, 44);
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "dm-row-body");
        b.OpenElement(6, "div");
        b.OpenElement(7, "b");
        b.AddContent(8, user.Name);
        b.CloseElement();
        if (user.IsMain && !user.Left)
            b.AddMarkupContent(9, "<span class=\"badge-main\">★</span>");
        b.OpenElement(10, "small");
        b.AddContent(11, "@" + user.Handle);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(12, "small");
        b.AddAttribute(13, "class", "preview");
        // Typing wins over the last message; your own messages get a You: prefix, and a message
        // with no text shows the picture label.
        b.AddContent(14, dm.Typing ? "typing…"
            : last is null ? ""
            : (last.FromPlayer ? "You: " : "") + Prompts.Clip(last.Text.Length > 0 ? last.Text : "📷 a picture", 50));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// One list entry for a DM with another player; unlike the character row, it has no typing
    /// check, so the preview is always the last message.
    /// </summary>
    void RenderPlayerRow(RenderTreeBuilder b, int region, DmThread dm, Player player)
    {
        var last = dm.Messages.LastOrDefault();

        b.OpenRegion(region);
        b.OpenElement(0, "a");
        b.AddAttribute(1, "class", "dm-row " + (dm.UserId == UserId ? "on" : "") + " " + (dm.Unread ? "unread" : ""));
        b.AddAttribute(2, "href", "/messages/" + player.Id);
        AddAvatar(b, 3, player.AvatarSeed, player.Name, 44);
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "dm-row-body");
        b.OpenElement(6, "div");
        b.OpenElement(7, "b");
        b.AddContent(8, player.Name);
        b.CloseElement();
        b.AddContent(9, " ");
        b.OpenElement(10, "small");
        b.AddContent(11, "@" + player.Handle + " · player");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(12, "small");
        b.AddAttribute(13, "class", "preview");
        b.AddContent(14, last is null ? ""
            : (last.FromPlayer ? "You: " : "") + Prompts.Clip(last.Text.Length > 0 ? last.Text : "📷 a picture", 50));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>Naming a new group and picking who is in it.</summary>
    void RenderCreate(RenderTreeBuilder b, int region)
    {
        b.OpenRegion(region);
        b.OpenElement(0, "header");
        b.AddAttribute(1, "class", "dm-head");
        b.OpenElement(2, "a");
        b.AddAttribute(3, "class", "back");
        b.AddAttribute(4, "href", "/messages");
        // Following the link changes the route, but OnParametersSet resets _creating only when
        // UserId or GroupId is set, so this handler is what closes the form on the way back to
        // /messages.
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _creating = false; }));
        b.AddContent(6, "←");
        b.CloseElement();
        b.AddMarkupContent(7, "<b>New group chat</b>");
        b.CloseElement();

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "pad group-create");
        b.OpenElement(10, "label");
        b.AddContent(11, "Name ");
        b.AddMarkupContent(12, "<small class=\"muted\">(optional)</small>");
        b.OpenElement(13, "input");
        b.AddAttribute(14, "maxlength", "60");
        b.AddAttribute(15, "placeholder", "e.g. The Resistance");
        b.AddAttribute(16, "value", BindConverter.FormatValue(_groupName));
        // Bound on onchange, so _groupName updates when the field commits its value rather than on
        // each keystroke.
        b.AddAttribute(17, "onchange", EventCallback.Factory.CreateBinder(this, v => _groupName = v ?? "", _groupName));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(18, "p");
        b.AddAttribute(19, "class", "muted small-note");
        b.AddContent(20, "Pick 2 to 24 people. You'll run the group: you can invite and remove people later. Each message you send uses 1 of today's actions.");
        b.CloseElement();

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "pick-list");
        // People() is rebuilt on every render, so new threads and players appear in the picker as
        // they come.
        foreach (var (id, name, handle, seed, main) in People())
        {
            bool picked = _picked.Contains(id);
            b.OpenElement(23, "label");
            b.AddAttribute(24, "class", "pick " + (picked ? "on" : ""));
            b.OpenElement(25, "input");
            b.AddAttribute(26, "type", "checkbox");
            b.AddAttribute(27, "checked", picked);
            // For a checkbox, ChangeEventArgs.Value carries a bool; e.Value is true is false for
            // anything else, which counts as an untick.
            b.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(id, e.Value is true)));
            b.CloseElement();
            AddAvatar(b, 29, seed, name, 30);
            b.AddContent(30, " ");
            b.OpenElement(31, "b");
            b.AddContent(32, name);
            b.CloseElement();
            b.AddContent(33, " ");
            b.OpenElement(34, "small");
            b.AddContent(35, "@" + handle + (main ? " ★" : ""));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "wizard-actions");
        b.OpenElement(38, "button");
        b.AddAttribute(39, "class", "btn primary");
        // Fewer than 2 picks keeps the button disabled; Create can still get null back from Game,
        // which leaves the form open.
        b.AddAttribute(40, "disabled", _picked.Count < 2);
        b.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
        b.AddContent(42, "Create group (" + _picked.Count + ")");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>A group chat: its members, what was said and, while you are in it, the composer.</summary>
    void RenderGroup(RenderTreeBuilder b, int region, Player me, GroupChat chat)
    {
        // Gates the composer and the typing dots; reaching this method only needs WasEverMember,
        // so when this is false the reader gets the history and a notice instead.
        bool member = chat.IsMember(me.Id);
        // Only the owner gets Remove buttons, the invite picker and the takeover name on Leave.
        bool owner = chat.OwnerId == me.Id;

        b.OpenRegion(region);
        b.OpenElement(0, "header");
        b.AddAttribute(1, "class", "dm-head group-head");
        b.AddMarkupContent(2, "<a class=\"back mobile-only\" href=\"/messages\">←</a>");
        b.OpenElement(3, "div");
        b.OpenElement(4, "b");
        b.AddContent(5, "👥 " + chat.Name);
        b.CloseElement();
        b.OpenElement(6, "small");
        b.AddContent(7, chat.Current.Count() + " members · run by " + (owner ? "you" : "@" + HandleOf(chat.OwnerId)));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(8, "button");
        b.AddAttribute(9, "class", "btn ghost small");
        // _showMembers is not reset on navigation, so the panel stays open when another group is
        // opened.
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showMembers = !_showMembers; }));
        b.AddContent(11, _showMembers ? "Hide members" : "Members");
        b.CloseElement();
        b.CloseElement();

        if (_showMembers)
        {
            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "group-members");
            foreach (var m in chat.Current)
            {
                b.OpenElement(14, "div");
                b.AddAttribute(15, "class", "group-member");
                AddAvatar(b, 16, SeedOf(m.Id), NameOf(m.Id), 28);
                b.OpenElement(17, "a");
                b.AddAttribute(18, "href", "/u/" + HandleOf(m.Id));
                b.OpenElement(19, "b");
                b.AddContent(20, NameOf(m.Id) + (m.Id == me.Id ? " (you)" : ""));
                b.CloseElement();
                b.AddContent(21, " ");
                b.OpenElement(22, "small");
                b.AddContent(23, "@" + HandleOf(m.Id) + (m.Id == chat.OwnerId ? " · runs it" : ""));
                b.CloseElement();
                b.CloseElement();
                if (owner && m.Id != me.Id)
                {
                    b.OpenElement(24, "button");
                    b.AddAttribute(25, "class", "btn ghost small");
                    b.AddAttribute(26, "title", "Remove from the group");
                    // The lambda captures this iteration's m, so each button removes its own
                    // member.
                    b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Game.KickFromGroup(chat.Id, m.Id); }));
                    b.AddContent(28, "Remove");
                    b.CloseElement();
                }
                b.CloseElement();
            }

            // The picker appears only while the group is below GroupChat.MaxMembers, and only when
            // People() still holds someone for whom chat.IsMember is false.
            if (owner && chat.Current.Count() < GroupChat.MaxMembers)
            {
                var candidates = People().Where(p => !chat.IsMember(p.Id)).ToList();
                if (candidates.Count > 0)
                {
                    b.OpenElement(29, "div");
                    b.AddAttribute(30, "class", "row");
                    b.OpenElement(31, "select");
                    b.AddAttribute(32, "value", BindConverter.FormatValue(_invite));
                    // Binds the chosen option's value to _invite; the first option has an empty
                    // value, which keeps Add disabled.
                    b.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, v => _invite = v ?? "", _invite));
                    b.SetUpdatesAttributeName("value");
                    b.OpenElement(34, "option");
                    b.AddAttribute(35, "value");
                    b.AddContent(36, "Add someone…");
                    b.CloseElement();
                    foreach (var c in candidates)
                    {
                        b.OpenElement(37, "option");
                        b.AddAttribute(38, "value", c.Id);
                        b.AddContent(39, c.Name + " (@" + c.Handle + ")");
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.OpenElement(40, "button");
                    b.AddAttribute(41, "class", "btn small");
                    b.AddAttribute(42, "disabled", string.IsNullOrEmpty(_invite));
                    // Invite passes _invite to Game.InviteToGroup and then clears it, returning
                    // the select to Add someone….
                    b.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Invite(chat.Id)));
                    b.AddContent(44, "Add");
                    b.CloseElement();
                    b.CloseElement();
                }
            }

            if (member)
            {
                // The member the owner's Leave label names: the other current member with the
                // earliest JoinedAt. Example: you joined at 9:00, others at 9:05 and 9:02, so the
                // 9:02 member is named. With no one else, the label carries no name.
                var next = chat.Current.Where(m => m.Id != me.Id).OrderBy(m => m.JoinedAt).FirstOrDefault();
                b.OpenElement(45, "button");
                b.AddAttribute(46, "class", "btn ghost small neg");
                b.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Game.LeaveGroup(chat.Id); }));
                b.AddContent(48, "Leave group" + (owner && next is not null ? " (@" + HandleOf(next.Id) + " will run it)" : ""));
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.OpenElement(49, "div");
        b.AddAttribute(50, "class", "dm-messages");
        b.AddAttribute(51, "id", "dm-scroll");
        // System lines render as plain notes, your messages as mine bubbles, and everyone else's
        // with an avatar and name, because a group has several authors.
        foreach (var message in Game.GroupMessages(chat.Id))
        {
            if (message.System)
            {
                b.OpenElement(52, "div");
                b.AddAttribute(53, "class", "group-system");
                b.AddContent(54, message.Text);
                b.CloseElement();
            }
            else if (message.AuthorId == me.Id)
            {
                b.OpenElement(55, "div");
                b.AddAttribute(56, "class", "bubble mine");
                AddBubbleBody(b, 57, message.Text, message.Picture, When(message.Day, message.At));
                b.CloseElement();
            }
            else
            {
                b.OpenElement(58, "div");
                b.AddAttribute(59, "class", "group-line");
                AddAvatar(b, 60, SeedOf(message.AuthorId), NameOf(message.AuthorId), 28);
                b.OpenElement(61, "div");
                b.AddAttribute(62, "class", "bubble theirs");
                b.OpenElement(63, "b");
                b.AddAttribute(64, "class", "group-author");
                b.AddContent(65, NameOf(message.AuthorId));
                b.CloseElement();
                AddBubbleBody(b, 66, message.Text, message.Picture, When(message.Day, message.At));
                b.CloseElement();
                b.CloseElement();
            }
        }
        // The typing dots appear only for current members, matching the row preview.
        if (chat.Typing && member)
            b.AddMarkupContent(67, "<div class=\"bubble theirs typing\"><span class=\"dots\"><i></i><i></i><i></i></span></div>");
        b.CloseElement();

        if (!member)
        {
            // Last takes your most recent membership record, so the notice reflects how your
            // latest stay ended; HowLeft equal to kicked gives the removal wording, and any other
            // value gives the left wording.
            var mine = chat.Members.Last(x => x.Id == me.Id);
            b.OpenElement(68, "div");
            b.AddAttribute(69, "class", "dm-cost");
            b.AddContent(70, (mine.HowLeft == "kicked" ? "You were removed from this group." : "You left this group.")
                + " You can still read what was said while you were in it.");
            b.CloseElement();
        }
        else
        {
            // A group with any character checks Game.CanAct and the pending event; a players-only
            // group is checked against CanMessagePlayers instead.
            bool hasCharacters = Game.GroupHasCharacters(chat.Id);
            bool canSend = hasCharacters ? Game.CanAct : Game.CanMessagePlayers;
            // The box is also disabled while the group shows typing, so nothing is sent while a
            // reply is under way.
            AddCompose(b, 71, !canSend || chat.Typing,
                hasCharacters && me.EventPending ? "The day is over — handle tonight's event first." : "Message " + chat.Name + " (Enter to send)",
                GroupKey, SendGroup);
            b.OpenElement(72, "small");
            b.AddAttribute(73, "class", "dm-cost");
            b.AddContent(74, hasCharacters
                ? "Each message uses 1 of today's actions. Everyone in the group reads it."
                : "Only players are in this group: messages are free and nobody AI answers.");
            b.CloseElement();
        }
        b.CloseRegion();
    }

    /// <summary>A direct conversation with another player.</summary>
    void RenderPlayerThread(RenderTreeBuilder b, int region, Player me, Player player)
    {
        b.OpenRegion(region);
        // The detail adds player, plus host when this player's id equals G.HostId.
        AddThreadHead(b, 0, player.Handle, player.AvatarSeed, player.Name,
            " · player" + (player.Id == G!.HostId ? " · host" : ""));

        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "dm-messages");
        b.AddAttribute(3, "id", "dm-scroll");
        foreach (var message in Game.DmMessages(player.Id))
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "bubble " + (message.FromPlayer ? "mine" : "theirs"));
            AddBubbleBody(b, 6, message.Text, message.Picture, When(message.Day, message.At));
            b.CloseElement();
        }
        b.CloseElement();

        // If both have left, the notice uses the you-have-left wording, since AddLeftNotice checks
        // youLeft first.
        if (me.Left || player.Left)
        {
            AddLeftNotice(b, 7, me.Left, player.Name);
        }
        else
        {
            // Player messages are gated only by CanMessagePlayers, with no typing state, unlike
            // the character thread.
            AddCompose(b, 8, !Game.CanMessagePlayers, "Message @" + player.Handle + " (Enter to send)", MsgKey, Send);
            b.AddMarkupContent(9, "<small class=\"dm-cost\">Messages to other players are free and private: only the two of you see them.</small>");
        }
        b.CloseRegion();
    }

    /// <summary>A direct conversation with a character of the world.</summary>
    void RenderUserThread(RenderTreeBuilder b, int region, Player me, NpcUser user)
    {
        // There is no thread yet for someone you've never written to; then typing is false and no
        // dots show.
        var thread = me.Dms.TryGetValue(user.Id, out var t) ? t : null;
        bool typing = thread?.Typing ?? false;

        b.OpenRegion(region);
        // The relationship word and its number appear only for main characters and only when
        // G.IsPlayer(me.Id); the same RelationshipWith value feeds both.
        AddThreadHead(b, 0, user.Handle, user.AvatarSeed, user.Name,
            " " + (user.IsMain && G!.IsPlayer(me.Id)
                ? $"· {Prompts.RelationshipWord(user.RelationshipWith(me.Id))} ({user.RelationshipWith(me.Id)})"
                : ""));

        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "dm-messages");
        b.AddAttribute(3, "id", "dm-scroll");
        foreach (var message in Game.DmMessages(user.Id))
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "bubble " + (message.FromPlayer ? "mine" : "theirs"));
            AddBubbleBody(b, 6, message.Text, message.Picture, When(message.Day, message.At));
            b.CloseElement();
        }
        if (thread?.Typing == true)
            b.AddMarkupContent(7, "<div class=\"bubble theirs typing\"><span class=\"dots\"><i></i><i></i><i></i></span></div>");
        b.CloseElement();

        if (user.Left || me.Left)
        {
            AddLeftNotice(b, 8, me.Left, user.Name);
        }
        else
        {
            // Disabled when CanAct is false or the character is typing; the placeholder changes
            // while an event is pending.
            AddCompose(b, 9, !Game.CanAct || typing,
                me.EventPending ? "The day is over — handle tonight's event first." : "Start a new message (Enter to send)",
                MsgKey, Send);
            b.AddMarkupContent(10, "<small class=\"dm-cost\">Each message uses 1 of today's actions.</small>");
        }
        b.CloseRegion();
    }

    /// <summary>
    /// Each helper opens a region, so its fixed sequence numbers can be reused wherever it is
    /// called, including inside loops.
    /// </summary>
    static void AddAvatar(RenderTreeBuilder b, int region, string seed, string name, int size)
    {
        b.OpenRegion(region);
        b.OpenComponent<Avatar>(0);
        b.AddComponentParameter(1, "Seed", seed);
        b.AddComponentParameter(2, "Name", name);
        b.AddComponentParameter(3, "Size", size);
        b.CloseComponent();
        b.CloseRegion();
    }

    static void AddThreadHead(RenderTreeBuilder b, int region, string handle, string seed, string name, string detail)
    {
        b.OpenRegion(region);
        b.OpenElement(0, "header");
        b.AddAttribute(1, "class", "dm-head");
        b.AddMarkupContent(2, "<a class=\"back mobile-only\" href=\"/messages\">←</a>");
        b.OpenElement(3, "a");
        b.AddAttribute(4, "href", "/u/" + handle);
        b.AddAttribute(5, "class", "dm-head-user");
        AddAvatar(b, 6, seed, name, 36);
        b.OpenElement(7, "div");
        b.OpenElement(8, "b");
        b.AddContent(9, name);
        b.CloseElement();
        b.OpenElement(10, "small");
        b.AddContent(11, "@" + handle + detail);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    static void AddBubbleBody(RenderTreeBuilder b, int region, string text, Picture? picture, string when)
    {
        b.OpenRegion(region);
        // The string from TextFormat.WebLinks goes in as markup, not as escaped text, through the
        // MarkupString cast.
        b.AddContent(0, (MarkupString)TextFormat.WebLinks(text));
        // PictureView is added for every bubble, with Pic null when the message has no picture.
        b.OpenComponent<PictureView>(1);
        b.AddComponentParameter(2, "Pic", picture);
        b.AddComponentParameter(3, "Small", true);
        b.CloseComponent();
        b.OpenElement(4, "small");
        b.AddContent(5, when);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// youLeft takes precedence: the notice names the other person only when you are still in.
    /// </summary>
    static void AddLeftNotice(RenderTreeBuilder b, int region, bool youLeft, string otherName)
    {
        b.OpenRegion(region);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "dm-cost");
        b.AddContent(2, "👋 " + (youLeft
            ? "You've left Brinobex: you can read your messages but not send any."
            : otherName + " has left Brinobex and can't receive messages."));
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// onKey and onSend pick the target, MsgKey and Send for direct threads or GroupKey and
    /// SendGroup for groups; both use the same text and picture fields.
    /// </summary>
    void AddCompose(RenderTreeBuilder b, int region, bool disabled, string placeholder,
        Action<KeyboardEventArgs> onKey, Action onSend)
    {
        b.OpenRegion(region);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "dm-compose");
        b.OpenComponent<PictureAttach>(2);
        b.AddComponentParameter(3, "Disabled", disabled);
        b.AddComponentParameter(4, "Draft", _pic);
        // The attach component reports a changed draft through this callback, and NoContent and
        // the send methods read the stored _pic.
        b.AddComponentParameter(5, "DraftChanged", EventCallback.Factory.Create<PictureDraft>(this, v => { _pic = v; }));
        b.CloseComponent();
        b.OpenElement(6, "input");
        b.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, onKey));
        b.AddAttribute(8, "maxlength", "500");
        b.AddAttribute(9, "placeholder", placeholder);
        b.AddAttribute(10, "disabled", disabled);
        b.AddAttribute(11, "value", BindConverter.FormatValue(_msg));
        // oninput keeps _msg current on every keystroke, so the Enter handler sends what is on
        // screen.
        b.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, v => _msg = v ?? "", _msg));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.OpenElement(13, "button");
        b.AddAttribute(14, "class", "btn primary");
        // The button also needs content; the input itself stays enabled without any, but the Enter
        // path reaches Send or SendGroup, which return on NoContent.
        b.AddAttribute(15, "disabled", disabled || NoContent);
        b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onSend));
        b.AddContent(17, "Send");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Runs when the route parameters change: opening a thread marks it read and closes the
    /// creation form, and _lastCount = -1 makes the next render scroll the new thread to the
    /// bottom.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (UserId is not null) { Game.MarkDmRead(UserId); _creating = false; }
        if (GroupId is not null) { Game.MarkGroupRead(GroupId); _creating = false; }
        _lastCount = -1;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        int count;
        // A group that Game can't find, or a page with neither id, returns before any scroll.
        if (GroupId is not null && Game.GetGroup(GroupId) is { } chat)
        {
            // Typing dots count as one extra line. Example: with 5 messages, dots starting move
            // the count from 5 to 6, and the pane scrolls to show them.
            count = chat.Messages.Count + (chat.Typing ? 1 : 0);
            // Messages that arrive while the group is open can leave it unread for you; this
            // clears that after each render.
            if (chat.UnreadBy.Contains(Me?.Id ?? "")) Game.MarkGroupRead(GroupId);
        }
        else if (UserId is not null)
        {
            // With no thread yet, d is null and the count is 0.
            var d = Me?.Dms.TryGetValue(UserId, out var t) == true ? t : null;
            count = (d?.Messages.Count ?? 0) + (d?.Typing == true ? 1 : 0);
            if (d?.Unread == true) Game.MarkDmRead(UserId);
        }
        else return;
        // Renders that don't change the count leave the scroll position alone.
        if (count == _lastCount) return;
        _lastCount = count;
        // Targets the element with id dm-scroll, which each thread view gives its message pane;
        // any failure of the call is swallowed, so rendering goes on.
        try { await JS.InvokeVoidAsync("chirp.scrollBottom", "dm-scroll"); } catch { }
    }

    void Invite(string groupId)
    {
        Game.InviteToGroup(groupId, _invite);
        _invite = "";
    }

    void StartCreating()
    {
        // Opens the form fresh: earlier picks and name are dropped each time.
        _creating = true;
        _picked.Clear();
        _groupName = "";
    }

    void Toggle(string id, bool on)
    {
        // A tick is taken only while fewer than MaxMembers - 1 ids are picked; at the cap the else
        // branch removes an id that isn't in the set, which changes nothing, and an untick always
        // removes.
        if (on && _picked.Count < GroupChat.MaxMembers - 1) _picked.Add(id); else _picked.Remove(id);
    }

    void Create()
    {
        // Passes the current name and picks; a null result returns at once, leaving the form and
        // its state as they were.
        var chat = Game.CreateGroup(_groupName, _picked);
        if (chat is null) return;
        _creating = false;
        // Navigating sets GroupId, so OnParametersSet then marks the new group read.
        Nav.NavigateTo("/messages/group/" + chat.Id);
    }

    void Send()
    {
        // Without a UserId route there is no direct thread to send to; SendGroup does the same
        // with GroupId.
        if (UserId is null) return;
        if (NoContent) return;
        Game.SendDm(UserId, _msg, _pic);
        // Text and picture are cleared together, only after the Game call.
        _msg = ""; _pic = null;
    }

    void SendGroup()
    {
        if (GroupId is null) return;
        if (NoContent) return;
        Game.SendGroupMessage(GroupId, _msg, _pic);
        _msg = ""; _pic = null;
    }

    /// <summary>
    /// Enter sends through the same checks as the Send button.
    /// </summary>
    void MsgKey(KeyboardEventArgs e)
    { if (e.Key == "Enter") Send(); }

    void GroupKey(KeyboardEventArgs e)
    { if (e.Key == "Enter") SendGroup(); }

    void FindKey(KeyboardEventArgs e)
    {
        if (e.Key != "Enter") return;
        // Characters are searched before players, so a handle found among characters opens that
        // character's thread even if a player search would also match.
        var id = Game.FindByHandle(_find)?.Id ?? Game.FindPlayerByHandle(_find)?.Id;
        // The error shows the handle after GameService.CleanHandle; a match clears the box and the
        // error before opening the thread.
        if (id is null) _findError = "No one called @" + GameService.CleanHandle(_find) + " — try someone from the timeline.";
        else { _findError = null; _find = ""; Nav.NavigateTo("/messages/" + id); }
    }

    string? _findError;
    bool _creating;
    bool _showMembers;

    /// <summary>
    /// One entry in the conversation list: a direct message thread or a group
    /// chat, with the time of its latest activity.
    /// </summary>
    record Row(DateTime At, DmThread? Dm, GroupChat? Group);
}
