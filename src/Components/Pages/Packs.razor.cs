/*
 * Renders the host-only list of setting packs and carries out its actions. PackStore is the source
 * of truth, and _packs is a snapshot of PackStore.All() that is reloaded after each duplicate,
 * delete or successful import. Creating a pack saves it and then leaves for its editor. Deleting
 * takes two clicks: the first stores the pack's Id in _confirmDelete, which swaps its button for a
 * confirming one on the next render. Importing copies the upload to a temp file, passes it to
 * PackStore.Import, and then shows either an error or the parts that were left out.
 */
using System.Linq;
using Brinobex.Components.Shared;
using Brinobex.Game;
using Brinobex.Game.Packs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace Brinobex.Components.Pages;

// Setting packs: the worlds you can start a game from.
[Route("/packs")]
public class Packs : GameComponent
{

    /// <summary>
    /// The initializer runs once per component instance, so the list only changes when a handler
    /// reloads it.
    /// </summary>
    private List<SettingPack> _packs = PackStore.All();
    /// <summary>
    /// _confirmDelete holds the Id of the pack awaiting a second click, or null for none; _error,
    /// when set, is shown as an alert above the list.
    /// </summary>
    private string? _confirmDelete, _error;
    /// <summary>
    /// _problemsOf names the imported pack in the problems banner; the banner is hidden while
    /// _problems is null or empty.
    /// </summary>
    private string _problemsOf = "";
    private List<string>? _problems;
    /// <summary>
    /// True while Import runs; it disables the file input and changes the label text.
    /// </summary>
    private bool _importing;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Setting packs · Brinobex")));
        builder.CloseComponent();

