using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Linq;
using Brinobex.Game;

namespace Brinobex.Components.Shared;

/// <summary>
/// Background music over every page, but invisible itself. It only decides
/// WHICH music and tells the page (a client script drives the player);
/// MusicSettings moves the slider and switches it off or on.
/// </summary>
public partial class MusicPlayer : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>The world's theme.</summary>
    [Parameter] public string? Theme { get; set; }
    /// <summary>The world's pack, its OWN music when it has any.</summary>
    [Parameter] public Game.Packs.PackProgress? Pack { get; set; }
    /// <summary>The title screen: the pack's title music.</summary>
    [Parameter] public bool Title { get; set; }
    /// <summary>The scene a page asks for: "" to stay put, a set id
    /// ("hype", "cool", ...) or a pack track key.</summary>
    [Parameter] public string? SceneMusic { get; set; }
    /// <summary>
    /// Last theme key the script accepted; stays null until a call succeeds, so a failed call is
    /// retried on the next render.
    /// </summary>
    private string? _sent;
    private string _sentScene = "";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var p = Pack;
        // Pack music is used only when the pack is marked "custom", lists tracks, its files can be
        // served on this renderer and its folder exists; otherwise the world's theme decides.
        var tracks = p is { Music: "custom" } && p.MusicTracks is { Count: > 0 }
            && Game.AppPlatform.ServesPackFiles(RendererInfo.Name)
            && Game.Packs.PackStore.Dir(p.Id) != null
                ? (Title ? new List<Game.Packs.PackTrack>
                   { Game.Packs.PackStore.TitleTrack(p.TitleMusic,
                        p.MusicTracks.Concat(p.ReservedTracks).ToList()) }
                   : p.MusicTracks)
                : null;
        var custom = tracks?.Select(t => new
            { src = "pack-music/" + p!.Id + "/" + Path.GetFileName(t.File), title = t.Title }).ToList();
        // The key changes with screen and pack, so moving from the title to play with one pack
        // still sends a new theme.
        var key = custom != null ? (Title ? "title:" : "pack:") + p!.Id : MusicThemes.For(Theme);
        if (key != _sent)
        {
            try {
                await JS.InvokeVoidAsync("chirp.music.setTheme", key, custom);
                _sent = key;
            } catch { /* script not loaded yet: the next render retries */ }
        }
        // The scene is sent apart from the theme; an empty key clears it once, then stays quiet
        // until a page asks again.
        var (sceneKey, sceneCustom) = SceneTrack();
        if (sceneKey == _sentScene)
            return;
        try {
            await JS.InvokeVoidAsync("chirp.music.setScene", sceneKey, sceneCustom);
            _sentScene = sceneKey;
        } catch { }
    }

    private (string, object?) SceneTrack()
    {
        var s = (SceneMusic ?? "").Trim();
        if (s.Length == 0)
            return ("", null);
        // A set id never holds a dot, so anything dotted is looked up as a pack track instead.
        if (!s.Contains('.') && MusicThemes.Sets.Any(x => x.Key == s))
            return (s, null);
        var p = Pack;
        if (p != null && Game.AppPlatform.ServesPackFiles(RendererInfo.Name)
                && Game.Packs.PackStore.Dir(p.Id) != null
                && p.Track(s) is { } t)
            return ("scene:" + p.Id + "/" + Path.GetFileName(t.File),
                new[] { new { src = "pack-music/" + p.Id + "/" + Path.GetFileName(t.File), title = t.Title } });
        return ("", null);
    }
}
