namespace Brinobex.Game;

/// <summary>
/// Settings for painting pictures through a ComfyUI server (images.json), also read by the
/// built-in painter for size and prompts.
/// </summary>
public class ImageSettings
{
    public bool Enabled { get; set; }
    /// <summary>The ComfyUI server's address.</summary>
    public string BaseUrl { get; set; } = "http://127.0.0.1:8188";
    public string Checkpoint { get; set; } = "";
    public AvatarScope Scope { get; set; } = AvatarScope.Everyone;
    /// <summary>1 to 100.</summary>
    public int Steps { get; set; } = 20;
    /// <summary>1 to 20.</summary>
    public double Cfg { get; set; } = 7;
    /// <summary>The picture's width and height in pixels, 256 to 1536.</summary>
    public int Size { get; set; } = 512;
    public string Sampler { get; set; } = "euler";
    public string Scheduler { get; set; } = "normal";
    /// <summary>Added to every picture's prompt.</summary>
    public string StylePrompt { get; set; } = "";
    public string NegativePrompt { get; set; } = "blurry, deformed, text, watermark, signature";
    /// <summary>A workflow in ComfyUI's API format with {{prompt}} {{negative}} {{seed}} {{width}}
    /// {{height}} placeholders; empty = the built-in workflow.</summary>
    public string CustomWorkflow { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 180;

    /// <summary>ComfyUI paints with the built-in workflow, and no checkpoint is chosen for it.</summary>
    public bool MissingCheckpoint(bool builtInPainter) =>
        Enabled && !builtInPainter && string.IsNullOrWhiteSpace(CustomWorkflow) && string.IsNullOrWhiteSpace(Checkpoint);
}
