using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

// The first-time tutorial, one step at a time. It shows the current step whichever page it is on,
// and when a step points somewhere else it gives the way there as a button rather than sending the
// player off by itself.
public class TutorialCard : GameComponent
{
    /// <summary>
    /// The LocationChanged handler added here is removed in Dispose; without that, the navigation
    /// manager would keep the dead card alive and keep re-rendering it.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // A step can point at a page the player reaches with a real click, so the card has to hear
        // about it and re-ask where it is.
        Nav.LocationChanged += OnLocationChanged;
    }

    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        => InvokeAsync(StateHasChanged);

    public override void Dispose()
    {
        Nav.LocationChanged -= OnLocationChanged;
        base.Dispose();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        TutorialStep? step = Game.TutorialStep;
        // Nothing renders with no active step, no loaded world or no current player; each is
        // needed for the position and link below.
        if (step == null) return;
        if (G is not { } g) return;
        if (Game.CurrentPlayer is not { } you) return;

        var (number, total) = TutorialGuide.Position(g, step);
        string target = TutorialGuide.HrefFor(step, you);
        bool done = Game.TutorialTaskDone(step);
        // The last step swaps Next and Skip for the two finishing buttons.
        bool last = number == total;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card tutorial-card");
        builder.AddAttribute(2, "aria-label", "Tutorial");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tutorial-head");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "tutorial-icon");
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.AddContent(8, step.Icon);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n            ");
        builder.OpenElement(10, "div");
        builder.OpenElement(11, "small");
        builder.AddAttribute(12, "class", "muted");
        builder.AddMarkupContent(13, "Tutorial · step ");
        builder.AddContent(14, number);
        builder.AddContent(15, " of ");
        builder.AddContent(16, total);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n                ");
        builder.OpenElement(18, "h3");
        builder.AddContent(19, step.Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(20, "\r\n        ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "meter");
        builder.OpenElement(23, "div");
        // Integer percent of steps reached, so step 1 of 8 shows 12% and the last step always
        // shows 100%. Total must not be zero.
        builder.AddAttribute(24, "style", "width:" + (number * 100 / total) + "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(25, "\r\n        ");
        builder.OpenElement(26, "p");
        builder.AddContent(27, step.Text);
        builder.CloseElement();

        // Steps with an empty Task are reading-only: no checkbox, and Next is never labelled as a
        // skip.
        if (step.Task.Length > 0)
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "tutorial-task " + (done ? "done" : ""));
            builder.AddContent(30, done ? "✓" : "☐");
            builder.AddContent(31, " ");
            builder.AddContent(32, step.Task);
            if (done)
                builder.AddMarkupContent(33, "<small> Nicely done.</small>");
            builder.CloseElement();
        }

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "tutorial-actions");
        // The link is offered only when the player is elsewhere; on the target page it would lead
        // nowhere new.
        if (!OnPage(target))
        {
            builder.OpenElement(36, "a");
            builder.AddAttribute(37, "class", "btn small");
            builder.AddAttribute(38, "href", target);
            builder.AddContent(39, "Take me there");
            builder.CloseElement();
        }
        // The first step has no Back button.
        if (number > 1)
        {
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "class", "btn ghost small");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            builder.AddMarkupContent(43, "← Back");
            builder.CloseElement();
        }
        if (last)
        {
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "class", "btn primary small");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KeepPlaying));
            builder.AddContent(47, "Keep playing in ");
            builder.AddContent(48, g.World.Name);
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n                ");
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "btn ghost small");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToMenu));
            builder.AddContent(53, "Main menu");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "class", "btn primary small");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Next));
            builder.AddContent(57, step.Task.Length > 0 && !done ? "Skip this, next →" : "Next →");
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n                ");
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "btn ghost small tutorial-skip");
            builder.AddAttribute(61, "title", "End the tutorial now: every menu shows, and you play on in this world");
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KeepPlaying));
            builder.AddContent(63, "Show every menu and stop the tutorial");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    // True when the player is already on the page a step points at, so the card stops offering to
    // take them there and lets the Next button carry them on instead.
    private bool OnPage(string href)
        => string.Equals("/" + Nav.ToBaseRelativePath(Nav.Uri).Split('?', '#')[0].TrimEnd('/'),
            href.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    private void Next()
    {
        TutorialStep? step = Game.TutorialNext();
        // A null step from TutorialNext means nothing to move to, so no navigation follows.
        if (step == null || Game.CurrentPlayer is not { } you) return;
        string target = TutorialGuide.HrefFor(step, you);
        // On the same page the card just re-renders to the next step; elsewhere the player is taken
        // to the tool it is about.
        if (!OnPage(target)) Nav.NavigateTo(target);
    }

    private void Back()
    {
        TutorialStep? step = Game.TutorialBack();
        if (step == null || Game.CurrentPlayer is not { } you) return;
        string target = TutorialGuide.HrefFor(step, you);
        if (!OnPage(target)) Nav.NavigateTo(target);
    }

    // Close the guide and carry on in the same world.
    private void KeepPlaying()
    {
        // The tutorial is finished before navigating, so the feed page loads with it already
        // closed.
        Game.TutorialFinish();
        Nav.NavigateTo("/feed");
    }

    // Close the guide, leave the game and go back to the main menu.
    private void ToMenu()
    {
        // Finish, then close the game, then leave for "/", so the menu is reached with no game
        // open.
        Game.TutorialFinish();
        Game.Close();
        Nav.NavigateTo("/");
    }
}
