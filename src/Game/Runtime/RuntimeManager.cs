using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game.Runtime;

/// <summary>
/// Owns the optional on-device engines: a llama.cpp chat+vision server and a stable-diffusion.cpp
/// picture server, either bundled with the app or downloaded on first use.
/// </summary>
public sealed partial class RuntimeManager : IDisposable
{
    /// <summary>
    /// The single local model name every chat request goes to. The built-in server serves exactly
    /// one model at a time, so no model is ever switchable mid-game.
    /// </summary>
    public const string ModelAlias = "brinobex";

    // Separate gates: starting chat must never wait behind a picture-engine download.
    private readonly SemaphoreSlim _llmGate = new(1, 1);
    private readonly SemaphoreSlim _sdGate = new(1, 1);
    private readonly Engine _llm = new("chat"), _sd = new("pictures");
    private readonly SettingsStore _settings;
    private readonly HttpClient _http;
    private readonly ILogger<RuntimeManager> _log;
    private readonly Lazy<HardwareInfo> _hw = new(HardwareProbe.Detect);

    private TaskCompletionSource<string> _llmReady = NewTcs();

    /// <summary>
    /// Cancelled whenever a start is abandoned (restart, or the app closing). Every wait for an
    /// engine to come up watches this, so a chat request already waiting behind a model download
    /// unwinds instead of still starting an engine nobody wants any more.
    /// </summary>
    private CancellationTokenSource _stopping = new();

    /// <summary>Whether the chat server fell back to the CPU, and whether it runs with vision attached.</summary>
    private bool _llmCpuFallback, _llmVision;

    /// <summary>Vision was attached once and this machine wouldn't hold it.</summary>
    private bool _llmVisionBroken;

    /// <summary>A bigger context was tried once and this machine won't hold it: use the catalogue's.</summary>
    private bool _llmContextBroken;

    /// <summary>
    /// The first-run window is on screen: keep it up until the chat engine is actually answering.
    /// </summary>
    private volatile bool _settingUp;

    /// <summary>Stopped for good: stop the engines if a start finishes after this, and nothing restarts.</summary>
    private volatile bool _shuttingDown;

    /// <summary>Where the engines and the files they need are kept.</summary>
    public static string Root {
        get { var path = Path.Combine(DataPaths.Root, "runtime"); Directory.CreateDirectory(path); return path; }
    }

    private static string Models { get { var d = Path.Combine(Root, "models"); Directory.CreateDirectory(d); return d; } }
    private static string Engines { get { var d = Path.Combine(Root, "engines"); Directory.CreateDirectory(d); return d; } }

    public RuntimeManager(SettingsStore settings, HttpClient http, ILogger<RuntimeManager> log, IHostApplicationLifetime life)
    {
        _settings = settings;
        _http = http;
        _log = log;
        // IDisposable is only resolved once something configures it as a service, so an app that is
        // never warmed up (a broken model, say) would never clean its engines up.
        life.ApplicationStopping.Register(Dispose);
        // Engines left behind by a crashed run are collected now, before any new one starts.
        if (OperatingSystem.IsLinux()) ChildProcessJob.UsePidFiles(Engines, _log);
    }

    public event Action? Changed;

    /// <summary>A chat server that ships with the app; null means one is downloaded.</summary>
    public static string? BundledLlamaServer { get; set; }
    /// <summary>Same, for the picture server.</summary>
    public static string? BundledSdServer { get; set; }
    /// <summary>
    /// Picks the bundled picture server for this phone's CPU: the faster build where the CPU has
    /// dot-product and fp16 support and that build is installed, otherwise the armv8 one, or null
    /// when neither is there.
    /// </summary>
    public static string? PickBundledSdServer(string libDir, string cpuinfo, Func<string, bool> exists)
    {
        var dotProdBuild = Path.Combine(libDir, "libsd-server.so");
        var armv8Build = Path.Combine(libDir, "libsd-server-armv8.so");
        // Both flags must appear on a Features line; either alone chooses the armv8 build.
        var hasFp16 = cpuinfo.Split('\n')
            .Any(l => l.StartsWith("Features", StringComparison.Ordinal) &&
                      l.Split([' ', '\t', ':'], StringSplitOptions.RemoveEmptyEntries)
                       is { } flags && flags.Contains("asimddp") && flags.Contains("asimdhp"));
        // The faster build is only used if present; otherwise fall back to armv8 even when the CPU
        // could run it.
        if (hasFp16 && exists(dotProdBuild)) return dotProdBuild;
        return exists(armv8Build) ? armv8Build : null;
    }
    /// <summary>
    /// How many cores to start the picture engine on: the fast ones when this CPU has both kinds,
    /// read off /proc/cpuinfo's per-core part codes.
    /// </summary>
    public static int FastCores(string cpuinfo)
    {
        string[] little = ["0xd03" /* A53 */, "0xd05" /* A55 */, "0xd46" /* Cortex-A510 */, "0xd80" /* A520 */];
        var parts = cpuinfo.Split('\n').Where(l => l.StartsWith("CPU part", StringComparison.Ordinal))
            .Select(l => l[(l.IndexOf(':') + 1)..].Trim().ToLowerInvariant()).ToList();
        // With no CPU part lines, 4 threads is the fallback.
        if (parts.Count == 0) return 4; // nothing readable
        // Any part code not on the little-core list counts as big, so an unknown core is treated
        // as fast. Example: 4×0xd05 plus 4×0xd41 gives 4.
        var big = parts.Count(p => !little.Contains(p));
        // A CPU made only of little cores returns all of them, e.g. 8×0xd05 gives 8.
        return big > 0 ? big : parts.Count; // one cluster means they're all fast
    }
    public RuntimeSettings Settings => _settings.Runtime;
    public bool UsesBuiltInAi => Settings.BuiltInAi;
    /// <summary>Whether the engine we warmed is answering with vision loaded.</summary>
    public bool CanSee => UsesBuiltInAi && _llmVision && _llm.State == EngineState.Ready;
    /// <summary>Vision is wanted and available for this tier, but the running engine started without it.</summary>
    public bool VisionNeedsRestart =>
        UsesBuiltInAi && _settings.Llm.Pictures && ActiveTier.Vision is not null
        && !_llmVision && _llm.State == EngineState.Ready;
    public bool UsesBuiltInPictures => Settings.BuiltInAi && Settings.BuiltInPictures;
    public HardwareInfo Hardware => _hw.Value;
    public Tier RecommendedTier => ModelCatalog.Recommend(Hardware);

