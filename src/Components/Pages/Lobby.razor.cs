using Brinobex.Game;
using Microsoft.AspNetCore.Components;

namespace Brinobex.Components.Pages;

public partial class Lobby
{
    [Inject] AvatarService Avatars { get; set; } = null!;

    /// <summary>
    /// Fields hold the own-character form; they are bound with onchange, so they update when an
    /// input loses focus.
    /// </summary>
    string _name = "", _handle = "", _bio = "", _look = "";
    string? _as;    // handle of the offered character picked to play; null plays someone of one's own
    string? _error;

    // Claims the picked character (or the one filled in); a refusal drops the pick.
    void Confirm()
    {
        // LobbyChoose returns null on success or a message to show; on failure the pick is cleared
        // so the player falls back to the own-character form.
        _error = Game.LobbyChoose(_as, _name, _handle, _bio, _look);
        if (_error is not null) _as = null;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Once the game has left the lobby, a player who has joined goes on to the feed.
        if (G is { Lobby: false } && Me is not null) Nav.NavigateTo("/feed");
    }
}
