/*
 * Draws a round avatar for a person. It uses a picture when the Image parameter or the game state
 * has one, and otherwise draws an SVG face whose colors and features come from the seed string.
 * OnParametersSet hashes the seed into traits, and BuildRenderTree paints them back to front
 * inside a circular clip. The game's Changed event triggers a redraw only when the picture URL
 * differs from the one last rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brinobex.Game;

namespace Brinobex.Components.Shared;

/// <summary>
/// A face drawn from its keyword, so everyone in the city tells them apart.
/// </summary>
public class Avatar : ComponentBase, IDisposable
{
    // Every face is made from the same handful of parts, so any keyword draws a complete one.
    private static readonly string[] Skins = ["#f9d7c0", "#f1c27d", "#e0ac69", "#c68642", "#8d5524", "#5c3a21", "#b6e3c5", "#cdb8f0"];
    /// <summary>
    /// Skins and Hairs are indexed by numbers drawn from the seed, so reordering or adding entries
    /// changes the look of existing characters.
    /// </summary>
    private static readonly string[] Hairs = ["#1b1b1b", "#4a3020", "#8b5a2b", "#d4a85a", "#b33a2b",
        "#e8e8e8", "#3a6fd8", "#c13ac9", "#2f9e6a"];

    [Inject] private PlayerGame Game { get; set; } = null!;
    /// <summary>
    /// Null is treated as empty, and the same seed always gives the same face.
    /// </summary>
    [Parameter, EditorRequired] public string Seed { get; set; } = "";
    [Parameter] public string Name { get; set; } = "";
    /// <summary>
    /// Pixel width and height; the SVG's 64-unit viewBox scales to it, and it is also part of the
    /// clip id.
    /// </summary>
    [Parameter] public int Size { get; set; } = 44;
    /// <summary>
    /// Appended after the fixed avatar classes on both the image and the svg.
    /// </summary>
    [Parameter] public string? Class { get; set; }
    /// <summary>A picture from the network, once one has been made: it wins over the drawn face.</summary>
    [Parameter] public string? Image { get; set; }

    /// <summary>
    /// Image wins, then the game state's picture for Seed. A null State, a missing entry or an
    /// InvalidOperationException while reading gives null, which means the drawn face.
    /// </summary>
    private string? ImageUrl
    {
        get
        {
            if (!string.IsNullOrEmpty(Image)) return Image;
            try { return Game.State?.AvatarImages.GetValueOrDefault(Seed ?? ""); }
            catch (InvalidOperationException) { return null; }
        }
    }

    /// <summary>
    /// Subscribed for the component's whole life; Dispose removes it.
    /// </summary>
    protected override void OnInitialized() => Game.Changed += OnGameChanged;

    // Components only redraw themselves, so a picture that arrives later has to be told.
    private void OnGameChanged()
    {
        // Compares against the URL of the last finished render, so game changes that don't touch
        // this avatar's picture cost no redraw.
        if (ImageUrl != _shownUrl) InvokeAsync(StateHasChanged);
    }

    private string? _shownUrl;
    /// <summary>
    /// Records what was actually drawn, for the comparison in OnGameChanged.
    /// </summary>
    protected override void OnAfterRender(bool firstRender) => _shownUrl = ImageUrl;

    public void Dispose() => Game.Changed -= OnGameChanged;

    /// <summary>
    /// Traits computed in OnParametersSet and read only by BuildRenderTree.
    /// </summary>
    private string _bg = "", _skin = "", _hair = "", _shirt = "", _uid = "";
    private int _hairStyle, _eyes, _mouth, _accessory;

    /// <summary>
    /// Runs on every parameter set, so a new seed gives a different face.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Derive every trait from the seed, so the same name always draws the same character.
        uint h = 2166136261;
        // Each call scrambles h in place and returns it. The traits below call it in a fixed
        // order, so adding or moving a call changes every later trait for every seed.
        uint Next()
        {
            h ^= h << 13;  // xorshift keeps it deterministic without System.Random state
            h ^= h >> 17;
            h ^= h << 5;
            return h;
        }
        // Folds each character into h with xor and then a wrapping uint multiply; a null or empty
        // seed leaves h at its starting value, so all of them share one face.
        foreach (char c in Seed ?? "") { h ^= c; h *= 16777619; }
        // Size is appended so two avatars with the same seed but different sizes get different
        // clip-path ids on the same page.
        _uid = ((Seed ?? "x").GetHashCode().ToString("x")) + Size; // clip ids per seed and size

        // Hue runs 0 to 359 and lightness 55 to 69 percent.
        _bg = $"hsl({Next() % 360},55%,{55 + Next() % 15}%)";
        _skin = Skins[Next() % Skins.Length];
        _hair = Hairs[Next() % Hairs.Length];
        _shirt = $"hsl({Next() % 360},45%,35%)";
        // Ranges: hair style 0 to 4, eyes and mouth 0 to 2, accessory 0 to 3.
        _hairStyle = (int)(Next() % 5);
        _eyes = (int)(Next() % 3);
        _mouth = (int)(Next() % 3);
        // Only 1 and 2 draw anything below, so 0 and 3 leave the face bare.
        _accessory = (int)(Next() % 4); // extra, not always present
    }

    /// <summary>
    /// Later elements cover earlier ones, so background, shirt, back hair, neck, face, front hair,
    /// eyes, mouth and accessory must stay in this order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string? url = ImageUrl;
        // A picture replaces the whole drawing, and lazy loading defers fetching it until it nears
        // the view.
        if (url != null)
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "class", "avatar photo " + Class);
            builder.AddAttribute(2, "src", url);
            builder.AddAttribute(3, "width", Size);
            builder.AddAttribute(4, "height", Size);
            builder.AddAttribute(5, "alt", Name);
            builder.AddAttribute(6, "loading", "lazy");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(7, "svg");
        builder.AddAttribute(8, "class", "avatar " + Class);
        builder.AddAttribute(9, "width", Size);
        builder.AddAttribute(10, "height", Size);
        builder.AddAttribute(11, "viewBox", "0 0 64 64");
        builder.AddAttribute(12, "role", "img");
        builder.AddAttribute(13, "aria-label", Name);

        builder.OpenElement(14, "defs");
        builder.OpenElement(15, "clipPath");
        // A url(#id) reference resolves to the first matching element in the document, so ids must
        // differ per seed and size; everything in the group below is cropped to this circle.
        builder.AddAttribute(16, "id", "c" + _uid);
        builder.AddMarkupContent(17, "<circle cx=\"32\" cy=\"32\" r=\"32\"></circle>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n");

        builder.OpenElement(19, "g");
        builder.AddAttribute(20, "clip-path", $"url(#c{_uid})");

        builder.OpenElement(21, "rect");
        builder.AddAttribute(22, "width", "64");
        builder.AddAttribute(23, "height", "64");
        builder.AddAttribute(24, "fill", _bg);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");

        // The shirt is centered below the 64-unit canvas, so only its top shows through the clip,
        // as shoulders.
        builder.OpenElement(26, "ellipse");
        builder.AddAttribute(27, "cx", "32");
        builder.AddAttribute(28, "cy", "66");
        builder.AddAttribute(29, "rx", "24");
        builder.AddAttribute(30, "ry", "16");
        builder.AddAttribute(31, "fill", _shirt);
        builder.CloseElement();

        // Long hair falls behind the neck, so it is drawn before the face.
        if (_hairStyle == 3)
        {
            builder.OpenElement(32, "rect");
            builder.AddAttribute(33, "x", "15");
            builder.AddAttribute(34, "y", "22");
            builder.AddAttribute(35, "width", "34");
            builder.AddAttribute(36, "height", "30");
            builder.AddAttribute(37, "rx", "10");
            builder.AddAttribute(38, "fill", _hair);
            builder.CloseElement();
        }

        // The neck is drawn before the face so that the face ellipse covers its top.
        builder.OpenElement(39, "rect");
        builder.AddAttribute(40, "x", "27");
        builder.AddAttribute(41, "y", "40");
        builder.AddAttribute(42, "width", "10");
        builder.AddAttribute(43, "height", "10");
        builder.AddAttribute(44, "fill", _skin);
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n");

        builder.OpenElement(46, "ellipse");
        builder.AddAttribute(47, "cx", "32");
        builder.AddAttribute(48, "cy", "31");
        builder.AddAttribute(49, "rx", "13");
        builder.AddAttribute(50, "ry", "15");
        builder.AddAttribute(51, "fill", _skin);
        builder.CloseElement();

        // Style 3 also got the back rect above, so it is the only style drawn in two layers.
        switch (_hairStyle)
        {
            case 0:
                builder.OpenElement(52, "path");
                builder.AddAttribute(53, "d", "M19 28 Q20 14 32 14 Q44 14 45 28 Q40 20 32 21 Q24 20 19 28Z");
                builder.AddAttribute(54, "fill", _hair);
                builder.CloseElement();
                break;
            case 1:
                builder.OpenElement(55, "path");
                builder.AddAttribute(56, "d", "M18 30 Q17 12 32 12 Q47 12 46 30 L43 24 Q32 26 21 24Z");
                builder.AddAttribute(57, "fill", _hair);
                builder.CloseElement();
                break;
            case 2:
                builder.OpenElement(58, "circle");
                builder.AddAttribute(59, "cx", "22");
                builder.AddAttribute(60, "cy", "20");
                builder.AddAttribute(61, "r", "6");
                builder.AddAttribute(62, "fill", _hair);
                builder.CloseElement();
                builder.OpenElement(63, "circle");
                builder.AddAttribute(64, "cx", "32");
                builder.AddAttribute(65, "cy", "16");
                builder.AddAttribute(66, "r", "7");
                builder.AddAttribute(67, "fill", _hair);
                builder.CloseElement();
                builder.OpenElement(68, "circle");
                builder.AddAttribute(69, "cx", "42");
                builder.AddAttribute(70, "cy", "20");
                builder.AddAttribute(71, "r", "6");
                builder.AddAttribute(72, "fill", _hair);
                builder.CloseElement();
                break;
            case 3:
                builder.OpenElement(73, "path");
                builder.AddAttribute(74, "d", "M18 32 Q16 12 32 13 Q48 12 46 32 Q42 20 32 20 Q22 20 18 32Z");
                builder.AddAttribute(75, "fill", _hair);
                builder.CloseElement();
                break;
            case 4:
                builder.OpenElement(76, "path");
                builder.AddAttribute(77, "d", "M20 22 Q32 8 44 22 Z");
                builder.AddAttribute(78, "fill", _hair);
                builder.CloseElement();
                builder.OpenElement(79, "rect");
                builder.AddAttribute(80, "x", "18");
                builder.AddAttribute(81, "y", "21");
                builder.AddAttribute(82, "width", "28");
                builder.AddAttribute(83, "height", "3");
                builder.AddAttribute(84, "rx", "1.5");
                builder.AddAttribute(85, "fill", _hair);
                builder.CloseElement();
                break;
        }

        // Variant 2 draws rings joined by a bridge line, with small pupils inside.
        if (_eyes == 0)
            builder.AddMarkupContent(86, "<circle cx=\"27\" cy=\"31\" r=\"1.8\" fill=\"#222\"></circle><circle cx=\"37\" cy=\"31\" r=\"1.8\" fill=\"#222\"></circle>");
        else if (_eyes == 1)
            builder.AddMarkupContent(87, "<path d=\"M25 31 Q27 29 29 31\" stroke=\"#222\" stroke-width=\"1.5\" fill=\"none\"></path><path d=\"M35 31 Q37 29 39 31\" stroke=\"#222\" stroke-width=\"1.5\" fill=\"none\"></path>");
        else
            builder.AddMarkupContent(88, "<circle cx=\"27\" cy=\"31\" r=\"3.5\" fill=\"none\" stroke=\"#333\" stroke-width=\"1.2\"></circle><circle cx=\"37\" cy=\"31\" r=\"3.5\" fill=\"none\" stroke=\"#333\" stroke-width=\"1.2\"></circle>\n"
                + "<line x1=\"30.5\" y1=\"31\" x2=\"33.5\" y2=\"31\" stroke=\"#333\" stroke-width=\"1.2\"></line>\n"
                + "<circle cx=\"27\" cy=\"31\" r=\"1.3\" fill=\"#222\"></circle><circle cx=\"37\" cy=\"31\" r=\"1.3\" fill=\"#222\"></circle>");

        if (_mouth == 0)
            builder.AddMarkupContent(89, "<path d=\"M28 38 Q32 41 36 38\" stroke=\"#5a2a2a\" stroke-width=\"1.6\" fill=\"none\" stroke-linecap=\"round\"></path>");
        else if (_mouth == 1)
            builder.AddMarkupContent(90, "<line x1=\"29\" y1=\"38.5\" x2=\"35\" y2=\"38.5\" stroke=\"#5a2a2a\" stroke-width=\"1.6\" stroke-linecap=\"round\"></line>");
        else
            builder.AddMarkupContent(91, "<ellipse cx=\"32\" cy=\"38.5\" rx=\"2.5\" ry=\"1.8\" fill=\"#5a2a2a\"></ellipse>");

        // Accessory 2 strokes a curve in the hair color below the mouth.
        if (_accessory == 1)
        {
            builder.AddMarkupContent(92, "<circle cx=\"19\" cy=\"34\" r=\"1.6\" fill=\"#f5d142\"></circle><circle cx=\"45\" cy=\"34\" r=\"1.6\" fill=\"#f5d142\"></circle>");
        }
        else if (_accessory == 2)
        {
            builder.OpenElement(93, "path");
            builder.AddAttribute(94, "d", "M24 44 Q32 50 40 44");
            builder.AddAttribute(95, "stroke", _hair);
            builder.AddAttribute(96, "stroke-width", "3");
            builder.AddAttribute(97, "fill", "none");
            builder.CloseElement();
        }

        // Closes the clip group, then the svg.
        builder.CloseElement();
        builder.CloseElement();
    }
}