    /// <summary>The tier actually in use: the catalogue's, or the player's own model swapped in. A custom model carries the chosen tier's engine; vision is dropped.</summary>
    public Tier ActiveTier
    {
        get
        {
            var tier = CustomModel is { } m
                ? BaseTier with { Llm = m.ToDownload(), Vision = null, KvKbPerToken = 0 }
                : BaseTier;
            // Once a bigger context has failed, 0 is passed so the catalogue figure is used
            // regardless of the player's choice.
            return tier with { Context = ContextFor(tier, _llmContextBroken ? 0 : Settings.ContextTokens, CustomModel is not null) };
        }
    }

    /// <summary>
    /// What the engine starts at: the catalogue's figure (capped at 16384 for a player's own model)
    /// until the player picks a size, which is kept within the offered range.
    /// </summary>
    public static int ContextFor(Tier tier, int chosen, bool ownModel) => chosen <= 0 ? (ownModel ? Math.Min(tier.Context, 16384) : tier.Context)
        : Math.Clamp(chosen, ContextChoices[0], ContextChoices[^1]);

    /// <summary>Sizes the Settings card offers.</summary>
    public static readonly int[] ContextChoices = [8192, 16384, 32768, 65536, 131072];

    /// <summary>What the catalogue says this device should use, with no regard for a player's own model.</summary>
    public Tier BaseTier => ModelCatalog.Find(Settings.Tier) ?? RecommendedTier;

    /// <summary>The model the player brought, or null for the automatic download. Never wins on a phone.</summary>
    public CustomModelChoice? CustomModel => OperatingSystem.IsAndroid() ? null : Settings.CustomModel;

    /// <summary>Whether the active tier can paint pictures on this device.</summary>
    public bool PicturesSupported => PaintsOn(ActiveTier);

    /// <summary>The active tier leaves pictures off unless the player allows slow ones.</summary>
    public bool PicturesSlowHere => !ActiveTier.Pictures;

    private bool PaintsOn(Tier t) => PictureEngineAvailable && (t.Pictures || Settings.SlowPictures);

    /// <summary>Whether this device has a picture engine at all: on Android only when one is bundled.</summary>
    public static bool PictureEngineAvailable => BundledSdServer is not null || !OperatingSystem.IsAndroid();

    /// <summary>Threads the picture engine gets on a phone.</summary>
    public static int PhonePictureThreads { get; set; } = 4;

    /// <summary>
    /// A bundled server runs without GPU here; a tier with no VRAM need also stays on CPU.
    /// </summary>
    private bool UseGpu => BundledLlamaServer is null && !_llmCpuFallback && ActiveTier.MinVramGb > 0 && Hardware.BestGpu is not null;

