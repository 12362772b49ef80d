/*
 * Renders the settings page by hand with RenderTreeBuilder. Everyone gets music and look panels.
 * The host alone also gets the loaded world's waiting rules, the AI engine choice (tier, own
 * model, context size, picture options, engine status), the chat settings, the profile-picture
 * settings and the lending, helper and public panels. Edits go into private copies made in
 * OnInitialized (_rt, _llm, _img) and reach the store only through ApplyEngine, Save or
 * SaveImages; the world's rules are the exception and act at once through Game. Runtime.Changed
 * redraws the page as the engines start, download or fail.
 */
using Brinobex.Components.Shared;
using Brinobex.Game;
using Brinobex.Game.Runtime;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;

namespace Brinobex.Components.Pages;

[Route("/settings")]
public partial class Settings : GameComponent
{
    /// <summary>
    /// Blazor fills these injected properties before OnInitialized runs, which reads Store and
    /// subscribes to Runtime; null! only silences the nullable warning.
    /// </summary>
    [Inject] RuntimeManager Runtime { get; set; } = null!;
    [Inject] AvatarService Avatars { get; set; } = null!;
    [Inject] ComfyClient Comfy { get; set; } = null!;
    [Inject] LlmClient Llm { get; set; } = null!;
    [Inject] SettingsStore Store { get; set; } = null!;
    /// <summary>
    /// _llm, _rt and _img are edited copies of the stored settings. The stored objects keep their
    /// values until a save, which is what lets the page compare the two, as Save does for Pictures
    /// and the own-model card does for its "press Apply" note.
    /// </summary>
    LlmSettings _llm = new();
    List<string> _models = [];
    RuntimeSettings _rt = new();
    /// <summary>
    /// _status and _ok are shared by LoadModels, Save and Test, and ApplyEngine clears _status. _ok
    /// chooses the "ok" style over the plain alert.
    /// </summary>
    string _status;
    bool _ok;
    bool _testing;
    bool _applying;
    /// <summary>
    /// Time of the last redraw passed on by OnRuntimeChanged, used to thin out notifications while
    /// a download runs.
    /// </summary>
    DateTime _lastRedraw;
    /// <summary>
    /// True when the "model of your own" radio is on even though no model is chosen yet, so the
    /// picker can open before _rt.CustomModel is set.
    /// </summary>
    bool _ownModel;
    /// <summary>
    /// _finding is set while Hugging Face is being asked; it disables the Hugging Face buttons and
    /// shows the "Looking" note.
    /// </summary>
    bool _finding;
    string _modelError;
    /// <summary>
    /// null means never listed: the table stays hidden and the suggest button keeps its first
    /// wording. An empty list still counts as listed.
    /// </summary>
    List<ModelOption> _suggestions;
    List<ModelOption> _repoOptions;
    /// <summary>
    /// Text typed into the two own-model inputs; it is only read when the matching button is
    /// pressed.
    /// </summary>
    string _hfRepo = "";
    string _localPath = "";
    ImageSettings _img = new();
    /// <summary>
    /// Checkpoint names reported by ComfyUI; while this is empty the checkpoint is typed into a
    /// text box instead of picked from a list.
    /// </summary>
    List<string> _checkpoints = [];
    string _imgStatus;
    bool _imgOk;
    bool _imgTesting;
    [Inject] HuggingFaceModels Hf { get; set; }

    /// <summary>
    /// The tier that the edited settings point to, or the recommended tier when Find returns null
    /// for _rt.Tier. The picture options and ApplyPictureDefault go by this rather than by the
    /// running tier.
    /// </summary>
    Tier ChosenTier => ModelCatalog.Find(_rt.Tier) ?? Runtime.RecommendedTier;

    /// <summary>
    /// Turns a 0–5 rating into glyphs: one full star per whole unit, a half star when the fraction
    /// is .5 or more, then hollow stars for 5 minus the rounded-up value. 3.5 gives three full, a
    /// half and one hollow (★★★½☆); 4.0 gives ★★★★☆.
    /// </summary>
    static string Stars(double s) => new string('★', (int)s) + (s % 1 >= 0.5 ? "½" : "") + new string('☆', 5 - (int)Math.Ceiling(s));

    /// <summary>
    /// Blazor diffs the tree by the sequence numbers passed to each call, so each call site keeps
    /// its own fixed literal. Loops repeat the same numbers on every pass, which the diff expects.
    /// New markup takes fresh numbers instead of reusing existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Settings · Brinobex")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        // The back arrow goes through the browser's history rather than to a fixed route.
        builder.AddMarkupContent(4, "<header class=\"page-head\"><a class=\"back\" href=\"javascript:history.back()\">←</a><h1>Settings</h1></header>\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "pad settings");
        builder.OpenComponent<MusicSettings>(7);
        // Music and look settings show for everyone; OfferPacks is on only for the host.
        builder.AddComponentParameter(8, "OfferPacks", IsHost);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "pad settings");
        builder.OpenComponent<LookSettings>(12);
        builder.AddComponentParameter(13, "OfferPacks", IsHost);
        builder.CloseComponent();
        builder.CloseElement();
        // Guests stop here with the HostOnly panel. Both divs opened above are already closed, so
        // the early return leaves the tree balanced.
        if (!IsHost)
        {
            builder.OpenComponent<HostOnly>(14);
            builder.CloseComponent();
            return;
        }

