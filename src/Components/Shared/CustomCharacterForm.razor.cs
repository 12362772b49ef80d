/*
 * Renders a form with name, description and appearance fields and a create button, and passes the
 * created character to the parent. Each field is written back to its backing string by a change
 * binder, so a value lands in the field only once the browser raises change. Clicking the button
 * runs Create, which sends the three strings to the game's candidate creation and hands the result
 * to OnCreated. While that call runs, _busy disables every input and the button, and any exception
 * message shows as an alert.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

/// <summary>Let the player describe a living character of their own.</summary>
public class CustomCharacterForm : GameComponent
{
    /// <summary>
    /// Invoked with the new candidate only after the fields have been cleared; the parent decides
    /// what happens next.
    /// </summary>
    [Parameter] public EventCallback<CharacterCandidate> OnCreated { get; set; }
    string _name = "", _desc = "", _look = "";
    string? _error; bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "custom-char");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "placeholder", "Name");
        builder.AddAttribute(4, "disabled", _busy);
        builder.AddAttribute(5, "value", BindConverter.FormatValue(_name));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, v => _name = v, _name));
        // Marks the onchange handler as the one that updates "value", so the renderer keeps the
        // element's typed text in step with the bound field.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");

        builder.OpenElement(8, "textarea");
        builder.AddAttribute(9, "rows", "2");
        builder.AddAttribute(10, "placeholder", "Who are they? e.g. 'my estranged older sister, a ruthless lawyer with a soft spot for strays'");
        builder.AddAttribute(11, "disabled", _busy);
        builder.AddAttribute(12, "value", BindConverter.FormatValue(_desc));
        builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, v => _desc = v, _desc));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n    ");

        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "placeholder", "What do they look like? (optional, used for their profile picture)");
        builder.AddAttribute(17, "disabled", _busy);
        // The browser caps the appearance text at 300 characters; Create itself sends whatever the
        // field holds.
        builder.AddAttribute(18, "maxlength", "300");
        builder.AddAttribute(19, "value", BindConverter.FormatValue(_look));
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, v => _look = v, _look));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "alert");
            builder.AddContent(23, _error);
            builder.CloseElement();
        }

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn");
        // A name made only of spaces keeps the button disabled, so Create is never reached without
        // some name.
        builder.AddAttribute(26, "disabled", _busy || string.IsNullOrWhiteSpace(_name));
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
        if (_busy)
        {
            // The branch pieces keep their own fixed sequence numbers so the diff can match each
            // one between renders.
            builder.AddMarkupContent(28, "<span class=\"dots\"><i></i><i></i><i></i></span> ");
            builder.AddMarkupContent(29, "<span>Creating…</span>");
        }
        else
        {
            builder.AddMarkupContent(30, "<span>Create character</span>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    async Task Create()
    {
        // Clearing the error here makes an earlier failure disappear as soon as a new attempt
        // starts.
        _busy = true; _error = null;
        try
        {
            var cand = await Game.CreateCustomCandidateAsync(_name, _desc, default, _look);
            // Fields are reset before OnCreated runs, so a throwing callback still leaves the form
            // empty, with its message in the alert.
            _name = ""; _desc = ""; _look = "";
            await OnCreated.InvokeAsync(cand);
        }
        catch (Exception e) { _error = e.Message; }
        finally { _busy = false; }
    }
}
