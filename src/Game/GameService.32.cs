namespace Brinobex.Game;

/// <summary>
/// Advances the shared world and answers point-in-time questions about it.
/// </summary>
public partial class GameService
{
    /// <summary>
    /// Everything the ladder calls one candidate: the attempt on the board,
    /// the account it stands for, and the character, if there is one.
    /// </summary>
    private sealed record Side(
        string Id,
        string Handle,
        string Name,
        IProgress Stats,
        long Followers,
        int Reputation,
        Player? P,
        NpcUser? U,
        IOpinions Mind
    );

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
