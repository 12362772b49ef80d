/*
 * Renders the calendar as a list with one item per day that has entries, in ascending day order.
 * Each day is marked against the current day as today, past or upcoming. Each entry shows a lock
 * when its For list is non-empty, then an optional icon, its title and an optional note. An empty
 * dictionary renders a muted message instead of the list.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

/// <summary>
/// The calendar as a list: each day that has things on it, with its entries.
/// </summary>
public class Agenda : ComponentBase
{
    /// <summary>The world state ("today" needs the day and its labels).</summary>
    [Parameter, EditorRequired]
    public GameState G { get; set; } = default!;

    /// <summary>The calendar entries, by day.</summary>
    [Parameter, EditorRequired]
    public Dictionary<int, List<CalendarEntry>> ByDay { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Any day key makes the list render, even when that day's entry list is empty; such a day
        // shows only its heading.
        if (ByDay.Count == 0) { __builder.AddMarkupContent(0, "<p class=\"muted\" b-qld5bu9pir>Nothing on the calendar.</p>"); return; }

        __builder.OpenElement(1, "ul"); __builder.AddAttribute(2, "class", "cal-agenda"); __builder.AddAttribute(3, "b-qld5bu9pir");
        // Sorting the keys fixes the display order regardless of dictionary order, so keys 5 and 2
        // render as day 2, then day 5.
        foreach (var (day, items) in ByDay.OrderBy(x => x.Key))
        {
            // With G.Day at 4, day 4 gets "today", day 3 gets "past" and day 6 gets no class; the
            // same comparison picks "Today" over the day label on the next line.
            __builder.OpenElement(4, "li"); __builder.AddAttribute(5, "class", day == G.Day ? "today" : day < G.Day ? "past" : ""); __builder.AddAttribute(6, "b-qld5bu9pir");
            __builder.OpenElement(7, "b"); __builder.AddAttribute(8, "b-qld5bu9pir"); __builder.AddContent(9, day == G.Day ? "Today" : G.DayLabel(day)); __builder.CloseElement();

            // The icon's trailing space and the note's small element are added only when those
            // strings are non-empty, so blank fields leave no stray markup.
            foreach (var e in items)
            { __builder.OpenElement(10, "span"); __builder.AddAttribute(11, "class", "cal-entry"); __builder.AddAttribute(12, "b-qld5bu9pir"); __builder.AddContent(13, e.For.Count > 0 ? "🔒 " : ""); __builder.AddContent(14, e.Icon.Length > 0 ? e.Icon + " " : ""); __builder.AddContent(15, e.Title); __builder.CloseElement(); if (e.Note.Length > 0) { __builder.OpenElement(16, "small"); __builder.AddAttribute(17, "class", "muted"); __builder.AddAttribute(18, "b-qld5bu9pir"); __builder.AddContent(19, e.Note); __builder.CloseElement(); } }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
