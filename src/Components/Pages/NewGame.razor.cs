/*
 * Builds the host's new-world page: a form that fills one WorldSetup, and then, once the local
 * model has produced a world, a second view where the host picks which generated characters start
 * in it. Every control writes straight into _setup. Generate passes it to the game service,
 * ShowDraft keeps the returned GameState in _draft, and BuildRenderTree shows the draft view
 * instead of the form whenever _draft is set. That lasts until Start hands the draft and the
 * chosen ids back to the game service, or Discard clears it. Scenarios arrive four ways (built-in,
 * saved or from a pack, designed by the AI, pasted as JSON), and all of them pass through Tested
 * or AddScenario into Toggle, which keeps the ticked list and the victory mode in step. A setting
 * pack pre-fills the form through UsePack, and on a dedicated server the form queues the world on
 * the server instead of generating it here.
 */
using System.Globalization;
using Brinobex.Components.Shared;
using Brinobex.Game;
using Brinobex.Game.Packs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Pages;

/// <summary>
/// Only hosts get the form: when IsHost is false, BuildRenderTree shows HostOnly in place of
/// everything but the title.
/// </summary>
[Route("/new")]
public class NewGame : GameComponent
{
    /// <summary>
    /// Each entry pairs a button label and icon with the sentence actually written into
    /// _setup.Theme. The grid marks a button as chosen by comparing that whole sentence, so editing
    /// the free text box leaves no button highlighted. The first entry is the starting theme.
    /// </summary>
    private static readonly (string Name, string Icon, string Theme)[] Themes =
    [
        ("Real world", "🏙️", "The modern real world, present day, in a busy city"),
        ("Fantasy", "🐉", "High fantasy kingdom of magic, guilds and dragons"),
        ("Cyberpunk", "🌃", "Neon cyberpunk megacity ruled by corporations"),
        ("Space", "🚀", "A sprawling space station at the edge of known space"),
        ("Apocalypse", "🧟", "A survivor settlement after the zombie apocalypse"),
        ("Victorian", "🎩", "Victorian London full of scandal and invention"),
        ("High school", "🎒", "A dramatic high school in a small town"),
        ("Superheroes", "🦸", "A city where superheroes and villains are celebrities"),
    ];

    /// <summary>
    /// Holds the player's saved scenarios. It is checked for each scenario's Save state, listed for
    /// re-use, and updated by the Save and ✕ buttons.
    /// </summary>
    [Inject] private SettingsStore Store { get; set; } = default!;
    /// <summary>
    /// Tells the form whether pictures are on and previews the draft's profile pictures. It also
    /// raises DraftChanged, which re-renders this page.
    /// </summary>
    [Inject] private AvatarService Avatars { get; set; } = default!;

    /// <summary>
    /// The single object the whole form edits. Generate, QueueOnServer and the pack and scenario
    /// handlers all read or fill this same instance. Discard keeps it, so a regenerated world uses
    /// the same choices.
    /// </summary>
    private readonly WorldSetup _setup = new() { Theme = Themes[0].Theme };
    /// <summary>
    /// When null, the setup form shows. ShowDraft sets it after generation (or on a reload into an
    /// open lobby), and Discard clears it.
    /// </summary>
    private GameState? _draft;
    private string? _pick;                                       // the generated character who starts in the player's circle
    /// <summary>
    /// ShowDraft replaces it for each new draft. ToggleWorldsOwn caps it at Limit, and in a lobby
    /// Prune trims it to the candidates still left.
    /// </summary>
    private HashSet<string> _picks = [];                         // the generated characters who start as the world's own
    private HashSet<string> _required = [];                      // main characters the setting's groups and story need from the start
    /// <summary>
    /// Shown as an alert above the action buttons. It is cleared when Generate starts and set when
    /// generation is cancelled or fails.
    /// </summary>
    private string? _error;
    /// <summary>
    /// The latest progress text reported during generation.
    /// </summary>
    private string _progress = "";
    /// <summary>
    /// True while Generate runs. Nearly every form control binds its disabled state to it, and the
    /// action area shows progress and Cancel instead of the buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Written once a second from the timer thread; it is read only for the seconds count shown
    /// beside the progress text.
    /// </summary>
    private TimeSpan _elapsed;
    /// <summary>
    /// Cancels the running Generate. The Cancel button triggers it, and so does Dispose when the
    /// page goes away.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// A thread-pool timer, so its callback re-enters the component through InvokeAsync. It is
    /// disposed when generation ends and in Dispose.
    /// </summary>
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Confirmation text shown after QueueOnServer; it stays until the page is left.
    /// </summary>
    private string? _queued;

    // Ready-made world bundles.
    private List<SettingPack> _packs = PackStore.All();
    private SettingPack? _pack;          // the pack chosen for the world being made (its look is this page's look until it's left)
    private string _packCss = "";        // that pack's look.css, if it chose a custom look
    /// <summary>
    /// Import or pack error text. It is cleared when a pack is used and when another import starts.
    /// </summary>
    private string? _packError;
    /// <summary>
    /// Switches the import label's text while an upload is being copied and read.
    /// </summary>
    private bool _importing;
    private string? _confirmDelete;          // the saved pack whose Delete is waiting for a second click

    // Story-shaping scenarios, optional extra rules.
    private string? _scenarioMode;            // null, "describe" or "json"
    /// <summary>
    /// The description handed to the designer. KeepFixing passes it along too, unless the JSON form
    /// is open.
    /// </summary>
    private string _scenarioDesc = "";
    /// <summary>
    /// Pasted JSON, which the Check button hands to GameService.ImportScenario.
    /// </summary>
    private string _scenarioJson = "";
    /// <summary>
    /// Progress text from designing or fixing, shown beside its Cancel button.
    /// </summary>
    private string _scenarioProgress = "";
    /// <summary>
    /// The last tested scenario that is not usable, shown as a card with its problems. Tested
    /// clears it again when a result is usable; Dismiss and a new design also set it to null.
    /// </summary>
    private ScenarioDraft? _scenarioDraft;
    private readonly List<ScenarioSpec> _added = [];                   // scenarios tried on this page (built-in, saved, designed or pasted), kept until forgotten
    private readonly Dictionary<ScenarioSpec, string> _reports = [];   // the test's summary, shown under it
    private readonly Dictionary<ScenarioSpec, List<string>> _warnings = [];   // the testers' lesser complaints, which never stop a world being made
    private readonly HashSet<ScenarioSpec> _builtIn = [];              // the built-in ones tried here, which have no Save button
    /// <summary>
    /// True while DesignScenario or KeepFixing waits on the AI. While it is set, the design button
    /// is hidden and adding more scenarios is disabled.
    /// </summary>
    private bool _designing;
    /// <summary>
    /// Cancels a design or fix round; a cancelled KeepFixing puts the earlier draft back.
    /// </summary>
    private CancellationTokenSource? _scenarioCts;
    private VictoryMode? _raceBeforeScenario;   // the race a scenario's own win interrupted (put back when both kinds end up on again)

