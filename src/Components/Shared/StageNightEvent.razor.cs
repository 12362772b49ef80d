/*
 * Builds a spectator form over the game state G and the Game service. It lists the events already
 * staged, each with a Remove button, then offers a cast picker, text fields, an optional place and
 * a Stage button. The ticked ids and typed text live in fields, so they survive every re-render.
 * Stage passes them to Game.StageNightEvent, which returns null on success or a message to show. A
 * success clears the form and a failure keeps it for correction. Nothing renders for a player who
 * is not spectating, or before G exists.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

// A spectator's tool for making something happen to one or more characters. Picking them and
// writing what happens stages it for the end of the day, or of tomorrow if it is already night.
//
// A stage is never a choice forced on anyone. Every character in the event lives it as their
// end-of-night scene and decides what they do in it. An optional goal is judged for each of them.
public class StageNightEvent : GameComponent
{
    /// <summary>
    /// Holds the ids of the characters ticked in the picker. Because it is a set, ticking the same
    /// character again adds nothing. It is emptied only after a successful Stage.
    /// </summary>
    private readonly HashSet<string> _picked = new();
    /// <summary>
    /// These are bound to the inputs below on each input or change. An empty _place means no place
    /// and is sent on as null.
    /// </summary>
    private string _title = "", _text = "", _goal = "", _place = "";
    /// <summary>
    /// Holds the message from the last failed Stage, shown above the button. Toggle clears it when
    /// the selection changes.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (G is not { } g || !Game.Spectating) return;
        // Characters marked Left are dropped, so they can be neither picked nor counted as cast.
        var cast = g.MainCharacters.Where(u => !u.Left).ToList();
        // Collects the ids in any staged event. Their checkboxes are rendered disabled, so the
        // same character is not offered for a second event.
        var alreadyStaged = g.SpectatorEvents.SelectMany(e => e.PeopleIds).ToHashSet();
        // At night the staging day is already over, so the event goes to the next one: with Night
        // true, the text reads "tomorrow night".
        string when = g.Night ? "tomorrow night" : "tonight";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card stage-event");
        builder.AddMarkupContent(2, "<h3>🎬 Stage a night event</h3>\r\n        ");
        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "muted");
        builder.AddContent(5, "Something that happens to them at the end of ");
        builder.AddContent(6, g.Night ? "tomorrow" : "today");
        builder.AddContent(7, ". They don't choose it: it's their end-of-night scene, and they decide what they do in it.");
        builder.CloseElement();

        if (g.SpectatorEvents.Count > 0)
        {
            builder.OpenElement(8, "h4");
            builder.AddContent(9, "Staged for ");
            builder.AddContent(10, when);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n            ");
            builder.OpenElement(12, "ul");
            builder.AddAttribute(13, "class", "staged-events");
            foreach (var staged in g.SpectatorEvents)
            {
                builder.OpenElement(14, "li");
                // Keying each item by event Id lets Blazor match rows by identity. When one event
                // is removed, the rows after it are not rebuilt in the wrong place.
                builder.SetKey(staged.Id);
                builder.OpenElement(15, "b");
                // An event with no title is labelled by its text, clipped by Prompts.Clip to 80
                // characters.
                builder.AddContent(16, staged.Title.Length > 0 ? staged.Title : Prompts.Clip(staged.Text, 80));
                builder.CloseElement();
                builder.AddMarkupContent(17, "\r\n                        ");
                builder.OpenElement(18, "small");
                builder.AddAttribute(19, "class", "muted");
                builder.AddMarkupContent(20, "· ");
                // Each id is turned into a handle through Prompts.HandleOf, giving a list such as
                // "@ana, @tom".
                builder.AddContent(21, string.Join(", ", staged.PeopleIds.Select(id => "@" + Prompts.HandleOf(g, id))));
                builder.CloseElement();
                builder.AddMarkupContent(22, "\r\n                        ");
                builder.OpenElement(23, "div");
                builder.AddContent(24, staged.Text);
                builder.CloseElement();
                builder.AddMarkupContent(25, "\r\n                        ");
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "class", "btn ghost small");
                // The lambda captures this iteration's staged item, so each button removes only
                // its own event.
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Game.RemoveNightEvent(staged.Id); }));
                builder.AddContent(29, "Remove");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // With no cast left the whole form is hidden, but the staged list above still shows and
        // its events can still be removed.
        if (cast.Count == 0)
        {
            builder.AddMarkupContent(30, "<p class=\"muted\">There's nobody left in the story to stage an event for.</p>");
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "pick-cast");
            foreach (var character in cast)
            {
                string id = character.Id;
                bool taken = alreadyStaged.Contains(id);
                builder.OpenElement(33, "label");
                builder.AddAttribute(34, "class", "check");
                builder.AddAttribute(35, "style", "margin: .35rem 0");
                builder.AddAttribute(36, "title", taken ? "Already in a staged event" : "");
                builder.OpenElement(37, "input");
                builder.AddAttribute(38, "type", "checkbox");
                // Checked state is read from _picked on each render, so ticks persist while the
                // user types elsewhere.
                builder.AddAttribute(39, "checked", _picked.Contains(id));
                builder.AddAttribute(40, "disabled", taken);
                // A checkbox change carries a bool in e.Value, which Toggle uses to add or remove
                // the id.
                builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(id, (bool)e.Value!)));
                builder.CloseElement();
                builder.AddMarkupContent(42, "\r\n                        ");
                builder.OpenElement(43, "span");
                builder.AddContent(44, character.Name);
                builder.AddContent(45, " ");
                builder.OpenElement(46, "small");
                builder.AddAttribute(47, "class", "muted");
                builder.AddContent(48, "@");
                builder.AddContent(49, character.Handle);
                builder.AddContent(50, taken ? " · already staged" : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(51, "\r\n            ");
            builder.OpenElement(52, "label");
            builder.AddContent(53, "Title ");
            builder.AddMarkupContent(54, "<small class=\"muted\">(optional)</small>\r\n                ");
            builder.OpenElement(55, "input");
            builder.AddAttribute(56, "maxlength", "80");
            builder.AddAttribute(57, "placeholder", "e.g. Locked in the bakery");
            builder.AddAttribute(58, "value", BindConverter.FormatValue(_title));
            // The binder updates _title on every keystroke. SetUpdatesAttributeName tells the
            // renderer that this event changes "value", so the field is not reset while typing.
            builder.AddAttribute(59, "oninput", EventCallback.Factory.CreateBinder(this, value => _title = value, _title));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(60, "\r\n            ");
            builder.OpenElement(61, "label");
            builder.AddMarkupContent(62, "What happens\r\n                ");
            builder.OpenElement(63, "textarea");
            builder.AddAttribute(64, "rows", "3");
            builder.AddAttribute(65, "maxlength", "1200");
            builder.AddAttribute(66, "placeholder", "e.g. A power cut traps them in the bakery's cold room until dawn, with one torch and a stranger's diary.");
            builder.AddAttribute(67, "value", BindConverter.FormatValue(_text));
            builder.AddAttribute(68, "oninput", EventCallback.Factory.CreateBinder(this, value => _text = value, _text));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(69, "\r\n            ");
            builder.OpenElement(70, "label");
            builder.AddContent(71, "What it decides ");
            builder.AddMarkupContent(72, "<small class=\"muted\">(optional: judged for each of them; a scenario's success / failure rules for this title follow)</small>\r\n                ");
            builder.OpenElement(73, "input");
            builder.AddAttribute(74, "maxlength", "300");
            builder.AddAttribute(75, "placeholder", "e.g. they get out before dawn");
            builder.AddAttribute(76, "value", BindConverter.FormatValue(_goal));
            builder.AddAttribute(77, "oninput", EventCallback.Factory.CreateBinder(this, value => _goal = value, _goal));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // The place picker appears only when the game state has a Map. Without one, _place
            // stays empty and Stage sends null.
            if (Game.State?.Map is { } map)
            {
                builder.OpenElement(78, "label");
                builder.AddContent(79, "Where ");
                builder.AddMarkupContent(80, "<small class=\"muted\">(optional: anyone else there sees it, and people elsewhere on that map see something going on)</small>\r\n                    ");
                builder.OpenElement(81, "select");
                builder.AddAttribute(82, "value", BindConverter.FormatValue(_place));
                builder.AddAttribute(83, "onchange", EventCallback.Factory.CreateBinder(this, value => _place = value, _place));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(84, "option");
                // This option's value is empty, which Stage turns into null for no place.
                builder.AddAttribute(85, "value");
                builder.AddContent(86, "Nowhere in particular");
                builder.CloseElement();
                // Places are grouped under their area in optgroups, and each option's value is the
                // place Id that Stage sends.
                foreach (var area in map.Maps)
                {
                    builder.OpenElement(87, "optgroup");
                    builder.AddAttribute(88, "label", area.Name);
                    foreach (var place in area.Places)
                    {
                        builder.OpenElement(89, "option");
                        builder.AddAttribute(90, "value", place.Id);
                        builder.AddContent(91, place.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_error != null)
            {
                builder.OpenElement(92, "p");
                builder.AddAttribute(93, "class", "neg");
                builder.AddContent(94, _error);
                builder.CloseElement();
            }

            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "class", "btn primary small");
            // The button is enabled once someone is picked and the text has non-whitespace
            // content. Title, goal and place may stay empty.
            builder.AddAttribute(97, "disabled", _picked.Count == 0 || string.IsNullOrWhiteSpace(_text));
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Stage));
            builder.AddContent(99, "Stage it for ");
            builder.AddContent(100, when);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void Toggle(string id, bool on)
    {
        if (on) _picked.Add(id); else _picked.Remove(id);
        // A change of selection may resolve the last failure, so its message is cleared.
        _error = null;
    }

    private void Stage()
    {
        // Sends a snapshot copy of the picked ids, with an empty place turned into null.
        _error = Game.StageNightEvent(_picked.ToList(), _text, _title, _goal,
            _place.Length > 0 ? _place : null);
        // On failure every field is kept, so the spectator can adjust and try again.
        if (_error != null) return;
        // After a successful stage the picks and all text fields reset, ready for the next event.
        _picked.Clear();
        _title = _text = _goal = _place = "";
    }
}
