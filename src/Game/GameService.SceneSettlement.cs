/*
 * Adds to GameService a private record pairing a settlement's text with an Appeal number and
 * Achieved and Passed flags.
 */
namespace Brinobex.Game
{
    public partial class GameService
    {
        private sealed record Settlement(string Text, int Appeal, bool Achieved, bool Passed);
    }
}
