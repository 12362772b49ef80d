/*
 * Renders the list of other people's night scenes the viewer witnessed, either across all nights
 * or for the one day given in the route. When G is null it shows a NoGame placeholder and stops.
 * Otherwise it takes (scene, close) pairs from Game.SeenScenes, groups them under a heading per
 * night and builds one card per scene. How much a card reveals depends on the close flag and on
 * G.DistantWitnessesSeeWho. The URL fragment picks one card to highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

// who you saw yourself, whether up close or from a distance
[Route("/seen")]
[Route("/seen/{Day:int}")]
public class Seen : GameComponent
{
    /// <summary>
    /// Null lists every night; a value from /seen/{Day} limits the list to that day and adds a link
    /// back to the full list.
    /// </summary>
    [Parameter] public int? Day { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer first arguments are fixed sequence numbers that the renderer uses to match
        // elements between renders, so each call site keeps its own constant number.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "What you saw · Brinobex")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<header class=\"page-head\"><a class=\"back\" href=\"javascript:history.back()\">←</a><h1>What you saw</h1></header>");
        if (G == null)
        {
            builder.OpenComponent<NoGame>(5);
            builder.CloseComponent();
            return;
        }

        // Each item is a tuple: Item1 is the scene and Item2 says whether it was seen up close, as
        // the deconstruction below relies on.
        var scenes = Game.SeenScenes(Day);
        var picked = Picked();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pad");

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "muted");
        builder.AddMarkupContent(10, "\r\n        Other people's nights you were around for: up close when you were at the same place, from a distance when you were elsewhere on the same map.\r\n");
        if (Day.HasValue)
            builder.AddMarkupContent(11, "<a href=\"/seen\">See every night</a>");
        builder.CloseElement();

        if (scenes.Count == 0)
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "muted");
            builder.AddContent(14, Day.HasValue ? "You didn't see anything happen that night." : "Nothing yet. Be where things happen when night falls.");
            builder.CloseElement();
        }

        // GroupBy keeps days in order of first appearance and scenes in their original order, so
        // all ordering comes from SeenScenes.
        foreach (var night in scenes.GroupBy(x => x.Item1.Day))
        {
            builder.OpenElement(15, "h2");
            builder.AddContent(16, "Night of ");
            builder.AddContent(17, G.DayLabel(night.Key));
            builder.CloseElement();

            foreach (var (scene, close) in night)
            {
                // For example, close false with DistantWitnessesSeeWho true lists the names but
                // still hides the opening and the outcome.
                var seeWho = close || G.DistantWitnessesSeeWho;
                // Each id is looked up as a player first, then as a user, and falls back to
                // "someone", so an unknown id never drops out of the list.
                var who = seeWho
                    ? string.Join(", ", scene.ParticipantIds.Select(id =>
                        G.PlayerById(id)?.Name ?? G.Users.GetValueOrDefault(id)?.Name ?? "someone"))
                    : "";

                builder.OpenElement(18, "div");
                // A fragment of "#scene-42" matches the card whose id is "scene-42" and adds the
                // picked class.
                builder.AddAttribute(19, "class", "card event-log " + (picked == "scene-" + scene.Id ? "picked" : ""));
                builder.AddAttribute(20, "id", "scene-" + scene.Id);

                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "row");
                builder.OpenElement(23, "b");
                // The planned icon appears only when names are visible; every other scene gets the
                // moon.
                builder.AddContent(24, seeWho && scene.Planned ? "📅" : "🌙");
                builder.AddContent(25, " ");
                builder.AddContent(26, GameService.SeenTitle(G, scene, close));
                builder.CloseElement();
                builder.AddMarkupContent(27, "\r\n                    ");
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "muted");
                builder.AddMarkupContent(30, "📍 ");
                builder.AddContent(31, Game.PlaceById(scene.PlaceId)?.Name ?? "somewhere");
                builder.AddMarkupContent(32, " · ");
                builder.AddContent(33, close ? "up close" : "from a distance");
                builder.CloseElement();
                builder.CloseElement();

                // Skipped when names are hidden or the scene has no participants.
                if (who.Length > 0)
                {
                    builder.OpenElement(34, "p");
                    builder.AddAttribute(35, "class", "muted");
                    builder.AddContent(36, who);
                    builder.CloseElement();
                }

                if (close)
                {
                    if (!string.IsNullOrEmpty(scene.Opening))
                    {
                        builder.OpenElement(37, "p");
                        builder.AddContent(38, scene.Opening);
                        builder.CloseElement();
                    }
                    var ending = Outcome(scene);
                    if (!string.IsNullOrEmpty(ending))
                    {
                        builder.OpenElement(39, "p");
                        builder.AddMarkupContent(40, "<b>How it ended:</b> ");
                        builder.AddContent(41, ending);
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(42, "p");
                    builder.AddAttribute(43, "class", "muted");
                    builder.AddContent(44, seeWho
                        ? "You could see something going on there, but not what was said or how it ended."
                        : "You could see something going on there, but you were too far away to make out who, what it was or how it ended.");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private string Picked()
    {
        // Everything after the first '#' in the current URI; with no '#', the result matches no
        // card id.
        var h = Nav.Uri.IndexOf('#');
        return h < 0 ? "" : Nav.Uri[(h + 1)..];
    }

    /// <summary>
    /// Uses the scene's own Outcome when it is not null; otherwise the first non-empty Text among
    /// Outcomes values in enumeration order, and an empty result when none exists, which leaves out
    /// the "How it ended" paragraph.
    /// </summary>
    private static string Outcome(DayEvent s) => s.Outcome
        ?? (s.Outcomes.Values.Select(o => o.Text).FirstOrDefault(t => t.Length > 0) ?? "");
}
