/*
 * Two routed Blazor pages are built by hand with RenderTreeBuilder, and both read the game state G
 * from GameComponent, showing NoGame instead when it is null. WorldInfo shows the world's name,
 * theme and tone, and its setting paragraphs. It also shows the current day's situation with links
 * for trending tags, and up to 60 users. Calendar takes the viewer's calendar entries and groups
 * them by day number. It then shows either an Agenda list, when the game has no start date, or a
 * Monday-first month grid whose shown month lives in the _month field. The arrow and Today buttons
 * change _month.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace Brinobex.Components.Pages;

/// <summary>The world itself: what it says about where we are.</summary>
[Route("/world")]
public class WorldInfo : GameComponent
{
    /// <summary>
    /// The page title is emitted before the null check, so the tab is titled even when no game is
    /// loaded.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Sequence numbers are fixed literals per call site, so calls inside loops repeat the same
        // numbers on every pass, which is how the renderer's diffing expects them.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "World · Brinobex")));
        builder.CloseComponent();
        if (G is null)
        {
            builder.OpenComponent<NoGame>(3);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "page-head");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, G.World.Name);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "pad");

        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "tone");
        builder.AddContent(13, G.World.Theme);
        builder.AddMarkupContent(14, " · ");
        builder.AddContent(15, G.World.Tone);
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "setting");
        // the generator emits paragraphs separated by blank lines
        foreach (var p in G.World.Setting.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Any newline splits, so "A\n\nB" and "A\nB" both give two paragraphs, because
            // RemoveEmptyEntries drops the empty piece between the newlines.
            builder.OpenElement(19, "p");
            builder.AddContent(20, p);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "card");
        builder.OpenElement(24, "h3");
        // The card is headed with the label G.DayLabel returns for the current day.
        builder.AddContent(25, G.DayLabel(G.Day));
        builder.AddMarkupContent(26, " — what's happening");
        builder.CloseElement();
        builder.OpenElement(27, "p");
        builder.AddContent(28, G.World.Situation);
        builder.CloseElement();
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "tags");
        foreach (var t in G.World.Trending)
        {
            builder.OpenElement(32, "a");
            builder.AddAttribute(33, "class", "tag");
            // Escaping keeps a tag with spaces or slashes inside one path segment, so "night
            // market" links to "/tag/night%20market".
            builder.AddAttribute(34, "href", "/tag/" + Uri.EscapeDataString(t));
            builder.AddContent(35, "#");
            builder.AddContent(36, t);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(38, "h2");
        builder.AddContent(39, "People of ");
        builder.AddContent(40, G.World.Name);
        builder.CloseElement();

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "people");
        // Descending on a bool puts main users (true) first, followed by the rest by follower
        // count, with at most 60 shown.
        foreach (var u in G.Users.Values.OrderByDescending(u => u.IsMain).ThenByDescending(u => u.FollowerCount).Take(60))
        {
            builder.OpenElement(44, "a");
            builder.AddAttribute(45, "class", "mini-user");
            builder.AddAttribute(46, "href", "/u/" + u.Handle);
            builder.OpenComponent<Avatar>(47);
            builder.AddComponentParameter(48, "Seed", u.AvatarSeed);
            builder.AddComponentParameter(49, "Name", u.Name);
            builder.AddComponentParameter(50, "Size", 34);
            builder.CloseComponent();
            builder.OpenElement(52, "div");
            builder.OpenElement(53, "b");
            builder.AddContent(54, u.Name);
            builder.AddContent(55, " ");
            // A user who has left gets the wave even if they are also main. Main users get a star,
            // and everyone else gets an empty string.
            builder.AddContent(56, u.Left ? "👋" : u.IsMain ? "★" : "");
            builder.CloseElement();
            builder.OpenElement(57, "small");
            builder.AddContent(58, "@");
            builder.AddContent(59, u.Handle);
            builder.AddMarkupContent(60, " · ");
            builder.AddContent(61, Prompts.Clip(u.Bio, 60));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Closes the "pad" div opened above the setting, which wraps everything after the header.
        builder.CloseElement();
    }
}

/// <summary>A calendar of what's to come.</summary>
[Route("/calendar")]
public class Calendar : GameComponent
{
    /// <summary>
    /// Null means "follow today's month". The arrow buttons set it to the first of another month,
    /// and Today sets it back to null.
    /// </summary>
    DateOnly? _month;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Calendar · Brinobex")));
        builder.CloseComponent();
        if (G is null)
        {
            builder.OpenComponent<NoGame>(3);
            builder.CloseComponent();
            return;
        }

        var g = G;
        // Materialized once because it is read twice: grouped here and checked again for upcoming
        // entries below the grid.
        var mine = g.CalendarFor(ViewerId).ToList();
        // Keys are game day numbers, not dates, and each list keeps the order CalendarFor
        // returned.
        var byDay = mine.GroupBy(e => e.Day).ToDictionary(x => x.Key, x => x.ToList());
        builder.AddMarkupContent(4, "<header class=\"page-head\"><h1>📅 Calendar</h1></header>");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "pad");

        // Without a date there's no grid to fill, just a list.
        if (g.StartDate is not { } start)
        {
            // With no start date, the grid is skipped, and all of the viewer's entries go to
            // Agenda as a list.
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "muted");
            builder.AddContent(11, "This world counts days, not dates. Today is day ");
            builder.AddContent(12, g.Day);
            builder.AddContent(13, ".");
            builder.CloseElement();
            builder.OpenComponent<Agenda>(15);
            builder.AddComponentParameter(16, "G", g);
            builder.AddComponentParameter(17, "ByDay", byDay);
            builder.CloseComponent();
        }
        else
        {
            // Dereferenced with "!" because this branch runs only when StartDate has a value.
            var today = g.DateOf(g.Day)!.Value;
            var month = _month ?? new DateOnly(today.Year, today.Month, 1);
            // DayOfWeek counts Sunday as 0, and adding 6 mod 7 shifts that to Monday = 0. A month
            // starting on Wednesday (3) gets (3+6)%7 = 2 blank cells, and one starting on Sunday
            // gets 6.
            var lead  = ((int)month.DayOfWeek + 6) % 7;
            var days  = DateTime.DaysInMonth(month.Year, month.Month);

            builder.OpenElement(18, "p");
            builder.AddAttribute(19, "class", "muted");
            builder.AddContent(21, "Today is ");
            builder.OpenElement(22, "b");
            builder.AddContent(24, g.DayLong(g.Day));
            builder.CloseElement();
            builder.AddContent(25, ". The story began on ");
            builder.AddContent(26, start.ToString("d MMMM yyyy", CultureInfo.InvariantCulture));
            builder.AddContent(27, ".");
            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "cal-head");
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "btn ghost small");
            // The lambda captures this render's month, so each click steps one month from the
            // month on screen. Because month is always the first, AddMonths keeps day 1.
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _month = month.AddMonths(-1)));
            builder.AddMarkupContent(36, "‹");
            builder.CloseElement();
            builder.OpenElement(38, "h2");
            builder.AddContent(40, month.ToString("MMMM yyyy", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "btn ghost small");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _month = month.AddMonths(1)));
            builder.AddMarkupContent(46, "›");
            builder.CloseElement();
            // Shown whenever _month is set, even if the user has stepped back to the current
            // month.
            if (_month is not null)
            {
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "btn ghost small");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _month = null));
                builder.AddContent(51, "Today");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "cal-grid");
            foreach (var dow in new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" })
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "cal-dow");
                builder.AddContent(59, dow);
                builder.CloseElement();
            }
            for (var i = 0; i < lead; i++)
            {
                builder.AddMarkupContent(60, "<div class=\"cal-cell blank\"></div>");
            }
            for (var d = 1; d <= days; d++)
            {
                var date = new DateOnly(month.Year, month.Month, d);
                // Each date in the shown month is turned into a day number, and that number looks
                // up the cell's entries in byDay.
                var dayNo = g.DayOn(date)!.Value;
                var entries = byDay.GetValueOrDefault(dayNo);
                builder.OpenElement(61, "div");
                // The current day is marked "today" and earlier days "past". Any day number below
                // 1 also gets "before", so a cell can carry both "past" and "before".
                builder.AddAttribute(62, "class", "cal-cell " + (dayNo == g.Day ? "today" : dayNo < g.Day ? "past" : "") + " " + (dayNo < 1 ? "before" : ""));
                builder.OpenElement(64, "span");
                builder.AddAttribute(65, "class", "cal-num");
                builder.AddContent(67, d);
                builder.CloseElement();
                if (entries is not null)
                {
                    foreach (var e in entries)
                    {
                        builder.OpenElement(68, "div");
                        // Entries with a non-empty For list are styled as private and prefixed
                        // with a lock below.
                        builder.AddAttribute(69, "class", "cal-entry " + (e.For.Count > 0 ? "private" : ""));
                        builder.AddAttribute(70, "title", Tip(g, e));
                        builder.AddContent(72, e.For.Count > 0 ? "🔒 " : "");
                        builder.AddContent(73, e.Icon.Length > 0 ? e.Icon + " " : "");
                        builder.AddContent(74, e.Title);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // "Coming up" appears only if some entry falls on today or later, and Agenda then
            // receives only the days from today onward.
            if (mine.Any(e => e.Day >= g.Day))
            {
                builder.AddMarkupContent(75, "<h2>Coming up</h2>");
                builder.OpenComponent<Agenda>(76);
                builder.AddComponentParameter(77, "G", g);
                builder.AddComponentParameter(78, "ByDay", byDay.Where(x => x.Key >= g.Day).ToDictionary(x => x.Key, x => x.Value));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    static string Tip(GameState g, CalendarEntry e) =>
        (e.For.Count > 0 ? "Only " + string.Join(", ", e.For.Select(id => "@" + Prompts.HandleOf(g, id))) + " know about this. " : "") + e.Note;
}