        // Non-hosts get only the title and the HostOnly component; the return keeps the rest of
        // the page from rendering.
        if (!IsHost)
        {
            builder.OpenComponent<HostOnly>(3);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "wizard packs-page");
        builder.AddMarkupContent(6,
            "<a class=\"back\" href=\"/\">← Main menu</a>\n" +
            "<h1>Setting packs</h1>\n" +
            "<p class=\"muted\">A pack is a ready-made world for New Game: its setting, people, storylines, events and look. " +
            "Whatever a pack gives is used first; the AI carries on where it stops. Share packs as .zip files.</p>\n");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "menu-actions left");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn primary");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewPack));
        builder.AddContent(12, "+ New pack");
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");
        // The label wraps a hidden InputFile, so clicking the label opens the browser's file
        // picker.
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "btn");
        builder.AddContent(16, _importing ? "Importing…" : "Import a pack (.zip)");
        builder.OpenComponent<InputFile>(17);
        builder.AddComponentParameter(18, "accept", ".zip");
        builder.AddComponentParameter(19, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, Import));
        builder.AddComponentParameter(20, "disabled", _importing);
        builder.AddComponentParameter(21, "hidden", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "alert");
            builder.AddContent(24, _error);
            builder.CloseElement();
        }

        // The pattern is false for both null and an empty list, so an import with no problems
        // shows no banner.
        if (_problems is { Count: > 0 })
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "alert pack-problems");
            builder.OpenElement(27, "b");
            builder.AddContent(28, "\"");
            builder.AddContent(29, _problemsOf);
            builder.AddContent(30, "\" was imported, but ");
            // The wording follows the count: 1 gives "one part of it can't play and was", 3 gives
            // "3 parts of it can't play and were".
            builder.AddContent(31, _problems.Count == 1
                ? "one part of it can't play and was"
                : $"{_problems.Count} parts of it can't play and were");
            builder.AddContent(32, " left out:");
            builder.CloseElement();
            builder.OpenElement(33, "ul");
            // At most 12 problems are listed, and the rest are summarised below: with 15, twelve
            // items appear followed by "…and 3 more."
            foreach (var problem in _problems.Take(12))
            {
                builder.OpenElement(34, "li");
                builder.AddContent(35, problem);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (_problems.Count > 12)
            {
                builder.OpenElement(36, "small");
                builder.AddContent(37, $"…and {_problems.Count - 12} more.");
                builder.CloseElement();
            }
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "class", "btn ghost small");
            // OK only clears _problems to hide the banner; _problemsOf stays until the next import
            // overwrites it.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _problems = null; }));
            builder.AddContent(41, "OK");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_packs.Count == 0)
            builder.AddMarkupContent(42, "<p class=\"muted\">No packs yet. Make one, or import one someone shared.</p>");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "saves");
        foreach (var p in _packs)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "save");

            builder.OpenElement(47, "div");
            builder.OpenElement(48, "b");
            builder.AddContent(49, "📦 " + p.Name);
            builder.CloseElement();
            builder.AddMarkupContent(50, " ");
            builder.OpenElement(51, "small");
            // The description is clipped to 140 characters by Prompts.Clip, and the separator is
            // added only when there is a description, so an empty one leaves just the size.
            builder.AddContent(52, p.Description.Length > 0 ? Prompts.Clip(p.Description, 140) + " · " : "");
            builder.AddContent(53, Size(p));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "save-actions");
            builder.OpenElement(56, "a");
            builder.AddAttribute(57, "class", "btn primary");
            builder.AddAttribute(58, "href", "/packs/" + p.Id);
            builder.AddContent(59, "Edit");
            builder.CloseElement();
            builder.AddMarkupContent(60, " ");
            builder.OpenElement(61, "a");
            builder.AddAttribute(62, "class", "btn");
            builder.AddAttribute(63, "href", "/pack-files/" + p.Id + ".zip");
            // The download attribute makes the browser save the zip instead of navigating away
            // from the page.
            builder.AddAttribute(64, "download");
            builder.AddContent(65, "Export .zip");
            builder.CloseElement();
            builder.AddMarkupContent(66, " ");
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "class", "btn ghost");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Duplicate(p)));
            builder.AddContent(70, "Duplicate");
            builder.CloseElement();
            // Only the pack whose Id matches shows the confirming button, so clicking Delete on
            // another pack moves the confirmation to that pack.
            if (_confirmDelete == p.Id)
            {
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "class", "btn danger");
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(p)));
                builder.AddContent(74, "Really delete?");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "class", "btn ghost");
                builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = p.Id; }));
                builder.AddContent(78, "Delete");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(79, "\n<p class=\"muted small-note\">Deleting a pack frees its space; worlds already made from it keep what they took from it.</p>");
        builder.CloseElement();
    }

    private void NewPack()
    {
        // The blank pack is saved first so that it has an Id for the editor's URL; the list isn't
        // reloaded because the page is left.
        var p = PackStore.Save(new SettingPack { Name = "New pack" });
        Nav.NavigateTo("/packs/" + p.Id);
    }

    private void Duplicate(SettingPack p)
    {
        // The store has changed, so the snapshot is reloaded for the new copy to appear.
        PackStore.Duplicate(p.Id);
        _packs = PackStore.All();
    }

    private void Delete(SettingPack p)
    {
        PackStore.Delete(p.Id);
        // Cleared so that no other pack is left waiting for confirmation.
        _confirmDelete = null;
        _packs = PackStore.All();
    }

    // The file has to reach the server: Blazor ships local files to it, and a
    // pack with 8 MB of pictures is well within what that allows.
    private async Task Import(InputFileChangeEventArgs e)
    {
        // These are set before the first await so that the render during the copy shows
        // "Importing…" with no stale error or banner.
        _importing = true;
        _error = null;
        _problems = null;
        // Eight hex characters from a new Guid give the temp file a name unlikely to clash with
        // other imports.
        var tmp = Path.Combine(Path.GetTempPath(), "chirp-pack-" + Guid.NewGuid().ToString("N")[..8] + ".zip");
        try
        {
            {
                // The inner block disposes the write stream before the same file is reopened for
                // reading.
                await using var to = File.Create(tmp);
                // The cap is 314,572,800 bytes, which is 300 × 1,048,576.
                await e.File.OpenReadStream(314_572_800).CopyToAsync(to);
            }
            await using var fs = File.OpenRead(tmp);
            // A null Pack means the import failed, and Error says why; otherwise Problems lists
            // the parts that were dropped.
            var result = PackStore.Import(fs);
            if (result.Pack != null)
            {
                _packs = PackStore.All();
                _problems = result.Problems;
                _problemsOf = result.Pack.Name;
            }
            else
                _error = result.Error;
        }
        catch (IOException ex)
        {
            _error = $"Couldn't read that file: {ex.Message}";
        }
        finally
        {
            // This runs whatever the outcome; errors from the delete are swallowed so that cleanup
            // can't replace the import's result or error.
            _importing = false;
            try { File.Delete(tmp); } catch { }
        }
    }

    private static string Size(SettingPack p)
    {
        var bytes = PackStore.Size(p.Id);
        // Below 1 MiB the size is shown in whole KB, at least 1: 300 bytes gives "1 KB" and 5,000
        // gives "4 KB". Larger sizes are shown in MB with at most one decimal: 1,572,864 gives
        // "1.5 MB" and 2,097,152 gives "2 MB".
        return bytes < 1_048_576 ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / 1048576.0:0.#} MB";
    }
}
