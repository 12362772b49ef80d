/*
 * Shows and edits the public-listing settings. On a dedicated server a checkbox turns listing on
 * or off, and the name and description fields appear only while listed. On any other host the
 * panel explains public and private worlds and always shows the fields. Every edit goes through
 * Change, which saves a copy to the settings store and then re-reads it into _p, the snapshot the
 * render reads. The listing's Changed event triggers redraws until Dispose unsubscribes.
 */
using System;
using Brinobex.Game;
using Brinobex.Game.ServerList;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brinobex.Components.Shared;

public class PublicPanel : ComponentBase, IDisposable
{
    [Inject] private GameService Engine { get; set; } = null!;
    [Inject] private PublicListing Listing { get; set; } = null!;
    [Inject] private SettingsStore Store { get; set; } = null!;

    /// <summary>
    /// Word used in the relay sentence: "server" on a dedicated host, otherwise whatever
    /// AppPlatform.Device returns.
    /// </summary>
    private string Where => Engine.Dedicated ? "server" : AppPlatform.Device;
    /// <summary>
    /// Snapshot the render reads. OnInitialized and Change replace it with a new copy; it is never
    /// edited in place.
    /// </summary>
    private PublicSettings _p = new();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "h2");
        b.AddAttribute(1, "id", "public");
        b.AddContent(2, Engine.Dedicated ? "Public server" : "Public games");
        b.CloseElement();
        if (Engine.Dedicated)
        {
            b.OpenElement(3, "label");
            b.AddAttribute(4, "class", "check");
            b.OpenElement(5, "input");
            b.AddAttribute(6, "type", "checkbox");
            b.AddAttribute(7, "checked", _p.Listed);
            // The checkbox value arrives in e.Value and is cast to bool. Unchecking hides the name
            // and description fields on the next render, because they are drawn only while listed.
            b.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Change(p => p.Listed = (bool)e.Value!)));
            b.CloseElement();
            b.AddMarkupContent(9, "\n        ");
            b.AddMarkupContent(10, "<span><b>List this server publicly</b>: anyone can find it under <b>Public servers</b> on their main menu and join it,\n            no invite link needed.</span>");
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(11, "<p class=\"muted\">Each multiplayer world is <b>public</b> (anyone can find it under <b>Public servers</b> on their main menu and\n        join it, no invite link needed) or <b>private</b> (only people with the invite link). Choose when you make it on\n        New Game, or from its lobby while it waits for players. Single-player worlds are never listed.</p>");
        }
        // Non-dedicated hosts always get the fields; a dedicated one gets them only while listed.
        if (!Engine.Dedicated || _p.Listed)
        {
            b.OpenElement(12, "p");
            b.AddAttribute(13, "class", "muted");
            b.AddContent(14, "Behind a router or a firewall? No port forwarding needed: if the list can't reach this ");
            b.AddContent(15, Where);
            b.AddMarkupContent(16, " directly,\n        players reach it through the list's relay, over a connection this ");
            b.AddContent(17, Where);
            b.AddContent(18, " opens itself.");
            b.CloseElement();
            b.AddMarkupContent(19, "\n    ");
            b.OpenElement(20, "label");
            b.AddContent(21, "Listed as ");
            b.OpenElement(22, "input");
            b.AddAttribute(23, "value", _p.Name);
            b.AddAttribute(24, "maxlength", "60");
            // When the name is empty, the running server's name is the hint, or generic text when
            // Engine.Server is null.
            b.AddAttribute(25, "placeholder", Engine.Server?.Name ?? "the world's name");
            b.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Change(p => p.Name = (string)e.Value!)));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(27, "\n    ");
            b.OpenElement(28, "label");
            b.AddContent(29, "Description ");
            b.OpenElement(30, "input");
            b.AddAttribute(31, "value", _p.Description);
            b.AddAttribute(32, "maxlength", "300");
            b.AddAttribute(33, "placeholder", "What sort of game it is, when it's played…");
            b.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Change(p => p.Description = (string)e.Value!)));
            b.CloseElement();
            b.CloseElement();
            // The status line appears once the listing has a status or an address. A filled dot
            // means an address is known; a hollow dot means there is only a status.
            if (Listing.Status != null || Listing.Address != null)
            {
                b.OpenElement(35, "p");
                if (Listing.Address != null)
                    b.AddMarkupContent(36, "<span class=\"pos\">● </span>");
                else
                    b.AddMarkupContent(37, "<span class=\"muted\">○ </span>");
                b.AddContent(38, Listing.Status);
                b.CloseElement();
            }
        }
    }

    protected override void OnInitialized()
    {
        _p = Copy(Store.Public);
        // Listing updates now re-render this panel; Dispose removes the handler.
        Listing.Changed += Redraw;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, which a handler raised
    /// outside the renderer's context needs.
    /// </summary>
    private void Redraw() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Applies the edit to a fresh copy of what the store holds now, not to _p. After Save, _p is
    /// copied back from the store, so the panel shows the stored values.
    /// </summary>
    private void Change(Action<PublicSettings> edit)
    {
        var p = Copy(Store.Public);
        edit(p);
        Store.Save(p);
        _p = Copy(Store.Public);
    }

    /// <summary>
    /// Copies field by field, so _p is always a separate instance from the store's object.
    /// </summary>
    private static PublicSettings Copy(PublicSettings p) => new()
    {
        Listed = p.Listed, Name = p.Name, Description = p.Description
    };

    public void Dispose() => Listing.Changed -= Redraw;
}