    private static string ServerProgram(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>Where this device's saved engine would sit--the same path EnsureEngineAsync writes --so a choice of builds can say whether it is here.</summary>
    private static string EngineDir(Download d) => Path.Combine(Engines, ArchiveStem(d.FileName));

    public EngineState LlmState => _llm.State;
    public string LlmStatus => _llm.Status;
    public double? LlmProgress => _llm.Progress;
    public string? LlmError => _llm.Error;
    public EngineState SdState => _sd.State;
    public string SdStatus => _sd.Status;
    public double? SdProgress => _sd.Progress;
    public string? SdError => _sd.Error;

    /// <summary>
    /// Fire-and-forget startup: bring the chat engine up so the first AI call doesn't pay for it.
    /// </summary>
    public void Warmup()
    {
        if (!UsesBuiltInAi) return;
        // Applied before NeedsApproval so the size offered to the player already includes any
        // vision and picture files this switches on.
        if (_settings.FreshInstall && CustomModel is null) ApplyPictureDefault(BaseTier); // first run only: turn images on if this device can afford them
        // NeedsApproval also sets the NeedsDownload status the setup screen shows.
        if (NeedsApproval()) return; // asked before downloading, never on the player's behalf
        _ = Task.Run(async () =>
        {
            // A warmup has no caller to cancel it; a restart still cancels it through _stopping.
            try { await WaitForLlmAsync(CancellationToken.None); }
            catch { /* surfaced through LlmState and LlmError */ }
        });
    }

    /// <summary>Start the chat server if it isn't already; returns its base URL. Concurrent callers share the one start.</summary>
    public async Task<string> WaitForLlmAsync(CancellationToken ct)
    {
        // Ready alone isn't enough: a process that has exited without ExitOf running yet would
        // hand out a dead URL.
        if (_llm.State == EngineState.Ready && _llm.Process is { HasExited: false } && _llm.BaseUrl is { } live) return live;
        if (_shuttingDown) throw new OperationCanceledException("Brinobex is closing.");
        // Built-in AI and nothing approved to download yet: the player chooses on the setup screen.
        if (NeedsApproval()) throw new LlmException("The built-in AI needs to download its model first. Choose one on the setup screen (or in Settings → AI engine).", null);

        // Nothing running: start it. The first caller stays in charge of the start even if they go
        // away, so other callers can still use the engine it brings up.
        if ((_llm.State is EngineState.Off or EngineState.NeedsDownload or EngineState.Failed
             || _llm.Process is { HasExited: true }) && await _llmGate.WaitAsync(0, ct))
        {
            // A completed TCS holds the last attempt's URL or failure; a new start needs a fresh
            // one, or later callers would get the stale result at once.
            if (_llmReady.Task.IsCompleted) _llmReady = NewTcs();
            var mine = _llmReady;
            _ = Task.Run(async () =>
            {
                // The result is set on the captured TCS, not on _llmReady: a restart may have
                // swapped in a fresh one, and this old attempt must not complete the new one.
                try { mine.TrySetResult(await StartLlmAsync(_stopping.Token)); }
                catch (Exception ex) { Fail(_llm, ex); mine.TrySetException(new LlmException("The built-in AI couldn't start: " + ex.Message, ex)); }
                finally { _llmGate.Release(); }
            });
        }
        // Every caller--the one that started it and any that arrived later--
        // waits on the same attempt.
        return await _llmReady.Task.WaitAsync(ct);
    }

    /// <summary>Start the picture server if it isn't already; returns its base URL.</summary>
    public async Task<string> EnsurePicturesAsync(CancellationToken ct)
    {
        if (_sd.State == EngineState.Ready && _sd.Process is { HasExited: false } && _sd.BaseUrl is { } live) return live;

        await _sdGate.WaitAsync(ct);
        try
        {
            if (_sd.State == EngineState.Ready && _sd.Process is { HasExited: false } && _sd.BaseUrl is { } live2) return live2;
            // Pictures ask for approval separately: a picture download is never started unasked,
            // even with chat running.
            if (!Settings.DownloadsApproved && PictureDownloadBytes() > 0)
            {
                Set(_sd, EngineState.NeedsDownload, $"Needs a {PictureDownloadBytes() / 1073741824.0:0.0} GB download (approve it in Settings → AI engine).");
                throw new InvalidOperationException("The picture engine hasn't been downloaded yet.");
            }

            // Linked with _stopping so a restart or shutdown abandons a picture start that is
            // still downloading.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopping.Token);
            return await StartSdAsync(linked.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Fail(_sd, ex); throw; }
        finally { _sdGate.Release(); }
    }


    /// <summary>Stop both engines and start them again with whatever the settings now say.</summary>
    public async Task RestartAsync()
    {
        // Release anything still waiting on the old engines before reserving the start gates.
        var released = _stopping;
        // The new source is in place before the old one is cancelled, so a start that reads
        // _stopping after this line gets a live token rather than a cancelled one.
        _stopping = new CancellationTokenSource();
        released.Cancel();

        // Taking both gates waits out any start still running, so Stop below never races a Launch
        // that is about to assign e.Process.
        await _llmGate.WaitAsync();
        await _sdGate.WaitAsync();
        try
        {
            Stop(_llm); Stop(_sd);
            // The fallbacks were learned from the old settings; a restart with new settings gets
            // to try GPU, vision and a bigger context again.
            _llmCpuFallback = _llmVisionBroken = _llmContextBroken = false;
            // An in-flight start still holds its own TCS and will fail on the cancelled token;
            // only a finished one is replaced here.
            if (_llmReady.Task.IsCompleted) _llmReady = NewTcs();
        }
        finally { _sdGate.Release(); _llmGate.Release(); }

        Changed?.Invoke();
        Warmup();
    }

    // --- downloads & first-run approval -------------------------------------------------

    private bool NeedsApproval()
    {
        if (Settings.DownloadsApproved) return false;
        var bytes = DownloadBytesFor(ActiveTier, _settings.Images.Enabled);
        if (bytes == 0) return false; // everything already on disk
        // Set only on change, so repeated checks don't raise Changed every time.
        if (_llm.State != EngineState.NeedsDownload)
            Set(_llm, EngineState.NeedsDownload, $"{ActiveTier.Llm.Label} ({ActiveTier.Name} tier) needs about {bytes / 1073741824.0:0.0} GB of downloads the first time.");
        return true;
    }

    /// <summary>Open the gate after the player says yes, then start the stack that was waiting for it.</summary>
    public void ApproveDownloads()
    {
        Settings.DownloadsApproved = true;
        _settings.Save(Settings);
        // Back to Off before Warmup, so the player's "yes" shows up right away.
        Set(_llm, EngineState.Off, "");
        Warmup();
    }

    /// <summary>Size of fetches still missing for the active tier.</summary>
    public long PendingDownloadBytes => DownloadBytesFor(ActiveTier, _settings.Images.Enabled);

    /// <summary>Built-in AI wanted but not running yet, and either setup is in progress or the chat files are still missing.</summary>
    public bool NeedsSetup => SetupScreen(UsesBuiltInAi, _llm.State, _settingUp, () => ChatDownloadBytes(ActiveTier));

    /// <summary>
    /// The setup window's rule, on its own: built-in AI wanted, the chat engine not ready, and
    /// either setup still in progress or a chat file still missing.
    /// </summary>
    public static bool SetupScreen(bool builtIn, EngineState state, bool settingUp, Func<long> chatBytes)
        => builtIn && (state != EngineState.Ready) && (settingUp || chatBytes() > 0);

    /// <summary>What would still be fetched to run this tier's chat engine and model.</summary>
    public long ChatDownloadBytes(Tier tier)
    {
        var gpu = tier.MinVramGb > 0 && Hardware.BestGpu is not null;
        long total = 0;
        if (BundledLlamaServer is null && !Directory.Exists(EngineDir(ModelCatalog.LlamaEngine(gpu)))) total += ModelCatalog.LlamaEngine(gpu).Bytes;
        if (FindModel(tier.Llm) is null) total += tier.Llm.Bytes;
        return total;
    }

    /// <summary>Whether pictures are, or would switch themselves, on for this tier: on already, or not chosen by hand and the tier fits this device.</summary>
    public static bool PicturesOnWith(Tier tier, HardwareInfo hw, bool phone, bool on, bool chosen)
        => on || (!chosen && tier.PostPictures && ModelCatalog.Fits(tier, hw, phone));

    /// <summary>Whether pictures will be on when the chosen tier starts. No effect once the player has made that switch by hand either way.</summary>
    public bool PicturesOnWith(Tier tier) => PicturesOnWith(tier, Hardware, OperatingSystem.IsAndroid(), _settings.Llm.Pictures, _settings.Llm.PicturesChosen);

    /// <summary>Turns pictures on when the device can afford them and the player hasn't decided otherwise.</summary>
    public void ApplyPictureDefault(Tier tier)
    {
        if (_settings.Llm.Pictures || !PicturesOnWith(tier)) return;
        _settings.Llm.Pictures = true;
        _settings.Save(_settings.Llm);
    }

    /// <summary>
    /// First-run setup: record the chosen tier and let the usual restart fetch whatever is
    /// missing--the engines and the model next to them.
    /// </summary>
    public async Task SetUpAsync(string tierId)
    {
        var from = Settings;
        ApplyPictureDefault(ModelCatalog.Find(tierId) ?? RecommendedTier);
        var to = new RuntimeSettings
        {
            BuiltInAi = true,
            BuiltInPictures = from.BuiltInPictures,
            SlowPictures = from.SlowPictures,
            Tier = tierId,
            ReuseExistingModels = from.ReuseExistingModels,
            DownloadsApproved = true, // the player just chose this setup, so there is nothing else to ask
            CustomModel = null,
            ContextTokens = from.ContextTokens,
        };
        // Set before the restart so NeedsSetup stays true while the files are already on disk and
        // the engine is still starting; Set clears it when chat goes Ready.
        _settingUp = true; // keeps the window up until there's something to talk to
        _settings.Save(to);
        // Back to Off first so the window shows a download to start rather than a stale state.
        Set(_llm, EngineState.Off, "");
        // Set leaves Error alone, so the last failure is cleared here or it would still show after
        // a retry.
        _llm.Error = null;
        await RestartAsync();
    }

    /// <summary>The setup window's button after a failed start: run the setup again for the same tier.</summary>
    public Task RetrySetupAsync() => SetUpAsync(Settings.Tier);

    /// <summary>Fetches still missing for the current tier's pictures pipeline--the "download it" offer's size.</summary>
    private long PictureDownloadBytes()
    {
        var gpu = ActiveTier.MinVramGb > 0 && Hardware.BestGpu is not null;
        long total = 0;
        if (BundledSdServer is null && !Directory.Exists(EngineDir(ModelCatalog.SdEngine(gpu)))) total += ModelCatalog.SdEngine(gpu).Bytes;
        if (FindModel(ModelCatalog.Pictures) is null) total += ModelCatalog.Pictures.Bytes;
        return total;
    }

    /// <summary>
    /// What would still be fetched to run this tier. Pictures count only when they would be
    /// switched on, so setting one up never asks for a download it won't use.
    /// </summary>
    public long DownloadBytesFor(Tier tier, bool pictures)
    {
        long total = 0;
        var gpu = tier.MinVramGb > 0 && Hardware.BestGpu is not null;
        if (BundledLlamaServer is null && !Directory.Exists(EngineDir(ModelCatalog.LlamaEngine(gpu)))) total += ModelCatalog.LlamaEngine(gpu).Bytes;
        if (FindModel(tier.Llm) is null) total += tier.Llm.Bytes;
        // Vision counts only when pictures would be on for this tier; a tier without a vision file
        // adds nothing.
        if (PicturesOnWith(tier) && tier.Vision is not null && FindModel(tier.Vision) is null) total += tier.Vision.Bytes;
        // Picture-engine files count only when images are enabled and the tier can paint here.
        if (pictures && PaintsOn(tier))
        {
            if (BundledSdServer is null && !Directory.Exists(EngineDir(ModelCatalog.SdEngine(gpu)))) total += ModelCatalog.SdEngine(gpu).Bytes;
            if (FindModel(ModelCatalog.Pictures) is null) total += ModelCatalog.Pictures.Bytes;
        }
        return total;
    }

    /// <summary>The engine's recent output, oldest of the ring first--shown only when an engine has actually failed.</summary>
    public IEnumerable<string> RecentLog(bool pictures)
    {
        var e = pictures ? _sd : _llm;
        lock (e.Log) return [.. e.Log];
    }

    // --- chat -------------------------------------------------------

    /// <summary>
    /// Starts llama-server with the active tier and returns its OpenAI-style base URL. A start that
    /// dies on the way up is tried again with less, one thing at a time, until nothing is left to give up.
    /// </summary>
    private async Task<string> StartLlmAsync(CancellationToken ct)
    {
        while (true)
        {
            var tier = ActiveTier;
            _llm.Error = null;
            Stop(_llm);
            // The build is the one the download size was worked out for; a fallback to the CPU only
            // keeps the layers off the GPU.
            var gpuBuild = tier.MinVramGb > 0 && Hardware.BestGpu is not null;
            var exe = BundledLlamaServer ?? Path.Combine(await EnsureEngineAsync(_llm, ModelCatalog.LlamaEngine(gpuBuild), ct), ServerProgram("llama-server"));
            var model = await EnsureModelAsync(_llm, tier.Llm, ct);
            var vision = _settings.Llm.Pictures && tier.Vision is not null && !_llmVisionBroken
                ? await EnsureModelAsync(_llm, tier.Vision, ct) : null;
            var gpu = UseGpu;
            var port = FreePort();
            var args = LlmArgs(tier, model, vision, port, gpu, gpu && Hardware.BestGpu!.VramGb >= tier.VisionGpuGb);

            Set(_llm, EngineState.Starting, "Loading the AI…");
            var process = Launch(_llm, exe, args);

            // Ready once its model list answers: while the model loads it says 503.
            var url = $"http://127.0.0.1:{port}/v1";
            try
            {
                await WaitHealthyAsync(_llm, process, async c =>
                {
                    using var r = await _http.GetAsync(url + "/models", c);
                    return r.IsSuccessStatusCode && (await r.Content.ReadAsStringAsync(c)).Contains(ModelAlias);
                }, TimeSpan.FromMinutes(5), ct);
            }
            catch (InvalidOperationException ex)
            {
                // The engine stopped while loading, most likely out of memory.
                if (!GiveUpSomething(vision is not null, gpu)) throw;
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, "The chat engine stopped while starting ({Error}); trying again with less", ex.Message);
                continue;
            }

            if (_shuttingDown) { Stop(_llm); throw new OperationCanceledException("Brinobex is closing."); }
            _llmVision = vision is not null;
            _llm.BaseUrl = url;
            Set(_llm, EngineState.Ready, "The AI is running");
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log, "Built-in chat engine ready at {Url}", url);
            return url;
        }
    }