        // G is read once into a local. The world section shows only while a game is loaded and
        // past its lobby.
        var game = G;
        if (game != null && !game.Lobby)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "pad settings");
            builder.OpenElement(17, "h2");
            builder.AddAttribute(18, "id", "world");
            builder.AddContent(19, "This world: ");
            builder.AddContent(20, game.World.Name);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n");
            builder.OpenElement(22, "label");
            builder.AddAttribute(23, "class", "check");
            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "type", "checkbox");
            builder.AddAttribute(26, "checked", game.WaitForCharacters);
            // Unlike the rest of the page, these checkboxes act at once through Game, with no Save
            // step. A checkbox's change event carries a bool, hence the cast.
            builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Game.SetWaitForCharacters((bool)e.Value)));
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n");
            builder.AddMarkupContent(29, "<span><b>Wait for characters</b>: the day only ends once every main character has taken all their turns too.</span>");
            builder.CloseElement();
            // Waiting for every player only matters when others play, so single-player games don't
            // show it.
            if (game.Multiplayer)
            {
                builder.OpenElement(30, "label");
                builder.AddAttribute(31, "class", "check");
                builder.OpenElement(32, "input");
                builder.AddAttribute(33, "type", "checkbox");
                builder.AddAttribute(34, "checked", game.WaitForAll);
                builder.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Game.SetWaitForAll((bool)e.Value)));
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n");
                builder.AddMarkupContent(37, "<span><b>Wait for all players</b>: the day only ends once every player has finished theirs, even someone who's away.</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // This div stays open through the engine, chat and picture sections, and the method's last
        // call closes it.
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "pad settings");
        builder.AddMarkupContent(40, "<h2 id=\"engine\">AI engine</h2>\n");
        builder.OpenElement(41, "label");
        builder.AddAttribute(42, "class", "check");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "type", "radio");
        builder.AddAttribute(45, "name", "engine");
        builder.AddAttribute(46, "checked", _rt.BuiltInAi);
        // The engine radios only change the edited copy; the engine switches when Apply is
        // pressed.
        builder.AddAttribute(47, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _rt.BuiltInAi = true));
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n");
        builder.AddMarkupContent(49, "<span><b>Built-in</b> (recommended): Brinobex runs the AI itself. Nothing else to install; models download on first use.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n");
        builder.OpenElement(51, "label");
        builder.AddAttribute(52, "class", "check");
        builder.OpenElement(53, "input");
        builder.AddAttribute(54, "type", "radio");
        builder.AddAttribute(55, "name", "engine");
        builder.AddAttribute(56, "checked", !_rt.BuiltInAi);
        builder.AddAttribute(57, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _rt.BuiltInAi = false));
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n");
        builder.AddMarkupContent(59, "<span><b>External server</b>: LM Studio, Ollama or any OpenAI-compatible API, plus ComfyUI for pictures (settings below).</span>");
        builder.CloseElement();

        // The tier list, own-model picker, context size, built-in picture options and engine
        // status exist only for the built-in engine.
        if (_rt.BuiltInAi)
        {
            var hw = Runtime.Hardware;
            var best = Runtime.RecommendedTier;
            // With no GPU the VRAM counts as 0, so on a desktop every tier that asks for any VRAM
            // is marked too big.
            var vram = hw.BestGpu?.VramGb ?? 0d;
            builder.OpenElement(60, "p");
            builder.AddAttribute(61, "class", "muted");
            builder.AddContent(62, "This ");
            builder.AddContent(63, AppPlatform.Device);
            builder.AddContent(64, ": ");
            // Phones describe only their memory; other devices use hw.Describe().
            builder.AddContent(65, AppPlatform.IsPhone ? $"{hw.RamGb:0.#} GB of memory" : hw.Describe());
            builder.AddContent(66, ". Best fit: ");
            builder.OpenElement(67, "b");
            builder.AddContent(68, best.Name);
            builder.CloseElement();
            builder.AddContent(69, ".");
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "tier-list");
            builder.OpenElement(73, "label");
            // The class string always starts with "tier "; "on" is appended for the selected card.
            builder.AddAttribute(74, "class", "tier " + (_rt.Tier == "auto" ? "on" : ""));
            builder.OpenElement(75, "input");
            builder.AddAttribute(76, "type", "radio");
            builder.AddAttribute(77, "name", "tier");
            builder.AddAttribute(78, "checked", _rt.Tier == "auto");
            builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _rt.Tier = "auto"));
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n");
            builder.OpenElement(81, "div");
            builder.AddMarkupContent(82, "<b>Automatic</b> ");
            builder.OpenElement(83, "small");
            builder.AddContent(84, "Always use the best tier this ");
            builder.AddContent(85, AppPlatform.Device);
            builder.AddContent(86, " can run (currently ");
            builder.AddContent(87, best.Name);
            builder.AddContent(88, ").");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // One card per catalog tier. Phones compare RAM with MinRamGb and other devices
            // compare VRAM with MinVramGb. A tier that is too big stays selectable: it only gets
            // the "too-big" class and a note of what it needs.
            foreach (var tier in ModelCatalog.Tiers)
            {
                var tooBig = AppPlatform.IsPhone ? tier.MinRamGb > hw.RamGb : tier.MinVramGb > vram;
                // The quoted download size includes the picture model only when the built-in
                // engine paints and picture generation is ticked.
                var bytes = Runtime.DownloadBytesFor(tier, _rt.BuiltInPictures && _img.Enabled);
                var need = AppPlatform.IsPhone
                    ? $" · needs about {tier.MinRamGb:0.#} GB of memory (may not fit here)"
                    : $" · needs about {tier.MinVramGb:0.#} GB of {AppPlatform.AiMemory} (may be very slow here)";
                builder.OpenElement(89, "label");
                builder.AddAttribute(90, "class", "tier " + (_rt.Tier == tier.Id ? "on" : "") + " " + (tooBig ? "too-big" : ""));
                builder.OpenElement(91, "input");
                builder.AddAttribute(92, "type", "radio");
                builder.AddAttribute(93, "name", "tier");
                builder.AddAttribute(94, "checked", _rt.Tier == tier.Id);
                // foreach gives each pass its own tier variable, so every radio's lambda sets the
                // id of its own tier.
                builder.AddAttribute(95, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _rt.Tier = tier.Id));
                builder.CloseElement();
                builder.AddMarkupContent(96, "\n");
                builder.OpenElement(97, "div");
                builder.OpenElement(98, "b");
                builder.AddContent(99, tier.Name);
                builder.CloseElement();
                // The recommended tier is marked by comparing each card with best.
                builder.AddContent(100, tier == best ? " · best fit" : "");
                builder.AddContent(101, tooBig ? need : "");
                builder.AddMarkupContent(102, "\n");
                builder.OpenElement(103, "small");
                builder.AddContent(104, tier.Blurb);
                builder.CloseElement();
                builder.AddMarkupContent(105, "\n");
                builder.OpenElement(106, "small");
                // Sizes use binary units: 1073741824 is 2^30 and 1048576 is 2^20. 0 reads as
                // already downloaded, 524288000 bytes as "about 500 MB" and 3758096384 bytes as
                // "about 3.5 GB".
                builder.AddContent(107, bytes == 0
                    ? "Everything is already downloaded."
                    : bytes < 1073741824L
                        ? $"Downloads about {bytes / 1048576.0:0} MB the first time (models already on this PC are reused)."
                        : $"Downloads about {bytes / 1073741824.0:0.0} GB the first time.");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Phones get no own-model choice here.
            if (!AppPlatform.IsPhone)
            {
                // The label is the chosen tier's model, or the recommended tier's when Find
                // returns null, matching ChosenTier.
                var tierLlm = (ModelCatalog.Find(_rt.Tier) ?? best).Llm;
                builder.AddMarkupContent(108, "<h3>Chat model</h3>\n");
                builder.OpenElement(109, "label");
                builder.AddAttribute(110, "class", "check");
                builder.OpenElement(111, "input");
                builder.AddAttribute(112, "type", "radio");
                builder.AddAttribute(113, "name", "chatmodel");
                // Both radios share the name chatmodel. The first is on when no custom model is
                // staged. The second is on when one is staged or _ownModel is set, so ticking it
                // opens the picker without choosing anything. Ticking the first drops the staged
                // choice and closes the picker.
                builder.AddAttribute(114, "checked", _rt.CustomModel == null);
                builder.AddAttribute(115, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
                {
                    _rt.CustomModel = null;
                    _ownModel = false;
                }));
                builder.CloseElement();
                builder.AddMarkupContent(116, "\n");
                builder.OpenElement(117, "span");
                builder.AddMarkupContent(118, "<b>The tier's model</b>: ");
                builder.AddContent(119, tierLlm.Label);
                builder.AddContent(120, " (recommended: tested with Brinobex).");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(121, "\n");
                builder.OpenElement(122, "label");
                builder.AddAttribute(123, "class", "check");
                builder.OpenElement(124, "input");
                builder.AddAttribute(125, "type", "radio");
                builder.AddAttribute(126, "name", "chatmodel");
                builder.AddAttribute(127, "checked", _rt.CustomModel != null || _ownModel);
                builder.AddAttribute(128, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _ownModel = true));
                builder.CloseElement();
                builder.AddMarkupContent(129, "\n");
                builder.AddMarkupContent(130, "<span><b>A model of your own</b>: any GGUF model from Hugging Face, or a model file on this PC. The tier above still sets the pictures.</span>");
                builder.CloseElement();

                // The card describes the choice staged in _rt, not the model the engine is
                // running.
                var own = _rt.CustomModel;
                if (own != null)
                {
                    // FitFor returns a pair; only its second item is shown, as the fit note.
                    var fitNote = ModelEstimate.FitFor(own.Bytes, hw).Item2;
                    builder.OpenElement(131, "div");
                    builder.AddAttribute(132, "class", "card own-model");
                    builder.OpenElement(133, "b");
                    builder.AddContent(134, own.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(135, "\n");
                    builder.OpenElement(136, "small");
                    builder.AddAttribute(137, "class", "muted");
                    // A local model is described by its path and a download by repository and file
                    // path; GB here means 2^30 bytes.
                    builder.AddContent(138, own.IsLocal ? own.LocalPath : own.Repo + " · " + own.RepoPath);
                    builder.AddMarkupContent(139, " · ");
                    builder.AddContent(140, (own.Bytes / 1073741824.0).ToString("0.0"));
                    builder.AddMarkupContent(141, " GB · ");
                    builder.AddContent(142, fitNote);
                    builder.CloseElement();
                    builder.AddMarkupContent(143, "\n");
                    builder.OpenElement(144, "small");
                    // The rating comes from the file name and size alone, hence the note beside
                    // it.
                    builder.AddContent(145, Stars(ModelEstimate.Stars(own.FileName, own.Bytes)));
                    builder.AddContent(146, " ");
                    builder.AddMarkupContent(147, "<span class=\"muted\">(a rough guess from its size)</span>");
                    builder.CloseElement();
                    // The download warning appears only for a Hugging Face model that the runtime
                    // can't find already.
                    if (!own.IsLocal && Runtime.FindModel(own.ToDownload()) == null)
                    {
                        builder.OpenElement(148, "small");
                        builder.AddContent(149, "Applying downloads ");
                        builder.AddContent(150, (own.Bytes / 1073741824.0).ToString("0.0"));
                        builder.AddContent(151, " GB from huggingface.co.");
                        builder.CloseElement();
                    }
                    // The choice counts as pending when its Sha256 or LocalPath differs from the
                    // stored choice. With nothing stored, both stored values are null, so any
                    // staged choice that carries either field shows the note.
                    if (Store.Runtime.CustomModel?.Sha256 != own.Sha256 || Store.Runtime.CustomModel?.LocalPath != own.LocalPath)
                        builder.AddMarkupContent(152, "<small class=\"ok\">Chosen: press Apply below to switch to it.</small>");
                    builder.CloseElement();
                }

                // The picker shows for a staged model or for the radio alone. It offers three
                // routes (suggestions, one repository's files, a local file), and each of them
                // ends in Choose.
                if (_rt.CustomModel != null || _ownModel)
                {
                    builder.OpenElement(153, "div");
                    builder.AddAttribute(154, "class", "own-model-pick");
                    builder.OpenElement(155, "div");
                    builder.AddAttribute(156, "class", "row");
                    builder.OpenElement(157, "button");
                    builder.AddAttribute(158, "class", "btn");
                    // Both Hugging Face buttons are disabled while a search runs, so a second
                    // request can't be started from them mid-search.
                    builder.AddAttribute(159, "disabled", _finding);
                    builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Suggest));
                    // After any list has come back, even an empty one, the button offers a
                    // refresh.
                    builder.AddContent(161, _suggestions == null ? "Show models that suit this PC" : "Refresh the list");
                    builder.CloseElement();
                    builder.AddMarkupContent(162, "\n");
                    builder.AddMarkupContent(163, "<small class=\"muted\">Checked live on Hugging Face. Stars are a rough guess from each model's size and age: it can't know how well a model really plays.</small>");
                    builder.CloseElement();
                    // ModelRows returns a RenderFragment; added as content, its own sequence
                    // numbers sit in a separate region of the tree.
                    if (_suggestions != null)
                        builder.AddContent(164, ModelRows(_suggestions));

                    builder.OpenElement(165, "label");
                    builder.AddContent(166, "Or a Hugging Face model ");
                    builder.AddMarkupContent(167, "<small>(e.g. unsloth/Qwen3.5-9B-GGUF, or its address)</small>\n");
                    builder.OpenElement(168, "span");
                    builder.AddAttribute(169, "class", "row");
                    builder.OpenElement(170, "input");
                    builder.AddAttribute(171, "placeholder", "owner/model-GGUF");
                    // value, an onchange binder and SetUpdatesAttributeName are what @bind expands
                    // to. The browser edits the value itself, and the last call tells the diff
                    // which attribute that is.
                    builder.AddAttribute(172, "value", BindConverter.FormatValue(_hfRepo));
                    builder.AddAttribute(173, "onchange", EventCallback.Factory.CreateBinder(this, v => _hfRepo = v, _hfRepo));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddContent(174, " ");
                    builder.OpenElement(175, "button");
                    builder.AddAttribute(176, "class", "btn");
                    // Blank or whitespace-only input keeps the button off; the text itself is
                    // checked properly in ListRepo.
                    builder.AddAttribute(177, "disabled", _finding || string.IsNullOrWhiteSpace(_hfRepo));
                    builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ListRepo));
                    builder.AddContent(179, "List its files");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    if (_repoOptions != null)
                        builder.AddContent(180, ModelRows(_repoOptions));

                    builder.OpenElement(181, "label");
                    builder.AddContent(182, "Or a model file on this PC ");
                    builder.AddMarkupContent(183, "<small>(a .gguf file, used where it is)</small>\n");
                    builder.OpenElement(184, "span");
                    builder.AddAttribute(185, "class", "row");
                    builder.OpenElement(186, "input");
                    // The placeholder path follows the operating system.
                    builder.AddAttribute(187, "placeholder", OperatingSystem.IsWindows()
                        ? @"C:\models\my-model.gguf"
                        : AppPlatform.IsMac ? "/Users/you/models/my-model.gguf" : "/home/you/models/my-model.gguf");
                    builder.AddAttribute(188, "value", BindConverter.FormatValue(_localPath));
                    builder.AddAttribute(189, "onchange", EventCallback.Factory.CreateBinder(this, v => _localPath = v, _localPath));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddContent(190, " ");
                    builder.OpenElement(191, "button");
                    builder.AddAttribute(192, "class", "btn");
                    // Only blank input disables this button. It makes no network call, so _finding
                    // doesn't affect it.
                    builder.AddAttribute(193, "disabled", string.IsNullOrWhiteSpace(_localPath));
                    builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseLocal));
                    builder.AddContent(195, "Use this file");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    // The note shows while either Suggest or ListRepo is waiting.
                    if (_finding)
                        builder.AddMarkupContent(196, "<p class=\"muted small-note\"><span class=\"dots\"><i></i><i></i><i></i></span> Looking on Hugging Face…</p>");
                    if (_modelError != null)
                    {
                        builder.OpenElement(197, "div");
                        builder.AddAttribute(198, "class", "alert");
                        builder.AddContent(199, _modelError);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            // Context options are priced against the chosen tier's automatic context. ContextFor
            // is told whether a custom model is staged. For a custom model kbPerToken is 0, so no
            // memory cost is shown for it.
            var chosen = ModelCatalog.Find(_rt.Tier) ?? best;
            var autoContext = RuntimeManager.ContextFor(chosen, 0, _rt.CustomModel != null);
            var kbPerToken = _rt.CustomModel == null ? chosen.KvKbPerToken : 0;
            builder.AddMarkupContent(200, "<h3>How much the AI reads at once</h3>\n");
            builder.OpenElement(201, "label");
            builder.AddMarkupContent(202, "Context size\n");
            builder.OpenElement(203, "select");
            // 0 is the automatic value, listed first with the size it resolves to. autoContext /
            // 1024 is integer division, so 8192 shows as "8K".
            builder.AddAttribute(204, "value", BindConverter.FormatValue(_rt.ContextTokens));
            builder.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, v => _rt.ContextTokens = v, _rt.ContextTokens));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(206, "option");
            builder.AddAttribute(207, "value", "0");
            builder.AddContent(208, "Automatic (");
            builder.AddContent(209, autoContext / 1024);
            builder.AddContent(210, "K tokens)");
            builder.CloseElement();
            // Each option is priced as its difference from automatic, cast to long before
            // multiplying so large sizes can't overflow int. With automatic at 8192, kbPerToken at
            // 128 and a 16384 choice: 8192 × 128 / 1024 = 1024, shown as "+1024 MB". A smaller
            // size gives a negative mb, shown with a minus sign and its absolute value; a
            // difference that rounds to 0 shows nothing.
            foreach (var size in RuntimeManager.ContextChoices)
            {
                long mb = (long)(size - autoContext) * kbPerToken / 1024;
                builder.OpenElement(211, "option");
                builder.AddAttribute(212, "value", size);
                builder.AddContent(213, size / 1024);
                builder.AddContent(214, "K tokens");
                builder.AddContent(215, kbPerToken <= 0 || mb == 0
                    ? ""
                    : $" ({(mb > 0 ? "+" : "−")}{Math.Abs(mb)} MB of {AppPlatform.AiMemory})");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(216, "\n");
            builder.OpenElement(217, "small");
            builder.AddAttribute(218, "class", "muted");
            builder.AddMarkupContent(219, "More context lets long prompts (big group chats, scenarios, busy days) through whole instead of condensed first.\n");
            // The footnote depends on whether a cost could be worked out.
            builder.AddContent(220, kbPerToken > 0
                ? "The cost shown is next to automatic."
                : "A model of your own may need much more memory per token; if it doesn't fit, it runs slower.");
            builder.AddMarkupContent(221, "\nA size that won't start goes back to automatic.");
            builder.CloseElement();
            builder.AddMarkupContent(222, "\n");
            builder.OpenElement(223, "label");
            builder.AddAttribute(224, "class", "check");
            builder.OpenElement(225, "input");
            builder.AddAttribute(226, "type", "checkbox");
            // Checkboxes bind through "checked" rather than "value", matching the name given to
            // SetUpdatesAttributeName.
            builder.AddAttribute(227, "checked", BindConverter.FormatValue(_rt.BuiltInPictures));
            builder.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, v => _rt.BuiltInPictures = v, _rt.BuiltInPictures));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(229, " Paint profile pictures with the built-in engine (untick to use ComfyUI instead)");
            builder.CloseElement();

            // The "paint anyway" offer appears only when built-in pictures are ticked and the
            // chosen tier doesn't paint by default. If this build lacks the picture engine, a note
            // points to ComfyUI instead.
            if (_rt.BuiltInPictures && !ChosenTier.Pictures)
            {
                if (RuntimeManager.PictureEngineAvailable)
                {
                    builder.OpenElement(230, "label");
                    builder.AddAttribute(231, "class", "check");
                    builder.OpenElement(232, "input");
                    builder.AddAttribute(233, "type", "checkbox");
                    builder.AddAttribute(234, "checked", BindConverter.FormatValue(_rt.SlowPictures));
                    builder.AddAttribute(235, "onchange", EventCallback.Factory.CreateBinder(this, v => _rt.SlowPictures = v, _rt.SlowPictures));
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.AddMarkupContent(236, " Paint pictures on this tier anyway\n");
                    builder.OpenElement(237, "small");
                    builder.AddAttribute(238, "class", "muted");
                    builder.AddContent(239, "(");
                    builder.AddContent(240, ChosenTier.Name);
                    builder.AddContent(241, " doesn't by default: on the processor a picture takes a few minutes, painted only while the AI is idle, and the picture model is a 2 GB download that also takes about that much memory)");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(242, "<p class=\"muted small-note\">This copy of the app was built without the picture engine. Untick the box above to paint through ComfyUI on a computer on your network.</p>");
                }
            }

            builder.OpenElement(243, "label");
            builder.AddAttribute(244, "class", "check");
            builder.OpenElement(245, "input");
            builder.AddAttribute(246, "type", "checkbox");
            builder.AddAttribute(247, "checked", BindConverter.FormatValue(_rt.ReuseExistingModels));
            builder.AddAttribute(248, "onchange", EventCallback.Factory.CreateBinder(this, v => _rt.ReuseExistingModels = v, _rt.ReuseExistingModels));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(249, " Reuse models already downloaded by LM Studio or ComfyUI (saves downloading them again)");
            builder.CloseElement();

            builder.OpenElement(250, "p");
            builder.AddAttribute(251, "class", "muted small-note");
            builder.AddMarkupContent(252, "\nChat: ");
            builder.OpenElement(253, "b");
            // Live engine state from Runtime, redrawn through OnRuntimeChanged. With no picture
            // status, the wording depends on whether the runtime supports pictures on its tier.
            builder.AddContent(254, Runtime.LlmState);
            builder.CloseElement();
            builder.AddContent(255, string.IsNullOrEmpty(Runtime.LlmStatus) ? "" : " · " + Runtime.LlmStatus);
            builder.AddMarkupContent(256, "<br>\nPictures: ");
            builder.OpenElement(257, "b");
            builder.AddContent(258, Runtime.SdState);
            builder.CloseElement();
            builder.AddContent(259, string.IsNullOrEmpty(Runtime.SdStatus)
                ? Runtime.PicturesSupported
                    ? " · starts when the first picture is painted"
                    : " · off on this tier (drawn avatars; tick \"Paint pictures on this tier anyway\" to paint)"
                : " · " + Runtime.SdStatus);
            builder.CloseElement();

            // A test button for an own model that is running. It reuses Test and shows _status
            // inline, because the Test connection button further down appears only for external
            // servers.
            if (Runtime.CustomModel != null && Runtime.LlmState == EngineState.Ready)
            {
                builder.OpenElement(260, "p");
                builder.AddAttribute(261, "class", "small-note");
                builder.OpenElement(262, "button");
                builder.AddAttribute(263, "class", "btn small");
                builder.AddAttribute(264, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Test));
                builder.AddAttribute(265, "disabled", _testing);
                // The button reads "Testing…" and stays disabled while Test runs.
                builder.AddContent(266, _testing ? "Testing…" : "Test your model");
                builder.CloseElement();
                if (_status != null)
                {
                    builder.OpenElement(267, "span");
                    builder.AddAttribute(268, "class", _ok ? "ok" : "alert");
                    builder.AddContent(269, _status);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Only one error shows, the chat error first. RecentLog gets true when there is no
            // chat error, that is, when the error shown is the picture one.
            if (Runtime.LlmError != null || Runtime.SdError != null)
            {
                builder.OpenElement(270, "div");
                builder.AddAttribute(271, "class", "alert");
                builder.AddContent(272, Runtime.LlmError ?? Runtime.SdError);
                builder.CloseElement();
                // Offered only when an own model failed. It drops the choice and applies at once,
                // unlike the other choices, which wait for Apply.
                if (Runtime.CustomModel != null && Runtime.LlmError != null)
                {
                    builder.OpenElement(273, "button");
                    builder.AddAttribute(274, "class", "btn small");
                    builder.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToTierModel));
                    builder.AddContent(276, "Go back to the tier's model");
                    builder.CloseElement();
                }
                builder.OpenElement(277, "details");
                builder.AddMarkupContent(278, "<summary class=\"muted\">Engine log</summary>\n");
                builder.OpenElement(279, "div");
                builder.AddAttribute(280, "class", "engine-log");
                builder.AddContent(281, string.Join("\n", Runtime.RecentLog(Runtime.LlmError == null)));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(282, "div");
        builder.AddAttribute(283, "class", "wizard-actions");
        builder.OpenElement(284, "button");
        builder.AddAttribute(285, "class", "btn primary");
        // Apply saves _rt and restarts the engine; with the built-in engine the label warns that
        // downloads may start.
        builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyEngine));
        builder.AddAttribute(287, "disabled", _applying);
        builder.AddContent(288, _applying ? "Applying…" : _rt.BuiltInAi ? "Apply (downloads start if needed)" : "Apply engine settings");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(289, "\n\n");
        builder.OpenElement(290, "h2");
        // The heading names the section by engine: game settings for built-in, the server for
        // external.
        builder.AddContent(291, _rt.BuiltInAi ? "Game settings" : "External AI server");
        builder.CloseElement();

        // Base URL, key and model are asked only for an external server.
        if (!_rt.BuiltInAi)
        {
            builder.AddMarkupContent(292, "<p class=\"muted\">Any OpenAI-compatible server works: LM Studio (default <code>http://localhost:1234/v1</code>), Ollama (<code>http://localhost:11434/v1</code>), llama.cpp, vLLM, or OpenAI itself.</p>");
            builder.OpenElement(293, "label");
            builder.AddContent(294, "Base URL ");
            builder.OpenElement(295, "input");
            builder.AddAttribute(296, "value", BindConverter.FormatValue(_llm.BaseUrl));
            builder.AddAttribute(297, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.BaseUrl = v, _llm.BaseUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(298, "\n");
            builder.OpenElement(299, "label");
            builder.AddContent(300, "API key ");
            builder.AddMarkupContent(301, "<small>(ignored by most local servers)</small> ");
            builder.OpenElement(302, "input");
            builder.AddAttribute(303, "type", "password");
            builder.AddAttribute(304, "value", BindConverter.FormatValue(_llm.ApiKey));
            builder.AddAttribute(305, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.ApiKey = v, _llm.ApiKey));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(306, "\n");
            builder.OpenElement(307, "label");
            builder.AddMarkupContent(308, "Model\n");
            builder.OpenElement(309, "div");
            builder.AddAttribute(310, "class", "row");
            // With a fetched list the model is picked from a select. A saved model that is missing
            // from the list gets its own option first, so the select keeps showing it rather than
            // another entry. With no list the model is typed.
            if (_models.Count > 0)
            {
                builder.OpenElement(311, "select");
                builder.AddAttribute(312, "value", BindConverter.FormatValue(_llm.Model));
                builder.AddAttribute(313, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.Model = v, _llm.Model));
                builder.SetUpdatesAttributeName("value");
                if (!_models.Contains(_llm.Model))
                {
                    builder.OpenElement(314, "option");
                    builder.AddAttribute(315, "value", _llm.Model);
                    builder.AddContent(316, _llm.Model);
                    builder.CloseElement();
                }
                foreach (var model in _models)
                {
                    builder.OpenElement(317, "option");
                    builder.AddAttribute(318, "value", model);
                    builder.AddContent(319, model);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(320, "input");
                builder.AddAttribute(321, "value", BindConverter.FormatValue(_llm.Model));
                builder.AddAttribute(322, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.Model = v, _llm.Model));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.OpenElement(323, "button");
            builder.AddAttribute(324, "class", "btn");
            // This is the parameterless LoadModels, which reports success or failure in _status.
            builder.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadModels));
            builder.AddContent(326, "Fetch models");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(327, "label");
        builder.AddContent(328, "Temperature ");
        builder.OpenElement(329, "input");
        builder.AddAttribute(330, "type", "range");
        builder.AddAttribute(331, "min", "0");
        builder.AddAttribute(332, "max", "1.5");
        builder.AddAttribute(333, "step", "0.05");
        // oninput rather than onchange updates the number beside the slider while it is dragged.
        builder.AddAttribute(334, "value", BindConverter.FormatValue(_llm.Temperature));
        builder.AddAttribute(335, "oninput", EventCallback.Factory.CreateBinder(this, v => _llm.Temperature = v, _llm.Temperature));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddContent(336, " ");
        builder.OpenElement(337, "b");
        // Two decimals are enough for the 0.05 step.
        builder.AddContent(338, _llm.Temperature.ToString("0.00"));
        builder.CloseElement();
        builder.CloseElement();

        // The reasoning setting applies only to external servers; the last option is the "don't
        // send" choice.
        if (!_rt.BuiltInAi)
        {
            builder.OpenElement(339, "label");
            builder.AddContent(340, "Reasoning effort ");
            builder.AddMarkupContent(341, "<small>(\"none\" turns off thinking on LM Studio: ~10× faster; raise it for smarter but slower replies)</small>\n");
            builder.OpenElement(342, "select");
            builder.AddAttribute(343, "value", BindConverter.FormatValue(_llm.ReasoningEffort));
            builder.AddAttribute(344, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.ReasoningEffort = v, _llm.ReasoningEffort));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(345, "option");
            builder.AddAttribute(346, "value", "none");
            builder.AddContent(347, "none (fastest)");
            builder.CloseElement();
            builder.AddMarkupContent(348, "\n");
            builder.OpenElement(349, "option");
            builder.AddAttribute(350, "value", "low");
            builder.AddContent(351, "low");
            builder.CloseElement();
            builder.AddMarkupContent(352, "\n");
            builder.OpenElement(353, "option");
            builder.AddAttribute(354, "value", "medium");
            builder.AddContent(355, "medium");
            builder.CloseElement();
            builder.AddMarkupContent(356, "\n");
            builder.OpenElement(357, "option");
            builder.AddAttribute(358, "value", "high");
            builder.AddContent(359, "high");
            builder.CloseElement();
            builder.AddMarkupContent(360, "\n");
            builder.OpenElement(361, "option");
            builder.AddAttribute(362, "value");
            builder.AddContent(363, "don't send (server default)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(364, "label");
        builder.AddAttribute(365, "class", "check");
        builder.OpenElement(366, "input");
        builder.AddAttribute(367, "type", "checkbox");
        builder.AddAttribute(368, "checked", BindConverter.FormatValue(_llm.IdleActivity));
        builder.AddAttribute(369, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.IdleActivity = v, _llm.IdleActivity));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(370, " Keep the world busy while I'm idle (write threads, let characters act, fill hashtags…; stops instantly when you act)");
        builder.CloseElement();
        builder.AddMarkupContent(371, "\n");
        builder.OpenElement(372, "label");
        builder.AddAttribute(373, "class", "check");
        builder.OpenElement(374, "input");
        builder.AddAttribute(375, "type", "checkbox");
        builder.AddAttribute(376, "checked", BindConverter.FormatValue(_llm.Pictures));
        builder.AddAttribute(377, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.Pictures = v, _llm.Pictures));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(378, " Pictures in posts and chats: attach your own photos (or describe one to paint), characters sometimes post one when it fits, and the AI looks at what you share");
        builder.CloseElement();

        if (_llm.Pictures)
        {
            // Vision follows the tier that is running (ActiveTier), not the chosen one, and is
            // looked up only for the built-in engine. Three cases follow: built-in with no vision
            // file, a vision file not yet on disk, and an external server.
            Download vision = _rt.BuiltInAi ? Runtime.ActiveTier.Vision : null;
            builder.OpenElement(379, "p");
            builder.AddAttribute(380, "class", "muted small-note");
            if (_rt.BuiltInAi && vision == null)
            {
                builder.OpenElement(381, "span");
                builder.AddContent(382, Runtime.CustomModel != null ? "The model you chose runs without a vision file" : "This engine tier can't look at pictures");
                builder.AddContent(383, ": characters will go by what you say a photo shows.");
                builder.CloseElement();
            }
            else if (vision != null && Runtime.FindModel(vision) == null)
            {
                builder.OpenElement(384, "span");
                builder.AddContent(385, "The AI needs its vision file to see photos: about ");
                // N0 shows whole MB with group separators; 104857600 bytes shows as "100".
                builder.AddContent(386, (vision.Bytes / 1048576.0).ToString("N0"));
                builder.AddContent(387, " MB, downloaded once when you save. ");
                builder.CloseElement();
            }
            else if (!_rt.BuiltInAi)
            {
                builder.AddMarkupContent(388, "<span>Your model needs to accept images (Gemma 4 does; in LM Studio its vision file must be present). If it can't, characters go by what you say a photo shows. </span>");
            }
            // Painting depends on the avatar service rather than on this checkbox, so its state is
            // noted separately.
            if (!Avatars.Enabled)
                builder.AddMarkupContent(389, "<span>Painted pictures need picture generation (Profile pictures, below): until it's on you can only attach photos, and characters don't post any.</span>");
            builder.CloseElement();
        }

        // Structured output, the token cap and the timeout are settings for external servers only.
        if (!_rt.BuiltInAi)
        {
            builder.OpenElement(390, "label");
            builder.AddAttribute(391, "class", "check");
            builder.OpenElement(392, "input");
            builder.AddAttribute(393, "type", "checkbox");
            builder.AddAttribute(394, "checked", BindConverter.FormatValue(_llm.UseJsonSchema));
            builder.AddAttribute(395, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.UseJsonSchema = v, _llm.UseJsonSchema));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(396, " Use JSON-schema structured output (recommended for LM Studio)");
            builder.CloseElement();
            builder.AddMarkupContent(397, "\n");
            builder.OpenElement(398, "label");
            builder.AddContent(399, "Max tokens per response ");
            builder.AddMarkupContent(400, "<small>(0 = server default; reasoning models need plenty)</small> ");
            builder.OpenElement(401, "input");
            builder.AddAttribute(402, "type", "number");
            builder.AddAttribute(403, "min", "0");
            // Number inputs format and parse with InvariantCulture because the browser always uses
            // "." for decimals. min is only a browser hint; the binder takes whatever number
            // arrives.
            builder.AddAttribute(404, "value", BindConverter.FormatValue(_llm.MaxTokens, CultureInfo.InvariantCulture));
            builder.AddAttribute(405, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.MaxTokens = v, _llm.MaxTokens, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(406, "\n");
            builder.OpenElement(407, "label");
            builder.AddContent(408, "Timeout (seconds) ");
            builder.OpenElement(409, "input");
            builder.AddAttribute(410, "type", "number");
            builder.AddAttribute(411, "min", "30");
            builder.AddAttribute(412, "value", BindConverter.FormatValue(_llm.TimeoutSeconds, CultureInfo.InvariantCulture));
            builder.AddAttribute(413, "onchange", EventCallback.Factory.CreateBinder(this, v => _llm.TimeoutSeconds = v, _llm.TimeoutSeconds, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // One status line serves the engine and chat sections; "ok" is added on success, otherwise
        // it keeps the plain alert style.
        if (_status != null)
        {
            builder.OpenElement(414, "div");
            builder.AddAttribute(415, "class", "alert " + (_ok ? "ok" : ""));
            builder.AddContent(416, _status);
            builder.CloseElement();
        }

        builder.OpenElement(417, "div");
        builder.AddAttribute(418, "class", "wizard-actions");
        // Test connection is for external servers; a running own model has its own test button
        // above.
        if (!_rt.BuiltInAi)
        {
            builder.OpenElement(419, "button");
            builder.AddAttribute(420, "class", "btn");
            builder.AddAttribute(421, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Test));
            builder.AddAttribute(422, "disabled", _testing);
            builder.AddContent(423, _testing ? "Testing…" : "Test connection");
            builder.CloseElement();
        }
        builder.OpenElement(424, "button");
        builder.AddAttribute(425, "class", "btn primary");
        builder.AddAttribute(426, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(427, "Save");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(428, "\n");
        builder.OpenElement(429, "p");
        builder.AddAttribute(430, "class", "muted");
        builder.OpenElement(431, "small");
        builder.AddContent(432, "Tip: non-reasoning models respond much faster. Saves live in ");
        builder.OpenElement(433, "code");
        builder.AddContent(434, DataPaths.Saves);
        builder.CloseElement();
        builder.AddContent(435, ".");
        builder.CloseElement();
        builder.CloseElement();

        // The built-in engine paints only when built-in AI and built-in pictures are both on; with
        // an external server ComfyUI is used whatever BuiltInPictures says. SaveImages passes the
        // same condition to MissingCheckpoint.
        var builtInPictures = _rt.BuiltInAi && _rt.BuiltInPictures;
        builder.OpenElement(436, "h2");
        builder.AddAttribute(437, "id", "pictures");
        builder.AddContent(438, "Profile pictures ");
        builder.AddContent(439, builtInPictures ? "" : "(ComfyUI)");
        builder.CloseElement();
        builder.AddMarkupContent(440, "\n");
        builder.OpenElement(441, "p");
        builder.AddAttribute(442, "class", "muted");
        if (builtInPictures)
            builder.AddMarkupContent(443, "<span>The built-in engine paints everyone's profile picture.</span>");
        else if (AppPlatform.IsPhone)
            builder.AddMarkupContent(444, "<span>If a computer on your network runs <a class=\"mention\" href=\"https://github.com/comfyanonymous/ComfyUI\" target=\"_blank\">ComfyUI</a>, the phone can paint everyone's profile picture through it: start ComfyUI with <code>--listen</code> and put the computer's address below (like <code>http://192.168.1.20:8188</code>).</span>");
        else
            builder.AddMarkupContent(445, "<span>If you run <a class=\"mention\" href=\"https://github.com/comfyanonymous/ComfyUI\" target=\"_blank\">ComfyUI</a> locally or on another computer, Brinobex can paint everyone's profile picture.</span>");
        builder.AddMarkupContent(446, " Pictures are generated in the background, one at a time: you first, then main characters, then everyone else as they appear.\nAnyone without a picture keeps their drawn avatar.");
        builder.CloseElement();
        builder.AddMarkupContent(447, "\n\n");
        builder.OpenElement(448, "label");
        builder.AddAttribute(449, "class", "check");
        builder.OpenElement(450, "input");
        builder.AddAttribute(451, "type", "checkbox");
        // Enabled is stored only by "Save picture settings", but the edited value already feeds
        // the download sizes quoted in the tier list.
        builder.AddAttribute(452, "checked", BindConverter.FormatValue(_img.Enabled));
        builder.AddAttribute(453, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.Enabled = v, _img.Enabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(454, " Generate profile pictures");
        builder.AddContent(455, builtInPictures ? "" : " with ComfyUI");
        builder.CloseElement();

        // ComfyUI's address, Test button and checkpoint matter only when ComfyUI paints.
        if (!builtInPictures)
        {
            builder.OpenElement(456, "label");
            builder.AddMarkupContent(457, "ComfyUI URL\n");
            builder.OpenElement(458, "div");
            builder.AddAttribute(459, "class", "row");
            builder.OpenElement(460, "input");
            builder.AddAttribute(461, "value", BindConverter.FormatValue(_img.BaseUrl));
            builder.AddAttribute(462, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.BaseUrl = v, _img.BaseUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(463, "button");
            builder.AddAttribute(464, "class", "btn");
            builder.AddAttribute(465, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestComfy));
            builder.AddAttribute(466, "disabled", _imgTesting);
            builder.AddContent(467, _imgTesting ? "Testing…" : "Test");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(468, "\n");
            builder.OpenElement(469, "label");
            builder.AddMarkupContent(470, "Checkpoint\n");
            // Checkpoints listed by a test give a select; otherwise the name is typed, with a
            // placeholder that points to Test.
            if (_checkpoints.Count > 0)
            {
                builder.OpenElement(471, "select");
                builder.AddAttribute(472, "value", BindConverter.FormatValue(_img.Checkpoint));
                builder.AddAttribute(473, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.Checkpoint = v, _img.Checkpoint));
                builder.SetUpdatesAttributeName("value");
                // A current checkpoint that is not in the list, an empty one included, gets its
                // own option, shown as "— choose —" when empty. That way the select doesn't appear
                // to have picked the first checkpoint.
                if (!_checkpoints.Contains(_img.Checkpoint))
                {
                    builder.OpenElement(474, "option");
                    builder.AddAttribute(475, "value", _img.Checkpoint);
                    builder.AddContent(476, string.IsNullOrEmpty(_img.Checkpoint) ? "— choose —" : _img.Checkpoint);
                    builder.CloseElement();
                }
                foreach (var checkpoint in _checkpoints)
                {
                    builder.OpenElement(477, "option");
                    builder.AddAttribute(478, "value", checkpoint);
                    builder.AddContent(479, checkpoint);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(480, "input");
                builder.AddAttribute(481, "placeholder", "Test the connection to list checkpoints");
                builder.AddAttribute(482, "value", BindConverter.FormatValue(_img.Checkpoint));
                builder.AddAttribute(483, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.Checkpoint = v, _img.Checkpoint));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(484, "label");
        builder.AddMarkupContent(485, "Who gets pictures\n");
        builder.OpenElement(486, "select");
        builder.AddAttribute(487, "value", BindConverter.FormatValue(_img.Scope));
        // CreateBinder<AvatarScope> binds the enum, and the option values are its members.
        builder.AddAttribute(488, "onchange", EventCallback.Factory.CreateBinder<AvatarScope>(this, v => _img.Scope = v, _img.Scope));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(489, "option");
        builder.AddAttribute(490, "value", AvatarScope.Everyone);
        builder.AddContent(491, "Everyone (recommended)");
        builder.CloseElement();
        builder.AddMarkupContent(492, "\n");
        builder.OpenElement(493, "option");
        builder.AddAttribute(494, "value", AvatarScope.MainCharactersOnly);
        builder.AddContent(495, "Only you and main characters");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(496, "\n");

        // min, max and step on steps, CFG and size are browser hints only; the binders take
        // whatever number arrives, parsed with InvariantCulture.
        builder.OpenElement(497, "div");
        builder.AddAttribute(498, "class", "two");
        builder.OpenElement(499, "label");
        builder.AddContent(500, "Steps ");
        builder.OpenElement(501, "input");
        builder.AddAttribute(502, "type", "number");
        builder.AddAttribute(503, "min", "1");
        builder.AddAttribute(504, "max", "100");
        builder.AddAttribute(505, "value", BindConverter.FormatValue(_img.Steps, CultureInfo.InvariantCulture));
        builder.AddAttribute(506, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.Steps = v, _img.Steps, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(507, "\n");
        builder.OpenElement(508, "label");
        builder.AddContent(509, "CFG ");
        builder.OpenElement(510, "input");
        builder.AddAttribute(511, "type", "number");
        builder.AddAttribute(512, "min", "1");
        builder.AddAttribute(513, "max", "20");
        builder.AddAttribute(514, "step", "0.5");
        builder.AddAttribute(515, "value", BindConverter.FormatValue(_img.Cfg, CultureInfo.InvariantCulture));
        builder.AddAttribute(516, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.Cfg = v, _img.Cfg, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(517, "\n");
        builder.OpenElement(518, "label");
        builder.AddContent(519, "Size (px) ");
        builder.OpenElement(520, "input");
        builder.AddAttribute(521, "type", "number");
        builder.AddAttribute(522, "min", "256");
        builder.AddAttribute(523, "max", "1536");
        builder.AddAttribute(524, "step", "64");
        builder.AddAttribute(525, "value", BindConverter.FormatValue(_img.Size, CultureInfo.InvariantCulture));
        builder.AddAttribute(526, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.Size = v, _img.Size, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(527, "\n");
        builder.OpenElement(528, "label");
        builder.AddContent(529, "Sampler / scheduler ");
        builder.OpenElement(530, "div");
        builder.AddAttribute(531, "class", "row");
        builder.OpenElement(532, "input");
        builder.AddAttribute(533, "value", BindConverter.FormatValue(_img.Sampler));
        builder.AddAttribute(534, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.Sampler = v, _img.Sampler));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(535, "input");
        builder.AddAttribute(536, "value", BindConverter.FormatValue(_img.Scheduler));
        builder.AddAttribute(537, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.Scheduler = v, _img.Scheduler));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(538, "\n");

        builder.OpenElement(539, "label");
        builder.AddContent(540, "Style prompt ");
        builder.AddMarkupContent(541, "<small>(added to every picture)</small>");
        builder.OpenElement(542, "textarea");
        builder.AddAttribute(543, "rows", "2");
        builder.AddAttribute(544, "value", BindConverter.FormatValue(_img.StylePrompt));
        builder.AddAttribute(545, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.StylePrompt = v, _img.StylePrompt));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(546, "\n");
        builder.OpenElement(547, "label");
        builder.AddContent(548, "Negative prompt ");
        builder.OpenElement(549, "textarea");
        builder.AddAttribute(550, "rows", "2");
        builder.AddAttribute(551, "value", BindConverter.FormatValue(_img.NegativePrompt));
        builder.AddAttribute(552, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.NegativePrompt = v, _img.NegativePrompt));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The custom workflow is a ComfyUI setting, so it shows only when ComfyUI paints.
        if (!builtInPictures)
        {
            builder.OpenElement(553, "details");
            builder.AddMarkupContent(554, "<summary class=\"muted\">Advanced: custom workflow</summary>\n");
            builder.AddMarkupContent(555, "<p class=\"muted small-note\">Paste a ComfyUI workflow exported with <i>Save (API format)</i> to use your own pipeline (SDXL, Flux, LoRAs, upscalers…).\nUse the placeholders <code>{{prompt}}</code>, <code>{{negative}}</code>, <code>{{seed}}</code>, <code>{{width}}</code>, <code>{{height}}</code>. The first image output is used. Leave empty for the built-in workflow.</p>\n");
            builder.OpenElement(556, "textarea");
            builder.AddAttribute(557, "rows", "6");
            builder.AddAttribute(558, "placeholder", "{\"3\": {\"class_type\": \"KSampler\", ...}}");
            builder.AddAttribute(559, "value", BindConverter.FormatValue(_img.CustomWorkflow));
            builder.AddAttribute(560, "onchange", EventCallback.Factory.CreateBinder(this, v => _img.CustomWorkflow = v, _img.CustomWorkflow));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The status written by TestComfy and SaveImages.
        if (_imgStatus != null)
        {
            builder.OpenElement(561, "div");
            builder.AddAttribute(562, "class", "alert " + (_imgOk ? "ok" : ""));
            builder.AddContent(563, _imgStatus);
            builder.CloseElement();
        }

        // Progress of the avatar service, shown while it is enabled and a game is loaded.
        // CurrentName is null when no picture is being painted.
        if (Avatars.Enabled && G != null)
        {
            builder.OpenElement(564, "p");
            builder.AddAttribute(565, "class", "muted small-note");
            if (Avatars.CurrentName != null)
            {
                builder.OpenElement(566, "span");
                builder.AddMarkupContent(567, "<span class=\"dots\"><i></i><i></i><i></i></span> Painting ");
                builder.AddContent(568, Avatars.CurrentName);
                builder.AddMarkupContent(569, "… ");
                builder.CloseElement();
            }
            builder.AddContent(570, Avatars.Remaining);
            builder.AddMarkupContent(571, " waiting · ");
            builder.AddContent(572, Avatars.Generated);
            builder.AddMarkupContent(573, " painted this session\n");
            if (Avatars.LastError != null)
            {
                builder.OpenElement(574, "span");
                builder.AddAttribute(575, "class", "neg");
                builder.AddMarkupContent(576, " · last error: ");
                builder.AddContent(577, Avatars.LastError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(578, "div");
        builder.AddAttribute(579, "class", "wizard-actions");
        builder.OpenElement(580, "button");
        builder.AddAttribute(581, "class", "btn primary");
        builder.AddAttribute(582, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveImages));
        builder.AddContent(583, "Save picture settings");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(584, "\n\n");
        // Lending shows for every host; the helper and public panels also need
        // AppPlatform.CanHost.
        builder.OpenComponent<LendPanel>(585);
        builder.CloseComponent();
        if (AppPlatform.CanHost)
        {
            builder.OpenComponent<HelpersPanel>(586);
            builder.CloseComponent();
        }
        if (AppPlatform.CanHost)
        {
            builder.OpenComponent<PublicPanel>(587);
            builder.CloseComponent();
        }
        // Closes the div opened before the AI engine heading.
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the options table used for both the suggestions and one repository's files. A row too
    /// big for this hardware gets the "out" class and a disabled Choose button. The fit cell is
    /// marked "pos" for a GPU fit and "neg" for too big. Choose only stages the option; the engine
    /// switches on Apply.
    /// </summary>
    RenderFragment ModelRows(List<ModelOption> options) => builder =>
    {
        builder.OpenElement(588, "div");
        builder.AddAttribute(589, "class", "table-scroll");
        builder.OpenElement(590, "table");
        builder.AddAttribute(591, "class", "leaderboard model-options");
        builder.AddMarkupContent(592, "<thead><tr><th>Model</th><th>Size</th><th>Here</th><th>Likely quality</th><th></th></tr></thead>\n");
        builder.OpenElement(593, "tbody");
        // Every row repeats the same sequence numbers, as repeated content should. opt is a fresh
        // variable on each pass, so each Choose button passes its own row.
        foreach (var opt in options)
        {
            builder.OpenElement(594, "tr");
            builder.AddAttribute(595, "class", opt.Fit == ModelFit.TooBig ? "out" : "");
            builder.OpenElement(596, "td");
            builder.OpenElement(597, "b");
            builder.AddContent(598, opt.Label);
            builder.CloseElement();
            if (opt.Tested)
                builder.AddMarkupContent(599, "<span class=\"badge-main\" title=\"One of the models Brinobex's tiers use\">tested</span>");
            builder.AddMarkupContent(600, "<br>");
            builder.OpenElement(601, "small");
            builder.AddAttribute(602, "class", "muted");
            builder.AddContent(603, opt.Repo);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(604, "\n");
            builder.OpenElement(605, "td");
            builder.AddContent(606, opt.Gb.ToString("0.0"));
            builder.AddContent(607, " GB");
            builder.CloseElement();
            builder.AddMarkupContent(608, "\n");
            builder.OpenElement(609, "td");
            builder.AddAttribute(610, "class", opt.Fit == ModelFit.Gpu ? "pos" : opt.Fit == ModelFit.TooBig ? "neg" : "");
            builder.AddContent(611, opt.FitNote);
            builder.CloseElement();
            builder.AddMarkupContent(612, "\n");
            builder.OpenElement(613, "td");
            builder.AddAttribute(614, "title", "A rough guess from the model's size, age and quantization");
            builder.AddContent(615, Stars(opt.Stars));
            builder.CloseElement();
            builder.AddMarkupContent(616, "\n");
            builder.OpenElement(617, "td");
            builder.OpenElement(618, "button");
            builder.AddAttribute(619, "class", "btn small");
            builder.AddAttribute(620, "disabled", opt.Fit == ModelFit.TooBig);
            builder.AddAttribute(621, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(opt.ToChoice())));
            builder.AddContent(622, "Choose");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Asks Hugging Face for models suited to this hardware. An empty answer is reported like being
    /// offline. A thrown error is reported too and leaves the previous list in place. finally
    /// clears _finding either way, which re-enables the buttons.
    /// </summary>
    async Task Suggest()
    {
        _finding = true;
        _modelError = null;
        try
        {
            _suggestions = await Hf.SuggestAsync(Runtime.Hardware);
            if (_suggestions.Count == 0) _modelError = "Couldn't reach Hugging Face (are you online?). You can still choose a model file on this PC.";
        }
        catch (Exception ex) { _modelError = "Couldn't reach Hugging Face: " + ex.Message; }
        finally { _finding = false; }
    }

    async Task ListRepo()
    {
        // The old list and error are cleared first, so a failed lookup leaves no stale table
        // behind.
        _modelError = null;
        _repoOptions = null;
        var repo = HuggingFaceModels.RepoId(_hfRepo);
        // RepoId returns null for text that is neither a model name nor an address; then no
        // request is made.
        if (repo == null) { _modelError = "That isn't a Hugging Face model name (owner/name) or address."; return; }
        _finding = true;
        try
        {
            var files = await Hf.ListAsync(repo);
            // Each listed file becomes an option rated for this hardware. An
            // InvalidOperationException's message is shown as it is; any other failure is reported
            // as not reaching Hugging Face.
            _repoOptions = files.Files.Select(f => HuggingFaceModels.Option(files, f, Runtime.Hardware, false)).ToList();
        }
        catch (InvalidOperationException ex) { _modelError = ex.Message; }
        catch (Exception ex) { _modelError = "Couldn't reach Hugging Face: " + ex.Message; }
        finally { _finding = false; }
    }

    /// <summary>
    /// Stages a model file from this machine without copying it. Spaces are trimmed first and
    /// quotes second, so `  "C:\m\x.GGUF" ` becomes C:\m\x.GGUF. The extension test ignores case
    /// and the file must exist. The label is the name without extension ("x"), and Bytes is the
    /// file's length on disk.
    /// </summary>
    void UseLocal()
    {
        _modelError = null;
        var path = _localPath.Trim().Trim('"');
        if (!path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
        {
            _modelError = "Choose a .gguf file (the format Brinobex's engine runs).";
            return;
        }
        if (!File.Exists(path)) { _modelError = "There's no file at that path."; return; }
        Choose(new CustomModelChoice { Label = Path.GetFileNameWithoutExtension(path), LocalPath = path, Bytes = new FileInfo(path).Length });
    }

    /// <summary>
    /// Staging only: the choice lives in _rt until ApplyEngine saves it, and _ownModel keeps the
    /// own-model radio on.
    /// </summary>
    void Choose(CustomModelChoice c)
    {
        _rt.CustomModel = c;
        _ownModel = true;
    }

    /// <summary>
    /// Drops the own model and applies straight away, so the engine restarts on the tier's model.
    /// </summary>
    async Task BackToTierModel()
    {
        _rt.CustomModel = null;
        _ownModel = false;
        await ApplyEngine();
    }

    /// <summary>
    /// Copies each stored setting field by field into new objects, so edits stay on the page until
    /// a save. CustomModel is copied by reference; the page only ever replaces it and never changes
    /// it in place. _ownModel starts on when a custom model is stored. The subscription to
    /// Runtime.Changed made here is removed in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        var current = Store.Runtime;
        _rt = new RuntimeSettings
        {
            BuiltInAi = current.BuiltInAi,
            BuiltInPictures = current.BuiltInPictures,
            SlowPictures = current.SlowPictures,
            Tier = current.Tier,
            ReuseExistingModels = current.ReuseExistingModels,
            DownloadsApproved = current.DownloadsApproved,
            CustomModel = current.CustomModel,
            ContextTokens = current.ContextTokens,
        };
        _ownModel = current.CustomModel != null;
        Runtime.Changed += OnRuntimeChanged;
        var llm = Store.Llm;
        _llm = new LlmSettings
        {
            BaseUrl = llm.BaseUrl,
            Model = llm.Model,
            ApiKey = llm.ApiKey,
            Temperature = llm.Temperature,
            UseJsonSchema = llm.UseJsonSchema,
            MaxTokens = llm.MaxTokens,
            TimeoutSeconds = llm.TimeoutSeconds,
            ReasoningEffort = llm.ReasoningEffort,
            IdleActivity = llm.IdleActivity,
            Pictures = llm.Pictures,
            PicturesChosen = llm.PicturesChosen,
        };
        var img = Store.Images;
        _img = new ImageSettings
        {
            Enabled = img.Enabled,
            BaseUrl = img.BaseUrl,
            Checkpoint = img.Checkpoint,
            Scope = img.Scope,
            Steps = img.Steps,
            Cfg = img.Cfg,
            Size = img.Size,
            Sampler = img.Sampler,
            Scheduler = img.Scheduler,
            StylePrompt = img.StylePrompt,
            NegativePrompt = img.NegativePrompt,
            CustomWorkflow = img.CustomWorkflow,
            TimeoutSeconds = img.TimeoutSeconds,
        };
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, which the render needs when
    /// the event comes from elsewhere. While either engine downloads, a notification within 500 ms
    /// of the last redraw is dropped: progress reported every 100 ms gives about two redraws a
    /// second. Outside downloads, every notification redraws.
    /// </summary>
    void OnRuntimeChanged()
    {
        // While a model is downloading, ignore most of the notifications: it only costs work
        if (Runtime.LlmState == EngineState.Downloading || Runtime.SdState == EngineState.Downloading)
            if ((DateTime.UtcNow - _lastRedraw).TotalMilliseconds < 500) return;
        _lastRedraw = DateTime.UtcNow;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Unsubscribes before the base disposal, so the runtime stops redrawing a page that is gone.
    /// </summary>
    public override void Dispose()
    {
        Runtime.Changed -= OnRuntimeChanged;
        base.Dispose();
    }

    /// <summary>
    /// Saves the edited engine settings as a new object and restarts the engine. DownloadsApproved
    /// turns on with the built-in engine and, once stored, stays on even after a later switch to an
    /// external server. With built-in AI and no own model, the chosen tier also sets the pictures
    /// default, and the stored Pictures value is read back into _llm so the checkbox shows it.
    /// finally clears _applying even if the restart throws.
    /// </summary>
    async Task ApplyEngine()
    {
        _applying = true;
        try
        {
            Store.Save(new RuntimeSettings
            {
                BuiltInAi = _rt.BuiltInAi,
                BuiltInPictures = _rt.BuiltInPictures,
                SlowPictures = _rt.SlowPictures,
                Tier = _rt.Tier,
                ReuseExistingModels = _rt.ReuseExistingModels,
                DownloadsApproved = _rt.BuiltInAi || Store.Runtime.DownloadsApproved,
                CustomModel = _rt.CustomModel,
                ContextTokens = _rt.ContextTokens,
            });
            // Picking a tier is a picture choice too
            if (_rt.BuiltInAi && _rt.CustomModel == null)
            {
                Runtime.ApplyPictureDefault(ChosenTier);
                _llm.Pictures = Store.Llm.Pictures;
            }
            _status = null;
            await Runtime.RestartAsync();
        }
        finally
        {
            _applying = false;
        }
    }
}
