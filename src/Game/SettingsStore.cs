// Settings surface. First-run distinction comes from actual file
// absence, not any persisted flag.

using System.Text.Json;
using Brinobex.Game.Runtime;
using Brinobex.Game.ServerList;
using Microsoft.Extensions.Configuration;

namespace Brinobex.Game;

/// <summary>
/// Holds each settings file's last loaded or saved value in memory; every Save replaces that value
/// and rewrites its file whole, with no merge against what is on disk.
/// </summary>
public class SettingsStore
{
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    private readonly string _path = Path.Combine(DataPaths.Root, "settings.json");
    private readonly string _imagesPath = Path.Combine(DataPaths.Root, "images.json");
    private readonly string _runtimePath = Path.Combine(DataPaths.Root, "runtime.json");

    public LlmSettings Llm { get; private set; }
    public ImageSettings Images { get; private set; }

    /// <summary>The app's own runtime.</summary>
    public RuntimeSettings Runtime { get; private set; }

    public event Action? ImagesChanged;

    /// <summary>True only when nothing has ever been written to the data
    /// folder — the first-run experience.</summary>
    public bool FreshInstall { get; }

    /// <summary>Raised whenever the runtime settings are saved.</summary>
    public event Action? RuntimeChanged;

    /// <summary>
    /// Each file falls back to its configuration defaults when missing, unreadable or a JSON null,
    /// so a broken file never stops startup.
    /// </summary>
    public SettingsStore(IConfiguration config)
    {
        Llm = new LlmSettings();
        config.GetSection("Llm").Bind(Llm); // environment defaults
        if (File.Exists(_path))
        {
            // A file that parses replaces the configured defaults entirely rather than layering
            // over them.
            try { Llm = JsonSerializer.Deserialize<LlmSettings>(File.ReadAllText(_path)) ?? Llm; }
            catch { }
        }

        // Nothing on this machine has ever been saved, so this is somebody's
        // first run.
        FreshInstall = !File.Exists(_path) && !File.Exists(_imagesPath)
            && (!Directory.Exists(Path.Combine(DataPaths.Root, "saves"))
                || !Directory.EnumerateFiles(Path.Combine(DataPaths.Root, "saves"), "*.json").Any());

        // Images is read after FreshInstall is computed, so the first-run branch below can turn
        // pictures on and write them out.
        Images = new ImageSettings();
        config.GetSection("Images").Bind(Images);
        if (File.Exists(_imagesPath))
        {
            try { Images = JsonSerializer.Deserialize<ImageSettings>(File.ReadAllText(_imagesPath)) ?? Images; }
            catch { }
        }

        // Runtime takes no configuration section: it starts from type defaults unless runtime.json
        // exists.
        Runtime = new RuntimeSettings();
        if (File.Exists(_runtimePath))
        {
            try { Runtime = JsonSerializer.Deserialize<RuntimeSettings>(File.ReadAllText(_runtimePath)) ?? Runtime; }
            catch { }
        }
        else if (FreshInstall)
        {
            // Only on a genuine first run — an upgrade (or a deleted
            // runtime.json) must not switch a living world's AI out from
            // under it without being asked.
            Runtime.BuiltInAi = true;
            // Both files are written at once, so the next start finds runtime.json and never takes
            // this branch again.
            Images.Enabled = true;
            Save(Images);
            Save(Runtime);
        }
    }

    /// <summary>Persisted as given.</summary>
    public void Save(RuntimeSettings s)
    {
        Runtime = s;
        File.WriteAllText(_runtimePath, JsonSerializer.Serialize(s, Opts));
        // ImagesChanged is raised here too, so listeners of either event react to a runtime save.
        ImagesChanged?.Invoke();
        RuntimeChanged?.Invoke();
    }

    public void Save(LlmSettings s)
    {
        Llm = s;
        File.WriteAllText(_path, JsonSerializer.Serialize(s, Opts));
    }

    public void Save(ImageSettings s)
    {
        Images = s;
        File.WriteAllText(_imagesPath, JsonSerializer.Serialize(s, Opts));
        ImagesChanged?.Invoke();
    }

    private string LendPath => Path.Combine(DataPaths.Root, "lend.json");

    public event Action? LendChanged;

    private LendSettings? _lend;

    /// <summary>
    /// Loaded lazily on first read and cached; an unreadable file yields a fresh record, and
    /// nothing is written until Save.
    /// </summary>
    public LendSettings Lend
    {
        get
        {
            if (_lend != null) return _lend;
            try { _lend = File.Exists(LendPath) ? JsonSerializer.Deserialize<LendSettings>(File.ReadAllText(LendPath)) : null; }
            catch { }
            return _lend ?? (_lend = new LendSettings());
        }
    }

