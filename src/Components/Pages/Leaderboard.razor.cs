/*
 * Renders the leaderboard page in one of three forms. A spectator watching a world gets the
 * engine's standings for every ranked character, NPCs included. A multiplayer world with a current
 * player gets a table limited to human players. Any other state gets a short note saying the board
 * is for multiplayer worlds. Both tables build their rows from GameState lookups by id. They share
 * the title, header and an ascending run of sequence numbers: standings use 5–54, the note 55 and
 * the player ranking 56–135.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

[Route("/leaderboard")]
public class Leaderboard : GameComponent
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Leaderboard · Brinobex")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<header class=\"page-head\"><a class=\"back\" href=\"javascript:history.back()\">←</a><h1>Leaderboard</h1></header>");

        // Spectating is checked first, so a watched world shows standings even when it is not
        // multiplayer.
        if (Game.Spectating && G is { } watched)
        {
            RenderStandings(builder, watched);
            return;
        }

        // Both a multiplayer game and a current player are needed. If either is missing, the
        // fallback message is shown.
        if (G is not { Multiplayer: true } g || Me is not { } me)
        {
            builder.AddMarkupContent(55, "<div class=\"pad\"><p class=\"muted\">The leaderboard is for multiplayer worlds.</p></div>");
            return;
        }

        RenderRanking(builder, g, me);
    }

    private void RenderStandings(RenderTreeBuilder builder, GameState state)
    {
        // The table shows the standings in the order the engine returns them, and each row's #
        // column is its position in that order plus one.
        var standings = Game.Engine.Standings();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "pad");

        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "muted");
        builder.AddContent(9, state.DayLabel(state.Day));
        builder.AddContent(10, " in ");
        builder.AddContent(11, state.World.Name);
        builder.AddContent(12, ". ");
        builder.AddContent(13, state.Victory.Describe);
        builder.CloseElement();

        builder.AddMarkupContent(14, "\r\n        ");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "table-scroll");
        builder.OpenElement(17, "table");
        builder.AddAttribute(18, "class", "leaderboard");
        builder.AddMarkupContent(19, "<thead><tr><th>#</th><th>Who</th><th>Followers</th><th>Level</th><th>Milestones</th><th>Working on</th></tr></thead>\r\n            ");
        builder.OpenElement(20, "tbody");

        foreach (var (standing, index) in standings.Select((s, i) => (s, i)))
        {
            var milestone = state.ActiveMilestoneOf(standing.Id);
            var player = state.PlayerById(standing.Id);
            // An id may belong to a player, an NPC in Users, or neither. Each derived value below
            // falls back in that order.
            state.Users.TryGetValue(standing.Id, out var npc);
            // Player followers win, then the NPC's count, and 0 when the id matches neither.
            long followers = player != null ? player.Followers : npc != null ? npc.FollowerCount : 0L;
            // Circle notes are computed only for NPCs, so player rows show just the handle.
            var circleNote = npc != null ? GameService.CircleNote(state, npc) : null;
            // A Player is used directly as an IProgress. Otherwise the NPC's Progress is used, and
            // null when neither exists.
            IProgress? progress = (IProgress?)player ?? npc?.Progress;

            builder.OpenElement(21, "tr");

            builder.OpenElement(22, "td");
            builder.AddContent(23, index + 1);
            builder.CloseElement();

            builder.AddMarkupContent(24, "\r\n                        ");
            builder.OpenElement(25, "td");
            builder.OpenElement(26, "a");
            builder.AddAttribute(27, "class", "who");
            builder.AddAttribute(28, "href", "/u/" + standing.Handle);
            builder.OpenComponent<Avatar>(29);
            builder.AddComponentParameter(30, "Seed", standing.AvatarSeed);
            builder.AddComponentParameter(31, "Name", standing.Name);
            builder.AddComponentParameter(32, "Size", 34);
            builder.CloseComponent();
            builder.AddMarkupContent(33, "\r\n                            ");
            builder.OpenElement(34, "span");
            builder.OpenElement(35, "b");
            builder.AddContent(36, standing.Name);
            builder.AddContent(37, standing.IsPlayer ? " (player)" : "");
            builder.CloseElement();
            builder.OpenElement(38, "small");
            builder.AddContent(39, "@");
            builder.AddContent(40, standing.Handle);
            builder.AddContent(41, string.IsNullOrEmpty(circleNote) ? "" : " · " + circleNote);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(42, "\r\n                        ");
            builder.OpenElement(43, "td");
            builder.AddContent(44, followers.ToString("N0"));
            builder.CloseElement();

            builder.OpenElement(45, "td");
            builder.AddContent(46, "Lv ");
            // A row with no progress source shows level 1.
            builder.AddContent(47, progress != null ? progress.Level : 1);
            // The chapter is shown only from chapter 2 on. Chapter 3 renders "Lv 4 · Ch 3", for
            // example.
            builder.AddContent(48, progress != null && progress.Chapter > 1 ? $" · Ch {progress.Chapter}" : "");
            builder.CloseElement();

            builder.AddMarkupContent(49, "\r\n                        ");
            builder.OpenElement(50, "td");
            builder.AddContent(51, standing.Completed);
            builder.CloseElement();

            builder.AddMarkupContent(52, "\r\n                        ");
            builder.OpenElement(53, "td");
            // A milestone titled "Expose the mayor" at 40 renders "Expose the mayor (40%)". With
            // no active milestone the cell shows a dash.
            builder.AddContent(54, milestone != null ? $"{milestone.Title} ({milestone.Progress}%)" : "—");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRanking(RenderTreeBuilder builder, GameState g, Player me)
    {
        // The ranking covers everyone, but only players are kept as rows. Rank keeps each player's
        // position in the full list, found with IndexOf.
        var ranking = Game.Ranking();
        // Rows whose id no longer resolves to a player in this game are dropped. The # column is
        // then a player's position among the remaining rows.
        var rows = ranking
            .Where(r => r.IsPlayer)
            .Select(r => (Rank: ranking.IndexOf(r) + 1, Entry: r, Who: g.PlayerById(r.Id)))
            .Where(x => x.Who != null)
            .ToList();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "pad");

        builder.OpenElement(58, "p");
        builder.AddAttribute(59, "class", "muted");
        builder.AddContent(60, g.DayLabel(g.Day));
        builder.AddContent(61, " in ");
        builder.AddContent(62, g.World.Name);
        builder.AddContent(63, ". Everyone, players and main characters, has their own secret goals: see yours on ");
        builder.AddMarkupContent(64, "<a href=\"/goals\">Goals</a>.\r\n        ");
        builder.CloseElement();

        builder.AddMarkupContent(65, "\r\n        ");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "table-scroll");
        builder.OpenElement(68, "table");
        builder.AddAttribute(69, "class", "leaderboard");

        builder.OpenElement(70, "thead");
        builder.OpenElement(71, "tr");
        builder.AddMarkupContent(72, "<th>#</th>");
        builder.AddMarkupContent(73, "<th>Player</th>");
        builder.AddMarkupContent(74, "<th>On Brinobex</th>");
        builder.AddMarkupContent(75, "<th>Followers</th>");
        builder.AddMarkupContent(76, "<th>Level</th>");
        builder.AddMarkupContent(77, "<th>Reputation</th>");
        // This header cell must follow the same NoCircles test as the matching body cell further
        // down, or the columns would shift.
        if (!g.NoCircles)
            builder.AddMarkupContent(78, "<th>Circle</th>");
        builder.AddMarkupContent(79, "<th>Milestones</th>");
        builder.AddMarkupContent(80, "<th>Today</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(81, "\r\n            ");
        builder.OpenElement(82, "tbody");

        // With a ranking of [npc, A, npc, B], A gets # 1 and "#2 of 4", and B gets # 2 and "#4 of
        // 4".
        foreach (var (row, index) in rows.Select((x, i) => (x, i)))
        {
            var u = row.Who!;
            var entry = row.Entry;

            builder.OpenElement(83, "tr");
            // The current player's row gets the "me" class; other rows get an empty class.
            builder.AddAttribute(84, "class", u.Id == me.Id ? "me" : "");

            builder.OpenElement(85, "td");
            builder.AddContent(86, index + 1);
            builder.CloseElement();

            builder.AddMarkupContent(87, "\r\n                        ");
            builder.OpenElement(88, "td");
            builder.OpenElement(89, "a");
            builder.AddAttribute(90, "class", "who");
            builder.AddAttribute(91, "href", "/u/" + u.Handle);
            builder.OpenComponent<Avatar>(92);
            builder.AddComponentParameter(93, "Seed", u.AvatarSeed);
            builder.AddComponentParameter(94, "Name", u.Name);
            builder.AddComponentParameter(95, "Size", 34);
            builder.CloseComponent();
            builder.AddMarkupContent(96, "\r\n                                ");
            builder.OpenElement(97, "span");
            builder.OpenElement(98, "b");
            builder.AddContent(99, u.Name);
            builder.AddContent(100, u.Id == g.HostId ? " (host)" : "");
            builder.CloseElement();
            builder.OpenElement(101, "small");
            builder.AddContent(102, "@");
            builder.AddContent(103, u.Handle);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(104, "\r\n                        ");
            builder.OpenElement(105, "td");
            builder.AddContent(106, "#");
            builder.AddContent(107, row.Rank);
            builder.AddContent(108, " of ");
            builder.AddContent(109, ranking.Count);
            builder.CloseElement();

            builder.AddMarkupContent(110, "\r\n                        ");
            builder.OpenElement(111, "td");
            builder.AddContent(112, u.Followers.ToString("N0"));
            // A zero change shows nothing. A positive change gets a "+" and rank-up, and a
            // negative one keeps its own minus sign from ToString with rank-down. A change of 1200
            // renders "+1,200 today" in an English culture.
            if (entry.Change != 0)
            {
                builder.OpenElement(113, "small");
                builder.AddAttribute(114, "class", entry.Change > 0 ? "rank-up" : "rank-down");
                builder.AddContent(115, entry.Change > 0 ? "+" : "");
                builder.AddContent(116, entry.Change.ToString("N0"));
                builder.AddContent(117, " today");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(118, "\r\n                        ");
            builder.OpenElement(119, "td");
            builder.AddContent(120, "Lv ");
            builder.AddContent(121, u.Level);
            builder.AddContent(122, u.Chapter > 1 ? $" · Ch {u.Chapter}" : "");
            builder.CloseElement();

            builder.AddMarkupContent(123, "\r\n                        ");
            builder.OpenElement(124, "td");
            // Zero counts as positive for styling.
            builder.AddAttribute(125, "class", u.Reputation >= 0 ? "pos" : "neg");
            builder.AddContent(126, u.Reputation);
            builder.CloseElement();

            if (!g.NoCircles)
            {
                builder.OpenElement(127, "td");
                // Counts the circle members CircleOf returns for this player.
                builder.AddContent(128, g.CircleOf(u.Id).Count());
                builder.CloseElement();
            }

            builder.OpenElement(129, "td");
            // Counts only milestones whose status is Completed. Active or other milestones are not
            // counted.
            builder.AddContent(130, g.MilestonesOf(u.Id).Count(m => m.Status == MilestoneStatus.Completed));
            builder.CloseElement();

            builder.AddMarkupContent(131, "\r\n                        ");
            builder.OpenElement(132, "td");
            // Night state takes precedence: a pending event shows "night" or "night over".
            // Otherwise a player marked ready shows "done for the day", and the rest show
            // remaining actions clamped at zero. With 5 actions per day and 7 taken, the cell
            // reads "0 actions left".
            builder.AddContent(133, u.EventPending
                ? (u.NightDone ? "night over" : "night")
                : u.ReadyForNight
                    ? "done for the day"
                    : $"{Math.Max(0, g.ActionsPerDay - u.ActionsToday)} actions left");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(134, "\r\n        ");
        builder.AddMarkupContent(135, "<p class=\"muted small-note\">Completing your own milestone starts a new chapter for you (level back to 1, followers and stats kept). See <a href=\"/trending\">Trending</a> for everyone on Brinobex.</p>");
        builder.CloseElement();
    }
}
