/*
 * Draws the lobby chat log from G and a form that posts a line through Game.LobbySay. Log lines
 * with an empty PlayerId render as system notes. Other lines show the speaker's current name, or
 * the name stored on the line, and lines whose PlayerId matches Me are marked "mine". The text box
 * updates _text on every keystroke, Send stays disabled while it is blank, and submitting sends
 * the text and clears the box.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

/// <summary>
/// The lobby's chat box (see <see cref="GameState.LobbyChat"/>): a scrolling log and a
/// text-box-and-Send row that says the typed line as the human player.
/// </summary>
public class LobbyChat : GameComponent
{
    /// <summary>
    /// Bound with oninput rather than onchange, so Send's disabled state follows each keystroke.
    /// </summary>
    private string _text = "";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "card lobby-chat");
        __builder.AddMarkupContent(2, "<h3>💬 Lobby chat</h3>\r\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "lobby-log");
        __builder.OpenElement(5, "div");
        // With no G the log renders empty. The "nobody has said anything" hint appears only for an
        // existing game with zero lines.
        if (G is { } g)
        {
            if (g.LobbyChat.Count == 0)
                __builder.AddMarkupContent(6, "<small class=\"muted\">Nobody has said anything yet. Who's everyone playing?</small>");
            foreach (var line in g.LobbyChat)
            {
                // An empty PlayerId marks a system line, which gets no speaker name.
                if (line.PlayerId.Length == 0)
                {
                    __builder.OpenElement(7, "div");
                    __builder.AddAttribute(8, "class", "lobby-line system");
                    __builder.AddMarkupContent(9, "· ");
                    __builder.AddContent(10, line.Text);
                    __builder.CloseElement();
                }
                else
                {
                    var speaker = g.PlayerById(line.PlayerId);
                    __builder.OpenElement(11, "div");
                    // When Me is null no line matches, so nothing is marked as "mine".
                    __builder.AddAttribute(12, "class", "lobby-line " + (line.PlayerId == Me?.Id ? "mine" : ""));
                    __builder.OpenElement(13, "b");
                    __builder.AddContent(14, speaker?.Name ?? line.Name);
                    __builder.CloseElement();
                    __builder.AddContent(15, " ");
                    __builder.AddContent(16, line.Text);
                    __builder.CloseElement();
                }
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\r\n    ");
        __builder.OpenElement(18, "form");
        __builder.AddAttribute(19, "class", "lobby-say");
        __builder.AddAttribute(20, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Say));
        __builder.OpenElement(21, "input");
        // Enforced by the browser only; Say does not check the length.
        __builder.AddAttribute(22, "maxlength", "400");
        __builder.AddAttribute(23, "placeholder", "Say something…");
        __builder.AddAttribute(24, "aria-label", "Message to the lobby");
        __builder.AddAttribute(25, "value", BindConverter.FormatValue(_text, culture: null));
        __builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, value => _text = value, _text, culture: null));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\r\n        ");
        __builder.OpenElement(28, "button");
        __builder.AddAttribute(29, "class", "btn primary");
        __builder.AddAttribute(30, "type", "submit");
        __builder.AddAttribute(31, "disabled", string.IsNullOrWhiteSpace(_text));
        __builder.AddContent(32, "Send");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private void Say()
    {
        // Repeats the blank check so that whitespace-only text never reaches LobbySay, whatever
        // triggers the submit.
        if (string.IsNullOrWhiteSpace(_text)) return;
        Game.LobbySay(_text);
        // Clearing the bound field empties the text box on the next render and disables Send
        // again.
        _text = "";
    }
}