    /// <summary>Persists the record and raises <see cref="LendChanged"/>.</summary>
    public void Save(LendSettings s)
    {
        _lend = s;
        File.WriteAllText(LendPath, JsonSerializer.Serialize(s, Opts));
        LendChanged?.Invoke();
    }

    /// Turns lending off: the host, token and the rest of the
    /// registration are dropped; only the picture choice and the parallelism
    /// stay. `hostUrl` (a worker's request) only counts when it names the
    /// current host, so a request about some other host's worker is refused
    /// rather than silently emptying the record. Null (the owner's own panel)
    /// stops whatever is configured. Returns whether anything changed.
    public bool StopLending(string? hostUrl = null)
    {
        var s = Lend;
        // A record with neither host nor token has nothing to stop, so no write or event happens.
        if (s.HostUrl.Length == 0 && s.WorkerToken.Length == 0) return false;
        if (hostUrl != null && !SameHost(s.HostUrl, hostUrl)) return false;
        // A fresh record carries only the two kept values; HostWorld and PlayerHandle are dropped
        // as well.
        Save(new LendSettings { LendPictures = s.LendPictures, MaxParallel = s.MaxParallel });
        return true;
    }

    private static bool SameHost(string a, string b) =>
        string.Equals(a.Trim().TrimEnd('/'), b.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    // ---- Public presence ---------------------------------------------------

    private string PublicPath   => Path.Combine(DataPaths.Root, "public.json");

    public event Action? PublicChanged;

    private PublicSettings? _public;

    /// <summary>
    /// Cached after first read. When the stored id or secret fails the format checks, both are
    /// replaced together and written straight away; a failed write is ignored and the new values
    /// stay in memory for this run.
    /// </summary>
    public PublicSettings Public
    {
        get
        {
            if (_public != null) return _public;
            try { _public = File.Exists(PublicPath) ? JsonSerializer.Deserialize<PublicSettings>(File.ReadAllText(PublicPath)) : null; }
            catch { }
            _public ??= new PublicSettings();
            // An old or foreign file left the identity unusable — mint one
            // rather than offering the host a button that cannot work.
            if (!ServerListWire.IsId(_public.Id) || !ServerListWire.IsSecret(_public.Secret))
            {
                _public.Id = ServerListWire.NewId();
                _public.Secret = ServerListWire.NewSecret();
                try { File.WriteAllText(PublicPath, JsonSerializer.Serialize(_public, Opts)); }
                catch { }
            }
            return _public;
        }
    }

    /// <summary>Saves the wording and the checkbox. The identity is never taken
    /// from the caller — a settings request must not be able to fork the host.</summary>
    public void Save(PublicSettings s)
    {
        // Reading Public first makes sure a valid identity exists before it is copied onto the
        // incoming record.
        var current = Public;
        s.Id = current.Id;
        s.Secret = current.Secret;
        // Name is trimmed and then clipped to 60, and description to 300; null becomes empty.
        s.Name = Prompts.Clip((s.Name ?? "").Trim(), 60);
        s.Description = Prompts.Clip((s.Description ?? "").Trim(), 300);
        _public = s;
        File.WriteAllText(PublicPath, JsonSerializer.Serialize(s, Opts));
        PublicChanged?.Invoke();
    }

    // ---- Joined games ------------------------------------------------------

    private string JoinedPath => Path.Combine(DataPaths.Root, "joined.json");

    private List<JoinedGame>? _joined;

    public List<JoinedGame> Joined
    {
        get
        {
            if (_joined != null) return _joined;
            try { _joined = File.Exists(JoinedPath) ? JsonSerializer.Deserialize<List<JoinedGame>>(File.ReadAllText(JoinedPath)) : null; }
            catch { }
            return _joined ??= new List<JoinedGame>();
        }
    }

    public void RememberJoined(JoinedGame game)
    {
        // An entry is replaced when it has the same host and either the same world or the same
        // token, so rejoining never leaves a duplicate.
        var list = Joined.Where(j => !(j.HostUrl == game.HostUrl && (j.WorldId == game.WorldId || j.WorkerToken == game.WorkerToken))).ToList();
        game.LastPlayed = DateTime.UtcNow;
        list.Insert(0, game);
        // The newest entry goes first and the list keeps at most 20, so the oldest beyond that are
        // dropped.
        SaveJoined(list.Take(20).ToList());
    }

    public void ForgetJoined(JoinedGame game)
    {
        // Removal matches on token only; every entry sharing that token is removed, including one
        // with an empty token when the given token is empty.
        SaveJoined(Joined.Where(j => j.WorkerToken != game.WorkerToken).ToList());
        // Deregister the worker too when it is the one being lent, so the
        // host's handle and secret do not stay on disk for a game that is
        // no longer joined.
        if (game.WorkerToken.Length > 0 && Lend.WorkerToken == game.WorkerToken)
            StopLending();
    }

    /// <summary>
    /// The cache and the file are always replaced together, so Joined reflects the last write.
    /// </summary>
    private void SaveJoined(List<JoinedGame> list)
    {
        _joined = list;
        File.WriteAllText(JoinedPath, JsonSerializer.Serialize(list, Opts));
    }

    // ---- Saved scenarios ---------------------------------------------------

    private string ScenariosPath => Path.Combine(DataPaths.Root, "scenarios.json");

    private List<ScenarioSpec>? _scenarios;

    public IReadOnlyList<ScenarioSpec> SavedScenarios
    {
        get
        {
            if (_scenarios != null) return _scenarios;
            try { _scenarios = File.Exists(ScenariosPath) ? JsonSerializer.Deserialize<List<ScenarioSpec>>(File.ReadAllText(ScenariosPath), ScenarioOpts) : null; }
            catch { }
            // Null entries are dropped and each spec is normalized; entries left with an empty Id
            // are discarded.
            return _scenarios = (_scenarios ?? []).Where(s => s != null).Select(ScenarioEngine.Normalize).Where(s => s.Id.Length > 0).ToList();
        }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so scenarios.json uses a
    /// different property naming from the other settings files.
    /// </summary>
    static readonly JsonSerializerOptions ScenarioOpts = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public bool IsScenarioSaved(ScenarioSpec s)
    {
        var saved = SavedScenarios.FirstOrDefault(x => x.Id == s.Id);
        // Compares the serialized forms, so a scenario sharing an id but with any changed content
        // counts as unsaved.
        return saved != null && Prompts.ScenarioJson(saved, false) == Prompts.ScenarioJson(s, false);
    }

    public void SaveScenario(ScenarioSpec s)
    {
        // Normalizing a clone keeps the caller's object unchanged and independent of the stored
        // list.
        var copy = ScenarioEngine.Normalize(ScenarioEngine.Clone(s));
        // A save with an existing id replaces that entry and moves it to the front.
        var list = SavedScenarios.Where(x => x.Id != copy.Id).ToList();
        list.Insert(0, copy);
        // Saving is permanent — no item limit, no expiry, by
        // design. The list stays beside the other settings and is never
        // rewritten except on an explicit save, overwrite, or removal.
        WriteScenarios(list);
    }

    public void ForgetSavedScenario(string id) =>
        WriteScenarios(SavedScenarios.Where(x => x.Id != id).ToList());

    private void WriteScenarios(List<ScenarioSpec> list)
    {
        _scenarios = list;
        File.WriteAllText(ScenariosPath, JsonSerializer.Serialize(list, ScenarioOpts));
    }
}

/// <summary>A group this machine has joined. Remembered so jumping
/// between groups does not mean remembering a link's character soup — one click
/// from the player's groups screen. Only ever the player's own: the
/// worker
/// token IS the seat, so this file is as private as the settings beside it.</summary>
public class JoinedGame
{
    public string HostUrl { get; set; } = "";
    public string WorldId { get; set; } = "";
    public string WorldName { get; set; } = "";
    public string Handle { get; set; } = "";
    /// The host's name for the player — what a list should show rather than
    /// the handle.
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string WorkerToken { get; set; } = "";
    public DateTime LastPlayed { get; set; }
}

/// <summary>Whether this install is listed on the directory, and how it presents
/// itself once it is. Listing is the host's own choice, so
/// this starts false and stays false until asked.</summary>
public class PublicSettings
{
    public bool Listed { get; set; } = false;
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>This install's own listing handle.</summary>
    public string Id { get; set; } = "";
    /// <summary>The listing credential the host keeps.</summary>
    public string Secret { get; set; } = "";
}

/// <summary>How this install lends its own capability. One
/// record, because one handle and one secret answer for it.</summary>
public class LendSettings
{
    /// <summary>The saved values for these two no longer exist; kept so an old
    /// lend.json still deserializes. Nothing writes them, and the getters
    /// always say true.</summary>
    public bool LendAi { get => true; set { } }
    public bool LendPictures { get; set; }
    public bool AcceptHelpers { get => true; set { } }

    /// True once this install has registered — a record with both values
    /// present means a worker token exists.
    public bool Lending => HostUrl.Length > 0 && WorkerToken.Length > 0;
    /// <summary>The host this was registered with. Not user-editable; it
    /// travels with the token it describes.</summary>
    public string HostUrl { get; set; } = "";
    public string WorkerToken { get; set; } = "";
    /// <summary>The world named at enrollment. Like <see cref="HostUrl"/>, it
    /// travels with the token it describes and is not user-editable. Empty on
    /// records made before it existed.</summary>
    public string HostWorld { get; set; } = "";
    public string PlayerHandle { get; set; } = "";
    public int MaxParallel { get; set; } = 1;
}
