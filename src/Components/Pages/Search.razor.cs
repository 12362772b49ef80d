using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

/// <summary>
/// Finds people, posts and hashtags (@handle, #tag), asks the AI about the world, and talks the
/// active goal over with it (/search?ask=goal, linked from Goals).
/// </summary>
[Route("/search")]
public class Search : GameComponent
{
    /// <summary>
    /// Find is the first value, so a fresh page starts on it.
    /// </summary>
    private enum Tab
    {
        Find,
        Ask,
        Goal
    }

    /// <summary>"goal" opens the goal discussion.</summary>
    [SupplyParameterFromQuery(Name = "ask")]
    public string? Ask { get; set; }

    private Tab _tab;
    private string _query = "";
    /// <summary>The last search; null before one, or after an empty query, so nothing shows.</summary>
    private GameService.SearchResults? _results;
    private string _searched = "";
    private string _question = "";
    private string? _answer;
    /// <summary>The goal talk so far: the engine keeps none of it, so each call hands it a copy.</summary>
    private readonly List<(bool FromPlayer, string Text, List<string> Changes)> _chat = [];
    private string _message = "";
    private bool _busy;
    private string? _error;

    protected override void OnParametersSet()
    {
        // Only "goal" picks a tab; any other value leaves the current tab as it is.
        if (Ask == "goal") _tab = Tab.Goal;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Search · Brinobex")));
        builder.CloseComponent();

        if (G == null)
        {
            builder.OpenComponent<NoGame>(3);
            builder.CloseComponent();
            return;
        }

        // Asking and the goal talk speak for a player; someone only watching can search.
        bool player = Game.CurrentPlayer != null;
        // Someone only watching always gets Find, whatever _tab holds.
        Tab tab = player ? _tab : Tab.Find;

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "page-head");
        builder.AddMarkupContent(6, "<h1>Search</h1>");
        if (player)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "tabs");
            TabButton(builder, 9, Tab.Find, "🔍 People, posts, tags");
            TabButton(builder, 10, Tab.Ask, "🤖 Ask the AI");
            TabButton(builder, 11, Tab.Goal, "🎯 Your goal");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "pad");
        // Any tab other than Find and Ask is the goal talk.
        if (tab == Tab.Find) RenderFind(builder, 14);
        else if (tab == Tab.Ask) RenderAsk(builder, 15);
        else RenderGoal(builder, 16);
        if (_error != null)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "alert");
            builder.AddContent(19, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The posts found go full width under the search box, as on the other timelines.
        if (tab == Tab.Find && _results is { } found)
        {
            foreach (Post post in found.Posts)
            {
                builder.OpenComponent<PostCard>(20);
                builder.AddComponentParameter(21, "Post", post);
                // Keyed by post id, so cards keep their own state when the results change.
                builder.SetKey(post.Id);
                builder.CloseComponent();
            }
        }
    }

    void TabButton(RenderTreeBuilder b, int seq, Tab tab, string label)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", _tab == tab ? "on" : "");
        // Switching tab also clears the last error.
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = tab; _error = null; }));
        b.AddContent(3, label);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>A text box that sends on Enter, and its button.</summary>
    void Field(RenderTreeBuilder b, int seq, string value, Action<string> set, string placeholder, string button, Func<Task> send)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row");
        b.OpenElement(2, "input");
        b.AddAttribute(3, "placeholder", placeholder);
        b.AddAttribute(4, "maxlength", "500");
        // The box and its button are disabled while a call is out, so nothing is sent twice.
        b.AddAttribute(5, "disabled", _busy);
        b.AddAttribute(6, "value", BindConverter.FormatValue(value));
        // The value is written back on every keystroke, so Enter sends exactly what is in the box.
        b.AddAttribute(7, "oninput", EventCallback.Factory.CreateBinder(this, v => set(v ?? ""), value));
        b.SetUpdatesAttributeName("value");
        // Only Enter sends; every other key does nothing here.
        b.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Enter" ? send() : Task.CompletedTask));
        b.CloseElement();
        b.OpenElement(9, "button");
        b.AddAttribute(10, "class", "btn primary");
        b.AddAttribute(11, "disabled", _busy);
        b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, send));
        if (_busy) b.AddMarkupContent(13, "<span class=\"dots\"><i></i><i></i><i></i></span>");
        else b.AddContent(14, button);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    void RenderFind(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        Field(b, 0, _query, v => _query = v, "Search people, posts and hashtags: try @handle or #tag", "Search", Find);
        if (_results is { } r)
        {
            // All four lists empty means the "Nothing found" line. The query shown is the trimmed
            // one that was actually searched.
            int found = r.People.Count + r.Players.Count + r.Tags.Count + r.Posts.Count;
            if (found == 0)
            {
                b.OpenElement(1, "p");
                b.AddAttribute(2, "class", "muted");
                b.AddContent(3, "Nothing found for \"" + _searched + "\".");
                b.CloseElement();
            }

            if (r.People.Count + r.Players.Count > 0)
            {
                b.AddMarkupContent(4, "<h2>People</h2>");
                b.OpenElement(5, "div");
                b.AddAttribute(6, "class", "people");
                foreach (Player p in r.Players)
                    Person(b, 7, p.Handle, p.AvatarSeed, p.Name, p.Id == Me?.Id ? "you" : "player", p.Bio);
                foreach (NpcUser u in r.People)
                    Person(b, 8, u.Handle, u.AvatarSeed, u.Name, u.Left ? "👋" : u.IsMain ? "★" : "", u.Bio);
                b.CloseElement();
            }

            if (r.Tags.Count > 0)
            {
                b.AddMarkupContent(9, "<h2>Hashtags</h2>");
                foreach (string tag in r.Tags)
                {
                    b.OpenElement(10, "a");
                    b.AddAttribute(11, "class", "trend");
                    // A leading # is dropped before escaping, so "#rain" and "rain" both link to
                    // /tag/rain and show as #rain.
                    b.AddAttribute(12, "href", "/tag/" + Uri.EscapeDataString(tag.TrimStart('#')));
                    b.OpenElement(13, "b");
                    b.AddContent(14, "#" + tag.TrimStart('#'));
                    b.CloseElement();
                    b.CloseElement();
                }
            }

            // Only the heading is written here; the posts themselves go after the padded block, in
            // BuildRenderTree.
            if (r.Posts.Count > 0) b.AddMarkupContent(15, "<h2>Posts</h2>");
        }
        b.CloseRegion();
    }

    /// <summary>One person found, linking to their profile.</summary>
    static void Person(RenderTreeBuilder b, int seq, string handle, string seed, string name, string mark, string bio)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "a");
        b.AddAttribute(1, "class", "mini-user");
        b.AddAttribute(2, "href", "/u/" + handle);
        b.OpenComponent<Avatar>(3);
        b.AddComponentParameter(4, "Seed", seed);
        b.AddComponentParameter(5, "Name", name);
        b.AddComponentParameter(6, "Size", 34);
        b.CloseComponent();
        b.OpenElement(7, "div");
        b.OpenElement(8, "b");
        b.AddContent(9, name);
        b.AddContent(10, mark.Length > 0 ? " " + mark : "");
        b.CloseElement();
        b.OpenElement(11, "small");
        b.AddContent(12, "@" + handle);
        // Bios are clipped to 60 so each row stays short; an empty bio adds nothing.
        b.AddContent(13, bio.Length > 0 ? " · " + Prompts.Clip(bio, 60) : "");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    void RenderAsk(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.AddMarkupContent(0, "<p class=\"muted small-note\">Ask anything about the world and its people. The AI answers only from what you could know.</p>");
        Field(b, 1, _question, v => _question = v, "Who is @handle close to? What's #tag about?", "Ask", AskAi);
        if (_answer != null)
        {
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "card");
            b.AddMarkupContent(4, TextFormat.Linkify(_answer, allowBold: true));
            b.CloseElement();
        }
        b.CloseRegion();
    }

    void RenderGoal(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        Milestone? m = G!.ActiveMilestoneOf(Game.PlayerId!);
        if (G.GoalTalk == GoalTalk.Off)
            b.AddMarkupContent(0, "<p class=\"muted\">This world doesn't have goal discussions: the end of each day decides.</p>");
        else if (m == null)
            b.AddMarkupContent(1, "<p class=\"muted\">You don't have a goal right now.</p>");
        else
        {
            // The goal as it stands now, so what the talk changed shows in it.
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "card milestone active");
            b.OpenElement(4, "h3");
            b.AddContent(5, "🏁 " + m.Title);
            b.CloseElement();
            b.OpenElement(6, "ol");
            b.AddAttribute(7, "class", "objectives");
            foreach (var o in m.Objectives)
            {
                b.OpenElement(8, "li");
                b.OpenElement(9, "div");
                b.AddAttribute(10, "class", "row");
                b.OpenElement(11, "span");
                b.AddContent(12, o.Text);
                b.CloseElement();
                b.OpenElement(13, "b");
                b.AddContent(14, o.Progress + "%");
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(15, "div");
                b.AddAttribute(16, "class", "meter");
                b.OpenElement(17, "div");
                b.AddAttribute(18, "style", "width:" + o.Progress + "%");
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(19, "<p class=\"muted small-note\">Already done something, or is an objective impossible? Make your case. Questions are welcome too.</p>");
        }

        if (_chat.Count > 0)
        {
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "dm-messages");
            foreach (var (fromPlayer, text, changes) in _chat)
            {
                b.OpenElement(22, "div");
                b.AddAttribute(23, "class", "bubble " + (fromPlayer ? "mine" : "theirs"));
                // Bold is allowed in the game's replies but not in the player's own text.
                b.AddMarkupContent(24, TextFormat.Linkify(text, allowBold: !fromPlayer));
                foreach (string change in changes)
                {
                    b.OpenElement(25, "small");
                    b.AddContent(26, change);
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }

        // The box shows only when there is a goal and goal talk is on; an earlier talk stays
        // visible either way.
        if (m != null && G.GoalTalk != GoalTalk.Off)
            Field(b, 27, _message, v => _message = v, "Tell the game master what you did, or ask about the goal", "Send", Discuss);
        b.CloseRegion();
    }

    private Task Find()
    {
        _error = null;
        _searched = _query.Trim();
        // An empty box clears what was found rather than searching for nothing.
        _results = _searched.Length == 0 ? null : Game.Search(_searched);
        return Task.CompletedTask;
    }

    private async Task AskAi()
    {
        // A blank question, or one sent while a call is already out, is ignored.
        if (string.IsNullOrWhiteSpace(_question) || _busy) return;
        _busy = true; _error = null;
        try { _answer = await Game.AskAsync(_question); }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }

    private async Task Discuss()
    {
        string message = _message.Trim();
        if (message.Length == 0 || _busy) return;
        _busy = true; _error = null;
        try
        {
            // The history goes in without the new message, which is passed on its own. Both are
            // added to _chat only once the reply is back.
            var reply = await Game.DiscussGoalAsync(_chat.Select(c => (c.FromPlayer, c.Text)).ToList(), message);
            _chat.Add((true, message, []));
            _chat.Add((false, reply.Reply, reply.Changes));
            // The box is cleared only on success, so a refused message can be sent again.
            _message = "";
        }
        // A refusal (no goal talk here, no goal, not sharing the AI) comes as an exception.
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }
}
