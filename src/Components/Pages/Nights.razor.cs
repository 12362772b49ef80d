/*
 * Renders the nights page for a host who is spectating rather than playing. It shows a placeholder
 * when G is null and a short note when the viewer is not spectating. Otherwise it lists the
 * current night's scenes while the game is in its night phase. Below those it lists past shared
 * scenes, grouped by day with the newest first and capped at _days nights. A button raises that
 * cap when older days exist.
 */
using System.Linq;
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

[Route("/nights")]
public class Nights : GameComponent
{
    /// <summary>
    /// How many past nights are listed; it starts at 5 and grows by 5 with each press of the
    /// "Earlier nights" button.
    /// </summary>
    int _days = 5;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Nights · Brinobex")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<header class=\"page-head\"><a class=\"back\" href=\"javascript:history.back()\">←</a><h1>Nights</h1></header>");

        // Stops before anything reads game state, so the rest of the method can assume G is set.
        if (G == null)
        {
            builder.OpenComponent<NoGame>(5);
            builder.CloseComponent();
            return;
        }
        if (!Game.Spectating)
        {
            builder.AddMarkupContent(6, "<div class=\"pad\"><p class=\"muted\">Everyone's nights are only open to a host who is watching the world rather than playing in it.</p></div>");
            return;
        }

        GameState game = G;
        // The scenes are copied to a list so the empty check and the loop below read the same
        // snapshot.
        var tonight = game.Scenes.ToList();
        // Unshared scenes are dropped before grouping. For example, with shared scenes on days 1
        // to 8 and _days at 5, the page shows days 8, 7, 6, 5 and 4 in that order.
        var nights = game.PastScenes
            .Where(s => s.Shared)
            .GroupBy(s => s.Day)
            .OrderByDescending(d => d.Key)
            .Take(_days)
            .ToList();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "pad");
        builder.AddMarkupContent(9, "<p class=\"muted\">Every end-of-day event and plan, with what each person chose to do and how it went for them.</p>\r\n    ");
        builder.OpenComponent<StageNightEvent>(10);
        builder.CloseComponent();

        if (game.Night)
        {
            builder.OpenElement(11, "h2");
            builder.AddContent(12, "Tonight (day ");
            builder.AddContent(13, game.Day);
            builder.AddContent(14, ")");
            builder.CloseElement();
            if (tonight.Count == 0)
            {
                // Shows a waiting note under the heading so the section is not left blank before
                // any scenes arrive.
                builder.AddMarkupContent(15, "<p class=\"muted\"><span class=\"dots\"><i></i><i></i><i></i></span> Tonight's events are being handed out…</p>");
            }
            foreach (DayEvent scene in tonight)
            {
                builder.OpenComponent<SceneDetail>(16);
                builder.AddComponentParameter(17, "Scene", scene);
                // Keying by scene Id keeps each SceneDetail tied to its own scene when the list
                // changes between renders.
                builder.SetKey(scene.Id);
                builder.CloseComponent();
            }
        }

        foreach (var night in nights)
        {
            builder.OpenElement(18, "h2");
            builder.AddContent(19, "Night of day ");
            builder.AddContent(20, night.Key);
            builder.CloseElement();
            foreach (DayEvent scene in night)
            {
                builder.OpenComponent<SceneDetail>(21);
                builder.AddComponentParameter(22, "Scene", scene);
                builder.SetKey(scene.Id);
                builder.CloseComponent();
            }
        }

        // During the night the "Tonight" section already fills the page, so the empty note appears
        // only by day.
        if (!game.Night && nights.Count == 0)
        {
            builder.AddMarkupContent(23, "<p class=\"muted\">No nights yet: the first comes at the end of day 1.</p>");
        }

        // This count covers the distinct days of all past scenes, including unshared ones. With
        // scenes on 6 distinct days and _days at 5, 6 > 5 and the button appears.
        if (game.PastScenes.Select(s => s.Day).Distinct().Count() > _days)
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn ghost");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _days += 5; }));
            builder.AddContent(27, "Earlier nights");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
