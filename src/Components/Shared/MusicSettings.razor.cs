/*
 * Renders the music settings panel: an on/off checkbox, a volume slider, a grid of music choices
 * and a "now playing" line. The client script `chirp.music` holds the real state, so each handler
 * sends its change through JS interop and then reads the state back with Refresh, instead of
 * trusting its own fields. The first render pulls that state once and resets a saved pick that no
 * longer matches any choice. OnParametersSet builds the list of pack choices before each render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq;
using Brinobex.Game;

namespace Brinobex.Components.Shared;

public class MusicSettings : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Shape of the object returned by `chirp.music.state`; Volume is a 0–1 fraction, which Refresh
    /// scales to the percent held in _volume.
    /// </summary>
    private sealed record MusicState(bool Enabled, double Volume, string? Title, string? Pick);
    /// <summary>
    /// These defaults stay on screen until the first Refresh succeeds, and they stay for good when
    /// the script call fails, as in a static render.
    /// </summary>
    private bool _on = true;
    private string? _title;
    /// <summary>
    /// A null pick means "match the world"; otherwise it holds a set key from MusicThemes.Sets or
    /// "pack:" followed by a pack id.
    /// </summary>
    private string? _pick;
    private int _volume = 40;
    /// <summary>Let this game's own pack music be picked. False on the main
    /// menu page, so the homepage always plays Brinobex's own.</summary>
    [Parameter] public bool OfferPacks { get; set; }
    private List<Game.Packs.SettingPack> _packs = new();
    /// <summary>
    /// Offers only packs whose Music is "custom" and that have at least one track; when OfferPacks
    /// is false or the platform doesn't serve pack files, the list is empty and no pack buttons
    /// render.
    /// </summary>
    protected override void OnParametersSet() =>
        _packs = OfferPacks && Game.AppPlatform.ServesPackFiles(RendererInfo.Name)
            ? Game.Packs.PackStore.All().Where(p => p.Music == "custom" && Game.Packs.PackStore.Music(p.Id).Count > 0).ToList()
            : new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h2 id=\"music\">Music</h2>\r\n");

        // On / off
        builder.OpenElement(1, "label");
        builder.AddAttribute(2, "class", "check");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "checked", _on);
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Toggle));
        builder.CloseElement();
        builder.AddContent(7, " Play background music");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n");

        // Volume slider
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "music-volume");
        builder.AddMarkupContent(11, "Music volume\r\n    ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "row");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "type", "range");
        builder.AddAttribute(16, "min", "0");
        builder.AddAttribute(17, "max", "100");
        builder.AddAttribute(18, "step", "1");
        builder.AddAttribute(19, "value", (object)_volume);
        builder.AddAttribute(20, "disabled", !_on);
        // Uses oninput rather than onchange, so Volume runs on every step of a drag and not only
        // on release.
        builder.AddAttribute(21, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Volume));
        builder.CloseElement();
        builder.AddContent(22, " ");
        builder.OpenElement(23, "b");
        builder.AddContent(24, _volume);
        builder.AddContent(25, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n");

        // The choices: the world's own, every set, then the packs
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "theme-grid look-grid music-grid");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "theme " + (_pick == null ? "on" : ""));
        // Passing null clears the pick, and the script then follows the world's music again.
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(null)));
        builder.AddMarkupContent(32, "<span class=\"ticon\">🌍</span>Match the world\r\n    ");
        builder.CloseElement();
        foreach (var (setKey, setName, setIcon) in MusicThemes.Sets)
        {
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "theme " + (_pick == setKey ? "on" : ""));
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(setKey)));
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "ticon");
            builder.AddContent(38, setIcon);
            builder.CloseElement();
            builder.AddContent(39, setName);
            builder.CloseElement();
        }
        foreach (var pack in _packs)
        {
            // The "pack:" prefix is five characters, which Pick relies on when it slices the id
            // out with key[5..].
            var key = "pack:" + pack.Id;
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "class", "theme " + (_pick == key ? "on" : ""));
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(key)));
            builder.AddAttribute(43, "title", "This setting pack's own music");
            builder.AddMarkupContent(44, "<span class=\"ticon\">📦</span>");
            builder.AddContent(45, pack.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n");

        // What is playing now
        builder.OpenElement(47, "p");
        builder.AddAttribute(48, "class", "muted small-note");
        // The line only appears when music is on and the script has reported a title.
        if (_on && !string.IsNullOrEmpty(_title))
        {
            builder.OpenElement(49, "span");
            builder.AddContent(50, "Now playing: ");
            builder.OpenElement(51, "b");
            builder.AddContent(52, _title);
            builder.CloseElement();
            builder.AddContent(53, " ");
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "class", "btn small");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Skip));
            builder.AddContent(57, "Next track");
            builder.CloseElement();
            builder.AddContent(58, ". ");
            builder.CloseElement();
        }
        builder.AddContent(59, _pick == null
            ? "Each world's theme (or setting pack) has its own music; the main menu plays Brinobex's own."
            : "This music plays everywhere, whatever the world's theme.");
        builder.AddMarkupContent(60, "\r\n    Saved on this device only.\r\n");
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // State is pulled only on the first render; after that, each handler refreshes it itself
        // after sending a change.
        if (!firstRender)
            return;
        await Refresh();
        // A pick whose game is gone falls back to the world's own.
        if (_pick != null && !MusicThemes.Sets.Any(s => s.Key == _pick)
            && (OfferPacks ? !_packs.Any(x => "pack:" + x.Id == _pick) : !_pick.StartsWith("pack:")))
            await Pick(null);
        // Changes made in OnAfterRenderAsync don't trigger a render on their own, so this call is
        // needed to show the values that were read.
        StateHasChanged();
    }

    private async Task Refresh()
    {
        try
        {
            var st = await JS.InvokeAsync<MusicState>("chirp.music.state");
            _on = st.Enabled;
            // For example, a script volume of 0.4 becomes 40 here.
            _volume = (int)Math.Round(st.Volume * 100);
            _title = st.Title;
            _pick = st.Pick;
        }
        catch { /* rendered statically: leave the defaults */ }
    }

    private async Task Pick(string? key)
    {
        _pick = key;
        List<object>? custom = null;
        if (key != null && key.StartsWith("pack:"))
        {
            // When the pack can't be loaded, an empty track list is sent rather than null, so the
            // script still receives a list for a pack pick.
            var p = Game.Packs.PackStore.Load(key[5..]);
            custom = (p != null ? Game.Packs.PackStore.MusicOf(p).World : new List<Game.Packs.PackTrack>())
                .Select(t => (object)new
                {
                    src = "pack-music/" + key[5..] + "/" + System.IO.Path.GetFileName(t.File),
                    title = t.Title,
                }).ToList();
        }
        try { await JS.InvokeVoidAsync("chirp.music.setPick", key, custom); }
        catch { }
        // Read the new track once it has started.
        await Task.Delay(300);
        await Refresh();
    }

    private async Task Skip()
    {
        try { await JS.InvokeVoidAsync("chirp.music.skip"); } catch { }
        // Skip waits longer than the other handlers before reading the title back.
        await Task.Delay(900);
        await Refresh();
    }

    private async Task Toggle(ChangeEventArgs e)
    {
        // Any value that is not a true boolean turns music off.
        _on = e.Value is bool b && b;
        try { await JS.InvokeVoidAsync("chirp.music.setEnabled", _on); } catch { }
        await Task.Delay(300);
        await Refresh();
    }

    private async Task Volume(ChangeEventArgs e)
    {
        // Non-numeric input is ignored. A value such as 150 is clamped to 100, and the volume is
        // sent as a fraction (40 goes out as 0.4). Unlike the other handlers, this one doesn't
        // refresh from the script afterwards.
        if (!int.TryParse(e.Value?.ToString(), out var v)) return;
        _volume = Math.Clamp(v, 0, 100);
        try { await JS.InvokeVoidAsync("chirp.music.setVolume", _volume / 100.0); }
        catch { /* rendered statically */ }
    }
}
