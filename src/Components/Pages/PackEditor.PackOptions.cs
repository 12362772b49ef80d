using Brinobex.Game;
using Brinobex.Game.Packs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using static Brinobex.Game.Packs.PackMapEdit;

namespace Brinobex.Components.Pages;

/// <summary>
/// A designer's pack editor: work in the form, Save when you are done, Export to give the pack away.
/// </summary>
public partial class PackEditor : GameComponent
{
    [Inject] private IServiceProvider Services { get; set; } = null!;

    [Inject] private SettingsStore Store { get; set; } = null!;

    [Parameter]
    public string Id { get; set; } = "";

    private object? _openItem;
    private string _savedJson = "";
    private string _savedCss = "";
    private string _css = "";
    private string _savedNote = "";
    private string _tab = "about";
    private string _scenarioJson = "";
    private List<string> _problems = new();
    private List<PackTrack> _tracks = new();
    /// <summary>
    /// Picture reload counter; starts at zero for each new component instance.
    /// </summary>
    private int _pictureVersion;

    /// <summary>Take the picture the designer chose and keep it with the pack.</summary>
    private async Task UploadPicture(InputFileChangeEventArgs e, PackCharacter c)
    {
        var handle = HandleOf(c);
        // A character without a handle has nowhere to keep a picture, so any earlier picture is
        // cleared instead of saving an upload with no name to file it under.
        if (handle.Length == 0) { c.Picture = ""; return; }
        using var ms = new MemoryStream();
        // The read is capped at 10 MiB (10 * 1024 * 1024 = 10,485,760 bytes); a larger file is
        // turned away, leaving the character's picture as it was, instead of filling memory.
        try { await e.File.OpenReadStream(10 * 1024 * 1024).CopyToAsync(ms); }
        catch (IOException) { return; }
        // The copy leaves the stream at its end, so it is rewound before SavePicture reads it;
        // without this it would read nothing.
        ms.Position = 0;
        var picture = PackStore.SavePicture(_pack!.Id, handle, e.File.Name, ms);
        // A null result leaves the character's existing picture and the version number as they
        // were.
        if (picture is null) return;
        c.Picture = picture;
        // Bumping the version changes the ?v= query in PictureUrl, so the browser fetches the new
        // file even when the file name is the same.
        _pictureVersion++;
    }

    /// <summary>The pack's own picture of someone: it is a served file, so it has to be addressed (with a
    /// version, so a new one shows at once).</summary>
    private string PictureUrl(PackCharacter c) => $"/pack-files/{_pack!.Id}/{c.Picture}?v={_pictureVersion}";

