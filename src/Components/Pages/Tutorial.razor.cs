/*
 * Lets the host enter a display name, handle and bio, start the built-in tutorial world through
 * Game.StartTutorialAsync, and then go to the feed. The three inputs are bound to fields. While
 * the start runs, _busy disables them and the button, and the button's label shows the latest
 * progress text. Failures are caught and shown as an alert above the button, and non-hosts get
 * HostOnly instead.
 */
using Brinobex.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

[Route("/tutorial")]
public class Tutorial : GameComponent
{
    /// <summary>
    /// The bio starts pre-filled, so leaving it untouched still sends a value, while name and
    /// handle start empty.
    /// </summary>
    private string _name = "", _handle = "", _bio = "Just moved to Thistledown.";
    private bool _busy;
    /// <summary>
    /// Null means no alert is shown; Start clears it before each attempt.
    /// </summary>
    private string? _error;
    private string _progress = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Tutorial · Brinobex")));
        builder.CloseComponent();

        if (!IsHost)
        {
            builder.OpenComponent<HostOnly>(3);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "wizard");
        builder.AddMarkupContent(6, "<a class=\"back\" href=\"/\">← Main menu</a>\r\n    ");
        builder.AddMarkupContent(7, "<h1>📘 Tutorial</h1>\r\n    ");
        builder.AddMarkupContent(8, "<p class=\"muted\">\r\n        Learn the game in a ready-made world: Thistledown, a small hill town five days before its Lantern Fair, with its own cast of\r\n        twelve people. You start with only the Home menu; each of the others appears as it's explained, one at a time. When the\r\n        tour is over, every menu is there and you can keep playing in Thistledown as long as you like. It's saved like any other\r\n        world, so you can stop and come back to it.\r\n    </p>\r\n\r\n    ");
        builder.AddMarkupContent(9, "<h3>You</h3>\r\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "two");
        builder.OpenElement(12, "label");
        builder.AddContent(13, "Display name ");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "disabled", _busy);
        builder.AddAttribute(16, "placeholder", "Alex Rivers");
        builder.AddAttribute(17, "value", BindConverter.FormatValue(_name));
        builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _name = value, _name));
        // This value/onchange pair is what @bind produces. The field updates on the input's change
        // event, so the Start button's disabled state follows the name only after the field loses
        // focus or Enter is pressed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n        ");
        builder.OpenElement(20, "label");
        builder.AddContent(21, "Handle ");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "disabled", _busy);
        builder.AddAttribute(24, "placeholder", "alexrivers");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_handle));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _handle = value, _handle));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n    ");

        builder.OpenElement(28, "label");
        builder.AddContent(29, "Bio ");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "disabled", _busy);
        // The browser stops typing at GameService.BioLength characters.
        builder.AddAttribute(32, "maxlength", global::Brinobex.Game.GameService.BioLength);
        builder.AddAttribute(33, "placeholder", "Just moved to Thistledown.");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(_bio));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _bio = value, _bio));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "alert");
            builder.AddContent(38, _error);
            builder.CloseElement();
        }

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "menu-actions left");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "btn primary big");
        // Only a blank name blocks the start; an empty handle or bio is passed through as is.
        builder.AddAttribute(43, "disabled", _busy || string.IsNullOrWhiteSpace(_name));
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
        builder.AddContent(45, _busy ? _progress : "Start the tutorial");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n    ");
        builder.AddMarkupContent(47, "<p class=\"muted small-note\">Making the world needs no AI: the town and its people are already written. Playing it uses your AI as any world does.</p>");
        builder.CloseElement();
    }

    private async Task Start()
    {
        _busy = true;
        _error = null;
        try
        {
            // Progress<T> runs its callback through the context captured here, and InvokeAsync
            // queues the re-render on the component's dispatcher. That way each report shows on
            // the button while the start is still running.
            var progress = new Progress<string>(p =>
            {
                _progress = p;
                _ = InvokeAsync(StateHasChanged);
            });
            await Game.StartTutorialAsync(_name, _handle, _bio, progress, CancellationToken.None);
            // Navigation happens only after the start completes without throwing, and finally
            // still resets _busy afterwards.
            Nav.NavigateTo("/feed");
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by navigation, becomes the alert text with its
            // message appended.
            _error = "The tutorial couldn't start: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
