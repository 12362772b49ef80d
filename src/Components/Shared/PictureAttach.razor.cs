/*
 * Shows a picture picker for a draft that the parent owns through the Draft and DraftChanged pair,
 * and renders nothing while pictures are off. With no draft it offers a camera label wrapping a
 * hidden file input, plus a paint button when painting is allowed. With an upload draft it shows
 * the preview and a note box; any other draft gets a box for describing a picture to paint.
 * OnFile, StartPaint and Clear never assign Draft themselves: they only raise DraftChanged, so the
 * view changes once the parent passes the new value back. Typing in the note or description writes
 * straight into the shared draft object.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

public class PictureAttach : ComponentBase
{
    /// <summary>
    /// Null means no picture is attached. IsUpload selects the photo layout, and every other draft
    /// gets the painting layout.
    /// </summary>
    [Parameter] public PictureDraft? Draft { get; set; }
    [Parameter] public EventCallback<PictureDraft?> DraftChanged { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Inject] PlayerGame Game { get; set; } = null!;

    /// <summary>
    /// Holds the message from the last failed upload. OnFile clears it at the start of each
    /// attempt, and it is drawn only in the no-draft layout.
    /// </summary>
    string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Game.PicturesOn) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pic-attach");

        var draft = Draft;
        if (draft is null)
        {
            // The file input sits inside the label and is hidden, so clicking the camera icon
            // opens the browser's file picker.
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "btn ghost small");
            builder.AddAttribute(4, "title", $"Attach a photo (it's shrunk to {PictureFiles.MaxSide}px first)");
            builder.AddMarkupContent(5, "\n📷");
            builder.OpenComponent<InputFile>(6);
            builder.AddComponentParameter(7, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFile));
            builder.AddComponentParameter(8, "accept", "image/*");
            builder.AddComponentParameter(9, "disabled", Disabled);
            builder.AddComponentParameter(10, "hidden", true);
            builder.CloseComponent();
            builder.CloseElement();

            // The paint button appears only when the game allows painting; the camera option
            // depends only on PicturesOn.
            if (Game.CanPaintPictures)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "type", "button");
                builder.AddAttribute(13, "class", "btn ghost small");
                builder.AddAttribute(14, "title", "Describe a picture and it's painted for you");
                builder.AddAttribute(15, "disabled", Disabled);
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPaint));
                builder.AddMarkupContent(17, "🎨");
                builder.CloseElement();
            }

            if (_error is not null)
            {
                builder.OpenElement(18, "small");
                builder.AddAttribute(19, "class", "neg");
                builder.AddContent(20, _error);
                builder.CloseElement();
            }
        }
        else if (draft.IsUpload)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "pic-draft");
            builder.OpenElement(23, "img");
            builder.AddAttribute(24, "src", draft.PreviewUrl);
            builder.AddAttribute(25, "alt", "Your picture");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n");
            builder.OpenElement(27, "input");
            builder.AddAttribute(28, "maxlength", "200");
            builder.AddAttribute(29, "placeholder", "What's in it? (optional: helps if the AI can't see pictures)");
            builder.AddAttribute(30, "value", BindConverter.FormatValue(draft.Note));
            // The binder writes into the parent's draft object directly and does not raise
            // DraftChanged, so edits reach the parent only through that shared object.
            builder.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, value => draft.Note = value, draft.Note));
            // This marks the value attribute as updated by the binding, so the renderer keeps the
            // field's text in step with what the player typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n");
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "class", "btn ghost small");
            builder.AddAttribute(36, "title", "Remove the picture");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddMarkupContent(38, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "pic-draft");
            builder.AddMarkupContent(41, "<span>🎨</span>\n");
            builder.OpenElement(42, "input");
            builder.AddAttribute(43, "maxlength", "300");
            builder.AddAttribute(44, "placeholder", "Describe the picture to paint (e.g. my cat asleep on a pile of exam papers)");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(draft.Paint));
            // Like the note box, this writes the painting description into the shared draft
            // without raising DraftChanged.
            builder.AddAttribute(46, "oninput", EventCallback.Factory.CreateBinder(this, value => draft.Paint = value, draft.Paint));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n");
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "btn ghost small");
            builder.AddAttribute(51, "title", "No picture");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddMarkupContent(53, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    async Task OnFile(InputFileChangeEventArgs e)
    {
        // Clearing first means a later successful pick doesn't leave an earlier error on screen.
        _error = null;
        try
        {
            // The browser rescales to JPEG within 1280 by 1280 before upload, keeping the aspect
            // ratio, so PictureFiles.MaxUploadBytes applies to the shrunk file.
            var browserFile = await e.File.RequestImageFileAsync("image/jpeg", PictureFiles.MaxSide, PictureFiles.MaxSide);
            using var ms = new MemoryStream();
            // The size limit applies to the already shrunk file; a larger stream throws
            // IOException, which the catch below reports as too big.
            await browserFile.OpenReadStream(PictureFiles.MaxUploadBytes).CopyToAsync(ms);
            var bytes = ms.ToArray();
            // If PictureFiles.Kind does not recognise the bytes, the upload stops before any draft
            // is sent to the parent.
            if (PictureFiles.Kind(bytes) is null) { _error = "That doesn't look like a picture."; return; }
            // The preview is a data URL built from the same bytes, so it can be shown without
            // another request.
            await DraftChanged.InvokeAsync(new PictureDraft
            {
                Jpeg = bytes,
                PreviewUrl = "data:image/jpeg;base64," + Convert.ToBase64String(bytes),
            });
        }
        catch (Exception ex)
        {
            // IOException comes from the size limit on the read stream; any other failure gets the
            // generic message.
            _error = ex is IOException ? "That picture is too big." : "Couldn't read that picture.";
        }
    }

    /// <summary>
    /// Both handlers only raise DraftChanged: StartPaint sends a new empty draft and Clear sends
    /// null, and the parent must pass the value back before the layout changes.
    /// </summary>
    Task StartPaint() => DraftChanged.InvokeAsync(new PictureDraft());
    Task Clear() => DraftChanged.InvokeAsync(null);
}
