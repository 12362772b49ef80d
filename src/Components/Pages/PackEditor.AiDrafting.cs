/*
 * Loads a setting pack for editing, lets AI requests draft parts of it, manages its uploaded
 * music, and renders editable milestone lists. On each parameter change the pack, its problems,
 * CSS and tracks are read from PackStore, normalized, then serialized as a baseline so Dirty can
 * tell unsaved edits by comparing JSON. Every AI button goes through RunAi, which records the
 * running job, passes a cancellation token to one drafting method and turns failures into a
 * message. Each drafting method awaits one PackWriter call and merges the result straight into
 * _pack, dropping empty entries and handles that KnownOrPlayer rejects.
 */
using System.Text.Json;
using Brinobex.Game;
using Brinobex.Game.Packs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

/// Edit a setting pack. The world is the writer's desk: tell it what you
/// want and the AI drafts the world, people, milestones and beats.
public partial class PackEditor : GameComponent
{
    /// <summary>
    /// Holds the label of the running AI job; while it is non-null every button built by AiButton
    /// renders disabled, so only one job runs at a time.
    /// </summary>
    string? _aiBusy;                 // what the AI is working on, if anything
    string? _aiError;
    /// <summary>
    /// Replaced on each RunAi; its token goes to the drafting work, and a cancellation surfacing as
    /// OperationCanceledException ends the job without an error message.
    /// </summary>
    CancellationTokenSource? _aiCts;
    bool _uploadingMusic;
    string? _musicError;

    /// <summary>
    /// The pack is loaded before its CSS and music, and the method stops if it is missing. An empty
    /// stored stylesheet falls back to DefaultCss before the snapshot, so the default does not
    /// count as an edit. Normalize runs before Snapshot so changes made by normalizing are part of
    /// the baseline rather than showing as unsaved.
    /// </summary>
    protected override void OnParametersSet()
    {
        _pack = PackStore.Load(Id);
        _problems = PackStore.Problems(Id);
        if (_pack is null) return;
        _css = PackStore.LookCss(Id);
        _tracks = PackStore.Music(Id);
        if (_css.Length == 0) _css = DefaultCss();
        Normalize();
        Snapshot();
    }

    /// The shape the editor works with, whatever was on disk.
    void Normalize() => PackMapEdit.Prepare(_pack!);

    /// <summary>
    /// Uses the same serializer options as Dirty, so an untouched pack compares equal.
    /// </summary>
    void Snapshot()
    {
        _savedJson = JsonSerializer.Serialize(_pack, PackStore.Json);
        _savedCss = _css;
    }

    /// <summary>
    /// Stylesheet differences count only when Look is "custom", matching Save, which stores the CSS
    /// only in that case.
    /// </summary>
    bool Dirty => _pack is not null && (JsonSerializer.Serialize(_pack, PackStore.Json) != _savedJson
        || (_pack.Look == "custom" && _css != _savedCss));

    /// <summary>
    /// Order matters: BeforeSave shapes the pack for disk, the CSS is written as empty unless the
    /// look is custom, and problems are re-read from what was stored. Normalizing and snapshotting
    /// last makes Dirty false right after saving.
    /// </summary>
    void Save()
    {
        if (_pack is null) return;
        PackMapEdit.BeforeSave(_pack);
        PackStore.Save(_pack);
        PackStore.SaveLookCss(_pack.Id, _pack.Look == "custom" ? _css : "");
        _problems = PackStore.Problems(_pack.Id);
        // "t" is the short time pattern of the current culture.
        _savedNote = "Saved " + DateTime.Now.ToString("t");
        Normalize();      // write what you've chosen in the form it will be in next time
        Snapshot();
    }

    [Inject] PackWriter Writer { get; set; } = null!;

