/*
 * Renders the first-run AI setup card with a hand-built render tree. While the runtime downloads
 * or starts the built-in model, the card shows progress. Otherwise it shows the catalog tiers, a
 * retry box after a failure, and a form for pointing the app at a server the user already runs.
 * Picking a tier or retrying hands off to RuntimeManager. Using a server first lists its models
 * through LlmClient, then saves the LLM and runtime settings and restarts the runtime. The
 * runtime's Changed event drives redraws, throttled during downloads, and _working disables the
 * actions while a call is pending.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brinobex.Game;
using Brinobex.Game.Runtime;

namespace Brinobex.Components.Shared;

/// <summary>
/// The screen that sets up the AI before the game can start.
/// </summary>
public class AiSetup : ComponentBase, IDisposable
{
    /// <summary>
    /// Set for the whole of Pick, Retry or UseServer; the buttons and inputs read it as their
    /// disabled value, so a second click can't start another setup call alongside the first.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Whether the server panel is expanded; only the summary click handler flips it.
    /// </summary>
    private bool _serverOpen;
    /// <summary>
    /// Message under the server form; each UseServer attempt clears it, and it is set only when the
    /// server has no model or the attempt throws.
    /// </summary>
    private string? _serverError;
    /// <summary>
    /// Time of the last redraw OnChanged let through; it starts at DateTime's default, so the first
    /// event always redraws.
    /// </summary>
    private DateTime _last;
    /// <summary>
    /// Form text, seeded from the stored settings in OnInitialized and written back only through
    /// UseServer.
    /// </summary>
    private string _url = "";
    private string _key = "";
    [Inject] private AvatarService Avatars { get; set; } = null!;
    [Inject] private LlmClient Llm { get; set; } = null!;
    [Inject] private SettingsStore Store { get; set; } = null!;
    [Inject] private RuntimeManager Runtime { get; set; } = null!;

    /// <summary>
    /// True only in these two states, so Failed or any other state shows the choices.
    /// </summary>
    private bool Busy => Runtime.LlmState is EngineState.Downloading or EngineState.Starting;

    /// <summary>
    /// The builder's sequence numbers are fixed per source position across this method and both
    /// helpers so the renderer can diff frames; a new element needs an unused number rather than
    /// renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ai-setup");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card");
        builder.AddMarkupContent(4, "<h1>✦ Set up Brinobex's AI</h1>");
        if (Busy) RenderProgress(builder);
        else RenderChoices(builder);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderProgress(RenderTreeBuilder builder)
    {
        // Names the tier the runtime is actually setting up, which need not be the recommended
        // one.
        Tier active = Runtime.ActiveTier;
        builder.OpenElement(5, "p");
        builder.AddContent(6, "Getting ");
        builder.OpenElement(7, "b");
        builder.AddContent(8, active.Name);
        builder.CloseElement();
        builder.AddContent(9, " (");
        builder.AddContent(10, active.Llm.Label);
        builder.AddContent(11, ") ready. This only happens once; keep Brinobex open until it's done.");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "muted");
        // Once the download is done, a fixed loading message replaces the runtime's status text.
        builder.AddContent(15, Runtime.LlmState == EngineState.Starting
            ? "Downloaded. Loading the AI for the first time…"
            : Runtime.LlmStatus);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "meter big");
        builder.OpenElement(19, "div");
        // LlmProgress is a nullable fraction: null draws an empty bar, and 0.437 gives (int)43.7 =
        // 43, so width:43%.
        builder.AddAttribute(20, "style", $"width:{(int)(Runtime.LlmProgress.GetValueOrDefault() * 100)}%");
        builder.CloseElement();
        builder.CloseElement();
        // Busy already rules out other states, so the dots appear only while Starting, when there
        // is no byte progress to move the bar.
        if (Runtime.LlmState != EngineState.Downloading)
            builder.AddMarkupContent(21, "<p class=\"muted\"><span class=\"dots\"><i></i><i></i><i></i></span></p>");
    }

    private void RenderChoices(RenderTreeBuilder builder)
    {
        builder.OpenElement(22, "p");
        builder.AddContent(23, "Everyone in Brinobex is played by an AI that runs on this ");
        builder.AddContent(24, AppPlatform.Device);
        builder.AddMarkupContent(25, ", so it needs one before you can start.\n Pick a size to download: bigger writes better but needs a stronger ");
        builder.AddContent(26, AppPlatform.Device);
        builder.AddMarkupContent(27, ".\n ");
        // Phones get the privacy and Wi-Fi line; other devices get the reuse line only when that
        // setting is on, and an empty string otherwise.
        builder.AddContent(28, AppPlatform.IsPhone
            ? "Best over Wi-Fi. It stays on this phone; nothing you write leaves it."
            : Runtime.Settings.ReuseExistingModels ? "Models already downloaded by LM Studio or ComfyUI are reused." : "");
        builder.CloseElement();

        // The button's label names the runtime's base tier, and its click calls RetrySetupAsync
        // with no tier argument.
        if (Runtime.LlmState == EngineState.Failed)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "alert");
            builder.AddMarkupContent(31, "\n The last try didn't work: ");
            builder.AddContent(32, Runtime.LlmError);
            builder.AddMarkupContent(33, "\n");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "row");
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "class", "btn");
            builder.AddAttribute(38, "disabled", _working);
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Retry)));
            builder.AddContent(40, "Try ");
            builder.AddContent(41, Runtime.BaseTier.Name);
            builder.AddContent(42, " again");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        HardwareInfo hardware = Runtime.Hardware;
        Tier recommended = Runtime.RecommendedTier;
        // With no detected GPU, video memory counts as 0 GB, so on a non-phone device every tier
        // with a positive MinVramGb is marked too big.
        double vram = hardware.BestGpu?.VramGb ?? 0;
        builder.OpenElement(43, "p");
        builder.AddAttribute(44, "class", "muted");
        builder.AddContent(45, "This ");
        builder.AddContent(46, AppPlatform.Device);
        builder.AddContent(47, ": ");
        builder.AddContent(48, AppPlatform.IsPhone ? $"{hardware.RamGb:0.#} GB of memory" : hardware.Describe());
        builder.AddContent(49, ".");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "tier-list");
        // OrderBy is stable, so the recommended tier moves to the top and the rest keep catalog
        // order.
        foreach (Tier tier in ModelCatalog.Tiers.OrderBy(t => t == recommended ? 0 : 1))
        {
            // A tier that is too big is only styled and annotated, never hidden; phones compare
            // system memory, other devices compare GPU memory.
            bool tooBig = AppPlatform.IsPhone ? tier.MinRamGb > hardware.RamGb : tier.MinVramGb > vram;
            // The download count includes pictures only when avatars are enabled and built-in
            // pictures are on; 0 means nothing is left to fetch.
            long bytes = Runtime.DownloadBytesFor(tier, Avatars.Enabled && Runtime.Settings.BuiltInPictures);
            bool isRecommended = tier == recommended;

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", $"tier {(isRecommended ? "on" : "")} {(tooBig ? "too-big" : "")}");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "grow");
            builder.OpenElement(57, "b");
            builder.AddContent(58, tier.Name);
            builder.CloseElement();
            builder.AddContent(59, isRecommended ? " · best fit for this " + AppPlatform.Device : "");
            if (tooBig)
            {
                builder.OpenElement(60, "small");
                builder.AddContent(61, AppPlatform.IsPhone
                    ? $"Needs about {tier.MinRamGb:0.#} GB of memory: it may not fit here."
                    : $"Needs about {tier.MinVramGb:0.#} GB of {AppPlatform.AiMemory}: it may be very slow here.");
                builder.CloseElement();
            }
            builder.OpenElement(62, "small");
            builder.AddContent(63, tier.Blurb);
            builder.CloseElement();
            // Shown only while pictures are still off in the saved LLM settings and the runtime
            // reports that this tier turns them on.
            if (!Store.Llm.Pictures && Runtime.PicturesOnWith(tier))
                builder.AddMarkupContent(64, "<small>Comes with pictures in posts and chats: share photos, and characters post some. Settings can turn them off.</small>");
            builder.OpenElement(65, "small");
            // Sizes under 1 GiB show in MiB with no decimals, larger ones in GiB with one:
            // 734003200 bytes gives About 700 MB, and 2684354560 gives About 2.5 GB.
            builder.AddContent(66, bytes == 0 ? "Already downloaded."
                : bytes < 1L << 30 ? $"About {bytes / 1048576.0:0} MB to download."
                : $"About {bytes / 1073741824.0:0.0} GB to download.");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(67, "\n");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "class", "btn " + (isRecommended ? "primary" : ""));
            builder.AddAttribute(70, "disabled", _working);
            // Each foreach iteration has its own tier variable, so every button's lambda picks the
            // tier it was drawn beside.
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => Pick(tier.Id))));
            builder.AddContent(72, bytes == 0 ? "Use it" : "Download");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!AppPlatform.IsPhone)
            builder.AddMarkupContent(73, "<p class=\"muted small-note\">Want a different model? Pick any GGUF model in <a href=\"/settings#engine\">Settings → AI engine</a>.</p>");

        // The open attribute mirrors _serverOpen, and the summary click prevents the browser's
        // native toggle, so the panel's state lives only in that field and survives re-renders.
        builder.OpenElement(74, "details");
        builder.AddAttribute(75, "class", "own-server");
        builder.AddAttribute(76, "open", _serverOpen);
        builder.OpenElement(77, "summary");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(() => _serverOpen = !_serverOpen)));
        builder.AddEventPreventDefaultAttribute(79, "onclick", true);
        builder.AddMarkupContent(80, "I already run an AI server (LM Studio, Ollama…)");
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n");

        builder.OpenElement(82, "label");
        builder.AddContent(83, "Server address ");
        builder.OpenElement(84, "input");
        builder.AddAttribute(85, "placeholder", "http://localhost:1234/v1");
        builder.AddAttribute(86, "disabled", _working);
        builder.AddAttribute(87, "value", BindConverter.FormatValue(_url));
        // The binder writes _url on the change event, when the field commits, not on every
        // keystroke; SetUpdatesAttributeName tells the renderer that the browser edits value
        // itself.
        builder.AddAttribute(88, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string>(value => _url = value), _url));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(89, "\n");

        builder.OpenElement(90, "label");
        builder.AddContent(91, "API key ");
        builder.AddMarkupContent(92, "<small>(if it needs one)</small> ");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "disabled", _working);
        builder.AddAttribute(95, "value", BindConverter.FormatValue(_key));
        builder.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, new Action<string>(value => _key = value), _key));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n");

        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "row");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "class", "btn");
        // Stays disabled until a nonblank address has been committed to _url.
        builder.AddAttribute(102, "disabled", _working || string.IsNullOrWhiteSpace(_url));
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(UseServer)));
        builder.AddContent(104, _working ? "Checking…" : "Use this server");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(105, "\n");
        builder.AddMarkupContent(106, "<small class=\"muted\">It needs to be running with a chat model loaded. Brinobex checks that it answers before using it.</small>");
        if (_serverError != null)
        {
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "alert");
            builder.AddContent(109, _serverError);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The subscription made here is removed in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        _url = Store.Llm.BaseUrl;
        _key = Store.Llm.ApiKey;
        Runtime.Changed += OnChanged;
    }

    /// <summary>
    /// While Downloading, events less than 400 ms after the last redraw are dropped, so events at
    /// 0, 150 and 450 ms redraw at 0 and 450. In any other state every event redraws, so a switch
    /// to Starting or Failed always shows. InvokeAsync runs StateHasChanged on the component's
    /// dispatcher, whatever thread raised the event.
    /// </summary>
    private void OnChanged()
    {
        // The download reports often; redrawing that fast would only waste work.
        if ((DateTime.UtcNow - _last).TotalMilliseconds < 400
            && Runtime.LlmState == EngineState.Downloading) return;
        _last = DateTime.UtcNow;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The finally re-enables the controls even if setup throws, and the event callback redraws
    /// once the task completes.
    /// </summary>
    private async Task Pick(string tierId)
    {
        _working = true;
        try { await Runtime.SetUpAsync(tierId); }
        finally { _working = false; }
    }

    /// <summary>
    /// Same guard as Pick, around RetrySetupAsync.
    /// </summary>
    private async Task Retry()
    {
        _working = true;
        try { await Runtime.RetrySetupAsync(); }
        finally { _working = false; }
    }

    /// <summary>
    /// The candidate copies every stored field except the address and, if one was typed, the key; a
    /// blank key keeps the stored one. Nothing is saved unless the server lists at least one model.
    /// </summary>
    private async Task UseServer()
    {
        _working = true; _serverError = null;
        var current = Store.Llm;
        var candidate = new LlmSettings
        {
            BaseUrl = _url.Trim(),
            Model = current.Model,
            ApiKey = _key.Trim().Length > 0 ? _key.Trim() : current.ApiKey,
            Temperature = current.Temperature,
            UseJsonSchema = current.UseJsonSchema,
            MaxTokens = current.MaxTokens,
            TimeoutSeconds = current.TimeoutSeconds,
            ReasoningEffort = current.ReasoningEffort,
            IdleActivity = current.IdleActivity,
            Pictures = current.Pictures,
            PicturesChosen = current.PicturesChosen,
        };
        try
        {
            var models = await Llm.ListModelsAsync(candidate);
            if (models.Count == 0)
            {
                _serverError = "It answered, but has no chat model loaded. Load one there and try again.";
                return;
            }
            // The stored model is kept if the server offers it; otherwise the first listed model
            // is used.
            if (!models.Contains(candidate.Model)) candidate.Model = models[0];
            // Both the LLM settings and the runtime settings are stored before RestartAsync runs.
            Store.Save(candidate);

            var runtime = Runtime.Settings;
            // A copy of the current runtime settings with only BuiltInAi changed, to false.
            Store.Save(new RuntimeSettings
            {
                BuiltInAi = false,
                BuiltInPictures = runtime.BuiltInPictures,
                SlowPictures = runtime.SlowPictures,
                Tier = runtime.Tier,
                ReuseExistingModels = runtime.ReuseExistingModels,
                DownloadsApproved = runtime.DownloadsApproved,
                CustomModel = runtime.CustomModel,
                ContextTokens = runtime.ContextTokens,
            });

            // An exception from listing, saving or restarting becomes the error shown in the form.
            await Runtime.RestartAsync();
        }
        catch (Exception ex) { _serverError = "Couldn't reach it: " + ex.Message; }
        finally { _working = false; }
    }

    /// <summary>
    /// Unsubscribes so the runtime stops calling into a component that is gone.
    /// </summary>
    public void Dispose() => Runtime.Changed -= OnChanged;
}