    /// <summary>
    /// After a start died: gives up the next thing this machine may not hold--vision, then a context
    /// bigger than the catalogue's, then the GPU. False when there is nothing left to give up.
    /// </summary>
    private bool GiveUpSomething(bool vision, bool gpu)
    {
        if (vision) return _llmVisionBroken = true;
        if (Settings.ContextTokens > 0 && !_llmContextBroken && ActiveTier.Context > ContextFor(BaseTier, 0, CustomModel is not null))
            return _llmContextBroken = true;
        if (gpu) return _llmCpuFallback = true;
        return false;
    }

    /// <summary>
    /// The chat server's command line: the model under the one alias, the tier's context and
    /// parallel slots (sharing one cache), every layer on the GPU or none, the vision projector on
    /// the GPU only where it has the room, then the tier's own choices and extra flags.
    /// </summary>
    internal static List<string> LlmArgs(Tier tier, string model, string? vision, int port, bool gpu, bool visionOnGpu)
    {
        var args = new List<string>
        {
            "-m", model, "--host", "127.0.0.1", "--port", port.ToString(), "--alias", ModelAlias,
            "-c", tier.Context.ToString(), "-np", tier.Parallel.ToString(), "-ngl", gpu ? "999" : "0",
        };
        // One cache for all slots, so each request can use the whole context.
        if (tier.Parallel > 1) args.Add("--kv-unified");
        if (vision is not null)
        {
            args.AddRange(["--mmproj", vision]);
            if (!visionOnGpu) args.Add("--no-mmproj-offload");
        }
        // Left out, the engine decides for itself.
        if (tier.FlashAttention) args.AddRange(["-fa", "on"]);
        if (tier.CacheTypeV is not null) args.AddRange(["-ctv", tier.CacheTypeV]);
        if (tier.NoThinking) args.AddRange(["--reasoning-budget", "0"]);
        if (tier.EngineArgs is not null) args.AddRange(tier.EngineArgs);
        return args;
    }

