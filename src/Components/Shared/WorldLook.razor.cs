using Brinobex.Game;
using Brinobex.Game.Packs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

/// <summary>
/// The look that travels with the world. The host's look drives their own pages and every
/// friend's. <c>default</c> is the house look; <c>custom</c> is an imported pack's stylesheet; a
/// named look is a preset. New looks are just new entries here.
/// </summary>
public class WorldLook : ComponentBase
{
    /// <summary>The looks the host can pick, with the ornament that sets them off.</summary>
    public static readonly (string Id, string Name, string Mark)[] All =
    {
        ("default",    "Default",    "✦"),
        ("fantasy",    "Fantasy",    "🐉"),
        ("cyberpunk",  "Cyberpunk",  "🌃"),
        ("space",      "Space",      "🚀"),
        ("apocalypse", "Apocalypse", "🧟"),
        ("victorian",  "Victorian",  "🎩"),
        ("highschool", "High school", "🎒"),
        ("superheroes","Superheroes", "🦸"),
    };

    /// <summary>The world's theme (the look follows it when no preset is set).</summary>
    [Parameter]
    public string? Theme { get; set; }

    /// <summary>The look the host set: "default", "custom", or a preset id.</summary>
    [Parameter]
    public string? Look { get; set; }

    /// <summary>The imported pack's stylesheet (when Look is "custom").</summary>
    [Parameter]
    public string? Css { get; set; }

    /// <summary>
    /// The preset look to render, or null for the house look or a custom pack.
    /// </summary>
    private string? Chosen =>
        Look == "custom" ? null
        : All.Any(l => l.Id == Look) ? (Look != "default" ? Look : null)
        : For(Theme);

    /// <summary>A theme's soundscape names the look that rides in with it; "default" and "realworld" get none.</summary>
    public static string? For(string? theme) => MusicThemes.For(theme) is not ("default" or "realworld") and var l ? l : null;

    /// <summary>
    /// Two separate outputs: a hidden marker carrying data-look for a preset, and an inline style
    /// for a custom pack; "custom" never sets a preset, so both aren't chosen together.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var look = Chosen;
        // When the look is null, no marker is written, so the house look or the pack's stylesheet
        // applies without a preset on top.
        if (look is not null)
        {
            __builder.OpenElement(0, "i"); __builder.AddAttribute(1, "class", "world-look"); __builder.AddAttribute(2, "data-look", look); __builder.AddAttribute(3, "hidden"); __builder.CloseElement();
        }

        // Css goes in as raw markup with no encoding, so it passes through PackStore.SafeCss
        // first; blank Css writes no style element.
        if (Look == "custom" && !string.IsNullOrWhiteSpace(Css))
        { __builder.OpenElement(4, "style"); __builder.AddAttribute(5, "data-pack-look"); __builder.AddContent(6, (MarkupString)PackStore.SafeCss(Css)); __builder.CloseElement(); /* style: pixels only (see PackStore.SafeCss) */ }
    }
}
