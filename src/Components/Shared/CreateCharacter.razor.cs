using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

/// <summary>
/// A brand-new player inside a world, before they have a character in it. They choose who they
/// play — then just confirm it (or fill in a name if they're someone of their own).
/// </summary>
public partial class CreateCharacter : ComponentBase, IDisposable
{
    private string _name = "", _handle = "", _bio = "";
    /// <summary>A first impression of how they look, for the avatar they get.</summary>
    private string _look = "";

    /// <summary>The main character taken over (their story and part in it become the player's); null = someone of their own.</summary>
    private string? _as;
    private string? _error;
    private bool _busy;

    [Inject] private PlayerGame Game { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AvatarService Avatars { get; set; } = default!;

    /// <summary>
    /// Changed can fire off the render thread, so Redraw marshals through InvokeAsync; Dispose
    /// unsubscribes to avoid leaking this component.
    /// </summary>
    protected override void OnInitialized() => Game.Changed += Redraw;

    private void Redraw() => InvokeAsync(StateHasChanged);

    public void Dispose() => Game.Changed -= Redraw;

    private void Confirm()
    {
        _busy = true;
        // FinishJoin returns null on success or an error message to show.
        _error = Game.FinishJoin(_as, _name, _handle, _bio, _look);
        _busy = false;
        if (_error is null)
            Nav.NavigateTo("/feed", forceLoad: true);
        else
            _as = null;
    }
}
