namespace Brinobex.Game.Runtime;

/// <summary>
/// Simple runtime settings.
/// </summary>
public class RuntimeSettings
{
    public bool BuiltInAi { get; set; }
    /// <summary>
    /// Defaults to on, while BuiltInAi defaults to off.
    /// </summary>
    public bool BuiltInPictures { get; set; } = true;
    /// <summary>"auto" or a catalog tier id: "ultra", "high", "medium", "low", "cpu".</summary>
    public string Tier { get; set; } = "auto";
    /// <summary>On a picture-less tier, still offer pictures, slowly.
    /// Off by default; Settings has the toggle.</summary>
    public bool SlowPictures { get; set; }
    public bool ReuseExistingModels { get; set; } = true;
    /// <summary>The player has said yes to the one-time model downloads (Settings can revoke).</summary>
    public bool DownloadsApproved { get; set; }
    public CustomModelChoice? CustomModel { get; set; }
    /// <summary>The player's picked context size in tokens.</summary>
    public int ContextTokens { get; set; }
}
