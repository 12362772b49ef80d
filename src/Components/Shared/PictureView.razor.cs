/*
 * Shows one picture from the current game, as a placeholder while it has no file and otherwise as
 * a thumbnail button that opens a full-size viewer. The viewer's state is local: Open sets _open
 * and _focus, the next render builds the dialog, and OnAfterRenderAsync then focuses it once so
 * that Escape, handled by Key, can close it. Clicking the overlay or its close button calls Close.
 * The caption and alt text come from Title. Nothing is drawn while there is no picture or no game
 * state.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Brinobex.Components.Shared;

public class PictureView : ComponentBase
{
    [Parameter] public Picture? Pic { get; set; }
    [Parameter] public bool Small { get; set; }
    [Inject] PlayerGame Game { get; set; } = null!;

    /// <summary>
    /// Prefers the generated description, passed through Prompts.Clip with a limit of 300
    /// characters, and falls back to the author's note when the description is empty. With no
    /// picture the title is an empty string.
    /// </summary>
    string Title => Pic is null ? "" : (Pic.Description.Length > 0 ? Prompts.Clip(Pic.Description, 300) : Pic.Note);

    bool _open;
    /// <summary>
    /// A one-shot flag, so the viewer is focused once per opening and not again on later renders.
    /// </summary>
    bool _focus;
    /// <summary>
    /// Captured only while the viewer is rendered; it is used only after a render where _open is
    /// true.
    /// </summary>
    ElementReference _viewer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var pic = Pic;
        if (pic is null) return;
        var state = Game.State;
        if (state is null) return;

        // A picture with no file yet shows its clipped description, plus a painting message when
        // the picture needs painting and painting is allowed.
        if (pic.File is null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "pic pending " + (Small ? "small" : ""));
            builder.OpenElement(42, "span");
            builder.AddContent(43, pic.NeedsPainting && Game.CanPaintPictures ? "🎨 Painting a picture…" : "📷 Picture");
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n");
            builder.OpenElement(45, "small");
            builder.AddContent(46, Prompts.Clip(pic.Description, 220));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // The image address comes from the game state's Id together with the picture.
        var url = PictureFiles.Url(state.Id, pic);

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "pic " + (Small ? "small" : ""));
        builder.AddAttribute(3, "title", Title);
        builder.AddAttribute(4, "aria-label", "Open the picture");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        // Stopping propagation keeps the click from reaching handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.OpenElement(7, "img");
        builder.AddAttribute(8, "src", url);
        builder.AddAttribute(9, "alt", Title);
        builder.AddAttribute(10, "loading", "lazy");
        builder.CloseElement();
        builder.CloseElement();

        // The hint goes only to the author of an uploaded picture whose description was tried and
        // came back empty. It tells them whether characters will go by their note or by their
        // words alone.
        if (pic.Uploaded && pic.DescribeTried && pic.Description.Length == 0 && pic.AuthorId == Game.PlayerId)
        {
            builder.OpenElement(11, "small");
            builder.AddAttribute(12, "class", "pic-hint");
            builder.AddContent(13, "The AI couldn't see this picture, so characters go by ");
            builder.AddContent(14, pic.Note.Length > 0 ? "your note" : "your words alone (add a note next time)");
            builder.AddContent(15, ".");
            builder.CloseElement();
        }

        // The viewer is rendered after the thumbnail, and only while open.
        if (!_open) return;

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "pic-viewer");
        builder.AddAttribute(18, "role", "dialog");
        builder.AddAttribute(19, "aria-modal", "true");
        builder.AddAttribute(20, "aria-label", "Picture");
        // A tabindex of -1 lets the div be focused from code without joining the tab order, which
        // FocusAsync needs.
        builder.AddAttribute(21, "tabindex", "-1");
        // A click anywhere on the overlay, including on the image, closes the viewer.
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddEventStopPropagationAttribute(23, "onclick", true);
        builder.AddAttribute(24, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
        builder.AddElementReferenceCapture(25, element => _viewer = element);
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "pic-viewer-close");
        builder.AddAttribute(29, "aria-label", "Close");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddEventStopPropagationAttribute(31, "onclick", true);
        builder.AddMarkupContent(32, "✕");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n");
        builder.OpenElement(34, "img");
        builder.AddAttribute(35, "src", url);
        builder.AddAttribute(36, "alt", Title);
        builder.CloseElement();
        if (Title.Length > 0)
        {
            builder.OpenElement(37, "p");
            builder.AddAttribute(38, "class", "pic-viewer-caption");
            builder.AddContent(39, Title);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    void Open()
    {
        _open = true;
        _focus = true;
    }

    void Close() => _open = false;

    void Key(KeyboardEventArgs e)
    {
        // Both "Escape" and the older "Esc" key name close the viewer.
        if (e.Key is "Escape" or "Esc") _open = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus the viewer so Escape works without the player clicking in first.
        if (!_focus || !_open) return;
        _focus = false;
        // Focus failures are ignored, so the viewer stays open and can still be closed by
        // clicking.
        try { await _viewer.FocusAsync(); } catch (JSException) { } catch (InvalidOperationException) { }
    }
}
