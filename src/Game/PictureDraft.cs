namespace Brinobex.Game;

// The image a person means to attach before they send the post or message:
// an uploaded file, or one to be imagined by the picture model.
public class PictureDraft
{
    // The uploaded image file, or null when imagining.
    public byte[] Jpeg { get; set; }
    /// <summary>
    /// An upload is recognised by bytes being present, not by Paint being empty.
    /// </summary>
    public bool IsUpload => Jpeg != null;
    /// <summary>
    /// A draft with neither bytes nor a description has nothing to attach.
    /// </summary>
    public bool IsEmpty => Jpeg == null && string.IsNullOrWhiteSpace(Paint);
    public string PreviewUrl { get; set; } = "";
    // A note about the image.
    public string Note { get; set; } = "";
    // What it will show, for a picture imagined (an upload has no words for one).
    public string Paint { get; set; } = "";
}
