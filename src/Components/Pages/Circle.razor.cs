using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

/// <summary>
/// Your circle: positions and schemes where they run, who wants to join, who is with you, the
/// people you can meet and someone of your own. Where the world has no circles, or for someone
/// only watching, it is the list of the world's characters.
/// </summary>
[Route("/circle")]
public class Circle : GameComponent
{
    /// <summary>What came of the last ask, offer or new character.</summary>
    private string? _note;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Someone who still needs people to meet gets a fresh batch on the way.
        if (G is { Recruiting: true }) Game.EnsureCandidates();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // True when there is no game, the world has no circles, or nobody is playing. It is worked
        // out before the null check below, so with no game the title still reads "Characters ·
        // Brinobex".
        bool characters = G == null || G.NoCircles || Game.CurrentPlayer == null;
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, characters ? "Characters · Brinobex" : "Circle · Brinobex")));
        builder.CloseComponent();

        if (G == null)
        {
            builder.OpenComponent<NoGame>(3);
            builder.CloseComponent();
            return;
        }

        if (characters)
        {
            RenderCharacters(builder, 4);
            return;
        }

        // Not null here: characters was false, so CurrentPlayer was not null when it was read
        // above.
        Player me = Game.CurrentPlayer!;
        builder.AddMarkupContent(5, "<header class=\"page-head\"><h1>Your circle</h1></header>");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pad");

        // The tutorial sends players to the top of this page for positions and schemes.
        if (Game.SchemesOn)
        {
            builder.OpenComponent<SchemesPanel>(8);
            builder.CloseComponent();
        }

        if (_note != null)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert ok");
            builder.AddContent(11, _note);
            builder.CloseElement();
        }

        // Offers come before the circle itself and render nothing when there are none.
        RenderOffers(builder, 12);

        List<NpcUser> circle = Game.MyCircle();
        builder.AddMarkupContent(13, "<h2>With you</h2>");
        if (circle.Count == 0)
            builder.AddMarkupContent(14, "<p class=\"muted\">Nobody yet. Meet someone below.</p>");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "people");
        foreach (NpcUser u in circle)
        {
            // Shown as the relationship word followed by the raw number in brackets.
            int feeling = u.RelationshipWith(me.Id);
            builder.OpenElement(17, "a");
            builder.AddAttribute(18, "class", "mini-user");
            builder.AddAttribute(19, "href", "/u/" + u.Handle);
            builder.OpenComponent<Avatar>(20);
            builder.AddComponentParameter(21, "Seed", u.AvatarSeed);
            builder.AddComponentParameter(22, "Name", u.Name);
            builder.AddComponentParameter(23, "Size", 34);
            builder.CloseComponent();
            builder.OpenElement(24, "div");
            builder.OpenElement(25, "b");
            builder.AddContent(26, u.Name);
            builder.CloseElement();
            builder.OpenElement(27, "small");
            builder.AddContent(28, "@" + u.Handle + " · " + Prompts.RelationshipWord(feeling) + " (" + feeling + ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Candidates and the custom character form appear only where recruiting is on; the circle
        // list above shows either way.
        if (G.Recruiting)
        {
            RenderCandidates(builder, 29);

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "card");
            builder.AddMarkupContent(32, "<h3>✦ Someone of your own</h3><p class=\"muted small-note\">Describe someone and the AI brings them to life in this world.</p>");
            builder.OpenComponent<CustomCharacterForm>(33);
            // Made runs once the form has created someone, and only sets the note.
            builder.AddComponentParameter(34, "OnCreated", EventCallback.Factory.Create<CharacterCandidate>(this, Made));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>The recruits waiting on a yes from this player.</summary>
    void RenderOffers(RenderTreeBuilder b, int seq)
    {
        List<RecruitOffer> offers = Game.MyOffers();
        if (offers.Count == 0) return;
        // A region gives this helper its own sequence numbers starting at 0, so they can't clash
        // with the caller's; seq only has to be unique within the caller.
        b.OpenRegion(seq);
        b.AddMarkupContent(0, "<h2>Want to join you</h2>");
        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "cand-grid");
        foreach (RecruitOffer offer in offers)
        {
            // An offer brings someone new (a candidate) or someone already on Brinobex.
            NpcUser? user = offer.Candidate == null ? Game.GetUser(offer.UserId) : null;
            // With neither a candidate nor a known user the card still renders: the name falls
            // back to "Someone" and the handle to "", which Head shows as no handle at all.
            string name = offer.Candidate?.Name ?? user?.Name ?? "Someone";
            string handle = offer.Candidate?.Handle ?? user?.Handle ?? "";
            // An empty ById means nobody found them, so the "Found by" part is left out.
            NpcUser? finder = offer.ById.Length > 0 ? Game.GetUser(offer.ById) : null;
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "cand");
            // The avatar seed is the candidate's id, else the user's seed, else "x". Only someone
            // already on Brinobex gets a profile link.
            Head(b, 5, offer.Candidate?.Id ?? user?.AvatarSeed ?? "x", name, handle, user != null ? "/u/" + user.Handle : null);
            b.OpenElement(6, "p");
            b.AddAttribute(7, "class", "bio");
            b.AddContent(8, offer.Candidate?.Bio ?? user?.Bio);
            b.CloseElement();
            b.OpenElement(9, "small");
            b.AddAttribute(10, "class", "muted");
            b.AddContent(11, (finder != null ? "Found by @" + finder.Handle + ". " : "") + "They'll wait until day " + offer.UntilDay + ".");
            b.CloseElement();
            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "seat-actions");
            b.OpenElement(14, "button");
            b.AddAttribute(15, "class", "btn primary small");
            // With no free slot the button stays visible, only disabled.
            b.AddAttribute(16, "disabled", !Game.CanAddCharacter);
            // Each iteration has its own offer variable, so every button accepts its own offer.
            b.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Accept(offer.Id, name)));
            b.AddContent(18, "★ Take them in");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>The people on offer to meet, each to add (or ask) or to pass on.</summary>
    void RenderCandidates(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.AddMarkupContent(0, "<h2>People to meet</h2>");
        // Read once per render, so the note above and every button agree.
        bool room = Game.CanAddCharacter;
        bool asks = Game.AsksToJoin;
        if (!room)
            b.AddMarkupContent(1, "<p class=\"muted small-note\">Every character slot is in use: levelling up opens more (see <a href=\"/progress\">Progress</a>), or step someone back from their profile.</p>");
        else if (asks)
            b.AddMarkupContent(2, "<p class=\"muted small-note\">They decide for themselves, by how they feel about you and how known you are. Asking uses one of today's actions; your first always says yes.</p>");

        // G is not null here: BuildRenderTree has already returned when it is. The copy lets the
        // loop and the empty check below work on the same set of candidates.
        List<CharacterCandidate> candidates = G!.Candidates.ToList();
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "cand-grid");
        foreach (CharacterCandidate c in candidates)
        {
            string? block = Game.RecruitBlockFor(c.Id);
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "cand");
            // Keyed by id, so that when one card goes (a pass, an add) the others keep their own
            // elements and buttons.
            b.SetKey(c.Id);
            Head(b, 7, c.Id, c.Name, c.Handle);
            b.OpenElement(8, "p");
            b.AddAttribute(9, "class", "bio");
            b.AddContent(10, c.Bio);
            b.CloseElement();
            b.OpenElement(11, "div");
            b.AddAttribute(12, "class", "seat-actions");
            b.OpenElement(13, "button");
            b.AddAttribute(14, "class", "btn primary small");
            // A block wins over both asking and adding.
            if (block != null)
            {
                b.AddAttribute(15, "disabled", true);
                b.AddContent(16, "🚫 " + block);
            }
            else if (asks)
            {
                // A positive cooldown shows the wait: 1 gives "ask again in 1 day)" and 3 gives
                // "ask again in 3 days)".
                int days = Game.AskCooldown(c.Id);
                b.AddAttribute(17, "disabled", !Game.CanAsk(c.Id));
                b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskToJoin(c.Id)));
                b.AddContent(19, Game.IsAsking(c.Id) ? "Asking…"
                    : days > 0 ? "They said no (ask again in " + days + (days == 1 ? " day)" : " days)")
                    : "★ Ask to join your circle");
            }
            else
            {
                // Without asking, adding needs only a free slot.
                b.AddAttribute(20, "disabled", !room);
                b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Add(c.Id)));
                b.AddContent(22, "★ Add to your circle");
            }
            b.CloseElement();
            b.OpenElement(23, "button");
            b.AddAttribute(24, "class", "btn ghost small");
            b.AddAttribute(25, "title", "Not interested: they won't be offered again");
            b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Game.DismissCandidate(c.Id)));
            b.AddContent(27, "Pass");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        // While new faces are on the way, that message replaces the "Nobody new" one.
        if (Game.RefillingCandidates)
            b.AddMarkupContent(28, "<p class=\"muted small-note\"><span class=\"dots\"><i></i><i></i><i></i></span> New faces are arriving…</p>");
        else if (candidates.Count == 0)
            b.AddMarkupContent(29, "<p class=\"muted\">Nobody new to meet right now.</p>");
        b.CloseRegion();
    }

    /// <summary>The world's main characters, for worlds without circles and for those only watching.</summary>
    void RenderCharacters(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.AddMarkupContent(0, "<header class=\"page-head\"><h1>Characters</h1></header>");
        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "pad");
        b.AddMarkupContent(3, "<p class=\"muted small-note\">The main characters of this world, each chasing goals of their own.</p>");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "cand-grid");
        // Most-followed first.
        foreach (NpcUser u in G!.MainCharacters.OrderByDescending(u => u.FollowerCount).ToList())
        {
            string note = GameService.CircleNote(G, u);
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "cand");
            Head(b, 8, u.AvatarSeed, u.Name, u.Handle, "/u/" + u.Handle);
            b.OpenElement(10, "p");
            b.AddAttribute(11, "class", "bio");
            b.AddContent(12, u.Bio);
            b.CloseElement();
            if (Me != null)
            {
                int feeling = u.RelationshipWith(Me.Id);
                // With a viewer, their feeling leads the note: the word, the number in brackets,
                // then " · " and the circle note when there is one.
                note = Prompts.RelationshipWord(feeling) + " (" + feeling + ")" + (note.Length > 0 ? " · " + note : "");
            }
            if (note.Length > 0)
            {
                b.OpenElement(13, "small");
                b.AddAttribute(14, "class", "muted");
                b.AddContent(15, note);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>A card's face: picture, name and handle, linking to a profile when there is one.</summary>
    static void Head(RenderTreeBuilder b, int seq, string seed, string name, string handle, string? href = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, href != null ? "a" : "div");
        b.AddAttribute(1, "class", "cand-head");
        if (href != null) b.AddAttribute(2, "href", href);
        b.OpenComponent<Avatar>(3);
        b.AddComponentParameter(4, "Seed", seed);
        b.AddComponentParameter(5, "Name", name);
        b.AddComponentParameter(6, "Size", 44);
        b.CloseComponent();
        b.OpenElement(7, "div");
        b.OpenElement(8, "b");
        b.AddContent(9, name);
        b.CloseElement();
        b.OpenElement(10, "small");
        b.AddAttribute(11, "class", "muted");
        // An empty handle shows nothing instead of a lone "@".
        b.AddContent(12, handle.Length > 0 ? "@" + handle : "");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void Add(string candidateId)
    {
        NpcUser? joined = Game.AddMainCharacter(candidateId);
        // A null result means nobody joined.
        _note = joined != null ? joined.Name + " joined your circle." : "They couldn't join just now.";
    }

    private async Task AskToJoin(string candidateId)
    {
        // Cleared before the await, so the previous note is gone while the answer is pending.
        _note = null;
        GameService.JoinAnswer? answer = await Game.AskToJoinAsync(candidateId);
        _note = answer == null ? "They couldn't be asked just now."
            : answer.Accepted ? answer.Name + " joined your circle." + (answer.Reply.Length > 0 ? " “" + answer.Reply + "”" : "")
            : answer.Name + " said no." + (answer.Reply.Length > 0 ? " “" + answer.Reply + "”" : "");
    }

    private async Task Accept(string offerId, string name)
    {
        string? declined = await Game.AcceptOffer(offerId);
        // AcceptOffer returns the refusal text, or null when they joined.
        _note = declined ?? name + " joined your circle.";
    }

    private void Made(CharacterCandidate c)
    {
        // Where recruits come to you, someone new waits among the made-up people to be found.
        _note = G!.Candidates.Contains(c)
            ? c.Name + " is among the people to meet now."
            : c.Name + " is someone you made up: set someone on 🎯 Win someone over to find them.";
    }
}
