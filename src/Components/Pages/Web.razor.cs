using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;

namespace Brinobex.Components.Pages;

/// <summary>
/// A site on the village web: its own address, its own look, its own few
/// pages.
/// </summary>
[Layout(typeof(Layout.BareLayout))]
[Route("/web")]
public partial class Web : ComponentBase, IDisposable
{
    [Inject] private PlayerGame Game { get; set; } = null!;

    /// <summary>The address being visited; host plus path (/web?u=shop.basil.chirp/pottery).</summary>
    [SupplyParameterFromQuery(Name = "u")]
    public string? U { get; set; }

    private WebPage? _page;
    private bool _failed;
    private string? _loaded;

    // The address as it is wanted and the host as it would be shown on its own.
    private string? Address => GameService.WebAddress(U);
    private string? Host => GameService.ParseWebAddress(U)?.Host ?? (string.IsNullOrWhiteSpace(U) ? null : U);
    private string Home => Game.State is null ? "/" : "/feed";

    // The tab says what this is, before the page has even arrived.
    private string TabTitle => _page is null ? Host ?? "Web" : $"{_page.Title} · {_page.SiteName}";

    /// <summary>
    /// Dispose must remove this same handler, or the game keeps the disposed page alive.
    /// </summary>
    protected override void OnInitialized() => Game.Changed += OnChanged;
    public void Dispose() => Game.Changed -= OnChanged;
    private void OnChanged() => InvokeAsync(StateHasChanged);

    protected override async Task OnParametersSetAsync()
    {
        // Query changes reach here on every re-render; loading only when the address differs
        // avoids refetching the same page.
        if (Address == _loaded) return;   // Links between pages re-render this one too.
        _loaded = Address;
        // Clearing the old page shows the loading state rather than the previous site under the
        // new address.
        _page = null;
        _failed = false;
        await Load();
    }

    /// <summary>"Try again" on a page that did not come back.</summary>
    private async Task Retry()
    {
        _failed = false;
        await Load();
    }

    /// <summary>
    /// The page as we already hold it, then the one fetched for the address;
    /// if nothing comes back, what we held is kept.
    /// </summary>
    private async Task Load()
    {
        var addr = Address;
        if (addr is null || !Game.OtherWebsitesOn) return;

        _page = Game.WebPageAt(addr);
        var fresh = await Game.EnsureWebPageAsync(addr);
        // A slower fetch for an address already left must not overwrite the page now wanted.
        if (addr != Address) return;   // The address changed while it came in.

        // A failed fetch keeps the page already held, so only having nothing at all counts as
        // failure.
        _page = fresh ?? _page;
        _failed = _page is null;
    }

    private RenderFragment Figure(WebPicture w) => b =>
    {
        b.OpenElement(0, "figure"); b.AddAttribute(1, "class", "web-figure");
        b.OpenComponent<PictureView>(2); b.AddComponentParameter(3, nameof(PictureView.Pic), w.Picture); b.CloseComponent();
        if (w.Caption.Length > 0) { b.OpenElement(4, "figcaption"); b.AddContent(5, w.Caption); b.CloseElement(); }
        b.CloseElement();
    };

    /// <summary>A stable tint for a place, so each one looks like its own site.</summary>
    private static string Accent(string host)
    {
        int h = 0;
        // The mask keeps the hash non-negative, so h % 360 is a valid hue from 0 to 359.
        foreach (char c in host) h = (h * 31 + c) & 0x7fffffff;
        return $"hsl({h % 360}, 55%, 38%)";
    }
}
