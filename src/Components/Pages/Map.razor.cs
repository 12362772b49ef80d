using Microsoft.AspNetCore.Components;
using Brinobex.Game;

namespace Brinobex.Components.Pages;

/// <summary>
/// The village map: where you are, where everyone else is, and what you can
/// do.
/// </summary>
[Route("/map")]
public partial class Map : GameComponent
{
    private string? _error;

    /// <summary>
    /// GoTo's result is shown as the error, so a successful move clears any earlier message.
    /// </summary>
    private void Go(string placeId) => _error = Game.GoTo(placeId);
}
