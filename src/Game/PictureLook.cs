namespace Brinobex.Game;

/// <summary>A description of a picture, and whether to try again.</summary>
public record PictureLook(string Description, bool TryAgain);
