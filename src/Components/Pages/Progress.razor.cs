/*
 * Renders the player's progress page from the inherited G, Me and Game members. It shows a level
 * card with an XP meter, a summary of followers, reputation, slots and stat points, a row per stat
 * with a +1 button, and a log of the current character's resolved scenes. LevelRules.Of(G) decides
 * whether stats and XP follow scenario rules, which hides point spending and changes the
 * explanatory text. With no game it shows NoGame; with no player it either hands off to Eyes for
 * the ride user or shows a spectator notice. Clicking +1 calls Game.SpendStat, and the component
 * then re-renders with the new numbers.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;

namespace Brinobex.Components.Pages;

/// <summary>
/// Reached at /progress; all displayed state comes through members inherited from GameComponent.
/// </summary>
[Route("/progress")]
public class Progress : GameComponent
{
    /// <summary>
    /// Rebuilds the whole page on every render; the integer arguments are Blazor sequence numbers
    /// that the diff uses to match frames, so each one is tied to a source position and repeats
    /// across loop iterations.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The title is emitted before any branch, so it appears even when the page stops early at
        // NoGame.
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(2, "Progress · Brinobex");
        }
        ));
        __builder.CloseComponent();
        // Without a loaded game only the title and NoGame render; the return skips every later use
        // of G.
        if (G == null)
        {
            __builder.OpenComponent<global::Brinobex.Components.Shared.NoGame>(3);
            __builder.CloseComponent();
            return;
        }
        // A viewer with no own character but a ride user sees that user's view through Eyes,
        // opened at section 0; the property pattern binds npcRide only when RideUser is not null.
        if (Me == null && Game.RideUser is { } npcRide)
        {
            __builder.OpenComponent<global::Brinobex.Components.Pages.Eyes>(4);
            __builder.AddComponentParameter(5, "Handle", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(npcRide.Handle));
            __builder.AddComponentParameter(6, "Section", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int?>(0));
            __builder.CloseComponent();
        }
        else if (Me == null)
        {
            // A spectator with no ride user gets a hint on how to watch through someone's eyes.
            __builder.AddMarkupContent(7, "<div class=\"pad\"><p class=\"muted\">You're watching this world, not playing in it. Open someone's profile and choose <b>👁 See through their eyes</b> for their messages and plans.</p></div>");
        }
        else
        {
            var me = Me;
            // levelXp and nextXp bound the current level's XP band, both scaled by the character's
            // XpScale.
            var levelXp = GameService.XpForLevel(me.Level, me.XpScale);
            var nextXp = GameService.XpForLevel(me.Level + 1, me.XpScale);
            // Percent of the band already earned, e.g. levelXp 100, nextXp 300, Xp 200 gives 100 *
            // 100 / 200 = 50; Clamp keeps it within 0 to 100 if Xp lies outside the band, and a
            // band that does not grow shows 100 rather than dividing by zero.
            var progress = nextXp > levelXp
                ? (int)Math.Clamp((me.Xp - levelXp) * 100 / (nextXp - levelXp), 0, 100)
                : 100;
            // The rule is read once and drives stat names, descriptions, whether points can be
            // spent and the note texts.
            var rule = LevelRules.Of(G);
            __builder.AddMarkupContent(8, "<header class=\"page-head\"><h1>Progress</h1></header>\r\n\r\n");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "pad");
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "level-card");
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "level-num");
            __builder.AddContent(15, "Lv ");
            __builder.AddContent(16, me.Level);
            // A chapter label appears only from chapter 2 on.
            if (me.Chapter > 1)
            {
                __builder.OpenElement(17, "small");
                __builder.AddAttribute(18, "class", "chapter");
                __builder.AddContent(19, "Chapter ");
                __builder.AddContent(20, me.Chapter);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\r\n        ");
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "grow");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "meter big");
            __builder.OpenElement(26, "div");
            // The meter fill is an inline width taken from the percentage above.
            __builder.AddAttribute(27, "style", "width:" + (progress) + "%");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\r\n            ");
            __builder.OpenElement(29, "small");
            __builder.AddContent(30, me.Xp);
            __builder.AddMarkupContent(31, " XP · ");
            // XP still needed is measured against the next level's threshold, not against the band
            // start.
            __builder.AddContent(32, nextXp - me.Xp);
            __builder.AddContent(33, " to level ");
            __builder.AddContent(34, me.Level + 1);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n\r\n    ");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "stat-summary");
            __builder.OpenElement(38, "div");
            __builder.OpenElement(39, "b");
            // "N0" prints followers with group separators and no decimals, following the current
            // culture.
            __builder.AddContent(40, me.Followers.ToString("N0"));
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "<small>Followers</small>");
            __builder.CloseElement();
            __builder.AddMarkupContent(42, "\r\n        ");
            __builder.OpenElement(43, "div");
            __builder.OpenElement(44, "b");
            // Zero or positive reputation is styled "pos", negative "neg".
            __builder.AddAttribute(45, "class", me.Reputation >= 0 ? "pos" : "neg");
            __builder.AddContent(46, me.Reputation);
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "<small>Reputation</small>");
            __builder.CloseElement();
            // Recruiting is compared with true because G?.Recruiting is nullable; slot counts and
            // SlotRule appear only in recruiting games.
            if (G?.Recruiting == true)
            {
                __builder.OpenElement(48, "div");
                __builder.OpenElement(49, "b");
                // Used slots come from Game while the total comes from the character.
                __builder.AddContent(50, Game.UsedCharacterSlots);
                __builder.AddContent(51, " / ");
                __builder.AddContent(52, me.CharacterSlots);
                __builder.CloseElement();
                __builder.AddMarkupContent(53, "<small>Character slots</small>");
                __builder.CloseElement();
            }
            // Unspent stat points are shown only when the rule lets players spend points.
            if (!rule.RulesStats)
            {
                __builder.OpenElement(54, "div");
                __builder.OpenElement(55, "b");
                __builder.AddContent(56, me.StatPoints);
                __builder.CloseElement();
                __builder.AddMarkupContent(57, "<small>Stat points</small>");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            if (G?.Recruiting == true)
            {
                __builder.OpenComponent<global::Brinobex.Components.Shared.SlotRule>(58);
                __builder.AddComponentParameter(59, "Slots", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Brinobex.Game.GameService.SlotInfo>(Game.Slots));
                __builder.CloseComponent();
            }
            __builder.AddMarkupContent(60, "<h2>Stats</h2>");
            // When the rule names no source, the notes refer to "the scenario" instead.
            var source = rule.By.Length > 0 ? rule.By : "the scenario";
            var xpNote = rule.RulesXp ? $"XP comes only from {source}'s rules." : "Earn XP from followers, good posts and events.";
            // Three cases: rule-driven stats, a points-per-level note such as "Each level gives 1
            // stat point." or "Each level gives 2 stat points.", or a note that levels give
            // nothing.
            var levelNotes = rule.RulesStats
                ? $"Your stats grow through {source}'s rules, not points you spend."
                : rule.PointsPerLevel != 0 ? $"Each level gives {rule.PointsPerLevel} stat point{(rule.PointsPerLevel == 1 ? "" : "s")}." : "Levels give no stat points.";
            __builder.OpenElement(61, "p");
            __builder.AddAttribute(62, "class", "muted");
            __builder.AddContent(63, xpNote);
            __builder.AddContent(64, " ");
            __builder.AddContent(65, levelNotes);
            if (G?.Recruiting == true)
            {
                __builder.OpenElement(66, "span");
                // The numbers in this slot text are fixed here and not read from game state.
                __builder.AddContent(67, " Levels 3, 5 and 7 each unlock a new main-character slot (at most ");
                __builder.AddContent(68, 3);
                __builder.AddContent(69, " new slots per chapter, ");
                __builder.AddContent(70, 8);
                __builder.AddContent(71, " from levelling in all). Slots are yours to keep.");
                __builder.CloseElement();
            }
            __builder.AddContent(72, "        Completing a milestone starts a new chapter: back to level 1, keeping your stats");
            // Character slots are listed among kept items only in recruiting games.
            __builder.AddContent(73, G?.Recruiting == true ? ", character slots" : "");
            __builder.AddMarkupContent(74, " and followers.\r\n");
            if (me.Chapter > 1)
            {
                __builder.OpenElement(75, "span");
                __builder.AddContent(76, "In chapter ");
                __builder.AddContent(77, me.Chapter);
                __builder.AddContent(78, " each stat point counts for ");
                __builder.OpenElement(79, "b");
                // "P0" scales the efficiency by 100 with no decimals, so 0.75 shows as 75 percent
                // in the current culture's format.
                __builder.AddContent(80, me.StatEfficiency.ToString("P0"));
                __builder.CloseElement();
                __builder.AddContent(81, ".");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(82, "\r\n    ");
            __builder.OpenElement(83, "div");
            __builder.AddAttribute(84, "class", "statlist");
            // One row per StatKind value, in the order Enum.GetValues returns them.
            foreach (var k in Enum.GetValues<StatKind>())
            {
                __builder.OpenElement(85, "div");
                __builder.AddAttribute(86, "class", "stat");
                __builder.OpenElement(87, "div");
                __builder.AddAttribute(88, "class", "stat-name");
                __builder.OpenElement(89, "b");
                __builder.AddContent(90, rule.Name(k));
                __builder.CloseElement();
                __builder.OpenElement(91, "small");
                __builder.AddContent(92, rule.Describe(k));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(93, "\r\n                ");
                __builder.OpenElement(94, "div");
                __builder.AddAttribute(95, "class", "pips");
                // At most 15 pips are drawn; the exact value follows as text, so a stat of 22
                // shows 15 pips and "22".
                for (int i = 0; i < Math.Min(15, me.Stats.Get(k)); i++)
                {
                    __builder.AddMarkupContent(96, "<i></i>");
                }
                __builder.OpenElement(97, "span");
                __builder.AddContent(98, me.Stats.Get(k));
                __builder.CloseElement();
                __builder.CloseElement();
                if (!rule.RulesStats)
                {
                    __builder.OpenElement(99, "button");
                    __builder.AddAttribute(100, "class", "btn small");
                    // The button is disabled with no points left or once the stat reaches 40, and
                    // only then does the title explain the cap.
                    __builder.AddAttribute(101, "disabled", me.StatPoints <= 0 || !(me.Stats.Get(k) < 40));
                    __builder.AddAttribute(102, "title", (me.Stats.Get(k) >= 40 ? $"{rule.Name(k)} is at its maximum (40)" : ""));
                    // Each iteration has its own k, so every button spends its own stat; creating
                    // the callback with this as receiver makes the component re-render after
                    // SpendStat.
                    __builder.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(103, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Game.SpendStat(k)));
                    __builder.AddContent(104, "+1");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(105, "\r\n\r\n    ");
            __builder.AddMarkupContent(106, "<h2>Your past nights</h2>");
            // Only resolved scenes are listed, reversed from the order ScenesOf yields them;
            // ToList keeps the Count check and the loop on one snapshot.
            var myEvents = G.ScenesOf(me.Id).Where(e => e.Resolved).Reverse().ToList();
            if (myEvents.Count == 0)
            {
                // With no resolved scenes this note shows and the loop below runs zero times.
                __builder.AddMarkupContent(107, "<p class=\"muted\">No events yet — they happen at the end of each day.</p>");
            }
            foreach (var d in myEvents)
            {
                __builder.OpenElement(108, "div");
                __builder.AddAttribute(109, "class", "card event-log");
                __builder.OpenElement(110, "div");
                __builder.AddAttribute(111, "class", "row");
                __builder.OpenElement(112, "b");
                __builder.AddContent(113, G.DayLabel(d.Day));
                __builder.AddMarkupContent(114, " · ");
                __builder.AddContent(115, d.Title);
                __builder.CloseElement();
                // The follower change shows only when FollowersFor returns a value; a plus sign is
                // added for zero and gains since losses carry their own minus, e.g. "+5 followers"
                // or "-3 followers".
                if (d.FollowersFor(me.Id) is { } inf)
                {
                    __builder.OpenElement(116, "span");
                    __builder.AddAttribute(117, "class", inf >= 0 ? "pos" : "neg");
                    __builder.AddContent(118, inf >= 0 ? "+" : "");
                    __builder.AddContent(119, inf);
                    __builder.AddContent(120, " followers");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(121, "\r\n            ");
                __builder.OpenElement(122, "p");
                __builder.AddAttribute(123, "class", "muted");
                __builder.AddContent(124, d.Opening);
                __builder.CloseElement();
                {
                    // The block scopes reply to this scene, and the quote is emitted only when the
                    // character answered.
                    var reply = d.ResponseOf(me.Id);
                    if (reply != null)
                    {
                        __builder.OpenElement(125, "blockquote");
                        __builder.AddMarkupContent(126, "“");
                        __builder.AddContent(127, reply);
                        __builder.AddMarkupContent(128, "”");
                        __builder.CloseElement();
                    }
                }
                __builder.OpenElement(129, "p");
                // Every resolved scene ends with its outcome for this character.
                __builder.AddContent(130, d.OutcomeFor(me.Id));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Closes the outer pad container that wraps the whole player view.
            __builder.CloseElement();
        }
    }
}
