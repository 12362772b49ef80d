/*
 * Shows a leaderboard of people and a list of trending hashtags, switched by two tab buttons whose
 * choice lives in component fields. Each render takes Game.Ranking() as the reference order. The
 * rank numbers, the current player's place and the "next up" entry all come from it, while the
 * Rising sort only reorders the rows shown. Notes on why someone or a tag is trending come from
 * Game.TrendWhyFor. OnInitialized requests them once through Game.EnsureTrendNotesAsync, and
 * Game.ExplainingTrends shows a waiting line meanwhile.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

[Route("/trending")]
public class Trending : GameComponent
{
    private enum Tab
    {
        People,
        Tags
    }

    private enum Sort
    {
        Followers,
        Rising
    }

    /// <summary>
    /// These are left at their enum defaults, so _tab starts as People and _sort as Followers.
    /// _showAll starts false, which caps the list at 25 rows.
    /// </summary>
    private Tab _tab;
    private Sort _sort;
    private bool _showAll;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Trending · Brinobex")));
        builder.CloseComponent();

        if (G == null)
        {
            builder.OpenComponent<NoGame>(3);
            builder.CloseComponent();
            return;
        }

        List<GameService.RankEntry> ranking = Game.Ranking();
        Player me = Game.CurrentPlayer;
        // Rising orders by Change, highest first, and breaks ties by follower count; Followers
        // keeps the list exactly as Game.Ranking returns it. Example: changes +40, +40 and -5,
        // where the first two have 900 and 1200 followers, put the 1200-follower entry first and
        // the -5 entry last.
        List<GameService.RankEntry> sorted = _sort == Sort.Rising
            ? ranking.OrderByDescending(r => r.Change).ThenByDescending(r => r.Followers).ToList()
            : ranking;
        // The place is the 1-based index in ranking, not in sorted. FindIndex returns -1 when the
        // player is absent, giving 0, and no current player also gives 0. Example: found at index
        // 4 gives rank 5.
        int myRank = me == null ? 0 : ranking.FindIndex(r => r.Id == me.Id) + 1;
        // Keeps at most 25 rows, or 200 once Show everyone is clicked. Take returns fewer when the
        // list is shorter.
        List<GameService.RankEntry> shown = sorted.Take(_showAll ? 200 : 25).ToList();

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "page-head");
        builder.AddMarkupContent(6, "<h1>Trending</h1>\r\n    ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "tabs");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", _tab == Tab.People ? "on" : "");
        // Clicks go through an EventCallback with this component as receiver, so Blazor re-renders
        // it after the field is set without an explicit StateHasChanged.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = Tab.People));
        builder.AddMarkupContent(12, "👥 People");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", _tab == Tab.Tags ? "on" : "");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = Tab.Tags));
        builder.AddContent(17, "# Hashtags");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_tab == Tab.People)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "pad");
            if (me != null)
            {
                // FirstOrDefault gives null when the player is not in the ranking. The change then
                // falls back to 0, which Change renders as nothing.
                var mine = ranking.FirstOrDefault(r => r.Id == me.Id);
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "card rank-me");
                builder.OpenElement(22, "div");
                builder.AddContent(23, "You're ");
                builder.OpenElement(24, "b");
                builder.AddContent(25, "#");
                builder.AddContent(26, myRank);
                builder.CloseElement();
                builder.AddContent(27, " of ");
                builder.AddContent(28, ranking.Count);
                builder.AddContent(29, " on Brinobex");
                builder.CloseElement();
                builder.AddMarkupContent(30, "\r\n                ");
                builder.OpenElement(31, "div");
                builder.OpenElement(32, "b");
                builder.AddContent(33, Num(me.Followers));
                builder.CloseElement();
                builder.AddContent(34, " followers ");
                builder.AddContent(35, Change(mine?.Change ?? 0L));
                builder.CloseElement();
                // Requiring myRank above 1 skips both the leader and the unranked case (0), so the
                // index below is never negative. Example: myRank 5 reads ranking[3], the person
                // ranked #4.
                if (myRank > 1)
                {
                    var next = ranking[myRank - 2];
                    builder.OpenElement(36, "small");
                    builder.AddAttribute(37, "class", "muted");
                    builder.AddMarkupContent(38, "Next up: @");
                    builder.AddContent(39, next.Handle);
                    builder.AddContent(40, " with ");
                    builder.AddContent(41, Num(next.Followers));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "ask-modes");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "class", "chip " + (_sort == Sort.Followers ? "on" : ""));
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sort = Sort.Followers));
            builder.AddContent(47, "Most followed");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n            ");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "chip " + (_sort == Sort.Rising ? "on" : ""));
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _sort = Sort.Rising));
            builder.AddContent(52, "Rising today");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n        ");
            builder.AddMarkupContent(54, "<p class=\"muted small-note\">Everyone is chasing influence: posts that land, campaigns and achieved goals win followers, and what people say about someone can raise or sink them.</p>");
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n    ");

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "rank-list");
            foreach (var entry in shown)
            {
                // The number shown is the place in ranking, not the row position. Under Rising, an
                // entry at ranking index 9 listed first still reads #10.
                int place = ranking.IndexOf(entry) + 1;
                // With no current player, this comparison is against null and no row is marked as
                // yours.
                bool isMe = entry.Id == me?.Id;
                builder.OpenElement(58, "a");
                builder.AddAttribute(59, "class", "rank-row " + (isMe ? "me" : ""));
                builder.AddAttribute(60, "href", "/u/" + entry.Handle);
                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "class", "rank-num");
                builder.AddContent(63, "#");
                builder.AddContent(64, place);
                builder.CloseElement();
                builder.AddMarkupContent(65, "\r\n                ");
                builder.OpenComponent<Avatar>(66);
                builder.AddComponentParameter(67, "Seed", entry.AvatarSeed);
                builder.AddComponentParameter(68, "Name", entry.Name);
                builder.AddComponentParameter(69, "Size", 40);
                builder.CloseComponent();
                builder.AddMarkupContent(70, "\r\n                ");
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "rank-who");
                builder.OpenElement(73, "b");
                builder.AddContent(74, entry.Name);
                builder.AddContent(75, isMe ? " (you)" : "");
                builder.AddContent(76, " ");
                builder.AddContent(77, entry.IsMain ? "★" : "");
                // The game-pad icon marks players other than you; your own row shows "(you)"
                // instead.
                builder.AddContent(78, entry.IsPlayer && !isMe ? " 🎮" : "");
                builder.CloseElement();
                builder.AddMarkupContent(79, "\r\n                    ");
                builder.OpenElement(80, "small");
                builder.AddContent(81, "@");
                builder.AddContent(82, entry.Handle);
                builder.CloseElement();
                // Reasons are looked up only for entries whose count moved, and a null reply
                // leaves the line out.
                if (entry.Change != 0L)
                {
                    string why = Game.TrendWhyFor(entry.Id, null);
                    if (why != null)
                    {
                        builder.OpenElement(83, "small");
                        builder.AddAttribute(84, "class", "rank-why");
                        builder.AddContent(85, why);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(86, "\r\n                ");
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "rank-count");
                builder.OpenElement(89, "b");
                builder.AddContent(90, Num(entry.Followers));
                builder.CloseElement();
                builder.AddContent(91, Change(entry.Change));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The button appears only while the capped list hides entries, and its count is the
            // size of the full sorted list.
            if (!_showAll && sorted.Count > shown.Count)
            {
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "pad");
                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "class", "btn");
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAll = true));
                builder.AddContent(97, "Show everyone (");
                builder.AddContent(98, sorted.Count);
                builder.AddContent(99, ")");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "pad");
            builder.OpenElement(102, "p");
            builder.AddAttribute(103, "class", "muted");
            builder.AddContent(104, "What ");
            builder.AddContent(105, G.World.Name);
            builder.AddContent(106, " is talking about right now.");
            builder.CloseElement();
            foreach (string tag in G.World.Trending)
            {
                builder.OpenElement(107, "a");
                builder.AddAttribute(108, "class", "trend");
                // EscapeDataString keeps each tag a single route segment by percent-escaping
                // characters such as spaces or slashes. For example, a space becomes %20.
                builder.AddAttribute(109, "href", "/tag/" + Uri.EscapeDataString(tag));
                builder.OpenElement(110, "small");
                builder.AddContent(111, "Trending in ");
                builder.AddContent(112, G.World.Name);
                builder.CloseElement();
                builder.OpenElement(113, "b");
                builder.AddContent(114, "#");
                builder.AddContent(115, tag);
                builder.CloseElement();
                // This is the same lookup as the people rows with the arguments swapped: no id,
                // only the tag.
                string why = Game.TrendWhyFor(null, tag);
                if (why != null)
                {
                    builder.OpenElement(116, "small");
                    builder.AddAttribute(117, "class", "rank-why");
                    builder.AddContent(118, why);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // This shows under either tab whenever Game.ExplainingTrends is true.
        if (Game.ExplainingTrends)
        {
            builder.AddMarkupContent(119, "<p class=\"pad muted small-note\"><span class=\"dots\"><i></i><i></i><i></i></span> Working out why…</p>");
        }
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Runs once per component instance, so switching tabs or sorts re-renders without asking
        // again.
        Game.EnsureTrendNotesAsync();
    }

    private static RenderFragment Change(long c)
    {
        // A zero change renders an empty fragment. Otherwise the sign picks the arrow and CSS
        // class, and the magnitude goes through Num. Example: -1200 renders a rank-down small
        // holding " ▼ " followed by Num(1200).
        if (c == 0) return b => { } ;
        return b =>
        {
            b.OpenElement(0, "small");
            b.AddAttribute(1, "class", c > 0 ? "rank-up" : "rank-down");
            b.AddContent(2, (c > 0 ? " ▲ " : " ▼ ") + Num(Math.Abs(c)));
            b.CloseElement();
        };
    }
}