    /// A button that asks the AI for one part of the pack.
    RenderFragment AiButton(string label, Func<CancellationToken, Task> work) => builder =>
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn small ai");
        // Every AI button is disabled while any job runs, not just this one.
        builder.AddAttribute(2, "disabled", _aiBusy is not null);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAi(label, work)));
        builder.AddContent(4, "✨ " + label);
        builder.CloseElement();
    };

    /// <summary>
    /// The busy label is set and the old error cleared before awaiting, and the finally block
    /// clears the label whether the work succeeds, is cancelled or throws. Other exceptions become
    /// a message naming the button's label.
    /// </summary>
    async Task RunAi(string label, Func<CancellationToken, Task> work)
    {
        _aiBusy = label;
        _aiError = null;
        _aiCts = new CancellationTokenSource();
        try
        {
            await work(_aiCts.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _aiError = $"\"{label}\" didn't work: {ex.Message} (check the AI settings)."; }
        finally { _aiBusy = null; }
    }

    /// The world: its name, setting, tone, situation and what's trending.
    async Task WriteWorld(CancellationToken ct)
    {
        var g = await Writer.WorldAsync(_pack!, ct);
        var w = _pack!.World;
        // An empty generated name keeps the current one, whereas setting, tone and situation are
        // always overwritten. Trending tags lose a leading '#', so " #harvest " becomes "harvest",
        // and blanks are dropped.
        if (g.WorldName.Length > 0) w.Name = g.WorldName.Trim();
        w.Setting = g.Setting.Trim();
        w.Tone = g.Tone.Trim();
        w.Situation = g.Situation.Trim();
        w.Trending = g.Trending.Select(t => t.Trim().TrimStart('#')).Where(t => t.Length > 0).ToList();
        // Generated characters are taken only when the pack has no main characters yet.
        if (_pack.MainCharacters.Count == 0)
            _pack.MainCharacters.AddRange(g.Characters.Where(c => c.Name.Length > 0).Select(PackWriter.Character));
        PackWriter.AddCalendarDates(_pack, g.CalendarDates);
    }

    async Task WriteLore(CancellationToken ct)
    {
        // New lore is appended after a blank line; an empty reply leaves the lore unchanged.
        var text = (await Writer.LoreAsync(_pack!, ct)).Trim();
        if (text.Length > 0)
            _pack!.World.Lore = _pack.World.Lore.Length > 0 ? _pack.World.Lore + "\n\n" + text : text;
    }

    /// A handful of people to make the town alive.
    async Task InventPeople(bool main, CancellationToken ct)
    {
        var list = main ? _pack!.MainCharacters! : _pack!.SideCharacters;
        // Handles already used by main and side characters, so new people never share one.
        var taken = _pack.MainCharacters.Concat(_pack.SideCharacters).Select(HandleOf).ToHashSet();
        // Asks for four main characters or six side characters.
        foreach (var g in await Writer.CharactersAsync(_pack, main ? 4 : 6, main, ct))
        {
            if (g.Name.Length == 0) continue;
            var c = PackWriter.Character(g);
            if (!main) { c.FirstPost = ""; }       // a side character has nothing to say aloud
            var handle = HandleOf(c);
            // Suffixes count up from 2 until free: if "mira" and "mira2" are taken the new one
            // becomes "mira3". Each chosen handle is added to taken, so duplicates within one
            // reply are separated too.
            for (var n = 2; taken.Contains(handle); n++) handle = HandleOf(c) + n;
            c.Handle = handle;
            taken.Add(handle);
            list.Add(c);
        }
    }

    /// Storyline for the pack as a whole, or for one character's own arc
    async Task WriteStoryline(PackCharacter? who, CancellationToken ct)
    {
        // A character's own arc gets three milestones, the pack-wide storyline five; untitled ones
        // are dropped.
        var into = (who?.Milestones ?? _pack!.Milestones)!;
        var count = who is not null ? 3 : 5;
        into.AddRange((await Writer.MilestonesAsync(_pack!, who, count, ct)).Where(m => m.Title.Length > 0).Select(PackWriter.Milestone));
    }

    // Night events: what happens in the town while nobody is watching
    async Task WriteEvents(CancellationToken ct)
    {
        var into = _pack!.NightEvents!;
        // Events without a description are dropped, and only people who pass KnownOrPlayer are
        // kept before the event is placed with its time, gathering and unseen flag.
        into.AddRange((await Writer.NightEventsAsync(_pack, 5, ct)).Where(e => e.Description.Length > 0).Select(e => PackWriter.Placed(_pack, PackWriter.Event(e.Title, e.Description, e.People.Where(KnownOrPlayer)), e.At, e.Gather, unseen: e.Unseen)));
    }

    /// Narrative beats: the pack's own storyline, day by day. Each one may
    /// carry a post by a named person and an event.
    async Task WriteBeats(CancellationToken ct)
    {
        // New beats start the day after the latest existing one, or on day 2 when there are none.
        var day = _pack!.Beats!.Count > 0 ? _pack.Beats.Max(b => b.Day) + 1 : 2;
        foreach (var g in (await Writer.BeatsAsync(_pack, 4, ct)).OrderBy(b => b.Day))
        {
            // A beat's post is kept only when someone known to the pack says it
            var post = KnownOrPlayer(g.PostBy) && g.PostBy != "player" && g.PostText.Length > 0
                ? new PackPost { Handle = GameService.CleanHandle(g.PostBy), Text = g.PostText.Trim() } : new PackPost();
            var dayEvent = g.EventDescription.Length > 0 ? PackWriter.Placed(_pack, PackWriter.Event(g.EventTitle, g.EventDescription), g.EventAt, g.EventGather, g.EventMissable, g.EventUnseen) : new PackEvent();
            // Days only move forward. With a latest existing beat on day 3, day starts at 4, and
            // generated days 2, 5, 5 are stored as 4, 5, 6.
            _pack.Beats!.Add(new PackBeat { Day = Math.Max(day, g.Day), Situation = g.Situation.Trim(), Post = post, Event = dayEvent });
            day = Math.Max(day, g.Day) + 1;
        }
    }

    /// A few things already said in the town, so there's something to read
    /// on the first day rather than an empty feed
    async Task WritePosts(CancellationToken ct)
    {
        var into = _pack!.Posts!;
        into.AddRange((await Writer.PostsAsync(_pack, 6, ct))
            .Where(p => p.Text.Length > 0 && KnownOrPlayer(p.Handle) && p.Handle != "player")
            .Select(p => new PackPost { Handle = GameService.CleanHandle(p.Handle), Text = p.Text.Trim() }));
    }

    /// How people already stand towards one another, so the pack doesn't
    /// begin among strangers.
    async Task WriteRelationships(CancellationToken ct)
    {
        var into = _pack!.Relationships!;
        into.AddRange((await Writer.RelationshipsAsync(_pack, 5, ct))
            .Where(r => KnownOrPlayer(r.From) && r.From != "player" && KnownOrPlayer(r.To)
                     && GameService.CleanHandle(r.From) != GameService.CleanHandle(r.To))
            .Select(r => new PackRelationship { From = GameService.CleanHandle(r.From), To = GameService.CleanHandle(r.To),
                                                Value = Math.Clamp(r.Value, -100, 100), Note = r.Note.Trim() }));
    }

    /// A new palette, light or dark, for the pack's own stylesheet
    async Task Palette(bool light, CancellationToken ct)
    {
        var before = _css;
        // The palette is applied to the current stylesheet; it only counts as unsaved when the
        // look is "custom".
        _css = PackWriter.WithPalette(before, await Writer.PaletteAsync(_pack!, light, ct));
    }

    /// Only hand over handles that are real people in the pack (or The player)
    bool KnownOrPlayer(string handle)
    {
        // The handle is cleaned first, then matched against every main and side character's
        // handle; "player" is always accepted.
        var h = GameService.CleanHandle(handle);
        return h == "player" || _pack!.MainCharacters.Concat(_pack.SideCharacters).Any(c => HandleOf(c) == h);
    }

    /// The music you put in: added to what's there
    async Task AddMusic(InputFileChangeEventArgs e)
    {
        // The flag is set before any file is read and cleared in finally, along with reloading the
        // track list, so the list reflects whatever was stored even when a file fails.
        _uploadingMusic = true;
        _musicError = null;
        var skipped = new List<string>();
        try
        {
            // At most 200 files are taken from one selection.
            foreach (var file in e.GetMultipleFiles(e.FileCount).Take(200))
            {
                try
                {
                    // Each file is capped at 40 MB; a larger one raises IOException, recorded as
                    // over the limit below.
                    await using var input = file.OpenReadStream(40L * 1024 * 1024);
                    await using var memory = new MemoryStream();
                    await input.CopyToAsync(memory);
                    // The buffer is rewound so SaveMusic reads from the start; a null result means
                    // the store refused the file.
                    memory.Position = 0;
                    if (PackStore.SaveMusic(_pack!.Id, file.Name, memory) is null) skipped.Add(file.Name);
                }
                catch (IOException) { skipped.Add(file.Name + " (over 40 MB)"); }
            }
        }
        finally
        {
            _uploadingMusic = false;
            _tracks = PackStore.Music(_pack!.Id);
            // One message lists every skipped file.
            if (skipped.Count > 0)
                _musicError = "Not added: " + string.Join(", ", skipped) + ". Music must be .ogg, .mp3, .m4a or .wav, up to 40 MB.";
        }
    }

    /// <summary>
    /// Clears any reference to the deleted file, both as title music and among reserved tracks.
    /// </summary>
    void RemoveTrack(PackTrack t)
    {
        PackStore.DeleteMusic(_pack!.Id, t.File);
        _tracks = PackStore.Music(_pack.Id);
        if (_pack.TitleMusic == t.File) _pack.TitleMusic = "";
        _pack.ReservedMusic.Remove(t.File);
    }

    void SetReserved(string file, bool on)
    {
        // Removing before adding means switching a file on twice leaves a single entry.
        _pack!.ReservedMusic.Remove(file);
        if (on) _pack.ReservedMusic.Add(file);
    }

    /// An ordered list of milestones: numbered, reorderable, removable
    /// — shared by the pack's own storyline and each character's own arc
    RenderFragment MilestoneList(List<PackMilestone> list, bool global) => builder =>
    {
        // Each row is one milestone; its delete and move callbacks capture this list and this
        // milestone.
        foreach (var m in list)
        {
            // The position is looked up for each row and shown one-based, so the first milestone
            // reads "1.".
            var i = list.IndexOf(m);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pack-milestone");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "pack-row");

            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "muted");
            builder.AddContent(6, (i + 1) + ".");
            builder.CloseElement();

            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "class", "grow");
            builder.AddAttribute(9, "placeholder", "Milestone title");
            builder.AddAttribute(10, "value", BindConverter.FormatValue(m.Title));
            // The binder writes the edited text back into the milestone, and
            // SetUpdatesAttributeName marks value as the bound attribute.
            builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => m.Title = value, m.Title));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            // The audience choice appears only in the pack-wide list, not in a character's own
            // arc.
            if (global)
            {
                builder.OpenElement(12, "select");
                builder.AddAttribute(13, "value", BindConverter.FormatValue(m.For));
                builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => m.For = value, m.For));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(15, "option");
                builder.AddAttribute(16, "value", "anyone");
                builder.AddContent(17, "anyone");
                builder.CloseElement();
                builder.OpenElement(18, "option");
                builder.AddAttribute(19, "value", "player");
                builder.AddContent(20, "players");
                builder.CloseElement();
                builder.OpenElement(21, "option");
                builder.AddAttribute(22, "value", "character");
                builder.AddContent(23, "characters");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn ghost small");
            // The first row cannot move up.
            builder.AddAttribute(26, "disabled", i == 0);
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Move(list, m, -1)));
            builder.AddContent(28, "↑");
            builder.CloseElement();

            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "btn ghost small neg");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { list.Remove(m); }));
            builder.AddContent(32, "✕");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "placeholder", "What it's about (optional)");
            builder.AddAttribute(35, "value", BindConverter.FormatValue(m.Description));
            builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => m.Description = value, m.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(37, "textarea");
            builder.AddAttribute(38, "rows", "2");
            builder.AddAttribute(39, "placeholder", "Objectives, one per line (up to 4)");
            builder.AddAttribute(40, "value", string.Join("\n", m.Objectives));
            // Objectives are shown one per line and rebuilt by FromLines whenever the text
            // changes.
            builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { m.Objectives = FromLines(e); }));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", "btn small");
        // Appends an empty milestone, which renders as a new last row.
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => list.Add(new PackMilestone())));
        builder.AddContent(45, "+ Add a milestone");
        builder.CloseElement();
    };
}
