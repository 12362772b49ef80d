namespace Brinobex.Game;

/// <summary>
/// Advances the shared world and answers point-in-time questions about it.
/// </summary>
public partial class GameService
{
    /// <summary>One row of the board, resolved for display.</summary>
    public record Standing(
        string Id,
        string Name,
        string Handle,
        string AvatarSeed,
        bool IsPlayer,
        int Completed
    );
}