    /// <summary>
    /// Swaps the item with the one `by` places away. An item not in the list, or a move past either
    /// end, changes nothing, so moving the first item up is harmless. With duplicates, only the
    /// first match moves.
    /// </summary>
    private static void Move<T>(List<T> list, T item, int by)
    {
        var i = list.IndexOf(item);
        var j = i + by;
        if (i < 0 || j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
    }

    // "none" is a pack that turns circles off (false); full has the layer with full circles; allies is the
    // layer without them; cleared leaves it to each visitor.
    private string CirclesChoice => _pack!.Options.Circles == false ? "none"
        : _pack.Options.FullCircles == true ? "full"
        : _pack.Options.FullCircles == false ? "allies" : "";

    // Three choices, because "on" and cleared mean different things - on chooses rival focus for everyone;
    // cleared leaves each visitor's own choice in charge.
    private string FocusChoice => _pack!.Options.RivalFocus == true ? "on"
        : _pack.Options.RivalFocus == false ? "off" : "";

    /// <summary>
    /// Anything other than "on" or "off", including an empty choice, clears the setting to null,
    /// which leaves it to each visitor.
    /// </summary>
    private void SetFocus(string choice) { _pack!.Options.RivalFocus = choice == "on" ? true : choice == "off" ? false : null; }

    // "off" writes false; every other choice clears the setting back to the visitor's say-so.
    private void SetRumours(string choice) { _pack!.Options.Rumours = choice == "off" ? false : null; }

    private void SetOtherWebsites(string choice) { _pack!.Options.OtherWebsites = choice == "off" ? false : null; }

    private void SetEvidenceJudging(string choice) { _pack!.Options.EvidenceJudging = choice == "off" ? false : null; }

    private void SetPushback(string choice) { _pack!.Options.NightPushback = choice == "off" ? false : null; }

    private void SetProperties(string choice) { _pack!.Options.Properties = choice == "off" ? false : null; }

    private void SetNightRolls(string choice) { _pack!.Options.NightRolls = choice == "off" ? false : null; }

    private void SetCallsToAction(string choice) { _pack!.Options.CallsToAction = choice == "off" ? false : null; }

    private void SetInfluenceSways(string choice) { _pack!.Options.InfluenceSways = choice == "off" ? false : null; }

    private void SetResilienceCushions(string choice) { _pack!.Options.ResilienceCushions = choice == "off" ? false : null; }

    private void SetPlaces(string choice) { _pack!.Options.Places = choice == "off" ? false : null; }

    // "on" chooses it for every visitor; cleared leaves it to each visitor.
    private void SetDistantWitnesses(string choice) { _pack!.Options.DistantWitnessesSeeWho = choice == "on" ? true : null; }

    private void SetMovesElsewhere(string choice) { _pack!.Options.MovesElsewhere = choice == "off" ? false : null; }

    private void SetSideCharactersMove(string choice) { _pack!.Options.SideCharactersMove = choice == "off" ? false : null; }

    // posting together: "on" chooses it for every visitor.
    private void SetWaitForCharacters(string choice) { _pack!.Options.WaitForCharacters = choice == "on" ? true : null; }

    /// <summary>
    /// Like SetWaitForCharacters, this can only be forced on or left to the visitor.
    /// </summary>
    private void SetWaitForAll(string choice) { _pack!.Options.WaitForAll = choice == "on" ? true : null; }

    private void SetScenesWait(string choice) { _pack!.Options.ScenesWait = choice == "off" ? false : null; }

    private void SetPostsJudged(string choice) { _pack!.Options.CharacterPostsJudged = choice == "off" ? false : null; }

    private void SetAskForHelp(string choice) { _pack!.Options.AskForHelp = choice == "off" ? false : null; }

    private void SetReadProgress(string choice) { _pack!.Options.ReadProgress = choice == "off" ? false : null; }

    private void SetCircleLoyalty(string choice) { _pack!.Options.CircleLoyalty = choice == "off" ? false : null; }

    private void SetSchemes(string choice) { _pack!.Options.Schemes = choice == "off" ? false : null; }

    private void SetSchemesDriveOut(string choice) { _pack!.Options.SchemesDriveOut = choice == "off" ? false : null; }

    private void SetHelpNeedsPosition(string choice) { _pack!.Options.HelpNeedsPosition = choice == "off" ? false : null; }

    private void SetScoutRecruits(string choice) { _pack!.Options.ScoutRecruits = choice == "off" ? false : null; }

    private void SetGoalTalkDaily(string choice) { _pack!.Options.GoalTalkDaily = choice == "off" ? false : null; }

    // three states again: true/false are a choice made about this pack, cleared leaves it to each visitor.
    private string JoiningChoice => _pack!.Options.AskToJoin == true ? "ask" : _pack.Options.AskToJoin == false ? "slot" : "";

    /// <summary>
    /// "ask" maps to true and "slot" to false; anything else gives null. These are the same strings
    /// JoiningChoice reads back.
    /// </summary>
    private void SetJoining(string choice) => _pack!.Options.AskToJoin = choice == "ask" ? true : choice == "slot" ? false : null;

    /// <summary>
    /// Choosing "none" also clears FullCircles, and choosing "full" or "allies" also clears
    /// Circles, so CirclesChoice always reads back the choice that was made.
    /// </summary>
    private void SetCircles(string choice)
    {
        (_pack!.Options.Circles, _pack.Options.FullCircles) = choice switch
        {
            "none" => (false, (bool?)null),
            "full" => ((bool?)null, true),
            "allies" => ((bool?)null, false),
            _ => ((bool?)null, (bool?)null),
        };
    }

    /// <summary>A number box's value, clamped to the given range; null when it is not a number.</summary>
    private static int? Num(ChangeEventArgs e, int min, int max)
        => int.TryParse(e.Value?.ToString(), out var n) ? Math.Clamp(n, min, max) : null;

    // A comma-separated form box held as an ordered list, and back.
    private static string Commas(List<string> list) => string.Join(", ", list);

    /// <summary>
    /// Spaces around each entry are trimmed and empty entries are dropped, so "a, ,b," gives ["a",
    /// "b"]. Duplicates are kept, and an empty or null box gives an empty list.
    /// </summary>
    private static List<string> FromCommas(ChangeEventArgs e)
        => (e.Value?.ToString() ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>One answer per line - where an ordered text is written out in full, which a comma could
    /// never tell apart from a comma the designer meant.</summary>
    private static List<string> FromLines(ChangeEventArgs e)
        => (e.Value?.ToString() ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    // The :root variables of the default look's app.css, shown as the pack's starting point so the
    // designer edits real colours rather than writing a look from nothing. The frame's own variables
    // are left out.
    private string DefaultCss()
    {
        var look = "";
        try
        {
            var wwwroot = AppPlatform.WebRoot;
            if (wwwroot is not null)
            {
                var css = File.ReadAllText(Path.Combine(wwwroot, "app.css"));
                // Singleline lets .*? cross lines. The lazy match stops at the first "}" at the
                // start of a line, so it takes only the first :root block.
                var match = System.Text.RegularExpressions.Regex.Match(css, @":root\s*\{.*?\n\}", System.Text.RegularExpressions.RegexOptions.Singleline);
                if (match.Success) look = match.Value;
            }
        }
        catch { }
        if (look.Length == 0)
            look = ":root {\n    --bg: #0b0d12;\n    --panel: #12151c;\n    --panel-2: #181c25;\n    --line: #262b36;\n    --text: #e8eaf0;\n    --muted: #8a92a3;\n    --accent: #7c5cff;\n    --accent-2: #a68bff;\n}";
        // the frame's own variables are not the pack's to give: strip them out
        look = System.Text.RegularExpressions.Regex.Replace(look, @"\n\s*--(frame-h|bottom-bar):[^\n]*", "");
        return "/* This pack's look. These are the default look's colours and fonts: change any of them, or add CSS rules of your own. */\n" + look + "\n";
    }

    /// <summary>
    /// The Id is the key stored in _tab, which starts at "about"; the Label is only the text shown.
    /// </summary>
    private static readonly (string Id, string Label)[] Tabs =
    [
        ("about", "Pack"),
        ("world", "World"),
        ("main", "Main characters"),
        ("side", "Side characters"),
        ("events", "Night events"),
        ("milestones", "Milestones"),
        ("beats", "Story beats"),
        ("map", "Maps & places"),
        ("timeline", "Posts & relationships"),
        ("scenarios", "Scenarios"),
        ("look", "Look & music"),
    ];

    /// <summary>The music sets a pack can choose from. The pack only chooses which of them plays.</summary>
    private static readonly (string Id, string Label)[] MusicSets =
    [
        ("default", "✦ Brinobex (default)"),
        ("realworld", "🏙️ Real world"),
        ("fantasy", "🐉 Fantasy"),
        ("cyberpunk", "🌃 Cyberpunk"),
        ("space", "🚀 Space"),
        ("apocalypse", "🧟 Apocalypse"),
        ("victorian", "🎩 Victorian"),
        ("highschool", "🎒 High school"),
        ("superheroes", "🦸 Superheroes"),
    ];

    /// <summary>The starting stats - LevelRules.Keys, so a new skill stat cannot be missed here.</summary>
    private static readonly string[] StartingStatKeys = LevelRules.Keys;

    /// <summary>The places of this pack's own map, as a list to choose from. A place without an id is left
    /// out.</summary>
    private void PlaceOptions(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "datalist");
        __builder.AddAttribute(1, "id", "pack-places");
        // A pack with no map gives an empty list. Places with an empty id are skipped, since an
        // option needs a value to choose.
        foreach (var place in _pack!.Map?.AllPlaces.Where(p => IdOf(p).Length > 0) ?? Enumerable.Empty<Place>())
        {
            // Every option uses the same sequence numbers because each one is built at the same
            // place inside the loop.
            __builder.OpenElement(2, "option");
            __builder.AddAttribute(3, "value", IdOf(place));
            __builder.AddContent(4, place.Name);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
