/*
 * Public summary of a game: name, world, player count, lobby, server, join code.
 */
namespace Brinobex.Game
{
    public record PublicGame(string Name, string World, int Players, bool Lobby, bool Server, string JoinCode);
}
