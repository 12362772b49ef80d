/*
 * Renders a collapsible list of the moments behind a milestone: one row per item with its day,
 * kind and text, the text linked to its post when the item has a post id, plus a closing row
 * counting the moments not listed. With ShowGains set, the first row of each run of same-day items
 * also carries that day's gain, which NightGain looks up across the whole list.
 */
namespace Brinobex.Components.Shared;

using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

// The receipts under a milestone's "why" line: the posts behind the number, each
// one a link to its post when it has one.
public class EvidenceList : ComponentBase
{
    [Parameter] public IReadOnlyList<MilestoneEvidence> Items { get; set; } = Array.Empty<MilestoneEvidence>();
    /// <summary>
    /// How many moments are counted but not listed; they add to the summary's total and get their
    /// own closing row.
    /// </summary>
    [Parameter] public int Hidden { get; set; }
    /// <summary>
    /// True starts the details element expanded; false leaves the attribute off, so the browser
    /// shows it collapsed.
    /// </summary>
    [Parameter] public bool Open { get; set; }

    // show what each kept moment added that night, once (the first moment of the
    // day carries it): on a week's page that reads day by day.
    [Parameter] public bool ShowGains { get; set; }

    /// <summary>
    /// Takes the first non-null Added among the items of that day, in list order, or null when none
    /// of them has one.
    /// </summary>
    private int? NightGain(int day)
        => Items.Where(x => x.Day == day).Select(x => x.Added).FirstOrDefault(a => a != null);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no items and nothing hidden the component renders nothing at all.
        if (Items.Count > 0 || Hidden > 0)
        {
            __builder.OpenElement(0, "details");
            __builder.AddAttribute(1, "class", "evidence");
            __builder.AddAttribute(2, "open", Open);
            __builder.OpenElement(3, "summary");
            __builder.AddMarkupContent(4, "🧾 What counted (");
            // The summary count is listed plus hidden, e.g. 3 items and 2 hidden read (5).
            __builder.AddContent(5, Items.Count + Hidden);
            __builder.AddContent(6, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(7, "\r\n        ");
            __builder.OpenElement(8, "ul");
            for (var i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                // Only a row that starts a new day asks for the gain: with days 3, 3, 4, rows 0
                // and 2 may show one and row 1 never does.
                var added = ShowGains && (i == 0 || Items[i - 1].Day != item.Day) ? NightGain(item.Day) : null;
                __builder.OpenElement(9, "li");
                __builder.OpenElement(10, "small");
                __builder.AddAttribute(11, "class", "muted");
                __builder.AddContent(12, "day ");
                __builder.AddContent(13, item.Day);
                __builder.AddMarkupContent(14, " · ");
                __builder.AddContent(15, item.KindWord);
                __builder.AddContent(16, added == null ? "" : $" · +{added}% that night");
                __builder.CloseElement();
                if (!string.IsNullOrEmpty(item.PostId))
                {
                    __builder.OpenElement(17, "a");
                    __builder.AddAttribute(18, "href", "/post/" + item.PostId);
                    __builder.AddContent(19, item.Text);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(20, "span");
                    __builder.AddContent(21, item.Text);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            if (Hidden > 0)
            {
                __builder.OpenElement(22, "li");
                __builder.AddAttribute(23, "class", "muted");
                __builder.AddMarkupContent(24, "…and ");
                __builder.AddContent(25, Hidden);
                __builder.AddContent(26, " private moment");
                __builder.AddContent(27, Hidden == 1 ? "" : "s");
                __builder.AddContent(28, " only they know about.");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
