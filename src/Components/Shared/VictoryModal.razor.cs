/*
 * Renders the game-over popup from the victory record and the goal standings held by Game. Nothing
 * renders while any other popup is still owed to this player. The popup has a headline and a
 * sentence describing how the game was won. It then shows up to five standings rows and two
 * actions. Both actions call Game.AcknowledgeVictory.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

/// <summary>
/// The "someone won" popup: the VV, or the win of the personal goal you picked.
/// </summary>
public class VictoryModal : GameComponent
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Renders nothing unless there is a current player with no pending event and no
        // unannounced milestone, so those popups come first. A victory must also still be
        // unannounced, and G must be non-null. The pattern binds G to g for the lines below.
        if (Me is null || Me.EventPending || Game.UnannouncedMilestone is not null
            || !Game.VictoryUnannounced || G is not { } g)
            return;

        var v = g.Victory;
        // Standings are read once. The loop below takes the first five rows but ranks them by
        // their position in this full list.
        var standings = Game.Standings();
        // The headline reads "You won!" for a winner, otherwise "<WinnerName> won <world name>". A
        // personal-goal win has its own subject. It reads "You" when the viewer is the winner and
        // "You and your side (name)" when the viewer won alongside another winner. Anyone else
        // sees the winner's name.
        var iWon = Game.IsWinner(); __builder.OpenElement(0, "div"); __builder.AddAttribute(1, "class", "modal-backdrop"); __builder.OpenElement(2, "div"); __builder.AddAttribute(3, "class", "modal event milestone-modal won"); __builder.OpenElement(4, "div"); __builder.AddAttribute(5, "class", "modal-kicker"); __builder.AddMarkupContent(6, "Game over · day "); __builder.AddContent(7, v.WonDay); __builder.CloseElement(); __builder.AddMarkupContent(8, "\r\n            "); __builder.OpenElement(9, "h2"); __builder.AddMarkupContent(10, "👑 "); __builder.AddContent(11, iWon ? "You won!" : v.WinnerName + " won " + G.World.Name); __builder.CloseElement();

        // "by winning <goal>." gets a line of its own; the VV's reason reads inside the sentence.
        if (v.WonBy.StartsWith("by winning"))
        { __builder.OpenElement(12, "p"); __builder.AddAttribute(13, "class", "event-desc"); __builder.AddContent(14, iWon ? v.WinnerId == Me.Id ? "You" : "You and your side (" + v.WinnerName + ")" : v.WinnerName); __builder.AddContent(15, " won "); __builder.AddContent(16, v.WonBy.Substring("by winning ".Length)); __builder.AddContent(17, ". "); __builder.AddMarkupContent(18, "<a href=\"/scenario\">See how it played out</a>."); __builder.CloseElement(); }
        else
        { __builder.OpenElement(19, "p"); __builder.AddAttribute(20, "class", "event-desc"); __builder.AddContent(21, v.Describe); __builder.AddContent(22, "."); __builder.AddContent(23, iWon ? " Nobody completed more than you." : " @" + v.WinnerHandle + " got there first."); __builder.CloseElement(); }

        // Who won, then the race they finished: each side's goal progress (characters too).
        __builder.OpenElement(24, "ol"); __builder.AddAttribute(25, "class", "race-rows");
        // A row gets the "me" class for the viewer and "char" when it is not a player. Its rank is
        // IndexOf plus one, so the third row shows 3. The bold number is that side's completed
        // count.
        foreach (var s in standings.Take(5))
        { __builder.OpenElement(26, "li"); __builder.AddAttribute(27, "class", s.Id == Me.Id ? "me" : ""); __builder.OpenElement(28, "span"); __builder.AddAttribute(29, "class", "rank"); __builder.AddContent(30, standings.IndexOf(s) + 1); __builder.CloseElement(); __builder.AddMarkupContent(31, "\r\n                        "); __builder.OpenComponent<Avatar>(32); __builder.AddComponentParameter(33, "Seed", s.AvatarSeed); __builder.AddComponentParameter(34, "Name", s.Name); __builder.AddComponentParameter(35, "Size", 24); __builder.CloseComponent(); __builder.AddMarkupContent(36, "\r\n                        "); __builder.OpenElement(37, "span"); __builder.AddAttribute(38, "class", "who " + (s.IsPlayer ? "" : "char")); __builder.AddContent(39, s.Name); __builder.AddContent(40, s.Id == Me.Id ? " (you)" : ""); __builder.CloseElement(); __builder.AddMarkupContent(41, "\r\n                        "); __builder.OpenElement(42, "b"); __builder.AddAttribute(43, "class", "n"); __builder.AddContent(44, s.Completed); __builder.CloseElement(); __builder.CloseElement(); }
        // After the list closes, the link and the button use the same AcknowledgeVictory handler.
        // The link also navigates to /goals through its href, while "Keep playing" only
        // acknowledges.
        __builder.CloseElement(); __builder.AddMarkupContent(45, "\r\n            ");

        // Then life goes on: keep going, see your goals, or read how it played out.
        __builder.AddMarkupContent(46, "<p class=\"muted\">The world carries on as a sandbox: keep playing as long as you like.</p>\r\n            "); __builder.OpenElement(47, "div"); __builder.AddAttribute(48, "class", "modal-actions"); __builder.OpenElement(49, "a"); __builder.AddAttribute(50, "class", "btn ghost"); __builder.AddAttribute(51, "href", "/goals"); __builder.AddAttribute(52, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(Game.AcknowledgeVictory))); __builder.AddContent(53, "See goals"); __builder.CloseElement(); __builder.AddMarkupContent(54, "\r\n                "); __builder.OpenElement(55, "button"); __builder.AddAttribute(56, "class", "btn primary"); __builder.AddAttribute(57, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Action(Game.AcknowledgeVictory))); __builder.AddContent(58, "Keep playing"); __builder.CloseElement(); __builder.CloseElement(); __builder.CloseElement(); __builder.CloseElement();
    }
}