    // --- pictures ---------------------------------------------------

    private async Task<string> StartSdAsync(CancellationToken ct)
    {
        var tier = ActiveTier;
        _sd.Error = null;
        Stop(_sd);
        var gpu = tier.MinVramGb > 0 && Hardware.BestGpu is not null;
        var exe = BundledSdServer ?? Path.Combine(await EnsureEngineAsync(_sd, ModelCatalog.SdEngine(gpu), ct), ServerProgram("sd-server"));
        var model = await EnsureModelAsync(_sd, ModelCatalog.Pictures, ct);
        var port = FreePort();
        var args = SdArgs(tier, model, port, OperatingSystem.IsAndroid());

        Set(_sd, EngineState.Starting, "Starting the picture engine…");
        var process = Launch(_sd, exe, args);

        // Ready once its model list names the local picture model.
        var url = $"http://127.0.0.1:{port}";
        await WaitHealthyAsync(_sd, process, async c =>
        {
            using var r = await _http.GetAsync(url + "/v1/models", c);
            return r.IsSuccessStatusCode && (await r.Content.ReadAsStringAsync(c)).Contains("sd-cpp-local");
        }, TimeSpan.FromMinutes(4), ct);

        _sd.BaseUrl = url;
        Set(_sd, EngineState.Ready, "Picture engine is running");
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log, "Built-in picture engine ready at {Url}", url);
        return url;
    }

    /// <summary>
    /// The picture server's command line: the tier's weight type (q8_0 on a phone by default),
    /// CPU offload and VAE tiling where the tier needs them, and the phone's thread count.
    /// </summary>
    internal static List<string> SdArgs(Tier tier, string model, int port, bool phone)
    {
        var args = new List<string> { "-m", model, "--listen-ip", "127.0.0.1", "--listen-port", port.ToString() };
        // A tier's own weight type wins; otherwise a phone gets q8_0 and a desktop the model's own
        // type.
        var weights = tier.PictureWeights ?? (phone ? "q8_0" : null);
        if (weights is not null) args.AddRange(["--type", weights]);
        if (tier.OffloadPictures) args.Add("--offload-to-cpu");
        // Tiers with under 7 GB VRAM, including 0 for CPU-only, tile the VAE decode.
        if (tier.MinVramGb < 7) args.Add("--vae-tiling");
        if (phone) args.AddRange(["-t", PhonePictureThreads.ToString()]);
        return args;
    }

    /// <summary>
    /// A downloaded archive's name without its extension, ".tar.gz" counted whole: the folder
    /// its engine is unpacked into.
    /// </summary>
    internal static string ArchiveStem(string fileName)
    {
        const string TarGz = ".tar.gz";
        // Path.GetFileNameWithoutExtension would leave "x.tar" for "x.tar.gz", so the double
        // extension is stripped whole.
        return fileName.EndsWith(TarGz, StringComparison.OrdinalIgnoreCase)
            ? fileName[..^TarGz.Length] : Path.GetFileNameWithoutExtension(fileName);
    }

    private async Task<string> EnsureEngineAsync(Engine e, Download d, CancellationToken ct)
    {
        // Folders are named for the file, not the build tag: builds can differ in what they dynamic-load.
        var dir = Path.Combine(Engines, ArchiveStem(d.FileName));
        if (Directory.Exists(dir)) return dir;

        var zip = Path.Combine(Engines, d.FileName);
        await DownloadAsync(e, d, zip, ct);
        Set(e, EngineState.Downloading, "Unpacking " + d.Label + "…");
        // Unpacking into a .tmp folder and moving it into place means the final folder exists only
        // when complete; EnsureEngineAsync treats an existing folder as installed.
        var tmp = dir + ".tmp";
        // A .tmp left by an interrupted unpack is removed first so old files don't mix in.
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        // Not cancellable: stopping mid-unpack would leave a half-filled .tmp for the next start
        // to delete anyway.
        await Task.Run(() => Unpack(zip, tmp), CancellationToken.None);
        var program = Directory.EnumerateFiles(tmp, ServerProgram("*-server"), SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new InvalidOperationException(d.Label + " download didn't contain a server program.");
        if (!OperatingSystem.IsWindows()) MakeRunnable(Path.GetDirectoryName(program)!);
        // The folder holding the server program becomes the engine folder, so an archive with a
        // wrapping top-level folder lands at the same depth as a flat one.
        Directory.Move(Path.GetDirectoryName(program)!, dir);
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        File.Delete(zip);
        return dir;
    }

    private static void Unpack(string archive, string to)
    {
        if (!archive.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            ZipFile.ExtractToDirectory(archive, to);
            return;
        }

        Directory.CreateDirectory(to);
        using var stream = File.OpenRead(archive);
        using var gzip = new GZipStream(stream, CompressionMode.Decompress);
        TarFile.ExtractToDirectory(gzip, to, overwriteFiles: true);
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static void MakeRunnable(string dir)
    {
        var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                   UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                   UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
        // Symlinks are skipped: setting a link's mode would change its target instead.
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
            if (f.LinkTarget is null && (f.Extension is "" or ".so" || f.Name.Contains(".so")))
                try { File.SetUnixFileMode(f.FullName, mode); } catch { /* not fatal on filesystems without modes */ }
    }

    private async Task<string> EnsureModelAsync(Engine e, Download d, CancellationToken ct)
    {
        if (FindModel(d) is { } existing) return existing;
        if (d.LocalPath is not null)
            throw new FileNotFoundException("The model file you chose isn't there any more (" + d.LocalPath + "). Choose another in Settings → AI engine, or go back to the automatic one.");
        var path = Path.Combine(Models, d.FileName);
        await DownloadAsync(e, d, path, ct);
        // FindModel may have cached "not found" for up to 15 s; without this the next check would
        // report the file just downloaded as missing.
        lock (_found) _found.Remove(d.FileName); // don't reuse a "not found" answer for what we just fetched
        return path;
    }

    /// <summary>
    /// Fetches a file to <paramref name="path"/>, showing its progress on the engine. It is written
    /// beside the path first and moved there only once its size and SHA-256 match, so a broken or
    /// half-done download is never mistaken for the file.
    /// </summary>
    private async Task DownloadAsync(Engine e, Download d, string path, CancellationToken ct)
    {
        var part = path + ".part";
        Set(e, EngineState.Downloading, $"Downloading {d.Label}…", 0);
        try
        {
            // Headers only: the client's timeout then covers the answer, not the whole transfer.
            using (var response = await _http.GetAsync(d.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var from = await response.Content.ReadAsStreamAsync(ct);
                await using var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[1 << 20];
                var clock = Stopwatch.StartNew();
                long done = 0;
                var shown = 0;
                int n;
                while ((n = await from.ReadAsync(buffer, ct)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, n), ct);
                    sha.AppendData(buffer, 0, n);
                    done += n;
                    // A new status only when the whole percentage moves.
                    var percent = (int)(done * 100 / Math.Max(1, d.Bytes));
                    if (percent == shown) continue;
                    shown = percent;
                    var left = TimeSpan.FromSeconds(clock.Elapsed.TotalSeconds * Math.Max(0, d.Bytes - done) / done);
                    Set(e, EngineState.Downloading, $"Downloading {d.Label}: {Gb(done)} of {Gb(d.Bytes)} ({Math.Min(percent, 100)}%), about {Eta(left)} left",
                        Math.Min(1, done / (double)Math.Max(1, d.Bytes)));
                }
                if (done != d.Bytes)
                    throw new InvalidDataException($"{d.Label} came to {Gb(done)} instead of {Gb(d.Bytes)}; it was thrown away. Try again.");
                if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(d.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{d.Label} didn't match its checksum; it was thrown away. Try again.");
            }
            File.Move(part, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(part); } catch { /* best effort */ }
            throw;
        }
    }

    /// <summary>Where a model of this exact name and size already sits, remembered for a few seconds so repeated checks don't walk the disk again.</summary>
    public string? FindModel(Download d)
    {
        lock (_found)
            if (_found.TryGetValue(d.FileName, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromSeconds(15))
                if (hit.Path is null || File.Exists(hit.Path)) return hit.Path;
        var found = FindModelUncached(d);
        lock (_found) _found[d.FileName] = (found, DateTime.UtcNow);
        return found;
    }

    private readonly Dictionary<string, (string? Path, DateTime At)> _found = [];

    private string? FindModelUncached(Download d)
    {
        // The player's own file is where it is, or the setting is stale--no search either way.
        if (d.LocalPath is not null) return File.Exists(d.LocalPath) ? d.LocalPath : null;
        var wanted = Path.Combine(Models, d.FileName);
        if (File.Exists(wanted)) return wanted;

        // Without this setting only the app's own models folder is searched.
        if (!Settings.ReuseExistingModels) return null;

        foreach (var dir in OtherModelFolders())
        {
            try
            {
                // Only files with the wanted extension are listed, at most 4 folders deep, so a
                // large home directory isn't walked in full.
                var hit = Directory.EnumerateFiles(dir, "*" + Path.GetExtension(d.FileName), new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    MaxRecursionDepth = 4,
                    IgnoreInaccessible = true,
                }).FirstOrDefault(f =>
                    Path.GetFileName(f).Equals(d.FileName, StringComparison.OrdinalIgnoreCase)
                    && new FileInfo(f).Length > d.Bytes / 2);
                if (hit is not null) return hit;
            }
            catch { /* permission errors, worn paths... Not worth breaking anything over */ }
        }
        return null;
    }

    /// <summary>Where other GGUF-holding apps normally keep their files, where the player saved somewhere off that list (LM Studio's own downloadsFolder), and where ComfyUI's base path says its checkpoints are - they're matched by file name and size.</summary>
    private static IEnumerable<string> OtherModelFolders()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var candidates = new List<string>
        {
            Path.Combine(home, ".lmstudio", "models"),           // LM Studio, current
            Path.Combine(home, ".cache", "lm-studio", "models"), // LM Studio, older builds
            Path.Combine(local, "Comfy-Desktop", "ComfyUI-Shared", "models", "checkpoints"),
            Path.Combine(home, "Documents", "ComfyUI", "models", "checkpoints"),
        };
        candidates.Add(JsonValue(Path.Combine(home, ".lmstudio", "settings.json"), "downloadsFolder") ?? ""); // wherever the player downloads to
        if (JsonValue(Path.Combine(roaming, "ComfyUI", "config.json"), "basePath") is { } basePath)          // ComfyUI Desktop's own shared tree
            candidates.Add(Path.Combine(basePath, "models", "checkpoints"));
        // An unset LM Studio folder adds an empty path, filtered out here along with folders that
        // don't exist and duplicates.
        return candidates.Where(d => d.Length > 0 && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static string? JsonValue(string file, string key)
    {
        try
        {
            if (!File.Exists(file)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Example: 524288000 gives "500 MB"; 2147483648 gives "2.0 GB".
    /// </summary>
    private static string Gb(long b) => b < 1024L * 1024 * 1024 ? $"{b / 1048576.0:0} MB" : $"{b / 1073741824.0:0.0} GB";

    /// <summary>Compact remaining-time estimate: "43 s", "4 min".</summary>
    private static string Eta(TimeSpan t) => t.TotalMinutes >= 1
        ? $"{(int)t.TotalMinutes} min"
        : $"{Math.Max(1, (int)t.TotalSeconds)} s";


    private Process Launch(Engine e, string exe, List<string> args)
    {
        // A ready engine that exits on its own is marked Off, so the next request starts it again.
        void ExitOf(Process p)
        {
            // Only a Ready engine counts as a crash; an exit during start is picked up by
            // WaitHealthyAsync instead, and one caused by Stop has already set Off.
            if (e.State == EngineState.Ready && !_shuttingDown)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, "Built-in {Engine} engine exited unexpectedly", e.Name);
                Set(e, EngineState.Off, "Stopped unexpectedly; it will restart when needed.");
            }
        }
        if (_shuttingDown) throw new OperationCanceledException("Brinobex is closing.");
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true, // no console window on Windows
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        // ArgumentList passes each token as is, so spaces in model paths don't split arguments.
        foreach (var arg in args) psi.ArgumentList.Add(arg); // token-by-token: paths never need quoting
        if (!OperatingSystem.IsWindows())
        {
            // Let the engine find the libraries shipped next to it.
            var dir = Path.GetDirectoryName(exe)!;
            var existing = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
            // The engine's own folder goes first, so its bundled libraries win over any the system
            // has.
            psi.Environment["LD_LIBRARY_PATH"] = string.IsNullOrEmpty(existing) ? dir : dir + ":" + existing;
        }
        // Cleared per launch so a failure shows only this run's output.
        lock (e.Log) e.Log.Clear();

        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // One tail of recent output kept per engine: shown in Settings only when it fails,
        // so a healthy start leaves no log noise behind.
        void AddLine(object? _, DataReceivedEventArgs a)
        {
            if (string.IsNullOrWhiteSpace(a.Data)) return;
            // Capped at 60 lines; older ones are dropped. The lock is needed because stdout and
            // stderr arrive on separate threads.
            lock (e.Log) { e.Log.Enqueue(a.Data); while (e.Log.Count > 60) e.Log.Dequeue(); }
        }
        p.OutputDataReceived += AddLine;
        p.ErrorDataReceived += AddLine;
        p.Exited += (_, _) => ExitOf(p);

        _log.LogInformation("Starting {Exe} {Args}", exe, string.Join(' ', args));
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Tie the engine's life to ours, alongside the ApplicationStopping hook in the constructor.
        ChildProcessJob.Add(p);
        e.Process = p;
        return p;
    }

    private async Task WaitHealthyAsync(Engine e, Process p, Func<CancellationToken, Task<bool>> healthy, TimeSpan limit, CancellationToken ct = default)
    {
        var until = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < until)
        {
            // Checked before the delay, so a start abandoned mid-wait stops here instead of a full
            // poll cycle later.
            ct.ThrowIfCancellationRequested();
            // An early exit reports the last error-looking line, so the player sees why instead of
            // waiting out the full limit.
            if (p.HasExited)
                throw new InvalidOperationException($"The {e.Name} engine stopped while starting: " + (LastUsefulLine(e) ?? $"exit code {p.ExitCode}"));
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each probe gets at most 3 s, so one hung request can't eat the whole start
                // limit.
                cts.CancelAfter(TimeSpan.FromSeconds(3));
                if (await healthy(cts.Token)) return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { /* not listening yet */ }
            await Task.Delay(750, ct);
        }
        // The process is killed on timeout so a slow engine can't come up later on a port no one
        // is watching.
        Stop(e);
        throw new TimeoutException($"The {e.Name} engine took too long to start.");
    }

    private static string? LastUsefulLine(Engine e)
    {
        // Prefers the latest line mentioning error or fail, otherwise the last line of all.
        lock (e.Log) return e.Log.LastOrDefault(l => l.Contains("error", StringComparison.OrdinalIgnoreCase) || l.Contains("fail", StringComparison.OrdinalIgnoreCase))
                           ?? e.Log.LastOrDefault();
    }

    private void Stop(Engine e)
    {
        e.State = EngineState.Off;
        try
        {
            if (e.Process is { HasExited: false } p)
            {
                // Killing it outright beats waiting out a request nothing will ever use.
                p.Kill(entireProcessTree: true);
                // Bounded at 5 s so a process that won't die doesn't hang a restart or shutdown.
                p.WaitForExit(5000);
            }
        }
        catch (Exception ex) { Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_log, ex, "Stopping {Engine}", e.Name); }
        e.Process?.Dispose();
        e.Process = null;
        e.BaseUrl = null;
        Set(e, EngineState.Off, "");
    }

    private void Set(Engine e, EngineState s, string status, double? progress = null)
    {
        e.State = s;
        e.Status = status;
        e.Progress = progress;
        // The setup window closes only once chat is actually Ready.
        if (e == _llm && s == EngineState.Ready) _settingUp = false;
        Changed?.Invoke();
    }

    private void Fail(Engine e, Exception ex)
    {
        Microsoft.Extensions.Logging.LoggerExtensions.LogError(_log, ex, "Built-in {Engine} engine failed", e.Name);
        e.Error = ex.Message;
        Set(e, EngineState.Failed, ex.Message);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose; the listener is closed before the engine binds, so another
        // program could take the port in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Continuations run asynchronously so TrySetResult doesn't run waiting callers' code inside
    /// the start task.
    /// </summary>
    private static TaskCompletionSource<string> NewTcs() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Dispose()
    {
        // Set before the cancel: the exit this is about to cause must read as the app closing, not
        // as the engine dying and being restarted while the window is already gone.
        _shuttingDown = true;
        // A second Dispose, from ApplicationStopping and then the container, can find the source
        // already disposed.
        try { _stopping.Cancel(); } catch (ObjectDisposedException) { }
        Stop(_llm);
        Stop(_sd);
        ChildProcessJob.Closed();
    }

    /// <summary>One engine's process and the state shown for it.</summary>
    private sealed class Engine(string name)
    {
        public string Name { get; } = name;
        public EngineState State = EngineState.Off;
        public string Status = "";
        public double? Progress;
        public string? Error;
        public Process? Process;
        public string? BaseUrl;
        public readonly Queue<string> Log = new();
    }
}
