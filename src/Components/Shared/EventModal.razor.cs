/*
 * Shows the current user's pending night or planned event as a modal and picks one of several
 * states to draw. If there is no active scene yet, it shows a wait for other players, a progress
 * note, or a skip/retry prompt after failed generation. If the scene has no written role yet, it
 * shows a placeholder. A resolved scene gets its outcome and a continue button. Otherwise the user
 * picks a scripted choice or types a free-text response. All game data comes from Me, G and Game,
 * and every button forwards to a Game action. The only local state is the draft text in _response.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;
namespace Brinobex.Components.Shared;

/// <summary>The overnight event (or a scheduled one) for this user.</summary>
public class EventModal : GameComponent
{
    /// <summary>
    /// Draft of the free-text answer, bound both ways to the textarea. While it is empty or
    /// whitespace the Respond button is disabled, and Respond clears it after handing it to the
    /// game.
    /// </summary>
    string _response = "";

    /// <summary>
    /// Each branch below uses its own fixed sequence numbers so the renderer can diff the tree
    /// across re-renders. New markup needs fresh numbers at its position; existing numbers should
    /// not be shifted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Renders nothing unless the user exists with EventPending set and G is non-null. Both
        // values are bound here so the branches below can use them without null checks.
        if (Me is { EventPending: true } me && G is { } g)
        {
            // An event is pending but no scene exists yet. The three cases below are a finished
            // multiplayer night, generation still running, or generation that produced nothing.
            if (Game.ActiveScene is not { } s)
            {
                // Today's writing couldn't be produced; offer a clean way out.
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "modal-backdrop");
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "modal event");
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "modal-kicker");
                __builder.AddMarkupContent(6, "Night · ");
                // Uses g.Day because there is no scene to supply its own day; the scene branch at
                // the kicker below uses s.Day instead.
                __builder.AddContent(7, g.DayLabel(g.Day));
                __builder.CloseElement();
                // Only in multiplayer, once this player's night is done, does the modal wait for
                // others. A solo player who is done falls through to the Busy or failure branches.
                if(me.NightDone && g.Multiplayer)
                {
                    // This player's part of the night is done; the rest are still playing theirs.
                    var waitingForSoFar = Game.WaitingFor();
                    __builder.AddMarkupContent(8, "<h2>Your night is over</h2>\r\n                    ");
                    __builder.OpenElement(9, "p");
                    __builder.AddAttribute(10, "class", "muted");
                    __builder.AddMarkupContent(11, "<span class=\"dots\"><i></i><i></i><i></i></span>\r\n                        Waiting for ");
                    // An empty WaitingFor list gives "Waiting for the night to finish …". Two
                    // players with handles a and b give "Waiting for @a, @b …".
                    __builder.AddContent(12, waitingForSoFar.Count == 0
                            ? "the night to finish"
                            : string.Join(", ", waitingForSoFar.Select(p => "@" + p.Handle)));
                    __builder.AddMarkupContent(13, " …");
                    __builder.CloseElement();
                    // Only the host sees this button, and only while someone is still listed as
                    // outstanding.
                    if (IsHost && waitingForSoFar.Count > 0)
                    {
                        // The host can give up on stragglers and start tomorrow without them.
                        __builder.OpenElement(14, "div");
                        __builder.AddAttribute(15, "class", "modal-actions");
                        __builder.OpenElement(16, "button");
                        __builder.AddAttribute(17, "class", "btn ghost");
                        // Passing this component as the receiver makes it re-render after
                        // ForceNight finishes, so the modal picks up the new state.
                        __builder.AddAttribute(18, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                  Game.ForceNight
                        ));
                        __builder.AddAttribute(19, "title", "Players who haven't answered let the moment pass");
                        __builder.AddMarkupContent(20, "⏩ Don't wait: start the next day");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                else if(Game.Busy)
                {
                    // Busy here means the night's scenes are still being generated, so no buttons
                    // are offered, only a progress note.
                    __builder.OpenElement(21, "h2");
                    __builder.AddContent(22, "Night falls on ");
                    __builder.AddContent(23, g.World.Name);
                    __builder.AddMarkupContent(24, "…");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(25, "\r\n                    ");
                    __builder.AddMarkupContent(26, "<p class=\"muted\"><span class=\"dots\"><i></i><i></i><i></i></span> Everyone's evening is taking shape.</p>");
                }
                else
                {
                    // Not waiting on players and not busy, yet no scene exists, so generation
                    // failed. The user can drop the event or ask for another attempt.
                    __builder.AddMarkupContent(27, "<h2>The night was strangely quiet</h2>\r\n                    ");
                    __builder.AddMarkupContent(28, "<p class=\"muted\">Tonight's events couldn't be written (is the language model running?).</p>\r\n                    ");
                    __builder.OpenElement(29, "div");
                    __builder.AddAttribute(30, "class", "modal-actions");
                    __builder.OpenElement(31, "button");
                    __builder.AddAttribute(32, "class", "btn");
                    __builder.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                               Game.SkipEvent
                    ));
                    __builder.AddContent(34, "Skip");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(35, "\r\n                        ");
                    __builder.OpenElement(36, "button");
                    __builder.AddAttribute(37, "class", "btn primary");
                    __builder.AddAttribute(38, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                        Game.RetryEventGeneration
                    ));
                    __builder.AddContent(39, "Try again");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Closes the inner modal div and then the backdrop, matching the two opened at the
                // top of this branch.
                __builder.CloseElement();
                __builder.CloseElement();
                // Returning here keeps the scene branches below from running with no scene.
                return;
            }
            // This user's submitted answer for the scene, or null if they have not answered yet. A
            // non-null value switches the open-scene view to a waiting state further down.
            var intent = s.Intents.GetValueOrDefault(me.Id);
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", "modal-backdrop");
            __builder.OpenElement(42, "div");
            // Planned scenes get an extra "planned" class; others end with a trailing space and no
            // extra class.
            __builder.AddAttribute(43, "class", "modal event " + ((
                           s.Planned
            ) ? "planned" : ""));
            __builder.OpenElement(44, "div");
            __builder.AddAttribute(45, "class", "modal-kicker");
            // For example, an extended unresolved scene the user organised, in round 2 of 3, reads
            // "Your plans · round 2 of 3".
            __builder.AddContent(46, Kicker(s, me));
            __builder.AddMarkupContent(47, " · ");
            __builder.AddContent(48, g.DayLabel(s.Day));
            __builder.CloseElement();
            // The topic line appears only for planned events, above whichever state follows.
            if(s.Planned)
            {
                __builder.OpenElement(49, "div");
                __builder.AddAttribute(50, "class", "plan-topic");
                __builder.AddMarkupContent(51, "📅 ");
                __builder.AddContent(52, s.Topic);
                __builder.CloseElement();
            }
            // The scene exists but its text is not written yet. Busy shows progress; otherwise the
            // user gets the same skip and retry pair as a failed night.
            if(!s.HasScene)
            {
                // Their role hasn't been written yet (the planner is still deciding).
                __builder.OpenElement(53, "h2");
                __builder.AddContent(54, s.Planned ? "The plans are under way…" : "Something is about to happen…");
                __builder.CloseElement();
                if(Game.Busy)
                {
                    __builder.AddMarkupContent(55, "<p class=\"muted\"><span class=\"dots\"><i></i><i></i><i></i></span> Setting the scene.</p>");
                }
                else
                {
                    __builder.OpenElement(56, "div");
                    __builder.AddAttribute(57, "class", "modal-actions");
                    __builder.OpenElement(58, "button");
                    __builder.AddAttribute(59, "class", "btn");
                    __builder.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                               Game.SkipEvent
                    ));
                    __builder.AddContent(61, "Skip");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(62, "\r\n                            ");
                    __builder.OpenElement(63, "button");
                    __builder.AddAttribute(64, "class", "btn primary");
                    __builder.AddAttribute(65, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                        Game.RetryEventGeneration
                    ));
                    __builder.AddContent(66, "Try again");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            else if(s.Resolved)
            {
                // This user's own outcome. It can be null, in which case the shared s.Outcome is
                // shown instead and the stats block is skipped.
                var mine = s.Outcomes.GetValueOrDefault(me.Id);
                // The chain of scripted picks this user made. It is empty for free-text scenes,
                // which sends rendering to the intent-and-rolls view below.
                var choicesMade = Path(s, me);
                __builder.AddMarkupContent(67, "<div class=\"modal-kicker\">Outcome</div>\r\n                    ");
                __builder.OpenElement(68, "h2");
                __builder.AddContent(69, s.Title);
                __builder.CloseElement();
                __builder.AddMarkupContent(70, "\r\n                    ");
                // Rounds gets the scene and the user's id and renders the scene's round history
                // for that user.
                __builder.OpenComponent<Rounds>(71);
                __builder.AddComponentParameter(72, "Scene", (global::Brinobex.Game.DayEvent)(
s
                ));
                __builder.AddComponentParameter(73, "Me", (global::System.String)(
me.Id
                ));
                __builder.CloseComponent();
                // Scripted scenes replay every picked beat with its roll and result; free-text
                // scenes show the typed intent and the rolls instead.
                if(choicesMade.Count > 0)
                {
                    // The whole plot: each beat they picked and the thing that followed.
                    foreach (var c in choicesMade)
                    {
                        __builder.OpenElement(74, "blockquote");
                        __builder.AddMarkupContent(75, "“");
                        __builder.AddContent(76, c.Text);
                        __builder.AddMarkupContent(77, "”");
                        __builder.CloseElement();
                        // Rolls are stored per user and then per choice id. The null-conditional
                        // yields null when the user has no rolls at all or none for this beat, and
                        // then no dice line appears.
                        var roll = s.PickRolls.GetValueOrDefault(me.Id)?.GetValueOrDefault(c.Id);
                        if(roll is not null)
                        {
                            __builder.OpenElement(78, "p");
                            __builder.AddAttribute(79, "class", "muted small-note");
                            __builder.AddMarkupContent(80, "🎲 ");
                            __builder.AddContent(81, RollLine(g, roll));
                            __builder.CloseElement();
                        }
                        __builder.OpenElement(82, "p");
                        __builder.AddAttribute(83, "class", "event-desc");
                        __builder.AddContent(84, c.Outcome);
                        __builder.CloseElement();
                    }
                }
                else
                {
                    // In a resolved free-text scene the user's own words are echoed before the
                    // rolls that judged them.
                    if(intent is not null)
                    {
                        __builder.OpenElement(85, "blockquote");
                        __builder.AddMarkupContent(86, "“");
                        __builder.AddContent(87, intent);
                        __builder.AddMarkupContent(88, "”");
                        __builder.CloseElement();
                    }
                    // Every roll that decided this, mid-scene ones included.
                    var myRolls = s.Past.Select(r => r.Rolls.GetValueOrDefault(me.Id))
                        .Append(s.Rolls.GetValueOrDefault(me.Id))
                        .OfType<SceneRoll>().ToList();
                    // Each past round may hold a roll for this user, and the current round's roll
                    // is appended last, so rolls read oldest first. OfType drops the null entries
                    // for rounds where the user did not roll.
                    if(myRolls.Count > 0)
                    {
                        foreach (var r in myRolls)
                        {
                            __builder.OpenElement(89, "p");
                            __builder.AddAttribute(90, "class", "muted small-note");
                            __builder.AddMarkupContent(91, "🎲 ");
                            __builder.AddContent(92, RollLine(g, r));
                            __builder.CloseElement();
                        }
                    }
                    __builder.OpenElement(93, "p");
                    __builder.AddAttribute(94, "class", "event-desc");
                    // Falls back to the shared outcome when this user has no personal outcome.
                    __builder.AddContent(95, mine?.Text ?? s.Outcome);
                    __builder.CloseElement();
                }
                // The stats strip appears only when there is a personal outcome with a non-zero
                // follower change or at least one relationship note.
                if(mine is not null && (mine.FollowerChange != 0 || mine.RelationshipNotes.Count > 0))
                {
                    __builder.OpenElement(96, "div");
                    __builder.AddAttribute(97, "class", "outcome-stats");
                    __builder.OpenElement(98, "span");
                    // Zero and gains get "pos" and an explicit plus; losses already carry their
                    // minus sign. So 3 shows "+3 followers", -2 shows "-2 followers", and 0 shows
                    // "+0 followers", which is only drawn when notes exist.
                    __builder.AddAttribute(99, "class", (
                          mine.FollowerChange >= 0 ? "pos" : "neg"
                    ));
                    __builder.AddContent(100, 
                  mine.FollowerChange >= 0 ? "+" : ""
                    );
                    __builder.AddContent(101, 
                  mine.FollowerChange
                    );
                    __builder.AddContent(102, " followers");
                    __builder.CloseElement();
                    foreach (var n in mine.RelationshipNotes)
                    {
                        __builder.OpenElement(103, "span");
                        __builder.AddContent(104, n);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // The shared story panel needs more than one participant and a non-empty overall
                // outcome.
                if(s.ParticipantIds.Count > 1 && !string.IsNullOrEmpty(s.Outcome))
                {
                    // The overall story, for anyone curious what the others were doing.
                    if(mine?.Text != s.Outcome)
                    {
                        __builder.OpenElement(105, "details");
                        __builder.AddAttribute(106, "class", "scene-all");
                        __builder.AddMarkupContent(107, "<summary>What happened for everyone</summary>");
                        __builder.OpenElement(108, "p");
                        __builder.AddAttribute(109, "class", "muted");
                        __builder.AddContent(110, s.Outcome);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                __builder.OpenElement(111, "div");
                __builder.AddAttribute(112, "class", "modal-actions");
                __builder.OpenElement(113, "button");
                __builder.AddAttribute(114, "class", "btn primary");
                // Both labels call AcknowledgeScene; only the wording changes with whether another
                // unseen scene involving this user remains.
                __builder.AddAttribute(115, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                           Game.AcknowledgeScene
                ));
                __builder.AddContent(116, MoreAfter(s, me) ? "Continue →" : "Done");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                // An open scene the user is still playing.
                __builder.OpenElement(117, "h2");
                __builder.AddContent(118, s.Title);
                __builder.CloseElement();
                // Others who were pulled in, so the scene never names them cold.
                var involved = s.ParticipantIds.Where(id => id != me.Id)
                    .Concat(s.InvolvedUserIds).Distinct().ToList();
                // The chips list other participants plus any users the scene pulled in, with
                // duplicates removed. The filter on this user's id applies only to ParticipantIds,
                // not to InvolvedUserIds.
                if(involved.Count > 0)
                {
                    __builder.OpenElement(119, "div");
                    __builder.AddAttribute(120, "class", "involved");
                    foreach (var id in involved)
                    {
                        // A player match wins and is labelled "(player)"; otherwise the id is
                        // looked up in g.Users. An id found in neither gets an empty name and is
                        // skipped by the next line.
                        var (name, seed) = g.PlayerById(id) is { } np ? (np.Name + " (player)", np.AvatarSeed)
                            : g.Users.TryGetValue(id, out var nu) ? (nu.Name, nu.AvatarSeed) : ("", "");
                        if (name.Length == 0) continue;
                        __builder.OpenElement(121, "span");
                        __builder.AddAttribute(122, "class", "chip");
                        // Keys each chip by id so the diff matches chips to people when the list
                        // changes. Ids are unique because of the Distinct call above.
                        __builder.SetKey(id);
                        __builder.OpenComponent<Avatar>(123);
                        __builder.AddComponentParameter(124, "Seed", (global::System.String)(
seed
                        ));
                        __builder.AddComponentParameter(125, "Size", (global::System.Int32)(
22
                        ));
                        __builder.AddComponentParameter(126, "Name", (global::System.String)(
name
                        ));
                        __builder.CloseComponent();
                        __builder.AddContent(127, " ");
                        __builder.AddContent(128, name);
                        // The tick marks participants who have already submitted an answer. Users
                        // who were only pulled in never get one.
                        __builder.AddContent(129, s.ParticipantIds.Contains(id) && s.Intents.ContainsKey(id) ? " ✓" : "");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.OpenComponent<Rounds>(130);
                __builder.AddComponentParameter(131, "Scene", (global::Brinobex.Game.DayEvent)(
 s 
                ));
                __builder.AddComponentParameter(132, "Me", (global::System.String)(
me.Id
                ));
                __builder.CloseComponent();
                __builder.AddMarkupContent(133, "\r\n                    ");
                __builder.OpenElement(134, "p");
                __builder.AddAttribute(135, "class", "event-desc");
                __builder.AddContent(136, s.Description);
                __builder.CloseElement();
                // Other participants who have not answered yet. It drives the waiting text and the
                // host's button below.
                var waitingFor = s.ParticipantIds.Where(id => id != me.Id
                    && !s.Intents.ContainsKey(id)).ToList();
                // Choices are fetched only for scripted scenes; free-text scenes get an empty list
                // so later code can treat both alike.
                var choices = s.Scripted ? Game.MyChoices() : new List<SceneChoice>();
                // What's been played so far, beat by beat.
                foreach (var c in Path(s, me))
                {
                    __builder.OpenElement(137, "blockquote");
                    __builder.AddMarkupContent(138, "“");
                    __builder.AddContent(139, c.Text);
                    __builder.AddMarkupContent(140, "”");
                    __builder.CloseElement();
                    // Same two-level user-then-choice roll lookup as in the resolved view.
                    var roll = s.PickRolls.GetValueOrDefault(me.Id)?.GetValueOrDefault(c.Id);
                    if(roll is not null)
                    {
                        __builder.OpenElement(141, "p");
                        __builder.AddAttribute(142, "class", "muted small-note");
                        __builder.AddMarkupContent(143, "🎲 ");
                        __builder.AddContent(144, RollLine(g, roll));
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(145, "p");
                    __builder.AddAttribute(146, "class", "event-desc");
                    __builder.AddContent(147, c.Outcome);
                    __builder.CloseElement();
                }

                // Once the user has answered, the open scene only shows who it is waiting on.
                if (intent is not null)
                {
                    // Scripted answers are not echoed as a quote, since the picked beats already
                    // appear in the path above.
                    if (!s.Scripted)
                    {
                        __builder.OpenElement(148, "blockquote");
                        __builder.AddMarkupContent(149, "“");
                        __builder.AddContent(150, intent);
                        __builder.AddMarkupContent(151, "”");
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(152, "p");
                    __builder.AddAttribute(153, "class", "muted");
                    __builder.AddMarkupContent(154, "<span class=\"dots\"><i></i><i></i><i></i></span>\r\n                            ");
                    // With two outstanding ids whose handles are a and b this reads "Waiting for
                    // @a, @b to decide…". With nobody outstanding it reads "Fate is deciding…".
                    __builder.AddContent(155, waitingFor.Count > 0
                                ? "Waiting for " + string.Join(", ",
                                    waitingFor.Select(id => "@" + Prompts.HandleOf(g, id))) + " to decide…"
                                : "Fate is deciding…");
                    __builder.CloseElement();
                    // The host's button appears only if at least one outstanding id is a player
                    // according to G.IsPlayer. Non-player participants alone never enable it.
                    if(IsHost && waitingFor.Any(id => G.IsPlayer(id)))
                    {
                        // The host can give up on the stragglers and let the scene go on.
                        __builder.OpenElement(156, "div");
                        __builder.AddAttribute(157, "class", "modal-actions");
                        __builder.OpenElement(158, "button");
                        __builder.AddAttribute(159, "class", "btn ghost");
                        __builder.AddAttribute(160, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                      Game.DontWaitInScene
                        ));
                        __builder.AddAttribute(161, "title", "Players who haven't answered let this moment pass");
                        __builder.AddMarkupContent(162, "⏩ Don't wait for them");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                else if (s.Scripted)
                {
                    // While a scripted scene is resolving, the choices are hidden behind a
                    // progress note.
                    if (s.Resolving)
                    {
                        __builder.AddMarkupContent(163, "<p class=\"muted\"><span class=\"dots\"><i></i><i></i><i></i></span> Fate is deciding…</p>");
                    }
                    else
                    {
                        // With no choices open, a note is shown. The empty choice container and
                        // the Walk away button are still rendered, so the user can still leave.
                        if (choices.Count == 0)
                        {
                            __builder.AddMarkupContent(164, "<p class=\"muted\">Nothing here is open to you now.</p>");
                        }
                        __builder.OpenElement(165, "div");
                        __builder.AddAttribute(166, "class", "scene-choices");
                        foreach (var choice in choices)
                        {
                            // A null chance means no odds label is drawn on that button.
                            var chance = Game.MyChoiceChance(choice);
                            __builder.OpenElement(167, "button");
                            __builder.AddAttribute(168, "class", "btn scene-choice");
                            // Each foreach iteration has its own choice variable in C#, so every
                            // button's lambda sends its own choice id.
                            __builder.AddAttribute(169, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                               () => Game.ChooseInScene(choice.Id)
                            ));
                            // Keying by choice id keeps each button tied to its choice when the
                            // list changes between renders.
                            __builder.SetKey(choice.Id);
                            __builder.AddContent(170, choice.Text);
                            if (chance is (var label, var pct))
                            {
                                __builder.OpenElement(171, "small");
                                __builder.AddAttribute(172, "class", "chance");
                                __builder.AddMarkupContent(173, "🎲 ");
                                __builder.AddContent(174, label);
                                __builder.AddContent(175, " ");
                                // P0 formats the fraction as a whole percentage, so 0.65 shows as
                                // 65% under an English culture.
                                __builder.AddContent(176, pct.ToString("P0"));
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.AddMarkupContent(177, "\r\n                            ");
                        __builder.OpenElement(178, "div");
                        __builder.AddAttribute(179, "class", "modal-actions");
                        __builder.OpenElement(180, "button");
                        __builder.AddAttribute(181, "class", "btn ghost");
                        __builder.AddAttribute(182, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                   Game.SkipScene
                        ));
                        __builder.AddAttribute(183, "title", "Let this moment pass (no gain, no loss)");
                        __builder.AddContent(184, "Walk away");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                else if (s.Resolving)
                {
                    // A free-text scene mid-resolution shows only a progress line.
                    __builder.AddMarkupContent(185, "<p class=\"muted\"><span class=\"dots\"><i></i><i></i><i></i></span> What happens next…</p>");
                }
                else
                {
                    // A classic scene: leaving is a real option and fate reads the attempt.
                    var chances = Game.MyNightChances(s);
                    // The odds panel is omitted entirely when MyNightChances returns null.
                    if (chances is not null)
                    {
                        __builder.OpenElement(186, "p");
                        __builder.AddAttribute(187, "class", "muted small-note");
                        __builder.AddMarkupContent(188, "🎲 Whatever you attempt is rolled for, on whichever stat it turns on. Your chances here:\r\n");
                        // Each entry pairs a stat name with its success probability, shown as a
                        // percentage.
                        foreach (var (name, p) in chances)
                        {
                            __builder.OpenElement(189, "span");
                            __builder.AddAttribute(190, "class", "chance");
                            __builder.OpenElement(191, "b");
                            __builder.AddContent(192, name);
                            __builder.CloseElement();
                            __builder.AddContent(193, " ");
                            __builder.AddContent(194, p.ToString("P0"));
                            __builder.CloseElement();
                        }
                        // MyGrit is the margin by which a missed roll can still be absorbed. It
                        // matches the shrugged-off wording in RollLine and is shown only when
                        // positive.
                        int shrug = Game.MyGrit();
                        if (shrug > 0)
                        {
                            __builder.OpenElement(195, "span");
                            __builder.AddAttribute(196, "class", "chance");
                            __builder.AddContent(197, "a miss by up to ");
                            __builder.AddContent(198, shrug);
                            __builder.AddContent(199, " is shrugged off");
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    // The text box is capped at 500 characters in the browser.
                    __builder.OpenElement(200, "textarea");
                    __builder.AddAttribute(201, "rows", "3");
                    __builder.AddAttribute(202, "placeholder", "Describe what you say or do…");
                    __builder.AddAttribute(203, "maxlength", "500");
                    __builder.AddAttribute(204, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(
                      _response
                    ));
                    // Updating _response on every input event lets the Respond button's disabled
                    // state follow the text as it is typed, not only on blur.
                    __builder.AddAttribute(205, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _response = __value, _response));
                    // Tells the renderer that the input event writes the value attribute, so the
                    // browser's current text is not overwritten by a stale value during diffing.
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(206, "\r\n                        ");
                    __builder.OpenElement(207, "div");
                    __builder.AddAttribute(208, "class", "modal-actions");
                    __builder.OpenElement(209, "button");
                    __builder.AddAttribute(210, "class", "btn ghost");
                    __builder.AddAttribute(211, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                   Game.SkipScene
                    ));
                    __builder.AddAttribute(212, "title", "Let this moment pass (no gain, no loss)");
                    __builder.AddContent(213, "Walk away");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(214, "\r\n                            ");
                    __builder.OpenElement(215, "button");
                    __builder.AddAttribute(216, "class", "btn primary");
                    // Blank or whitespace-only drafts keep Respond disabled, so RespondToEvent is
                    // only reached through this button with some real text.
                    __builder.AddAttribute(217, "disabled", string.IsNullOrWhiteSpace(
                        _response
                    ));
                    // Respond sends the draft and then clears it.
                    __builder.AddAttribute(218, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                           Respond
                    ));
                    __builder.AddContent(219, "Respond");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Builds a one-line dice report for a roll. With a bonus of 3 on a die of 12 against 14 it
    /// reads "&lt;stat&gt;: rolled 12 + 3 = 15 against 14." followed by the verdict. A bonus of
    /// zero or less drops the arithmetic and reads "rolled 12 against 14".
    /// </summary>
    static string RollLine(GameState g, SceneRoll r)
    {
        var rules = LevelRules.Of(g);
        // Bonus and total both come from the stat the roll actually used, r.Used.
        string flat = r.BonusIn(r.Used) > 0 ? $" + {r.BonusIn(r.Used)} = {r.TotalIn(r.Used)}" : "";
        // The verdict is checked in a fixed order: a die of 20 or more, then 1 or less, then
        // Success, then ShruggedOff, then a plain miss. The two natural results depend only on the
        // die, so Success is not consulted for them.
        return $"{rules.Name(r.Used)}: rolled {r.Die}{flat} against {r.Dc}. " +
               (r.Die >= 20 ? "A natural 20: it came off."
               : r.Die <= 1 ? "A natural 1: it didn't come off."
               : r.Success ? "It came off."
               : r.ShruggedOff ? $"It didn't come off, but you missed by {r.MissedBy} and shrugged it off ({rules.Name(StatKind.Resilience)}): it doesn't count against your night."
               : "It didn't come off.");
    }

    /// <summary>
    /// Hands the typed answer to the game and then empties the draft. The order matters because
    /// clearing first would send an empty string.
    /// </summary>
    void Respond()
    {
        Game.RespondToEvent(_response);
        _response = "";
    }

    /// <summary>
    /// The ordered beats this user has picked in a scripted scene, resolved by SceneChoice.Path
    /// from the scene's choices and the user's picks. A user with no picks gets an empty
    /// collection, and free-text scenes always return an empty list.
    /// </summary>
    static List<SceneChoice> Path(DayEvent s, Player me)
        => s.Scripted
            ? SceneChoice.Path(s.Choices, s.Picks.GetValueOrDefault(me.Id) ?? new())
            : new List<SceneChoice>();

    /// <summary>
    /// Adds the round counter only while an extended scene is unresolved. Resolved scenes show just
    /// the base text.
    /// </summary>
    string Kicker(DayEvent s, Player me)
        => KickerText(s, me) + (s.Extended && !s.Resolved ? $" · round {s.Round} of {s.Rounds}" : "");

    /// <summary>
    /// Names whose plans these are. Unplanned scenes are "End of day". Otherwise it tries this
    /// user, then another player by handle, then a user by name, and finally falls back to
    /// "Tonight's plans".
    /// </summary>
    string KickerText(DayEvent s, Player me)
    {
        if (!s.Planned) return "End of day";
        // A planned scene with no organiser is treated as the current user's own plans.
        if (s.OrganizerId == me.Id || s.OrganizerId is null) return "Your plans";
        // G may be null here, which skips the player lookup and moves on to the user lookup.
        var organizer = G?.PlayerById(s.OrganizerId);
        if (organizer is not null) return "@" + organizer.Handle + "'s plans";
        var user = Game.GetUser(s.OrganizerId);
        return user is null ? "Tonight's plans" : user.Name + "'s plans";
    }

    /// <summary>
    /// True when another scene, excluding this one by reference, includes this user and has not
    /// been seen by them yet. It returns false when G is null.
    /// </summary>
    bool MoreAfter(DayEvent s, Player me)
        => G is { } g && g.Scenes.Any(x => !ReferenceEquals(x, s)
            && x.ParticipantIds.Contains(me.Id) && !x.SeenBy.Contains(me.Id));
}
