/*
 * Panel for editing one character's appearance text and asking for a new profile picture. It shows
 * only when avatars are enabled and the game allows restyling this Seed. The textarea is bound to
 * _text, which OnParametersSet reloads from Appearance only when Seed changes. Regenerate stores
 * changed text as a custom appearance, asks AvatarService to regenerate, and sets _requested so
 * the status line can show that painting is under way.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

public class RestylePanel : GameComponent
{
    [Inject] private AvatarService Avatars { get; set; } = null!;

    [Parameter, EditorRequired] public string Seed { get; set; } = "";
    [Parameter] public bool IsPlayer { get; set; }
    [Parameter] public string Appearance { get; set; } = "";

    private string _text = "", _lastSeed = "";
    private bool _open, _requested;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Avatars.Enabled && Game.CanRestyle(Seed))
        {
            b.OpenElement(0, "details");
            b.AddAttribute(1, "class", "restyle");
            // Only Regenerate sets _open, which forces the section open on the next render.
            b.AddAttribute(2, "open", _open);
            b.AddMarkupContent(3, "<summary>🎨 Profile picture</summary>\n        ");
            b.OpenElement(4, "label");
            b.AddContent(5, "How should ");
            b.AddContent(6, IsPlayer ? "you" : "they");
            b.AddMarkupContent(7, " look?\n            ");
            b.OpenElement(8, "textarea");
            b.AddAttribute(9, "rows", "2");
            b.AddAttribute(10, "maxlength", "300");
            b.AddAttribute(11, "placeholder", "e.g. short silver hair, freckles, round glasses, green hoodie, warm smile");
            b.AddAttribute(12, "value", BindConverter.FormatValue(_text));
            // Binds on every keystroke. A null value becomes "", so _text is never null.
            b.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, v => _text = v ?? "", _text));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(14, "\n        ");
            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "row");
            b.OpenElement(17, "small");
            b.AddAttribute(18, "class", "muted");
            // "Painting…" shows when this seed is queued, or when the service reports a current
            // name after this panel asked. Otherwise a waiting note shows if G is null or holds no
            // image for the seed; else the line is left empty.
            if (Avatars.IsQueuedForRegeneration(Seed) || (Avatars.CurrentName != null && _requested))
                b.AddMarkupContent(19, "<span><span class=\"dots\"><i></i><i></i><i></i></span> Painting…</span>");
            else if (G?.AvatarImages.ContainsKey(Seed) != true)
                b.AddMarkupContent(20, "<span>Waiting for its first picture.</span>");
            b.CloseElement();
            b.AddMarkupContent(21, "\n            ");
            b.OpenElement(22, "button");
            b.AddAttribute(23, "class", "btn small");
            b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Regenerate));
            b.AddContent(25, "Regenerate picture");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
    }

    protected override void OnParametersSet()
    {
        // Resets only for a new seed. Parameter updates that keep the same seed leave the typed
        // text and the requested flag alone.
        if (_lastSeed != Seed)
        {
            _text = Appearance;
            _lastSeed = Seed;
            _requested = false;
        }
    }

    private void Regenerate()
    {
        // The texts are compared trimmed, so a change in whitespace alone stores no custom
        // appearance.
        if (_text.Trim() != Appearance.Trim())
            Game.SetCustomAppearance(Seed, _text);
        Avatars.Regenerate(Seed);
        _requested = true;
        _open = true;
    }
}
