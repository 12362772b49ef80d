namespace Brinobex.Game.Runtime;

/// <summary>The chat model a player chose instead of the tier's: a file from a Hugging Face repo,
/// or a .gguf already on this computer (LocalPath).</summary>
public class CustomModelChoice
{
    public string Label { get; set; } = "";
    public string Repo { get; set; } = "";
    public string Revision { get; set; } = "";
    public string RepoPath { get; set; } = "";
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";
    public string LocalPath { get; set; } = "";

    public bool IsLocal => LocalPath.Length > 0;

    public string FileName => IsLocal ? Path.GetFileName(LocalPath) : Path.GetFileName(RepoPath);

    /// <summary>The file as the engine's downloads know it.</summary>
    public Download ToDownload() => new(Label, IsLocal ? "" : $"https://huggingface.co/{Repo}/resolve/{Revision}/{RepoPath}",
        FileName, Bytes, Sha256, IsLocal ? LocalPath : null);
}
