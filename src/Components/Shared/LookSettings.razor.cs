/*
 * Picks the app's look: follow the world's theme (_pick null), a built-in look from WorldLook.All,
 * or a pack's own look keyed "pack:" plus its id. OnParametersSet fills the pack list only when
 * OfferPacks is set and the platform serves pack files. After the first render the saved choice is
 * read from localStorage. A built-in id only restores the highlight, a known pack key is replayed
 * through Pick to resend its stylesheet, and any other saved key is reset through Pick(null). Pick
 * updates _pick and hands the key, plus sanitised CSS for pack keys, to the page script.
 */
using Brinobex.Game;
using Brinobex.Game.Packs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq;

namespace Brinobex.Components.Shared;

/// <summary>
/// The look picker: follow the current world's theme (the default) or pin a look for the whole
/// app. On hosts that serve pack files it also offers the loaded setting packs' own looks
/// (<see cref="OfferPacks"/>). The choice is saved on this device only.
/// </summary>
public class LookSettings : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter] public bool OfferPacks { get; set; }

    /// <summary>
    /// The localStorage key read back after the first render.
    /// </summary>
    private const string Key = "chirp.look";
    /// <summary>Null while the world rules.</summary>
    private string? _pick;
    /// <summary>
    /// Stays empty unless packs are offered, which also makes any saved pack look fall to the reset
    /// branch after the first render.
    /// </summary>
    private List<SettingPack> _packs = new();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<h2 id=\"look\">Look</h2>\r\n");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "theme-grid look-grid");
        __builder.OpenElement(3, "button");
        __builder.AddAttribute(4, "class", "theme " + (_pick is null ? "on" : ""));
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(null)));
        __builder.AddMarkupContent(6, "<span class=\"ticon\">🌍</span>Match the world\r\n    ");
        __builder.CloseElement();
        // Built-in looks come first; the selected one gets the "on" class by comparing its key
        // with _pick.
        foreach (var (key, name, icon) in WorldLook.All)
        {
            __builder.OpenElement(7, "button");
            __builder.AddAttribute(8, "class", "theme " + (_pick == key ? "on" : ""));
            __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(key)));
            __builder.OpenElement(10, "span");
            __builder.AddAttribute(11, "class", "ticon");
            __builder.AddContent(12, icon);
            __builder.CloseElement();
            __builder.AddContent(13, name);
            __builder.CloseElement();
        }
        foreach (var pack in _packs)
        {
            // The "pack:" prefix keeps pack keys apart from built-in ids. Pick strips it, so
            // "pack:noir" looks up the CSS of pack "noir".
            var key = "pack:" + pack.Id;
            __builder.OpenElement(14, "button");
            __builder.AddAttribute(15, "class", "theme " + (_pick == key ? "on" : ""));
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(key)));
            __builder.AddAttribute(17, "title", "This setting pack's own look");
            __builder.AddMarkupContent(18, "<span class=\"ticon\">📦</span>");
            __builder.AddContent(19, pack.Name);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n");
        __builder.OpenElement(21, "p");
        __builder.AddAttribute(22, "class", "muted small-note");
        __builder.AddContent(23, _pick is null
            ? "Each world has the look of its theme (or setting pack); real-world settings and the main menu use the default look."
            : "Every world and the main menu use this look, whatever their theme.");
        __builder.AddMarkupContent(24, "\r\n    Saved on this device only.\r\n");
        __builder.CloseElement();
    }

    /// <summary>
    /// Recomputed on every parameter set. A pack qualifies only if its Look is "custom" and its
    /// stylesheet is non-blank.
    /// </summary>
    protected override void OnParametersSet() => _packs = OfferPacks && AppPlatform.ServesPackFiles(RendererInfo.Name)
        ? PackStore.All().Where(p => p.Look == "custom" && !string.IsNullOrWhiteSpace(PackStore.LookCss(p.Id))).ToList()
        : new();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Storage is read once, after the first render, when JS interop is available.
        if (!firstRender) return;
        try
        {
            var saved = await JS.InvokeAsync<string?>("localStorage.getItem", Key);
            // A built-in id only sets the highlight and makes no script call here.
            if (WorldLook.All.Any(l => l.Id == saved))
            {
                _pick = saved;
            }
            else if (saved is not null && _packs.Any(p => "pack:" + p.Id == saved))
            {
                await Pick(saved); // repaint with the pack's stylesheet
            }
            else if (saved is not null)
            {
                // This branch also catches pack keys whenever _packs is empty, for example when
                // OfferPacks is false.
                await Pick(null); // a pack look we can't replay on this device: stop pinning it
            }
            // Changes made in OnAfterRenderAsync do not redraw by themselves, so the highlight
            // needs this explicit call.
            StateHasChanged();
        }
        catch { /* can't touch storage: follow the world */ }
    }

    private async Task Pick(string? key)
    {
        _pick = key;
        // Only pack keys send CSS: key[5..] drops "pack:" and the stylesheet passes through
        // SafeCss. Built-in keys and null send null.
        var css = key?.StartsWith("pack:") == true ? PackStore.SafeCss(PackStore.LookCss(key[5..])) : null;
        // Script failures are swallowed. _pick is already set, so the highlight moves even when
        // the page could not repaint.
        try { await JS.InvokeVoidAsync("chirp.look.pick", key, css); } catch { }
    }
}
