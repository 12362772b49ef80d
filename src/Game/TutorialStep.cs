namespace Brinobex.Game;

/// <summary>
/// A step of the guided walk through the app: what it shows, where it points,
/// what it reveals, and optional checks for when it is done and whether it
/// applies.
/// </summary>
public sealed record TutorialStep(
    string Id, string Icon, string Title, string Text, string Href, string[] Reveals,
    string Task = "",
    Func<GameState, Player, bool>? Done = null, Func<GameState, bool>? Applies = null);