    /// <summary>
    /// Writes the page by hand with fixed sequence numbers. Each number must stay unique and
    /// unchanged at its call site so Blazor's diff can match frames between renders, and helpers
    /// that are called repeatedly wrap their output in regions. The title always renders;
    /// everything else depends on whether the user hosts and whether a draft exists.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "New world · Brinobex")));
        builder.CloseComponent();
        // A non-host sees the title and the HostOnly notice, and nothing below is built.
        if (!IsHost)
        {
            builder.OpenComponent<HostOnly>(3);
            builder.CloseComponent();
            return;
        }
        // Always rendered, so the page takes the theme's look, or the chosen pack's look with its
        // stylesheet. That stylesheet stays empty unless the pack picked a custom look.
        builder.OpenComponent<WorldLook>(4);
        builder.AddComponentParameter(5, "Theme", _setup.Theme);
        builder.AddComponentParameter(6, "Look", _pack?.Look);
        builder.AddComponentParameter(7, "Css", _packCss);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "wizard");
        // With a lobby open, a plain link would leave it running for anyone who joined. The back
        // control therefore becomes a button that goes through LeaveToMenu, which closes the lobby
        // first.
        if (_draft is { Lobby: true })
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "back linklike");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveToMenu));
            builder.AddAttribute(14, "title", "Closes the lobby: anyone in it is told it's gone");
            builder.AddMarkupContent(15, "← Main menu (closes the lobby)");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(16, "<a class=\"back\" href=\"/\">← Main menu</a>");
        }
        // The form and the draft view never show together: _draft decides which one fills the
        // wizard.
        if (_draft is null)
            RenderSetup(builder);
        else
            RenderDraft(builder, _draft);
        builder.CloseElement();
    }

    /// <summary>The form the world is made from.</summary>
    private void RenderSetup(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(17, "<h1>Create a world</h1>\n");
        builder.AddMarkupContent(18, "<p class=\"muted\">Pick a theme and add whatever detail you like. The local model will invent the setting, a cast of main characters and the people of the timeline.</p>");
        builder.AddMarkupContent(19, "<h3>Setting pack <small class=\"muted\">(optional)</small></h3>");
        // A chosen pack shows as a card with its summary. Without one, the saved packs and the
        // import control are offered instead.
        if (_pack is { } pack)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "card pack-card");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "row");
            builder.OpenElement(24, "b");
            builder.AddMarkupContent(25, "📦 ");
            builder.AddContent(26, pack.Name);
            builder.CloseElement();
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "btn ghost small");
            builder.AddAttribute(29, "disabled", _busy);
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DropPack));
            builder.AddContent(31, "Don't use it");
            builder.CloseElement();
            builder.CloseElement();
            // A pack with an empty description gets no paragraph.
            if (pack.Description.Length > 0)
            {
                builder.OpenElement(32, "p");
                builder.AddAttribute(33, "class", "muted");
                builder.AddContent(34, pack.Description);
                builder.CloseElement();
            }
            builder.OpenElement(35, "small");
            builder.AddAttribute(36, "class", "muted");
            builder.AddContent(37, PackSummary(pack));
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n");
            builder.AddMarkupContent(39, "<small class=\"muted\">Everything it sets is filled in below; you can still change it.</small>");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(40, "<p class=\"muted small-note\">A ready-made world: its setting, people, events and storylines. The AI carries on once they're used up. Imported packs stay here for next time.</p>\n");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "pack-list");
            // Each saved pack gets a use button and a delete control. The foreach variable is
            // fresh on every pass, so each lambda below acts on its own pack.
            foreach (var p in _packs)
            {
                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "class", "saved-pack");
                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "class", "theme");
                builder.AddAttribute(47, "disabled", _busy);
                builder.AddAttribute(48, "title", p.Description);
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UsePack(p)));
                builder.AddMarkupContent(50, "📦 ");
                builder.AddContent(51, p.Name);
                builder.CloseElement();
                // Deleting takes two clicks. ✕ stores the pack's id, which swaps in a confirm
                // button showing the pack's size and a Keep button. Because one field holds the
                // id, arming another pack disarms the first.
                if (_confirmDelete == p.Id)
                {
                    builder.OpenElement(52, "button");
                    builder.AddAttribute(53, "class", "btn danger small");
                    builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePack(p)));
                    builder.AddContent(55, "Delete ");
                    builder.AddContent(56, Size(p));
                    builder.AddContent(57, "?");
                    builder.CloseElement();
                    builder.AddMarkupContent(58, "\n");
                    builder.OpenElement(59, "button");
                    builder.AddAttribute(60, "class", "btn ghost small");
                    builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = null; }));
                    builder.AddContent(62, "Keep");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(63, "button");
                    builder.AddAttribute(64, "class", "btn ghost small");
                    builder.AddAttribute(65, "title", "Delete this pack from this computer");
                    builder.AddAttribute(66, "disabled", _busy);
                    builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmDelete = p.Id; }));
                    builder.AddMarkupContent(68, "✕");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // The visible label wraps a hidden InputFile, so a click on the label opens the file
            // picker. The accept, disabled and hidden values are passed through to the underlying
            // input element as extra attributes.
            builder.OpenElement(69, "label");
            builder.AddAttribute(70, "class", "btn ghost small pack-import");
            builder.AddContent(71, _importing ? "Importing…" : "Import a pack (.zip)");
            builder.AddMarkupContent(72, "\n");
            builder.OpenComponent<InputFile>(73);
            builder.AddComponentParameter(74, "accept", ".zip");
            // Picking a file runs ImportPack, which uses the pack at once if it imports.
            builder.AddComponentParameter(75, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportPack));
            builder.AddComponentParameter(76, "disabled", _busy || _importing);
            builder.AddComponentParameter(77, "hidden", true);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_packError != null)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "alert");
            builder.AddContent(80, _packError);
            builder.CloseElement();
        }

        builder.AddMarkupContent(81, "<h3>Theme</h3>\n");
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "theme-grid");
        // Clicking a theme replaces the whole theme text with that entry's sentence. The button
        // counts as "on" only while the text matches that sentence exactly.
        foreach (var (name, icon, theme) in Themes)
        {
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "theme " + (_setup.Theme == theme ? "on" : ""));
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _setup.Theme = theme; }));
            builder.AddAttribute(87, "disabled", _busy);
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "ticon");
            builder.AddContent(90, icon);
            builder.CloseElement();
            builder.AddContent(91, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n");
        builder.OpenElement(93, "label");
        builder.AddMarkupContent(94, "Theme (edit freely)\n");
        builder.OpenElement(95, "input");
        builder.AddAttribute(96, "disabled", _busy);
        // Binds on change, so _setup.Theme updates when the field loses focus or Enter is pressed,
        // not on each key.
        builder.AddAttribute(97, "value", BindConverter.FormatValue(_setup.Theme));
        builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.Theme = value, _setup.Theme));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n");
        builder.OpenElement(100, "label");
        builder.AddContent(101, "Setting details ");
        builder.AddMarkupContent(102, "<small>(optional: places, conflicts, era, vibe…)</small>\n");
        builder.OpenElement(103, "textarea");
        builder.AddAttribute(104, "rows", "3");
        builder.AddAttribute(105, "disabled", _busy);
        builder.AddAttribute(106, "placeholder", "e.g. A small coastal town where a celebrity chef has just opened a restaurant and everyone has opinions.");
        builder.AddAttribute(107, "value", BindConverter.FormatValue(_setup.Details));
        builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.Details = value, _setup.Details));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(109, "label");
        builder.AddContent(110, "The story starts on ");
        builder.AddMarkupContent(111, "<small class=\"muted\">(day 1's date: the game shows dates and the story knows them; clear it to count days only)</small>\n");
        builder.OpenElement(112, "input");
        builder.AddAttribute(113, "type", "date");
        builder.AddAttribute(114, "disabled", _busy);
        // A browser date input exchanges values as yyyy-MM-dd whatever the locale, so the value is
        // formatted and parsed with that pattern and the invariant culture.
        builder.AddAttribute(115, "value", BindConverter.FormatValue(_setup.StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.StartDate = value, _setup.StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n");
        // Each Option call opens a region with its own numbering, so only the number passed in has
        // to be unique at this level.
        Option(builder, 118, _setup.StoryDates, v => _setup.StoryDates = v, _busy,
            "<span><b>The story adds dates</b>: whatever the world's news says is coming up starts on the calendar, and as things happen the story puts the odd date on it (a dance, an election) and sets up the occasional follow-up. " +
            "<small class=\"muted\">Untick for a fixed story whose dates are the setting's alone (its scenario can turn this on later).</small></span>");
        Option(builder, 127, _setup.Spectate, v => _setup.Spectate = v, _busy,
            "<span><b>Watch, don't play</b>: you're not in this world. The main characters you pick play it out among themselves while you read everything, " +
            "their private messages and thoughts included. <small class=\"muted\">Good for a dedicated server (friends can still join if it's multiplayer) or for seeing how the characters behave.</small></span>");
        Option(builder, 136, _setup.NoCircles, v => _setup.NoCircles = v, _busy,
            "<span><b>No circles</b>: every main character is the world's own, chasing goals of their own and playing to win. Nobody brings anyone into a circle, " +
            "players included, and levelling gives stat points only. <small class=\"muted\">The world's own can still befriend, plot and fall out with each other and with you.</small></span>");
        // Warns when circles are off but a ticked scenario has a trigger on "circle", because
        // those rules can then never fire.
        if (_setup.NoCircles && _setup.Scenarios.Any(s => s.Triggers.Any(t => t.When == "circle")))
            builder.AddMarkupContent(145, "<p class=\"muted small-note\">⚠ A scenario you picked has rules for when someone brings someone into their circle. Without circles they never happen.</p>");

        // A watcher has no player profile, so the "You" section is left out; the fields keep
        // whatever was typed.
        if (!_setup.Spectate)
            RenderPlayer(builder);

        builder.AddMarkupContent(215, "<h3>Profile pictures</h3>");
        // With pictures off, a note explains why. The style choices below still render and are
        // saved in the setup.
        if (!Avatars.Enabled)
        {
            builder.OpenElement(216, "p");
            builder.AddAttribute(217, "class", "muted small-note");
            builder.AddContent(218, "Pictures are off on this ");
            builder.AddContent(219, AppPlatform.Device);
            builder.AddMarkupContent(220, " (Settings → Pictures), so everyone gets a simple drawn avatar for now. These choices are kept for when you turn them on.");
            builder.CloseElement();
        }
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "avatar-styles");
        // One button per known style, compared by key. "custom" is one more choice, which reveals
        // the free-text style field below.
        foreach (var style in AvatarLook.Styles)
        {
            builder.OpenElement(223, "button");
            builder.AddAttribute(224, "class", "theme " + (_setup.AvatarStyle == style.Key ? "on" : ""));
            builder.AddAttribute(225, "disabled", _busy);
            builder.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _setup.AvatarStyle = style.Key; }));
            builder.AddContent(227, style.Label);
            builder.CloseElement();
        }
        builder.OpenElement(228, "button");
        builder.AddAttribute(229, "class", "theme " + (_setup.AvatarStyle == "custom" ? "on" : ""));
        builder.AddAttribute(230, "disabled", _busy);
        builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _setup.AvatarStyle = "custom"; }));
        builder.AddMarkupContent(232, "Your own…");
        builder.CloseElement();
        builder.CloseElement();
        if (_setup.AvatarStyle == "custom")
        {
            builder.OpenElement(233, "label");
            builder.AddContent(234, "Picture style ");
            builder.AddMarkupContent(235, "<small>(a few words, e.g. \"claymation\", \"1970s polaroid\", \"stained glass\")</small>\n");
            builder.OpenElement(236, "input");
            builder.AddAttribute(237, "maxlength", "120");
            builder.AddAttribute(238, "disabled", _busy);
            builder.AddAttribute(239, "value", BindConverter.FormatValue(_setup.CustomAvatarStyle));
            builder.AddAttribute(240, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.CustomAvatarStyle = value, _setup.CustomAvatarStyle));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        Option(builder, 241, _setup.AbstractAvatars, v => _setup.AbstractAvatars = v, _busy,
            "<span><b>Not everyone posts a selfie</b>: many ordinary users get a pet, scenery, an emblem, a cartoon or a silhouette instead, like real social media. " +
            "<small class=\"muted\">You and the main characters keep your own looks.</small></span>");
        // Multiplayer options appear only where the platform can host, and the two follow-up
        // options only once Multiplayer is ticked. Hiding them does not reset their values in
        // _setup.
        if (AppPlatform.CanHost)
        {
            Option(builder, 250, _setup.Multiplayer, v => _setup.Multiplayer = v, _busy,
                "<span><b>Host a multiplayer world</b>: friends on your home network join with an invite link and play in the same world, each as themselves. " +
                "The night starts when everyone has finished their day. <small class=\"muted\">(Playing over the internet, e.g. with Tailscale, isn't supported yet.)</small></span>");
            if (_setup.Multiplayer)
            {
                Option(builder, 259, _setup.WaitForAll, v => _setup.WaitForAll = v, _busy,
                    "<span><b>Wait for all players</b>: the day only ends once every player has finished theirs, even someone who's away. " +
                    "<small class=\"muted\">Off: after a few minutes away, a player's day ends without them.</small></span>");
                Option(builder, 268, _setup.Public, v => _setup.Public = v, _busy,
                    "<span><b>Public</b>: listed under <b>Public servers</b> on everyone's main menu, for anyone to find and join, even " +
                    "from outside your home network. <small class=\"muted\">Off: private, only people you send the invite link to " +
                    "can join. You can change this in the lobby.</small></span>");
            }
        }
        // The range runs from 3 to 12 and binds on input rather than on change, so the number
        // printed beside it follows the slider while it is dragged.
        builder.OpenElement(277, "label");
        builder.AddContent(278, "Actions per day ");
        builder.AddMarkupContent(279, "<small>(posts &amp; DMs before the end-of-day event)</small>\n");
        builder.OpenElement(280, "input");
        builder.AddAttribute(281, "type", "range");
        builder.AddAttribute(282, "min", "3");
        builder.AddAttribute(283, "max", "12");
        builder.AddAttribute(284, "disabled", _busy);
        builder.AddAttribute(285, "value", BindConverter.FormatValue(_setup.ActionsPerDay));
        builder.AddAttribute(286, "oninput", EventCallback.Factory.CreateBinder(this, value => _setup.ActionsPerDay = value, _setup.ActionsPerDay));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddContent(287, " ");
        builder.OpenElement(288, "b");
        builder.AddContent(289, _setup.ActionsPerDay);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(290, "\n");
        Option(builder, 291, _setup.WaitForCharacters, v => _setup.WaitForCharacters = v, _busy,
            "<span><b>Wait for characters</b>: the day only ends once every main character has taken all their turns too. " +
            "<small class=\"muted\">Off: night falls when you're done, and any turns they haven't taken are lost.</small></span>");

        RenderScenarios(builder);
        RenderVictory(builder);
        RenderRules(builder);

        // Errors from Generate show here, above the buttons.
        if (_error != null)
        {
            builder.OpenElement(792, "div");
            builder.AddAttribute(793, "class", "alert");
            builder.AddContent(794, _error);
            builder.CloseElement();
        }
        builder.OpenElement(795, "div");
        builder.AddAttribute(796, "class", "wizard-actions");
        // The action area has three states: progress and Cancel while generating, queue buttons on
        // a dedicated server, and otherwise the Generate button.
        if (_busy)
        {
            builder.OpenElement(797, "div");
            builder.AddAttribute(798, "class", "progress-note");
            builder.AddMarkupContent(799, "<span class=\"dots\"><i></i><i></i><i></i></span> ");
            builder.AddContent(800, _progress);
            builder.AddContent(801, " ");
            builder.OpenElement(802, "small");
            builder.AddContent(803, "(");
            // Whole seconds since Generate began, refreshed by the timer.
            builder.AddContent(804, (int)_elapsed.TotalSeconds);
            builder.AddMarkupContent(805, "s — local models can take a minute or two)");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(806, "\n");
            builder.OpenElement(807, "button");
            builder.AddAttribute(808, "class", "btn ghost");
            builder.AddAttribute(809, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(810, "Cancel");
            builder.CloseElement();
        }
        else if (Game.Dedicated)
        {
            // After a queue request, a tick line confirms it and links to the server's settings.
            if (_queued != null)
            {
                builder.OpenElement(811, "div");
                builder.AddAttribute(812, "class", "progress-note");
                builder.AddMarkupContent(813, "✓ ");
                builder.AddContent(814, _queued);
                builder.AddContent(815, " ");
                builder.AddMarkupContent(816, "<a href=\"/server\">The server's settings</a>");
                builder.CloseElement();
            }
            builder.OpenElement(817, "button");
            builder.AddAttribute(818, "class", "btn primary big");
            // Both queue buttons need a non-blank theme. The player fields don't matter here,
            // because a server world is made watched.
            builder.AddAttribute(819, "disabled", string.IsNullOrWhiteSpace(_setup.Theme));
            builder.AddAttribute(820, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QueueOnServer(true)));
            builder.AddContent(821, "Make this the next world, now");
            builder.CloseElement();
            builder.AddMarkupContent(822, "\n");
            builder.OpenElement(823, "button");
            builder.AddAttribute(824, "class", "btn ghost");
            builder.AddAttribute(825, "disabled", string.IsNullOrWhiteSpace(_setup.Theme));
            builder.AddAttribute(826, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => QueueOnServer(false)));
            builder.AddContent(827, "Add it to the server's rotation");
            builder.CloseElement();
            builder.AddMarkupContent(828, "\n");
            builder.AddMarkupContent(829, "<p class=\"muted small-note\">On a server nobody plays from here: the world is made watched and open to joiners, whatever is ticked above. \"Now\" ends the world being played (it stays among the saves).</p>");
        }
        else
        {
            builder.OpenElement(830, "button");
            builder.AddAttribute(831, "class", "btn primary big");
            // && binds tighter than ||, so the button is disabled when the theme is blank, or when
            // the host plays (Spectate off) and has no display name. For example, a watched world
            // with a blank name can still be generated, but a played one cannot.
            builder.AddAttribute(832, "disabled", string.IsNullOrWhiteSpace(_setup.Theme) || !_setup.Spectate && string.IsNullOrWhiteSpace(_setup.PlayerName));
            builder.AddAttribute(833, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Generate));
            builder.AddContent(834, "Generate world");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Who the player is: one of the pack's people or someone of their own.</summary>
    private void RenderPlayer(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(146, "<h3>You</h3>");
        if (_pack is { } pack && Playable(pack) is { Count: > 0 } playable)
        {
            builder.AddMarkupContent(147, "<p class=\"muted small-note\">Play as one of the pack's people (their story and part in its scenarios become yours), or as someone of your own.</p>\n");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "play-as");
            foreach (var c in playable)
            {
                builder.OpenElement(150, "button");
                builder.AddAttribute(151, "type", "button");
                // The pick is recognised by handle, which is what PlayAs stores in the setup.
                // Choosing a person also copies their name, handle, bio and look into the fields
                // below.
                builder.AddAttribute(152, "class", "play-as-pick " + (_setup.PlayAs == c.Handle ? "on" : ""));
                builder.AddAttribute(153, "disabled", _busy);
                builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlayAs(c)));
                if (c.Picture.Length > 0)
                {
                    builder.OpenElement(155, "img");
                    // The picture is fetched from the pack's files, using the pack id and the file
                    // name the pack lists.
                    builder.AddAttribute(156, "src", "/pack-files/" + pack.Id + "/" + c.Picture);
                    builder.AddAttribute(157, "alt");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(158, "span");
                    builder.AddAttribute(159, "class", "pic");
                    // With no picture, the first character of the name stands in, or "?" when the
                    // name is empty.
                    builder.AddContent(160, c.Name.Length > 0 ? c.Name[..1] : "?");
                    builder.CloseElement();
                }
                builder.OpenElement(161, "span");
                builder.OpenElement(162, "b");
                builder.AddContent(163, c.Name);
                builder.CloseElement();
                builder.AddContent(164, " ");
                builder.OpenElement(165, "small");
                builder.AddAttribute(166, "class", "muted");
                builder.AddContent(167, "@");
                builder.AddContent(168, c.Handle);
                builder.CloseElement();
                builder.AddMarkupContent(169, "<br>");
                builder.OpenElement(170, "small");
                builder.AddAttribute(171, "class", "muted");
                builder.AddContent(172, c.Bio);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // The "Someone of your own" choice clears PlayAs and blanks all five player fields
            // through PlayAs(null).
            builder.OpenElement(173, "button");
            builder.AddAttribute(174, "type", "button");
            builder.AddAttribute(175, "class", "play-as-pick " + (_setup.PlayAs == null ? "on" : ""));
            builder.AddAttribute(176, "disabled", _busy);
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PlayAs(null)));
            builder.AddMarkupContent(178, "<span class=\"pic\">✦</span>");
            builder.AddMarkupContent(179, "<span><b>Someone of your own</b><br><small class=\"muted\">Fill in below.</small></span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "two");
        builder.OpenElement(182, "label");
        builder.AddContent(183, "Display name ");
        builder.OpenElement(184, "input");
        builder.AddAttribute(185, "disabled", _busy);
        builder.AddAttribute(186, "placeholder", "Alex Rivers");
        builder.AddAttribute(187, "value", BindConverter.FormatValue(_setup.PlayerName));
        builder.AddAttribute(188, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.PlayerName = value, _setup.PlayerName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(189, "\n");
        builder.OpenElement(190, "label");
        builder.AddContent(191, "Handle ");
        builder.OpenElement(192, "input");
        builder.AddAttribute(193, "disabled", _busy);
        builder.AddAttribute(194, "placeholder", "alexrivers");
        builder.AddAttribute(195, "value", BindConverter.FormatValue(_setup.PlayerHandle));
        builder.AddAttribute(196, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.PlayerHandle = value, _setup.PlayerHandle));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(197, "\n");
        builder.OpenElement(198, "label");
        builder.AddContent(199, "Bio ");
        builder.OpenElement(200, "input");
        builder.AddAttribute(201, "disabled", _busy);
        // The bio's length limit comes from the game service, so the form and the game agree on
        // it.
        builder.AddAttribute(202, "maxlength", GameService.BioLength);
        builder.AddAttribute(203, "placeholder", "New in town. Coffee, chaos and hot takes.");
        builder.AddAttribute(204, "value", BindConverter.FormatValue(_setup.PlayerBio));
        builder.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.PlayerBio = value, _setup.PlayerBio));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        // The appearance field is asked for only when pictures are on.
        if (Avatars.Enabled)
        {
            builder.OpenElement(206, "label");
            builder.AddContent(207, "Your look ");
            builder.AddMarkupContent(208, "<small>(for your ComfyUI profile picture; optional)</small>\n");
            builder.OpenElement(209, "input");
            builder.AddAttribute(210, "disabled", _busy);
            builder.AddAttribute(211, "maxlength", "300");
            builder.AddAttribute(212, "placeholder", "e.g. messy red hair, denim jacket, crooked grin");
            builder.AddAttribute(213, "value", BindConverter.FormatValue(_setup.PlayerAppearance));
            builder.AddAttribute(214, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.PlayerAppearance = value, _setup.PlayerAppearance));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>The scenarios tried for this world, and the ways to add more.</summary>
    private void RenderScenarios(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(300, "<h3>Scenario <small class=\"muted\">(optional extra rules)</small></h3>\n");
        builder.AddMarkupContent(301, "<p class=\"muted small-note\">A scenario adds roles, numbers and actions that you, other players and the characters can all use, and its own way to win. " +
            "Pick a ready-made one, describe your own for the AI to design and test-play, or paste one as JSON.</p>");
        // Walks a copy of the list. Each entry's tick reflects whether it is among the setup's
        // ticked scenarios.
        foreach (var s in _added.ToList())
        {
            var on = _setup.Scenarios.Contains(s);
            builder.OpenElement(302, "label");
            builder.AddAttribute(303, "class", "check card scenario-chip " + (on ? "on" : ""));
            builder.OpenElement(304, "input");
            builder.AddAttribute(305, "type", "checkbox");
            builder.AddAttribute(306, "checked", on);
            // A ticked box can always be unticked. An unticked one is disabled once the maximum
            // number are ticked, and every box is disabled while generating.
            builder.AddAttribute(307, "disabled", _busy || !on && _setup.Scenarios.Count >= GameService.MaxScenarios);
            // A checkbox change event carries a bool, so the pattern yields true only for a box
            // that is now ticked.
            builder.AddAttribute(308, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(s, e.Value is true)));
            builder.CloseElement();
            builder.AddMarkupContent(309, "\n");
            builder.OpenElement(310, "span");
            builder.OpenElement(311, "b");
            builder.AddContent(312, s.MenuIcon.Length > 0 ? s.MenuIcon : "🎭");
            builder.AddContent(313, " ");
            builder.AddContent(314, s.Name);
            builder.CloseElement();
            builder.AddContent(315, " ");
            builder.OpenElement(316, "small");
            builder.AddAttribute(317, "class", "muted");
            builder.AddContent(318, s.Summary);
            // A victory kind other than "none" means the scenario has its own way to win, and
            // winning it ends the world.
            builder.AddContent(319, s.Victory.Kind != "none" ? " Winning it wins the world." : "");
            builder.CloseElement();
            // The test summary stored when the scenario was added. An entry without one shows no
            // tick line.
            if (_reports.GetValueOrDefault(s) is { } report)
            {
                builder.OpenElement(320, "small");
                builder.AddAttribute(321, "class", "ok");
                builder.AddMarkupContent(322, " ✔ ");
                builder.AddContent(323, report);
                builder.CloseElement();
            }
            if (_warnings.GetValueOrDefault(s) is { Count: > 0 } warnings)
            {
                builder.OpenElement(324, "ul");
                builder.AddAttribute(325, "class", "muted small-note");
                foreach (var warning in warnings)
                {
                    builder.OpenElement(326, "li");
                    builder.AddMarkupContent(327, "⚠ ");
                    builder.AddContent(328, warning);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(329, "details");
            builder.AddMarkupContent(330, "<summary>What it actually does</summary>\n");
            builder.AddMarkupContent(331, "<p class=\"muted small-note\">Worked out from the rules themselves, so this is exactly how it plays (the rules text above is what players and characters read).</p>\n");
            builder.OpenElement(332, "p");
            builder.AddContent(333, s.Rules);
            builder.CloseElement();
            builder.AddMarkupContent(334, "\n");
            builder.OpenElement(335, "ul");
            builder.AddAttribute(336, "class", "scenario-explained");
            // ScenarioExplainer derives these lines from the rules themselves; they sit beside the
            // rules text that players read.
            foreach (var line in ScenarioExplainer.Explain(s))
            {
                builder.OpenElement(337, "li");
                builder.AddContent(338, line);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(339, "\n");
            builder.OpenElement(340, "details");
            builder.AddMarkupContent(341, "<summary>JSON</summary>");
            builder.OpenElement(342, "pre");
            builder.AddAttribute(343, "class", "scenario-json");
            builder.AddContent(344, Brinobex.Game.Prompts.ScenarioJson(s, true));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(345, "\n");
            builder.OpenElement(346, "span");
            builder.AddAttribute(347, "class", "scenario-chip-tools");
            // Built-in scenarios get no Save button.
            if (!_builtIn.Contains(s))
            {
                // "Saved" means this exact scenario is stored. "Replaces" means another stored
                // scenario has the same id; Save then overwrites it, and the tooltip says so.
                var saved = Store.IsScenarioSaved(s);
                var replaces = !saved && Store.SavedScenarios.Any(x => x.Id == s.Id);
                builder.OpenElement(348, "button");
                builder.AddAttribute(349, "class", "btn ghost small");
                builder.AddAttribute(350, "disabled", _busy || saved);
                builder.AddAttribute(351, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveToMine(s)));
                builder.AddEventPreventDefaultAttribute(352, "onclick", true);
                builder.AddAttribute(353, "title", saved ? "It's in your saved scenarios: pick it again when you make a new world."
                    : replaces ? "Save it to your scenarios, replacing the saved one with the same id."
                    : "Save it to your scenarios, to pick again when you make a new world.");
                builder.AddContent(354, saved ? "★ Saved" : "☆ Save");
                builder.CloseElement();
            }
            builder.OpenElement(355, "button");
            builder.AddAttribute(356, "class", "btn ghost small");
            builder.AddAttribute(357, "disabled", _busy);
            builder.AddAttribute(358, "title", "Forget this scenario (for this world)");
            builder.AddAttribute(359, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Forget(s)));
            builder.AddEventPreventDefaultAttribute(360, "onclick", true);
            builder.AddMarkupContent(361, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // When scenarios have been tried but none is ticked, a note says the world plays by the
        // ordinary rules.
        if (_added.Count > 0 && _setup.Scenarios.Count == 0)
            builder.AddMarkupContent(362, "<p class=\"muted small-note\">No scenario ticked: this world plays by the ordinary rules.</p>");
        // Once six scenarios have been tried, the add controls, saved list, forms and any failed
        // draft below are all skipped. Forgetting one brings them back.
        if (_added.Count >= 6) return;

        builder.OpenElement(363, "div");
        builder.AddAttribute(364, "class", "avatar-styles");
        // A built-in is disabled once a scenario with its id is in the list, so it can't be added
        // twice. Adding it ticks it straight away through AddBuiltIn.
        foreach (var builtIn in BuiltInScenarios.All())
        {
            builder.OpenElement(365, "button");
            builder.AddAttribute(366, "class", "theme");
            builder.AddAttribute(367, "disabled", _busy || _designing || _added.Any(x => x.Id == builtIn.Id));
            builder.AddAttribute(368, "title", builtIn.Summary);
            builder.AddAttribute(369, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddBuiltIn(builtIn)));
            builder.AddContent(370, "+ ");
            builder.AddContent(371, builtIn.Name);
            builder.CloseElement();
        }
        builder.OpenElement(372, "button");
        builder.AddAttribute(373, "class", "theme " + (_scenarioMode == "describe" ? "on" : ""));
        builder.AddAttribute(374, "disabled", _busy || _designing);
        // Each mode button toggles its own form. Because both share _scenarioMode, opening one
        // closes the other.
        builder.AddAttribute(375, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _scenarioMode = _scenarioMode == "describe" ? null : "describe"; }));
        builder.AddMarkupContent(376, "✨ Describe your own…");
        builder.CloseElement();
        builder.AddMarkupContent(377, "\n");
        builder.OpenElement(378, "button");
        builder.AddAttribute(379, "class", "theme " + (_scenarioMode == "json" ? "on" : ""));
        builder.AddAttribute(380, "disabled", _busy || _designing);
        builder.AddAttribute(381, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _scenarioMode = _scenarioMode == "json" ? null : "json"; }));
        builder.AddMarkupContent(382, "{ } Paste JSON…");
        builder.CloseElement();
        builder.CloseElement();

        if (Store.SavedScenarios.Count > 0)
        {
            builder.AddMarkupContent(383, "<p class=\"muted small-note\">Your saved scenarios:</p>\n");
            builder.OpenElement(384, "div");
            builder.AddAttribute(385, "class", "avatar-styles");
            // Saved scenarios are listed from a copy. Picking one runs it through the same import
            // and test as pasted JSON. ✕ removes it from the store only, not from the tried list.
            foreach (var saved in Store.SavedScenarios.ToList())
            {
                builder.OpenElement(386, "span");
                builder.AddAttribute(387, "class", "saved-scenario");
                builder.OpenElement(388, "button");
                builder.AddAttribute(389, "class", "theme");
                builder.AddAttribute(390, "disabled", _busy || _designing || _added.Any(x => x.Id == saved.Id));
                builder.AddAttribute(391, "title", saved.Summary);
                builder.AddAttribute(392, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickSaved(saved)));
                builder.AddContent(393, "+ ");
                builder.AddContent(394, saved.MenuIcon.Length > 0 ? saved.MenuIcon + " " : "");
                builder.AddContent(395, saved.Name);
                builder.CloseElement();
                builder.AddMarkupContent(396, "\n");
                builder.OpenElement(397, "button");
                builder.AddAttribute(398, "class", "btn ghost small");
                builder.AddAttribute(399, "disabled", _busy);
                builder.AddAttribute(400, "title", "Remove it from your saved scenarios");
                builder.AddAttribute(401, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Store.ForgetSavedScenario(saved.Id); }));
                builder.AddMarkupContent(402, "✕");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_scenarioMode == "describe")
        {
            builder.OpenElement(403, "label");
            builder.AddContent(404, "What should it add? ");
            builder.AddMarkupContent(405, "<small>(the AI writes the rules, then test-plays them and fixes what goes wrong)</small>\n");
            builder.OpenElement(406, "textarea");
            builder.AddAttribute(407, "rows", "3");
            builder.AddAttribute(408, "disabled", _designing);
            builder.AddAttribute(409, "placeholder", "e.g. A heist: thieves secretly steal from the bank vault each night; guards can search people; whoever ends with the most loot wins.");
            builder.AddAttribute(410, "value", BindConverter.FormatValue(_scenarioDesc));
            builder.AddAttribute(411, "onchange", EventCallback.Factory.CreateBinder(this, value => _scenarioDesc = value, _scenarioDesc));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // While the first design runs there is no draft yet, so progress and Cancel show under
            // the description. Once a failed draft is on show, its card carries the progress
            // instead. The design button returns only when nothing is running.
            if (_designing && _scenarioDraft is null)
            {
                builder.OpenElement(412, "div");
                builder.AddAttribute(413, "class", "progress-note");
                builder.AddMarkupContent(414, "<span class=\"dots\"><i></i><i></i><i></i></span> ");
                builder.AddContent(415, _scenarioProgress);
                builder.AddContent(416, " ");
                builder.OpenElement(417, "button");
                builder.AddAttribute(418, "class", "btn ghost small");
                builder.AddAttribute(419, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _scenarioCts?.Cancel()));
                builder.AddContent(420, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (!_designing)
            {
                builder.OpenElement(421, "button");
                builder.AddAttribute(422, "class", "btn");
                builder.AddAttribute(423, "disabled", string.IsNullOrWhiteSpace(_scenarioDesc));
                builder.AddAttribute(424, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DesignScenario));
                builder.AddContent(425, "Design & test it");
                builder.CloseElement();
            }
        }
        if (_scenarioMode == "json")
        {
            builder.OpenElement(426, "label");
            builder.AddContent(427, "Scenario JSON ");
            builder.AddMarkupContent(428, "<small>(the format is in docs/scenarios.md; any world's Scenario page shows its own)</small>\n");
            builder.OpenElement(429, "textarea");
            builder.AddAttribute(430, "rows", "6");
            builder.AddAttribute(431, "class", "mono");
            builder.AddAttribute(432, "value", BindConverter.FormatValue(_scenarioJson));
            builder.AddAttribute(433, "onchange", EventCallback.Factory.CreateBinder(this, value => _scenarioJson = value, _scenarioJson));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(434, "\n");
            builder.OpenElement(435, "button");
            builder.AddAttribute(436, "class", "btn");
            builder.AddAttribute(437, "disabled", string.IsNullOrWhiteSpace(_scenarioJson));
            // Pasted JSON is checked and tested at once by ImportScenario, and the result goes
            // through Tested like a designed one: a usable scenario joins the list, and any other
            // shows as a draft.
            builder.AddAttribute(438, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tested(GameService.ImportScenario(_scenarioJson))));
            builder.AddContent(439, "Check & test it");
            builder.CloseElement();
        }

        // Only unusable drafts are shown here, because Tested adds a usable one to the list and
        // clears the draft.
        if (_scenarioDraft is { Usable: false } draft)
        {
            builder.OpenElement(440, "div");
            builder.AddAttribute(441, "class", "card scenario-draft");
            // A failed design can come back with no scenario at all. In that case only the report
            // and Dismiss are shown.
            if (draft.Spec != null)
            {
                builder.OpenElement(442, "h4");
                builder.AddMarkupContent(443, "🎭 ");
                builder.AddContent(444, draft.Spec.Name);
                builder.CloseElement();
                builder.AddMarkupContent(445, "\n");
                builder.OpenElement(446, "details");
                builder.AddMarkupContent(447, "<summary>Its rules as written</summary>");
                builder.OpenElement(448, "pre");
                builder.AddAttribute(449, "class", "scenario-json");
                builder.AddContent(450, Brinobex.Game.Prompts.ScenarioJson(draft.Spec, true));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(451, "p");
            builder.AddAttribute(452, "class", "alert");
            builder.AddMarkupContent(453, "✘ Not playable yet. ");
            builder.AddContent(454, draft.Report.Summary);
            // The rounds note appears only when fixing took more than one round, e.g. " (tried
            // fixing it over 3 rounds)".
            builder.AddContent(455, draft.Rounds > 1 ? $" (tried fixing it over {draft.Rounds} rounds)" : "");
            builder.CloseElement();
            if (draft.Report.Problems.Count > 0)
            {
                builder.OpenElement(456, "ul");
                foreach (var problem in draft.Report.Problems)
                {
                    builder.OpenElement(457, "li");
                    builder.AddContent(458, problem);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            if (_designing)
            {
                builder.OpenElement(459, "div");
                builder.AddAttribute(460, "class", "progress-note");
                builder.AddMarkupContent(461, "<span class=\"dots\"><i></i><i></i><i></i></span> ");
                builder.AddContent(462, _scenarioProgress);
                builder.AddContent(463, " ");
                builder.OpenElement(464, "button");
                builder.AddAttribute(465, "class", "btn ghost small");
                builder.AddAttribute(466, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _scenarioCts?.Cancel()));
                builder.AddContent(467, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(468, "div");
                builder.AddAttribute(469, "class", "row");
                // Keep fixing needs a scenario to carry on from; without one, the draft can only
                // be dismissed.
                if (draft.Spec != null)
                {
                    builder.OpenElement(470, "button");
                    builder.AddAttribute(471, "class", "btn primary");
                    builder.AddAttribute(472, "title", "The AI gets a few more rounds to fix what's listed, carrying on from this version");
                    builder.AddAttribute(473, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, KeepFixing));
                    builder.AddContent(474, "Keep fixing");
                    builder.CloseElement();
                }
                builder.OpenElement(475, "button");
                builder.AddAttribute(476, "class", "btn ghost");
                builder.AddAttribute(477, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _scenarioDraft = null; }));
                builder.AddContent(478, "Dismiss");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>How the world is won, and how the player may argue their goal.</summary>
    private void RenderVictory(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(479, "<h3>Victory</h3>");
        // When a ticked scenario has its own win, the note explains that Toggle switched the race
        // to Sandbox and how to get both kinds of win.
        if (_setup.Scenarios.Any(s => s.Victory.Kind != "none"))
            builder.AddMarkupContent(480, "<p class=\"muted small-note\">🎭 Your scenario has its own way to win: whoever wins it wins the world. Ticking it switched the race to Sandbox so only the scenario decides (untick it and your race comes back); pick a race to have both (the first win counts).</p>");
        builder.AddMarkupContent(481, "<p class=\"muted small-note\">Only completed milestones score: yours, and those of the world's own main characters (your rivals). The people in your circle are on your side and help with your goals instead. Anyone can win, characters included. A race is first to 10 unless you change it; 3 makes a short game.</p>\n");
        builder.OpenElement(482, "div");
        builder.AddAttribute(483, "class", "victory-modes");

        // All three radios share the name "victory", so the browser keeps exactly one checked, and
        // each change handler sets the mode outright. A target box is disabled unless its mode is
        // chosen.
        builder.OpenElement(484, "label");
        builder.AddAttribute(485, "class", "check " + (_setup.Victory == VictoryMode.FirstTo ? "on" : ""));
        builder.OpenElement(486, "input");
        builder.AddAttribute(487, "type", "radio");
        builder.AddAttribute(488, "name", "victory");
        builder.AddAttribute(489, "checked", _setup.Victory == VictoryMode.FirstTo);
        builder.AddAttribute(490, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _setup.Victory = VictoryMode.FirstTo; }));
        builder.AddAttribute(491, "disabled", _busy);
        builder.CloseElement();
        builder.AddMarkupContent(492, "\n");
        builder.OpenElement(493, "span");
        builder.AddMarkupContent(494, "<b>First to</b> ");
        builder.OpenElement(495, "input");
        builder.AddAttribute(496, "class", "num");
        builder.AddAttribute(497, "type", "number");
        // min and max only guide the browser's number box. The typed value is stored as parsed,
        // with no further clamping here.
        builder.AddAttribute(498, "min", "1");
        builder.AddAttribute(499, "max", "50");
        builder.AddAttribute(500, "disabled", _busy || _setup.Victory != VictoryMode.FirstTo);
        // The number is written and read with the invariant culture, so its text form doesn't
        // depend on the server's culture.
        builder.AddAttribute(501, "value", BindConverter.FormatValue(_setup.FirstToTarget, CultureInfo.InvariantCulture));
        builder.AddAttribute(502, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.FirstToTarget = value, _setup.FirstToTarget, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddContent(503, " completed milestones wins");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(504, "\n");

        builder.OpenElement(505, "label");
        builder.AddAttribute(506, "class", "check " + (_setup.Victory == VictoryMode.MostOf ? "on" : ""));
        builder.OpenElement(507, "input");
        builder.AddAttribute(508, "type", "radio");
        builder.AddAttribute(509, "name", "victory");
        builder.AddAttribute(510, "checked", _setup.Victory == VictoryMode.MostOf);
        builder.AddAttribute(511, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _setup.Victory = VictoryMode.MostOf; }));
        builder.AddAttribute(512, "disabled", _busy);
        builder.CloseElement();
        builder.AddMarkupContent(513, "\n");
        builder.OpenElement(514, "span");
        builder.AddMarkupContent(515, "<b>Most completed</b> after ");
        builder.OpenElement(516, "input");
        builder.AddAttribute(517, "class", "num");
        builder.AddAttribute(518, "type", "number");
        builder.AddAttribute(519, "min", "2");
        builder.AddAttribute(520, "max", "200");
        builder.AddAttribute(521, "disabled", _busy || _setup.Victory != VictoryMode.MostOf);
        builder.AddAttribute(522, "value", BindConverter.FormatValue(_setup.MostOfTarget, CultureInfo.InvariantCulture));
        builder.AddAttribute(523, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.MostOfTarget = value, _setup.MostOfTarget, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddContent(524, " milestones in all ");
        builder.AddMarkupContent(525, "<small class=\"muted\">(ties go to whoever got there first)</small>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(526, "\n");

        builder.OpenElement(527, "label");
        builder.AddAttribute(528, "class", "check " + (_setup.Victory == VictoryMode.Sandbox ? "on" : ""));
        builder.OpenElement(529, "input");
        builder.AddAttribute(530, "type", "radio");
        builder.AddAttribute(531, "name", "victory");
        builder.AddAttribute(532, "checked", _setup.Victory == VictoryMode.Sandbox);
        builder.AddAttribute(533, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _setup.Victory = VictoryMode.Sandbox; }));
        builder.AddAttribute(534, "disabled", _busy);
        builder.CloseElement();
        builder.AddMarkupContent(535, "\n");
        builder.AddMarkupContent(536, "<span><b>Sandbox</b>: no victory condition, the world goes on forever</span>");
        builder.CloseElement();
        builder.CloseElement();

        // The effective discussion setting for this setup. It drives the explanation text below
        // and whether the daily-ruling option shows.
        var goalTalk = GameService.GoalTalkFor(_setup);
        builder.OpenElement(537, "label");
        builder.AddMarkupContent(538, "Discussing your goal with the game master\n");
        builder.OpenElement(539, "select");
        // A null override selects the option with the empty value, which is the default.
        builder.AddAttribute(540, "value", _setup.GoalTalk?.ToString() ?? "");
        builder.AddAttribute(541, "disabled", _busy);
        builder.AddAttribute(542, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => { _setup.GoalTalk = Enum.TryParse<GoalTalk>(e.Value?.ToString(), out var talk) ? talk : null; }));
        builder.OpenElement(543, "option");
        builder.AddAttribute(544, "value");
        builder.AddContent(545, "Default for this victory (");
        // The default's label is worked out from a fresh setup that carries only the current
        // victory mode, so it names that mode's default whatever override is picked.
        builder.AddContent(546, GameService.GoalTalkFor(new WorldSetup { Victory = _setup.Victory }) == GoalTalk.Full ? "can complete or drop it" : "can drop it, not complete it");
        builder.AddContent(547, ")");
        builder.CloseElement();
        builder.AddMarkupContent(548, "\n");
        builder.OpenElement(549, "option");
        builder.AddAttribute(550, "value", "Full");
        builder.AddContent(551, "Can complete or drop the goal");
        builder.CloseElement();
        builder.AddMarkupContent(552, "\n");
        builder.OpenElement(553, "option");
        builder.AddAttribute(554, "value", "AbandonOnly");
        builder.AddContent(555, "Can drop it, not complete it");
        builder.CloseElement();
        builder.AddMarkupContent(556, "\n");
        builder.OpenElement(557, "option");
        builder.AddAttribute(558, "value", "Off");
        builder.AddContent(559, "No discussion");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(560, "\n");
        builder.OpenElement(561, "p");
        builder.AddAttribute(562, "class", "muted small-note");
        // The explanation follows the effective setting, so it matches the default when no
        // override is picked.
        builder.AddContent(563, goalTalk switch
        {
            GoalTalk.Full => "Make your case to the game master at any time: it checks what happened and may raise progress, reword an impossible objective, drop the goal or complete it on the spot. Easier: in a race, a won argument is a point the world's own characters can't get.",
            GoalTalk.AbandonOnly => "Make your case to the game master at any time: it may raise progress, reword an impossible objective or drop a goal that can't be done. Only the end of each day completes one, for you and your rivals alike.",
            _ => "Nothing to argue: only the end of each day judges your goal. A goal that turns out impossible stays until that review sets it aside.",
        });
        builder.CloseElement();
        // With discussion off there is no ruling to limit, so the once-a-day option is left out.
        if (goalTalk != GoalTalk.Off)
        {
            Option(builder, 564, _setup.GoalTalkDaily, v => _setup.GoalTalkDaily = v, _busy,
                "<span><b>One ruling a day</b>: once the game master has ruled on your goal it only answers questions until tomorrow. " +
                "<small class=\"muted\">Untick for unlimited retries: argue again as often as you like.</small></span>");
        }
    }

    /// <summary>The rule options a world is made with.</summary>
    private void RenderRules(RenderTreeBuilder builder)
    {
        Option(builder, 573, _setup.AskForHelp, v => _setup.AskForHelp = v, _busy,
            "<span><b>Ask people for help with your objectives</b>: in a DM, ask anyone outside your circle to help with one. The game decides, " +
            "from your Charisma, how they feel about you, how known you both are and your name, and shows you the odds first. A yes moves the objective; " +
            "a better-known person's help is worth more and harder to win. <small class=\"muted\">Main characters with goals of their own ask each other the same way, on the same odds.</small></span>");
        builder.AddMarkupContent(582, "\n");
        Option(builder, 583, _setup.ReadProgress, v => _setup.ReadProgress = v, _busy,
            "<span><b>Read how far along people are</b>: a profile shows a bar for how close that person seems to their current milestone, never what it is. " +
            "Your Empathy decides how finely you read it; low Empathy sees a rough band and can misjudge it. <small class=\"muted\">Main characters read people the same way, from their own Empathy.</small></span>");
        builder.AddMarkupContent(592, "\n");
        Option(builder, 593, _setup.EvidenceJudging, v => _setup.EvidenceJudging = v, _busy,
            "<span><b>Goals judged on evidence</b>: each night the judge names what counted toward each objective (posts, messages, night scenes), " +
            "you see it under the objective, and every later night it's shown all of it again, so nothing you already achieved is forgotten or judged too harshly. " +
            "<small class=\"muted\">Untick for the old way: the judge sees only where each objective stands. The same for players and main characters; no extra AI time.</small></span>");
        builder.AddMarkupContent(602, "\n");
        Option(builder, 603, _setup.NightRolls, v => _setup.NightRolls = v, _busy,
            "<span><b>Dice at night</b>: nights run like a table-top game, with the AI as game master. Whoever writes a moment sets how hard it is (hidden); " +
            "you see your chance for each stat before you answer, then the game rolls a d20 plus a third of the stat your attempt turns on. " +
            "The game master says which stat that was, and the story is written to the roll. The same for you and the main characters. " +
            "<small class=\"muted\">No extra AI calls. Untick and the narrator alone decides how things go, as before.</small></span>");
        builder.AddMarkupContent(612, "\n");
        Option(builder, 613, _setup.CallsToAction, v => _setup.CallsToAction = v, _busy,
            "<span><b>Calls to action</b>: a post can ask your followers to do one thing (follow someone, back them, turn on them, or spread the post). " +
            "How many answer comes from your following, your Influence and how well the post lands, and you see the number. A second call the same day draws half as many. " +
            "<small class=\"muted\">Main characters make calls the same way. No extra AI calls.</small></span>");
        builder.AddMarkupContent(622, "\n");
        Option(builder, 623, _setup.InfluenceSways, v => _setup.InfluenceSways = v, _busy,
            "<span><b>Influence sways what people think</b>: what you say in public about someone carries further the more Influence and following you have next to theirs: " +
            "it moves their followers and name more, and people who think well of you think better or worse of them too. " +
            "<small class=\"muted\">The same for everyone. No extra AI calls. Untick and public talk counts the same whoever says it, as before.</small></span>");
        builder.AddMarkupContent(632, "\n");
        Option(builder, 633, _setup.ResilienceCushions, v => _setup.ResilienceCushions = v, _busy,
            "<span><b>Resilience cushions failures</b>: at night a near miss is shrugged off (it still fails, but doesn't drag the night down), your name takes less damage " +
            "from a bad post, a bad night or bad press, and losses say what Resilience spared. " +
            "<small class=\"muted\">The same for everyone. No extra AI calls.</small></span>");
        builder.AddMarkupContent(642, "\n");
        Option(builder, 643, _setup.Places, v => _setup.Places = v, _busy,
            "<span><b>Places and maps</b>: the world has maps (a town, the school, the docks), each with places to be at. Moving around the map you're on is free; " +
            "going to another map costs an action. Everyone wakes up at home each morning. Your posts show where you were, Home has a Nearby tab for the map " +
            "you're on, plans can be made at a place, and a night scene can happen at a place (the dance at the hall): everyone there as night falls is in it or sees it, and people elsewhere on that map see that something happened. The main characters move around by the same rules. " +
            "<small class=\"muted\">One more AI call when the world is made, to draw the map (a setting pack can bring its own). Untick for a world where nobody is anywhere in particular, as before.</small></span>");
        // Only worlds with places have night scenes at a place that could be seen from a distance.
        if (_setup.Places)
        {
            Option(builder, 652, _setup.DistantWitnessesSeeWho, v => _setup.DistantWitnessesSeeWho = v, _busy,
                "<span><b>From a distance you see who and what</b>: someone elsewhere on the same map as a night scene sees who was in it and what it was, " +
                "not only that something went on there. Either way they don't see how it ended, and a private place is seen only by whoever is in it. " +
                "<small class=\"muted\">No AI calls. Left unticked, a secret scene at a place gives nobody away.</small></span>");
        }
        Option(builder, 661, _setup.OtherWebsites, v => _setup.OtherWebsites = v, _busy,
            "<span><b>Other websites</b>: typing another site's address into the browser bar, or clicking a web address in a post or a message, opens a site that " +
            "exists in this world (a news site, a blog, a shop, a forum), written for it and kept, so it shows the same thing next time. A page someone shared is " +
            "about what they said it was, from who posted it and the world's public news. Characters share links about as often as pictures, and read pages people share. " +
            "<small class=\"muted\">One AI call the first time anyone opens a page (a news site's front page is rewritten each day). Untick and other sites can't be reached, as before.</small></span>");
        builder.AddMarkupContent(670, "\n");
        Option(builder, 671, _setup.ScenesWait, v => _setup.ScenesWait = v, _busy,
            "<span><b>Scenes wait for their people</b>: a follow-up to an earlier scene, or a scenario's event, whose people are all away tonight happens on a later night " +
            "when they're here, as a setting pack's events do. (A scripted scene never plays with only some of its people: one whose people are busy elsewhere, or partly away, always waits.) " +
            "A scenario can still mark an event <code>missable</code> to keep it to its night. " +
            "<small class=\"muted\">No AI calls. Untick and a scene none of its people are about for is lost that night, as before.</small></span>");
        builder.AddMarkupContent(680, "\n");
        // Disabled rather than hidden while Places is off, so the box still shows its value.
        Option(builder, 681, _setup.MovesElsewhere, v => _setup.MovesElsewhere = v, _busy || !_setup.Places,
            "<span><b>Moves at other places</b>: with places, a scenario move that only works somewhere (crack the safe, in the vault) is shown wherever you are, with where it is and what getting there costs, " +
            "on the Scenario and Map pages. The main characters are told the same in their turns, so they go there too. " +
            "<small class=\"muted\">No extra AI calls. Untick and a move kept for a place is only seen by whoever is already there, as before.</small></span>");
        builder.AddMarkupContent(690, "\n");
        Option(builder, 691, _setup.SideCharactersMove, v => _setup.SideCharactersMove = v, _busy || !_setup.Places,
            "<span><b>Side characters move about</b>: with places, a side character with a home spends each day at home or at one of a few usual places, so you " +
            "meet them where they happen to be. You only see where they are by being there too. A setting pack can pin one at home or give them their places. " +
            "<small class=\"muted\">No AI calls: worked out by the game. Untick and side characters stay at their homes, as before.</small></span>");
        builder.AddMarkupContent(700, "\n");
        Option(builder, 701, _setup.CharacterPostsJudged, v => _setup.CharacterPostsJudged = v, _busy,
            "<span><b>Main characters' posts are judged like yours</b>: the crowd scores each one, and it brings likes, reposts and followers by the same sum as yours, " +
            "from their own following and stats. A bad post costs them followers too. <small class=\"muted\">One more short AI call for each post they make. Untick and their posts draw likes by luck and never cost them anything, as before.</small></span>");
        // Circle options only matter when circles exist, so with NoCircles ticked they are left
        // out.
        if (!_setup.NoCircles)
        {
            // Written inline rather than through Option because part of its description depends on
            // the victory mode. Outside Sandbox, it adds that circle members' milestones also
            // score.
            builder.OpenElement(710, "label");
            builder.AddAttribute(711, "class", "check");
            builder.OpenElement(712, "input");
            builder.AddAttribute(713, "type", "checkbox");
            builder.AddAttribute(714, "disabled", _busy);
            builder.AddAttribute(715, "checked", BindConverter.FormatValue(_setup.FullCircles));
            builder.AddAttribute(716, "onchange", EventCallback.Factory.CreateBinder(this, value => _setup.FullCircles = value, _setup.FullCircles));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(717, "\n");
            builder.OpenElement(718, "span");
            builder.AddMarkupContent(719, "<b>Circles as full main characters</b>: the people in your circle chase milestones of their own, take as many turns as anyone " +
                "and get night events of their own, as in earlier versions.");
            builder.AddContent(720, _setup.Victory != VictoryMode.Sandbox ? " Their milestones score too, so in a race they're your rivals as well as your friends." : "");
            builder.AddMarkupContent(721, "\n");
            builder.AddMarkupContent(722, "<small class=\"muted\">Livelier, but every one of them is more for the AI to play, so days and nights take longer.</small>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(723, "\n");
            Option(builder, 724, _setup.StoryCircles, v => _setup.StoryCircles = v, _busy,
                "<span><b>Only the story fills circles</b>: who is in whose circle is the setting's to decide (its groups, and its scenario's moves). " +
                "Nobody adds, asks or recruits anyone themselves. <small class=\"muted\">For a setting pack with fixed teams.</small></span>");
            builder.AddMarkupContent(733, "\n");
            Option(builder, 734, _setup.AskToJoin, v => _setup.AskToJoin = v, _busy || _setup.StoryCircles,
                "<span><b>People decide whether to join your circle</b>: ask them and they say yes or no for themselves, from how they feel about you, " +
                "how known you are and what people say about you. <small class=\"muted\">Untick to have anyone you spend a slot on join straight away.</small></span>");
            builder.AddMarkupContent(743, "\n");
            Option(builder, 744, _setup.CircleLoyalty, v => _setup.CircleLoyalty = v, _busy,
                "<span><b>Loyalty wears off</b>: the people in a circle, yours and everyone else's, slowly feel less loyal without a message or a plan together. " +
                "A wavering ally may leave at dawn, by a roll the game shows you beforehand, and one who has drifted is easier for someone else to win over. " +
                "<small class=\"muted\">Slow: a few days without contact cost nothing. Untick to have allies stay loyal for good.</small></span>");
        }
        Option(builder, 753, _setup.Schemes, v => _setup.Schemes = v, _busy,
            "<span><b>Positions and schemes</b>: give people in your circle positions (schemer, promoter, watcher) and set them, or yourself, on secret schemes: " +
            "smear someone, turn people against them, poach an ally, drive them off Brinobex, or promote yourself. The game shows the chance first; " +
            "scenes at night push a scheme on, set it back or make it fall apart. Main characters scheme the same way, against players too.</span>");
        builder.AddMarkupContent(762, "\n");
        Option(builder, 763, _setup.SchemesDriveOut, v => _setup.SchemesDriveOut = v, _busy || !_setup.Schemes,
            "<span><b>Schemes can drive people out</b>: when a scheme to drive someone off comes off, they get one roll to hold on, or they quit Brinobex (a player becomes a watcher). " +
            "<small class=\"muted\">Untick and it costs them heavily instead, for everyone alike.</small></span>");
        builder.AddMarkupContent(772, "\n");
        Option(builder, 773, _setup.HelpNeedsPosition, v => _setup.HelpNeedsPosition = v, _busy || !_setup.Schemes,
            "<span><b>Only people with a position help with goals</b>: someone in your circle helps with your goal only once you've given them a position, and a character's circle works the same way. " +
            "<small class=\"muted\">Untick to let anyone in a circle help, as in older worlds.</small></span>");
        builder.AddMarkupContent(782, "\n");
        Option(builder, 783, _setup.ScoutRecruits, v => _setup.ScoutRecruits = v, _busy || !_setup.Schemes,
            "<span><b>Recruits come to you</b>: instead of a standing list of people to meet, people who like you turn up wanting to join (likelier with more followers and a good name), " +
            "a watcher can scout one a day, or win over someone in particular. Each waits a few days, then leaves for good. Your first person still comes from a list. " +
            "<small class=\"muted\">Untick for the standing list, as in older worlds.</small></span>");
    }

    /// <summary>A tick box with its description (markup) beside it.</summary>
    private void Option(RenderTreeBuilder builder, int sequence, bool value, Action<bool> set, bool disabled, string description)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "check");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "disabled", disabled);
        builder.AddAttribute(5, "checked", BindConverter.FormatValue(value));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.AddMarkupContent(8, description);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>The generated world, its lobby and the choice of who starts in it.</summary>
    private void RenderDraft(RenderTreeBuilder builder, GameState draft)
    {
        builder.OpenElement(835, "h1");
        builder.AddContent(836, draft.World.Name);
        builder.CloseElement();
        builder.AddMarkupContent(837, "\n");
        builder.OpenElement(838, "p");
        builder.AddAttribute(839, "class", "tone");
        builder.AddContent(840, draft.World.Tone);
        builder.CloseElement();
        builder.AddMarkupContent(841, "\n");
        builder.OpenElement(842, "div");
        builder.AddAttribute(843, "class", "setting");
        // The setting text becomes one paragraph per line, with blank lines dropped.
        foreach (var paragraph in draft.World.Setting.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            builder.OpenElement(844, "p");
            builder.AddContent(845, paragraph);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(846, "\n");
        builder.OpenElement(847, "div");
        builder.AddAttribute(848, "class", "card");
        builder.AddMarkupContent(849, "<h3>Right now</h3>");
        builder.OpenElement(850, "p");
        builder.AddContent(851, draft.World.Situation);
        builder.CloseElement();
        builder.AddMarkupContent(852, "\n");
        builder.OpenElement(853, "div");
        builder.AddAttribute(854, "class", "tags");
        foreach (var tag in draft.World.Trending)
        {
            builder.OpenElement(855, "span");
            builder.AddAttribute(856, "class", "tag");
            builder.AddContent(857, "#");
            builder.AddContent(858, tag);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // Runs on every render of the draft. As joined players take candidates, those candidates
        // leave the host's pick and lists before the cards below are drawn.
        Prune();

        if (draft.Lobby)
        {
            builder.OpenElement(859, "div");
            builder.AddAttribute(860, "class", "card lobby-host");
            builder.AddMarkupContent(861, "<h3>👥 Lobby: waiting for players</h3>\n");
            builder.AddMarkupContent(862, "<p class=\"muted\">Nothing happens until you start: friends join with the invite link and pick who they play (someone of the pack's, or their own). " +
                "Anyone they pick disappears from the choices below. Start when everyone's in.</p>");
            // When Lan is enabled and reports at least one address, up to two invite links are
            // shown. Otherwise the host is told how to open the game to the network, and is still
            // given the code.
            if (Lan.Enabled && Lan.Addresses() is { Count: > 0 } addresses)
            {
                foreach (var address in addresses.Take(2))
                {
                    builder.OpenElement(863, "code");
                    builder.AddAttribute(864, "class", "invite-link");
                    builder.AddContent(865, "http://");
                    builder.AddContent(866, address);
                    builder.AddContent(867, ":");
                    builder.AddContent(868, Lan.Port);
                    builder.AddContent(869, "/join/");
                    builder.AddContent(870, draft.JoinCode);
                    builder.CloseElement();
                }
                builder.OpenElement(871, "small");
                builder.AddAttribute(872, "class", "muted");
                builder.AddContent(873, "Code ");
                builder.OpenElement(874, "b");
                builder.AddContent(875, draft.JoinCode);
                builder.CloseElement();
                builder.AddContent(876, ". ");
                builder.AddContent(877, Lan.FirewallHint);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(878, "p");
                builder.AddAttribute(879, "class", "muted");
                builder.AddContent(880, "This PC isn't open to the network: start the game on port ");
                builder.AddContent(881, Lan.Port);
                builder.AddContent(882, " (the normal way) to invite players. Code ");
                builder.OpenElement(883, "b");
                builder.AddContent(884, draft.JoinCode);
                builder.CloseElement();
                builder.AddContent(885, ".");
                builder.CloseElement();
            }
            builder.OpenElement(886, "label");
            builder.AddAttribute(887, "class", "check small");
            builder.OpenElement(888, "input");
            builder.AddAttribute(889, "type", "checkbox");
            builder.AddAttribute(890, "checked", draft.Public);
            // The checkbox's change event carries a bool, which is applied to the game straight
            // away rather than kept in _setup.
            builder.AddAttribute(891, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Game.SetPublic((bool)e.Value!)));
            builder.CloseElement();
            builder.AddMarkupContent(892, "\n");
            builder.AddMarkupContent(893, "<span><b>Public</b>: listed under Public servers for anyone to join <small class=\"muted\">(off: invite link only)</small></span>");
            builder.CloseElement();
            builder.AddMarkupContent(894, "\n");
            builder.OpenElement(895, "ul");
            builder.AddAttribute(896, "class", "lobby-players");
            // Every player in the draft is listed, the host marked as "you", and each marked ready
            // once they are in LobbyReady.
            foreach (var player in draft.Players.Values)
            {
                builder.OpenElement(897, "li");
                builder.OpenComponent<Avatar>(898);
                builder.AddComponentParameter(899, "Seed", player.AvatarSeed);
                builder.AddComponentParameter(900, "Name", player.Name);
                builder.AddComponentParameter(901, "Size", 32);
                builder.CloseComponent();
                builder.AddContent(902, " ");
                builder.OpenElement(903, "b");
                builder.AddContent(904, player.Name);
                builder.CloseElement();
                builder.AddContent(905, " ");
                builder.OpenElement(906, "small");
                builder.AddAttribute(907, "class", "muted");
                builder.AddContent(908, "@");
                builder.AddContent(909, player.Handle);
                builder.AddContent(910, player.Id == draft.HostId ? " · you" : "");
                builder.CloseElement();
                builder.AddMarkupContent(911, "\n");
                builder.OpenElement(912, "span");
                builder.AddAttribute(913, "class", "lobby-player-status");
                builder.AddContent(914, draft.LobbyReady.Contains(player.Id) ? "✓ ready" : "choosing…");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            // True when only the host is in (and also for an empty player list), so the note says
            // nobody has joined.
            if (draft.Players.Values.All(p => p.Id == draft.HostId))
                builder.AddMarkupContent(915, "<small class=\"muted\">Nobody has joined yet.</small>");
            builder.CloseElement();
            builder.AddMarkupContent(916, "\n");
            builder.OpenComponent<LobbyChat>(917);
            builder.CloseComponent();
        }

        // The heading and note fit the mode. Watching picks who plays; no circles or story-only
        // circles pick rivals only; otherwise the host picks a first circle member and,
        // optionally, rivals.
        if (draft.Spectated)
        {
            builder.AddMarkupContent(918, "<h2>Choose who plays</h2>\n");
            builder.OpenElement(919, "p");
            builder.AddAttribute(920, "class", "muted");
            builder.AddContent(921, "They're the world's own main characters");
            builder.AddContent(922, draft.NoCircles ? "" : ", in nobody's circle");
            builder.AddMarkupContent(923, ": each chases milestones of their own and plays to win. " +
                "More of them means a livelier world, and longer days and nights for the AI. The rest stay available for anyone who joins.");
            builder.CloseElement();
        }
        else if (draft.NoCircles || draft.StoryCircles)
        {
            builder.AddMarkupContent(924, "<h2>Choose the world's own main characters</h2>\n");
            builder.OpenElement(925, "p");
            builder.AddAttribute(926, "class", "muted");
            builder.AddContent(927, draft.NoCircles ? "This world has no circles" : "In this world only the story fills circles");
            builder.AddMarkupContent(928, ": the people you pick chase goals of their own and play to win, so they're your rivals from day one. " +
                "More of them means a livelier world, and longer days for the AI (up to ");
            builder.AddContent(929, Limit);
            builder.AddMarkupContent(930, "). The rest wait on the Characters page, where you can bring them into the story later.");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(931, "<h2>Choose your first main character</h2>\n");
            builder.AddMarkupContent(932, "<p class=\"muted\">They'll follow you from day one. You unlock more slots as you level up — the others stay available on the Characters page. " +
                "Or start with nobody in your circle: click your pick again to leave it empty.</p>\n");
            builder.OpenElement(933, "p");
            builder.AddAttribute(934, "class", "muted");
            builder.AddContent(935, "You can also make some of them ");
            builder.AddMarkupContent(936, "<b>the world's own</b> main characters: in nobody's circle, chasing goals of their own and " +
                "playing to win, so they're your rivals from day one (up to ");
            builder.AddContent(937, Limit);
            builder.AddContent(938, "; more means a livelier world and longer days for the AI).");
            builder.CloseElement();
        }
        // Once the cap is reached, a note explains that no more can be made the world's own now.
        if (_picks.Count >= Limit)
        {
            builder.OpenElement(939, "p");
            builder.AddAttribute(940, "class", "muted small-note");
            builder.AddContent(941, "That's the most to start with (");
            builder.AddContent(942, Limit);
            builder.AddContent(943, "). The rest can still join the story later.");
            builder.CloseElement();
        }
        // When the scenario wants more people than are chosen, the note says how many more will be
        // added as the world's own at the start.
        var missing = CastShort();
        if (missing > 0)
        {
            builder.OpenElement(944, "p");
            builder.AddAttribute(945, "class", "muted small-note");
            builder.AddContent(946, "Its scenario wants ");
            builder.AddContent(947, GameService.ScenarioCast(draft));
            builder.AddContent(948, " people taking part from the start: ");
            builder.AddContent(949, missing);
            builder.AddContent(950, " more of these will join as the world's own when it begins.");
            builder.CloseElement();
        }

        builder.OpenElement(951, "div");
        builder.AddAttribute(952, "class", "cand-grid");
        foreach (var c in draft.Candidates)
        {
            // A card can be the circle pick only outside OwnOnly; in OwnOnly views, the world's
            // own are the highlighted cards. In the second class, "required" takes precedence over
            // "rival".
            var isPick = !OwnOnly && _pick == c.Id;
            var isWorldsOwn = _picks.Contains(c.Id);
            builder.OpenElement(953, "div");
            builder.AddAttribute(954, "class", "cand " + (isPick || OwnOnly && isWorldsOwn ? "on" : "") + " "
                + (_required.Contains(c.Id) ? "required" : isWorldsOwn && !OwnOnly ? "rival" : ""));
            // Clicking anywhere on a card goes to Pick, which in OwnOnly views toggles the world's
            // own instead.
            builder.AddAttribute(955, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(c.Id)));
            builder.OpenElement(956, "div");
            builder.AddAttribute(957, "class", "cand-head");
            builder.OpenComponent<Avatar>(958);
            builder.AddComponentParameter(959, "Seed", c.Id);
            builder.AddComponentParameter(960, "Name", c.Name);
            builder.AddComponentParameter(961, "Size", 56);
            // Shows the preview image once the draft has one for this id; until then, Avatar draws
            // from the seed and name.
            builder.AddComponentParameter(962, "Image", draft.AvatarImages.GetValueOrDefault(c.Id));
            builder.CloseComponent();
            builder.OpenElement(963, "div");
            builder.OpenElement(964, "b");
            builder.AddContent(965, c.Name);
            builder.CloseElement();
            builder.OpenElement(966, "small");
            builder.AddContent(967, "@");
            builder.AddContent(968, c.Handle);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(969, "\n");
            builder.OpenElement(970, "p");
            builder.AddAttribute(971, "class", "bio");
            builder.AddContent(972, c.Bio);
            builder.CloseElement();
            builder.AddMarkupContent(973, "\n");
            builder.OpenElement(974, "p");
            builder.AddMarkupContent(975, "<b>Personality.</b> ");
            builder.AddContent(976, c.Personality);
            builder.CloseElement();
            builder.AddMarkupContent(977, "\n");
            builder.OpenElement(978, "p");
            builder.AddAttribute(979, "class", "muted");
            builder.AddMarkupContent(980, "<b>Appearance.</b> ");
            builder.AddContent(981, c.Appearance);
            builder.CloseElement();
            // Each card ends with one role line: the circle pick, a locked required person, or,
            // outside OwnOnly, a button that toggles the person as the world's own.
            if (isPick)
            {
                builder.AddMarkupContent(982, "<small class=\"cand-role\">★ Your first main character <span class=\"muted\">(click again for nobody)</span></small>");
            }
            else if (_required.Contains(c.Id))
            {
                builder.AddMarkupContent(983, "<small class=\"cand-role locked\">🔒 The world's own: the story needs them from the start</small>");
            }
            else if (!OwnOnly)
            {
                builder.OpenElement(984, "button");
                builder.AddAttribute(985, "class", "btn small " + (isWorldsOwn ? "primary" : "ghost"));
                // Disabled only for someone not yet chosen once the cap is reached, so a chosen
                // person can always be dropped.
                builder.AddAttribute(986, "disabled", !isWorldsOwn && _picks.Count >= Limit);
                builder.AddAttribute(987, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleWorldsOwn(c.Id)));
                // Stops the click from also reaching the card, which would otherwise make them the
                // circle pick as well.
                builder.AddEventStopPropagationAttribute(988, "onclick", true);
                builder.AddMarkupContent(989, "⚔ ");
                builder.AddContent(990, isWorldsOwn ? "The world's own ✓" : "Make them the world's own");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(991, "\n");

        builder.OpenElement(992, "div");
        builder.AddAttribute(993, "class", "wizard-actions");
        builder.OpenElement(994, "button");
        builder.AddAttribute(995, "class", "btn ghost");
        builder.AddAttribute(996, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Discard));
        builder.AddMarkupContent(997, "← Regenerate");
        builder.AddContent(998, draft.Lobby ? " (closes the lobby)" : "");
        builder.CloseElement();
        // A watched world needs at least one chosen character to start. The label says Start in a
        // lobby and Watch otherwise.
        if (draft.Spectated)
        {
            builder.OpenElement(999, "button");
            builder.AddAttribute(1000, "class", "btn primary big");
            builder.AddAttribute(1001, "disabled", _picks.Count == 0);
            builder.AddAttribute(1002, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
            builder.AddMarkupContent(1003, "👁 ");
            builder.AddContent(1004, draft.Lobby ? "Start" : "Watch");
            builder.AddContent(1005, " ");
            builder.AddContent(1006, draft.World.Name);
            builder.AddContent(1007, " (");
            builder.AddContent(1008, _picks.Count);
            builder.AddContent(1009, " playing");
            builder.AddContent(1010, draft.Lobby ? $", {draft.Players.Count} joined" : "");
            builder.AddContent(1011, ")");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(1012, "button");
            builder.AddAttribute(1013, "class", "btn primary big");
            // Only a circleless world with nobody chosen and no scenario cast to fill would start
            // with no main characters, so only that case is blocked. When circles exist, the
            // button is never disabled.
            builder.AddAttribute(1014, "disabled", draft.NoCircles && _picks.Count == 0 && CastShort() == 0);
            builder.AddAttribute(1015, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
            builder.AddContent(1016, draft.Lobby
                ? $"Start the game ({draft.Players.Count} player{(draft.Players.Count == 1 ? "" : "s")})"
                : "Enter " + draft.World.Name);
            builder.AddContent(1017, _picks.Count > 0 ? $" · {_picks.Count} of the world's own" : "");
            // Notes that the circle starts empty when circles exist and no pick is set.
            builder.AddContent(1018, !draft.NoCircles && _pick == null ? " · nobody in your circle" : "");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to draft changes for the life of the page, and Dispose undoes it. When a host
    /// reloads while their own lobby is open, the lobby's draft comes back instead of a blank form.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        Avatars.DraftChanged += OnDraftChanged;
        // A browser reload mid-lobby keeps the wizard where it was.
        if (Game.State is { Lobby: true } && IsHost && !Game.Dedicated)
            ShowDraft(Game.State);
    }
    /// <summary>Picking among the world's own (the list on a spectated game or a characterless world).</summary>
    private bool OwnOnly => _draft is { } d && (d.Spectated || !d.Recruiting);
    /// <summary>The most main characters a world can start with.</summary>
    private int Limit => Math.Max(GameService.MaxWorldsOwnAtStart, _required.Count);

    /// <summary>
    /// Outside OwnOnly, required people can't be picked, clicking the current pick clears it, and a
    /// new pick leaves the world's own so nobody is both. For example, with "b" among the world's
    /// own, clicking "b" makes it the pick and drops it from _picks. In OwnOnly views the click
    /// toggles instead.
    /// </summary>
    private void Pick(string id)
    {
        if (!OwnOnly)
        {
            if (_required.Contains(id)) return;     // the setting's groups and story need them from the start
            if (_pick == id) { _pick = null; return; }   // clicking the pick again leaves the circle empty
            _pick = id;
            _picks.Remove(id);
            return;
        }
        ToggleWorldsOwn(id);
    }

    /// <summary>
    /// HashSet.Remove returns whether the id was there, so a single call unchooses. The id is added
    /// only when it wasn't there and room remains. Required ids stay fixed either way.
    /// </summary>
    private void ToggleWorldsOwn(string id)
    {
        if (_required.Contains(id)) return;
        if (!_picks.Remove(id) && _picks.Count < Limit) _picks.Add(id);
    }

    /// <summary>How many more main characters a chosen scenario wants in play from day one, beyond who already are.</summary>
    private int CastShort()
    {
        if (_draft is null) return 0;
        var mains = _picks.Count + (_draft.Spectated ? 0 : 1 + (_pick is not null ? 1 : 0));
        return Math.Min(Math.Max(0, GameService.ScenarioCast(_draft) - mains),
            Math.Max(0, _draft.Candidates.Count - _picks.Count - (_pick is null ? 0 : 1)));
    }

    /// <summary>This world, on a dedicated server's "next up" list instead of played from here.</summary>
    private void QueueOnServer(bool now)
    {
        Game.AddToRotation(_setup, now);
        _queued = now ? "The server is making this world next; its lobby opens when it's ready." : "Added to the server's rotation.";
    }

    /// <summary>
    /// Marks the page busy, starts a one-second timer for the elapsed counter, and awaits
    /// generation with progress and a cancellation token. The result becomes the draft, and a
    /// multiplayer one opens its lobby at once. Cancellation and any other failure become the error
    /// text. The finally block clears busy and stops the timer in every case.
    /// </summary>
    private async Task Generate()
    {
        _busy = true;
        _error = null;
        _elapsed = TimeSpan.Zero;
        _cts = new CancellationTokenSource();
        var started = DateTime.UtcNow;
        // The timer first fires after one second and then every second on a thread-pool thread, so
        // it re-renders through InvokeAsync.
        _timer = new System.Threading.Timer(_ =>
        {
            _elapsed = DateTime.UtcNow - started;
            InvokeAsync(StateHasChanged);
        }, null, 1000, 1000);
        try
        {
            // Each progress report stores the text and asks for a re-render through the
            // component's dispatcher.
            var progress = new Progress<string>(p => { _progress = p; InvokeAsync(StateHasChanged); });
            ShowDraft(await Game.GenerateWorldAsync(_setup, progress, _cts.Token));
            if (_draft!.Multiplayer) Game.OpenLobby(_draft);     // friends can join while the host fills it in
        }
        catch (OperationCanceledException) { _error = "Cancelled."; }
        catch (Exception ex) { _error = "World generation failed: " + ex.Message + " — check the LLM settings."; }
        finally { _busy = false; _timer?.Dispose(); }
    }

    /// <summary>
    /// Signals the token passed to generation. Generate reports an OperationCanceledException as
    /// "Cancelled.".
    /// </summary>
    private void Cancel() => _cts?.Cancel();

    /// <summary>Build the world with a setting pack as its starting point: its settings fill the form, every pick still tweaks it, and what it brings along rides with the world in.</summary>
    private void UsePack(SettingPack p)
    {
        _packError = null;
        _pack = p;
        // Shows the pack's look on the title. DropPack and Dispose pass null to undo it.
        Game.ShowTitlePack(p);
        // Copies the pack's settings into the same setup object the form edits, so the form shows
        // them and the host can still change them.
        GameService.FillSetup(_setup, p);
        // The pack's look takes over the wizard in this browser; "Main menu" puts the Brinobex one back.
        _packCss = p.Look == "custom" ? PackStore.LookCss(p.Id) : "";
        // A ready-made scenario picker echoes wizard state, so start it clean, then show what the pack brings.
        foreach (var s in _setup.Scenarios.ToList()) Toggle(s, false);
        _setup.Scenarios.Clear();
        // The pack's scenarios go through the same import and test as saved ones, so they join the
        // choices and are ticked only if they come out usable. A race the pack names stays, even
        // when a scenario of its own way to win is ticked.
        foreach (var s in p.Scenarios) PickSaved(s);
        // Set after the pack's scenarios are picked, because ticking one with its own win switches
        // the race to Sandbox and would otherwise override the race the pack names.
        if (p.Options.Victory is { } race) _setup.Victory = race;
    }

    /// <summary>Remove a saved world bundle from this computer.</summary>
    private void DeletePack(SettingPack p)
    {
        // After the delete, the confirmation is disarmed and the list is reloaded from the store.
        PackStore.Delete(p.Id);
        _confirmDelete = null;
        _packs = PackStore.All();
    }

    /// <summary>A pack's size on disk, for the two-step Delete confirmation.</summary>
    private static string Size(SettingPack p)
    {
        // Below one MiB the size shows in whole KiB, at least 1: 500 bytes gives "(1 KB)" and
        // 1,048,575 gives "(1023 KB)". From one MiB up it shows at most one decimal: 3,500,000
        // bytes is about 3.34, shown as "(3.3 MB)".
        var bytes = PackStore.Size(p.Id);
        return bytes < 1024 * 1024 ? $"({Math.Max(1, bytes / 1024)} KB)" : $"({bytes / 1048576.0:0.#} MB)";
    }

    private void DropPack()
    {
        // Forgets the pack, its look and its playable person. The other values the pack filled
        // into the form, and its scenarios, stay.
        _pack = null;
        Game.ShowTitlePack(null);
        _setup.PackId = null;                    // the look goes with the pack
        _setup.PlayAs = null; _packCss = "";     // and the playable person
    }

    /// <summary>The named, playable people in a pack: its main characters, then its side characters.</summary>
    private static List<PackCharacter> Playable(SettingPack p) =>
        [.. p.MainCharacters.Concat(p.SideCharacters).Where(c => c.Playable)];

    /// <summary>Play as the pack's person (their story and scenarios are the player's) or as themselves again (null).</summary>
    private void PlayAs(PackCharacter? c)
    {
        // Copies the person's details into the player fields. With null it blanks them all, so
        // "someone of your own" starts from empty fields.
        _setup.PlayAs = c?.Handle;
        _setup.PlayerName = c?.Name ?? "";
        _setup.PlayerHandle = c?.Handle ?? "";
        _setup.PlayerBio = c?.Bio ?? "";
        _setup.PlayerAppearance = c?.Appearance ?? "";
    }

    private async Task ImportPack(InputFileChangeEventArgs e)
    {
        // Copies the upload into a uniquely named temporary zip and imports from that file. On
        // success it refreshes the list and uses the new pack; otherwise the import error is
        // shown. The temporary file is deleted either way, and any failure to delete it is
        // ignored.
        _importing = true;
        _packError = null;
        var tmp = Path.Combine(Path.GetTempPath(), "chirp-pack-" + Guid.NewGuid().ToString("N")[..8] + ".zip");
        try
        {
            await using (var file = File.Create(tmp))
                await e.File.OpenReadStream(300L * 1024 * 1024).CopyToAsync(file);
            PackStore.ImportResult result;
            // The temporary file is reopened for reading only after the writing stream has closed,
            // so the import sees the complete file.
            await using (var read = File.OpenRead(tmp)) result = PackStore.Import(read);
            if (result.Pack is { } pack) { _packs = PackStore.All(); UsePack(pack); }
            else _packError = result.Error;
        }
        catch (IOException ex) { _packError = "Couldn't read that file: " + ex.Message; }
        finally
        {
            _importing = false;
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>One line on what a pack adds to a new world.</summary>
    private static string PackSummary(SettingPack p)
    {
        // Builds a " · "-joined list of what a pack brings, skipping zero counts. E.g. a written
        // world with 2 main characters, 1 side character and circles off gives "a written world ·
        // 2 main characters · 1 side character · no circles."; a pack with none of these gives
        // "Settings only.".
        var parts = new List<string>();
        if (p.World.Written) parts.Add("a written world");
        Add(p.MainCharacters.Count, "main character", "main characters");
        Add(p.SideCharacters.Count, "side character", "side characters");
        Add(p.NightEvents.Count, "night event", "night events");
        Add(p.Milestones.Count, "milestone", "milestones");
        // A storyline is a main or side character with at least one milestone of their own.
        Add(p.MainCharacters.Concat(p.SideCharacters).Count(c => c.Milestones.Count > 0), "storyline", "storylines");
        Add(p.Beats.Count, "story beat", "story beats");
        Add(p.Scenarios.Count, "scenario", "scenarios");
        // Only an explicit false adds "no circles"; an unset value adds nothing.
        if (p.Options.Circles == false) parts.Add("no circles");
        return parts.Count == 0 ? "Settings only." : string.Join(" · ", parts) + ".";

        // Adds "n" with the singular or plural word, and nothing for zero.
        void Add(int n, string one, string many) { if (n > 0) parts.Add($"{n} {(n == 1 ? one : many)}"); }
    }

    /// <summary>Ask the AI for a scenario from the player's description, then test-play it. One more fix round is always available.</summary>
    private async Task DesignScenario()
    {
        // Clears any earlier draft, then awaits a design built from the description and the
        // current theme, and passes the result to Tested. Cancelling leaves no draft. Any other
        // failure becomes a draft with no scenario that carries the message, so its card shows
        // only the report and Dismiss.
        _designing = true;
        _scenarioDraft = null;
        _scenarioCts = new CancellationTokenSource();
        try
        {
            var progress = new Progress<string>(p => { _scenarioProgress = p; InvokeAsync(StateHasChanged); });
            Tested(await Game.DesignScenarioAsync(_scenarioDesc, _setup.Theme, progress, _scenarioCts.Token));
        }
        catch (OperationCanceledException) { _scenarioDraft = null; }
        catch (Exception ex) { _scenarioDraft = new ScenarioDraft(null, new ScenarioTestReport(["Designing failed: " + ex.Message + " (check the AI settings)"], [], ""), 0, ex.Message); }
        finally { _designing = false; }
    }

    /// <summary>One more round of fixing from the version on show, carrying on from it rather than starting over.</summary>
    private async Task KeepFixing()
    {
        var before = _scenarioDraft;               // captured at once: a second click would otherwise carry on from the fixed version
        if (before?.Spec is null) return;
        // Carries on from the failed draft on show. Cancelling puts that draft back. A failure
        // keeps it too, with the error appended to its problems so the card lists it. In JSON mode
        // no description is sent.
        _designing = true;
        _scenarioCts = new CancellationTokenSource();
        try
        {
            var progress = new Progress<string>(p => { _scenarioProgress = p; InvokeAsync(StateHasChanged); });
            Tested(await Game.KeepFixingScenarioAsync(before.Value, _scenarioMode == "json" ? "" : _scenarioDesc, progress, _scenarioCts.Token));
        }
        catch (OperationCanceledException) { _scenarioDraft = before; }
        catch (Exception ex) { _scenarioDraft = before.Value with { Report = before.Value.Report with { Problems = [.. before.Value.Report.Problems, "Fixing failed: " + ex.Message] } }; }
        finally { _designing = false; }
    }

    /// <summary>A tested scenario, wherever it came from: a playable one is added to the choices and the forms are cleared; otherwise it stays on show.</summary>
    private void Tested(ScenarioDraft d)
    {
        _scenarioDraft = d;
        if (d.Usable && d.Spec is { } spec)
        {
            // The report records the rounds: a summary fixed over 3 rounds gets " (fixed over 3
            // rounds)", and a first-round pass adds nothing.
            AddScenario(spec, d.Report.Summary + (d.Rounds > 1 ? $" (fixed over {d.Rounds} rounds)" : ""));
            _warnings[spec] = d.Report.Warnings;
            // A usable scenario closes the forms and clears their text, ready for the next one.
            _scenarioDraft = null; _scenarioMode = null; _scenarioDesc = _scenarioJson = "";
        }
    }

    /// <summary>Tick a built-in scenario. Their names go in the world settings, so an older game knows them too.</summary>
    private void AddBuiltIn(ScenarioSpec builtIn)
    {
        // Built-ins skip the JSON import and are tested directly, keeping only the summary. They
        // are remembered as built-in, so no Save button appears for them.
        _builtIn.Add(builtIn);
        AddScenario(builtIn, ScenarioEngine.Test(builtIn, 7, 5, 6, null, null, true).Summary);
    }

    /// <summary>A saved scenario, ticked; reviving one already seen and kept is the normal case.</summary>
    private void PickSaved(ScenarioSpec saved) => Tested(GameService.ImportScenario(Brinobex.Game.Prompts.ScenarioJson(saved, false)));

    /// <summary>Put a scenario from another world's Scenario page into the player's own collection.</summary>
    private void SaveToMine(ScenarioSpec s) => Store.SaveScenario(s);

    /// <summary>Add a tested scenario as a choice and tick it; adding rules picks its own victory.</summary>
    private void AddScenario(ScenarioSpec s, string report)
    {
        // The list entry and report are kept even when Toggle can't tick the scenario because the
        // maximum is reached; it then shows unticked.
        _added.Add(s);
        _reports[s] = report;
        Toggle(s, true);
    }

    /// <summary>Tick or untick a scenario (at most three are ticked).
    /// The first one ticked with its own way to win switches the race to Sandbox; the race it replaced comes back once no ticked scenario has one and the race is still Sandbox.</summary>
    private void Toggle(ScenarioSpec s, bool on)
    {
        // Records whether any ticked scenario has its own win, before and after the change.
        // Removing first keeps the list free of duplicates, and when the list is already full the
        // scenario ends unticked. E.g. with race FirstTo, ticking a scenario with a win goes from
        // false to true, so FirstTo is saved and the race becomes Sandbox. Unticking it goes from
        // true to false while the race is still Sandbox, so FirstTo comes back. Had the host
        // picked MostOf in between, MostOf stays.
        var was = _setup.Scenarios.Any(x => x.Victory.Kind != "none");
        _setup.Scenarios.Remove(s);
        if (on && _setup.Scenarios.Count < GameService.MaxScenarios) _setup.Scenarios.Add(s);
        var now = _setup.Scenarios.Any(x => x.Victory.Kind != "none");
        if (now && !was)
        {
            _raceBeforeScenario = _setup.Victory;
            _setup.Victory = VictoryMode.Sandbox;
        }
        else if (!now && was && _raceBeforeScenario is { } race && _setup.Victory == VictoryMode.Sandbox)
        {
            _setup.Victory = race;
            _raceBeforeScenario = null;
        }
    }

    private void Forget(ScenarioSpec s)
    {
        // Unticks through Toggle first so any race it replaced can return, then drops the scenario
        // from the list, its report and the built-in set.
        Toggle(s, false);
        _added.Remove(s);
        _reports.Remove(s);
        _builtIn.Remove(s);
    }

    private void Start()
    {
        // A watched world starts with the chosen characters only. Otherwise the circle pick goes
        // along, except in OwnOnly views, where none is passed. Either way the page then moves to
        // the feed.
        if (_draft is null) return;
        if (_draft.Spectated)
            Game.StartSpectatedGame(_draft, _picks);
        else
            Game.StartGame(_draft, OwnOnly ? null : _pick, _picks);
        Nav.NavigateTo("/feed");
    }

    private void LeaveToMenu()
    {
        // Discard closes an open lobby before the page heads to the main menu.
        Discard();
        Nav.NavigateTo("/");
    }

    private void Discard()
    {
        // Closes the game only if the game service's current state is this very lobby draft, so no
        // other game is ever closed from here. Clearing the draft and the choices brings back the
        // form, with the setup unchanged for regenerating.
        if (_draft is { Lobby: true } && ReferenceEquals(Game.State, _draft)) Game.Close();
        _draft = null; _pick = null; _picks.Clear(); _required.Clear();
    }

    /// <summary>Use the generated world: as the state behind the whole wizard, and its profile pictures in place of the letters.</summary>
    private void ShowDraft(GameState draft)
    {
        // Sets the defaults for a new draft. The circle pick is the first candidate the story
        // doesn't require, or the first candidate at all if everyone is required. The world's own
        // start as the first four candidates for a watched world, the first three without circles,
        // or none otherwise.
        _draft = draft;
        _required = GameService.RequiredAtStart(draft);
        _pick = OwnOnly ? null : (draft.Candidates.FirstOrDefault(c => !_required.Contains(c.Id)) ?? draft.Candidates.FirstOrDefault())?.Id;
        _picks = draft.Spectated
            ? [.. draft.Candidates.Take(4).Select(c => c.Id)]
            : draft.NoCircles ? [.. draft.Candidates.Take(3).Select(c => c.Id)] : [];
        // The world's own the story needs join the picks; too many picks of the player's own are trimmed.
        _picks.UnionWith(_required.Where(id => id != _pick));
        // Keeps at most Limit minus the required count of the unrequired picks, in the set's
        // enumeration order. E.g. with a Limit of 5, 2 required people and four unrequired picks,
        // 5−2 = 3 are kept and the fourth is removed.
        foreach (var id in _picks.Where(id => !_required.Contains(id)).ToList().Skip(Math.Max(0, Limit - _required.Count))) _picks.Remove(id);
        // Hands the draft to the avatar service for its picture preview.
        Avatars.PreviewDraft(draft);
    }

    /// <summary>In a lobby, drops from the choices anyone a joined player has taken.</summary>
    private void Prune()
    {
        // In a lobby, joined players take candidates out of the draft. Anyone no longer a
        // candidate is dropped from _picks and _required. A lost circle pick is replaced by the
        // first unrequired candidate still there, or by none, and that replacement is removed from
        // _picks so nobody is both.
        if (_draft is not { Lobby: true } d) return;
        var left = d.Candidates.Select(c => c.Id).ToHashSet();
        if (_pick is not null && !left.Contains(_pick) && !OwnOnly)
        {
            _pick = d.Candidates.FirstOrDefault(c => !_required.Contains(c.Id))?.Id;
            if (_pick is not null) _picks.Remove(_pick);
        }
        _picks.IntersectWith(left);
        _required.IntersectWith(left);
    }

    /// <summary>The wizard repeats a preview that changed elsewhere (another page promoted the game, or its world came back and goes on being made).</summary>
    private void OnDraftChanged() => InvokeAsync(StateHasChanged);

    public override void Dispose()
    {
        // Unsubscribes from the avatar service so it no longer holds a reference to this page. It
        // also gives the title its normal look back, stops the elapsed timer and cancels any
        // generation still running.
        base.Dispose();
        Avatars.DraftChanged -= OnDraftChanged;
        Game.ShowTitlePack(null);           // the main menu's look goes on with this page
        _timer?.Dispose();
        _cts?.Cancel();
    }
}
