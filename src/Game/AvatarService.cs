namespace Brinobex.Game;

/// <summary>
/// Paints avatars in a low-priority trickle: every character gets its face once, pictures waiting
/// for their art and the players at the table first, then the main characters, then the rest.
/// One at a time, to the same seeds the client already asks for.
/// </summary>
public class AvatarService
{
    private readonly GameService _game;
    private readonly ComfyClient _comfy;
    private readonly Runtime.SdCppClient _sdcpp;
    private readonly Runtime.RuntimeManager _runtime;
    private readonly SettingsStore _settings;
    private readonly ILogger<AvatarService> _log;
    private readonly SemaphoreSlim _wake = new(0);
    private readonly HashSet<string> _failed = [];
    private readonly List<string> _priority = [];
    private readonly HashSet<string> _forceNewSeed = [];
    private readonly HashSet<string> _painting = [];
    private DateTime _pauseUntil = DateTime.MinValue;
    private GameState? _draft;
    private bool _holdingVram;

    /// <summary>The character being painted right now, for the UI.</summary>
    public string? CurrentName { get; private set; }
    public string? LastError { get; private set; }
    public int Generated { get; private set; }

    /// <summary>Raised when a face lands on a draft that isn't the live game.</summary>
    public event Action? DraftChanged;

    public AvatarService(GameService game, ComfyClient comfy, Runtime.SdCppClient sdcpp,
        Runtime.RuntimeManager runtime, SettingsStore settings, ILogger<AvatarService> log)
    {
        _game = game;
        _comfy = comfy;
        _sdcpp = sdcpp;
        _runtime = runtime;
        _settings = settings;
        _log = log;
        // New picture settings: lift any pause, clear the last error and look again.
        settings.ImagesChanged += () => { _pauseUntil = DateTime.MinValue; LastError = null; Wake(); };
        _game.Changed += Wake;
        // The game counts pending avatars as idle work only while painting is allowed and not
        // paused. Remaining takes _game.Sync, so this must not be evaluated while the caller
        // already holds a lock that orders before it.
        _game.ExternalIdleWork = () => Enabled && DateTime.UtcNow >= _pauseUntil && (Busy || Remaining > 0);

        // A house without enough GPU still covers whole, by handing faces to its helpers.
        _game.PaintOn = PaintOnHelperAsync;
        _game.CanPaint = () => Enabled;
        _ = Task.Run(Loop);
    }

    /// <summary>True when this game draws its own pictures, in-process, rather than asking another
    /// program on the network.</summary>
    public bool BuiltIn => _runtime.UsesBuiltInPictures;

    public bool Enabled =>
        _settings.Images.Enabled && (!BuiltIn || _runtime.PicturesSupported);

    private string EngineName => BuiltIn ? "The picture engine" : "ComfyUI";

    /// <summary>ComfyUI can be told to free its memory; the built-in engine has nothing to give back.</summary>
    private Task FreeVramAsync() => BuiltIn
        ? Task.CompletedTask
        : _comfy.FreeMemoryAsync(_settings.Images);

    /// <summary>True while a face is being painted.</summary>
    public bool Busy => CurrentName != null;

    /// <summary>
    /// The count is kept at no more than one, so any burst of Wake calls causes just one extra
    /// pass. The loop also runs every five seconds without any call.
    /// </summary>
    private void Wake() { if (_wake.CurrentCount == 0) _wake.Release(); }

    /// <summary>True while the advertised draft still has faces we could draw. A draft that has been
    /// painted out, or retired without ever being shown, must not hold back the game's own (LM-24).</summary>
    private bool DraftWaiting()
    {
        var d = _draft;
        // The draft must differ from the live state and still have a candidate that has neither an
        // image nor a failure.
        return d != null && d != _game.State && d.Candidates.Any(c =>
            !d.AvatarImages.ContainsKey(c.Id) && !_failed.Contains(c.Id));
    }

    /// <summary>
    /// Looks at a draft the moment it's made, long before its seat is picked, so its candidates
    /// have faces while they're being chosen. Once seated, the live game's avatars come first again.
    /// </summary>
    public void PreviewDraft(GameState draft)
    {
        _draft = draft;
        Wake();
    }

    /// <summary>
    /// Asks for a different face. The priority queue jumps ahead of first-come, and a fresh random
    /// seed is used so the same name doesn't get the same portrait twice.
    /// </summary>
    public void Regenerate(string seed)
    {
        lock (_priority)
        {
            _failed.Remove(seed);
            _priority.Remove(seed);
            _priority.Insert(0, seed);
            _forceNewSeed.Add(seed);
        }
        Wake();
    }

    public bool IsQueuedForRegeneration(string seed)
    {
        lock (_priority) return _priority.Contains(seed);
    }

    /// <summary>How many are still waiting, for the line under the checkbox.</summary>
    public int Remaining
    {
        get
        {
            var g = _game.State;
            if (g == null || !Enabled) return 0;
            lock (_game.Sync) return Targets(g).Count();
        }
    }

    private async Task Loop()
    {
        while (true)
        {
            // The timeout means pauses and LlmBusy are checked again without any Wake.
            await _wake.WaitAsync(TimeSpan.FromSeconds(5));
            if (!Enabled || DateTime.UtcNow < _pauseUntil) continue;

            // Stand back while the game's own writings are being generated; the avatars will still
            // be there when they're done, and a render in flight is not rerouted.
            // While the draft being advertised still has its faces to draw, give way to nobody (LM-24).
            if (_game.LlmBusy && !DraftWaiting())
            {
                // The renderer keeps its weights while we're not looking. Give them back so the
                // writer has the memory to itself.
                if (_holdingVram)
                {
                    _holdingVram = false;
                    await FreeVramAsync();
                }
                continue;
            }

            var t = NextTarget();
            if (t == null)
            {
                if (_holdingVram)       // A sweep just finished.
                {
                    _holdingVram = false;
                    await FreeVramAsync();
                }
                continue;
            }
            try
            {
                await GenerateAsync(t);
                // VRAM is freed later, once the roster runs dry or the writer starts, not after
                // each face.
                _holdingVram = true;    // Keep it for the next one, which in a moment is probably here.
                Wake();                 // Keep walking the roster; don't sit out the slice between faces.
            }
            catch (Exception ex) { _log.LogError(ex, "Avatar loop error"); }
        }
    }

    private Target? NextTarget()
    {
        // A draft awaiting its seat outranks the game: it's the one card you're staring at (UX-09).
        var draft = _draft;
        // A draft that has become the live state, or was never set, is cleared here. After that,
        // seated faces take the normal order again.
        if (draft != null && draft != _game.State)
        {
            if (draft.Candidates.FirstOrDefault(c => !draft.AvatarImages.ContainsKey(c.Id) && !_failed.Contains(c.Id)) is { } d)
                return new Target(draft, d.Id, d.Name, CastSubject(d.Name, d.Appearance, d.Bio));
        }
        else _draft = null;

        var g = _game.State;
        if (g == null) return null;
        lock (_game.Sync)
        {
            lock (_priority)
            {
                // It iterates a copy because entries are removed inside the loop. A queued seed is
                // dropped whether or not it still matches anyone, so a stale request cannot block
                // the queue forever.
                foreach (var seed in _priority.ToList())
                {
                    // includeDone lets a redraw reach faces that already have an image or failed
                    // before. It also widens the scope to every resident.
                    var hit = Targets(g, includeDone: true).FirstOrDefault(x => x.Seed == seed);
                    _priority.Remove(seed);
                    if (hit != null) return hit;
                }
            }
            return Targets(g).FirstOrDefault();    // Anyone not yet done, in order.
        }
    }

    /// <summary>
    /// Everyone who still needs a picture, in the order they should be painted: the pictures waiting
    /// for their art; the players at the table; the main characters; the candidates; and, when the
    /// scope covers everyone (or a redraw was asked for), the other residents, latest posters first.
    /// </summary>
    private IEnumerable<Target> Targets(GameState g, bool includeDone = false)
    {
        // Faces already out on a helper are always skipped, even for a redraw. With includeDone,
        // existing images and past failures no longer exclude anyone.
        bool Fresh(string seed) => !Painting(seed) && (includeDone || (
            !g.AvatarImages.ContainsKey(seed) && !_failed.Contains(seed)));

        // Every picture in the live game still waiting for its art comes first (UX-08, LM-23).
        if (!includeDone && g == _game.State) foreach (var pic in _game.PicturesToPaint())
            if (!Painting($"pic:{pic.Id}") && !_failed.Contains($"pic:{pic.Id}"))
                yield return new Target(g, $"pic:{pic.Id}", "a picture", pic.Description, Pic: pic);

        // ToList snapshots the collections because the enumeration is lazy. Callers hold
        // _game.Sync while it runs.
        foreach (var p in g.Players.Values.ToList())
            if (Fresh(p.AvatarSeed))
                yield return new Target(g, p.AvatarSeed, p.Name, $"{p.Name}, {(!string.IsNullOrWhiteSpace(p.Appearance) ? p.Appearance : p.Bio)}");

        // The main characters nobody has met are next: a newcomer's first frame is never grey (UX-10, LM-20).
        foreach (var u in g.MainCharacters.ToList())
            if (Fresh(u.AvatarSeed))
                yield return new Target(g, u.AvatarSeed, u.Name, CastSubject(u.Name, u.Appearance, u.Bio));

        foreach (var c in g.AllCandidates.ToList())
            if (Fresh(c.Id))
                yield return new Target(g, c.Id, c.Name, CastSubject(c.Name, c.Appearance, c.Bio));

        // The other residents only when the scope covers everyone; the rest keep the CSS bird.
        if (_settings.Images.Scope == AvatarScope.Everyone || includeDone)
        {
            var lastPost = g.Posts
                .GroupBy(x => x.AuthorId)
                .ToDictionary(x => x.Key, x => x.Max(p => p.CreatedAt));
            // Residents who have never posted sort as DateTime.MinValue, so they come last. The
            // lookup takes each author's latest post.
            foreach (var u in g.Users.Values.Where(u => !u.IsMain).OrderByDescending(u => lastPost.GetValueOrDefault(u.Id, DateTime.MinValue)).ToList())
                if (Fresh(u.AvatarSeed))
                    yield return new Target(g, u.AvatarSeed, u.Name, $"{u.Name}, {u.Bio}", u.Bio, Ordinary: true);
        }
    }

    private static string CastSubject(string name, string appearance, string bio)
        => !string.IsNullOrWhiteSpace(appearance) ? $"{appearance} ({name})" : $"{name}, {bio}";

    private record Target(
        GameState Game, string Seed, string Name, string Subject,
        string Bio = "", bool Ordinary = false, Picture? Pic = null);

    /// <summary>Is this same face already being painted by a helper? Never give it away twice.</summary>
    private bool Painting(string seed) { lock (_painting) return _painting.Contains(seed); }

    /// <summary>The prompt, negative prompt and seed to paint <c>t</c> with.</summary>
    private (string Prompt, string Negative, long Seed) PromptFor(Target t)
    {
        // A picture shows the object in full, never dressed as a character's face, and always
        // paints to its own stable seed (LM-10).
        if (t.Pic != null)
        {
            var (pp, pn) = AvatarLook.BuildPicture(t.Game.Avatars, t.Game.World.Theme, t.Pic.Description);
            return (pp, pn, StableSeed(t.Seed));
        }
        var (prompt, negative) = AvatarLook.Build(t.Game.Avatars, _settings.Images, t.Game.World.Theme,
            t.Seed, t.Name, t.Subject, t.Bio, t.Ordinary);
        // A new seed, once per "another one, please", the way ComfyUI's randomize does. Otherwise
        // the same seed would draw the same face again.
        long seed;
        lock (_priority)
            seed = _forceNewSeed.Remove(t.Seed)
                ? Random.Shared.NextInt64(1, long.MaxValue >> 1)
                : StableSeed(t.Seed);
        return (prompt, negative, seed);
    }

    /// <summary>Stores a finished image and records it in its game.</summary>
    private async Task SaveAsync(Target t, byte[] png)
    {
        if (t.Pic != null)
        {
            // Keyed by the picture's id (LM-23).
            var file = $"{t.Pic.Id}.png";
            // Pictures go in their own folder per game, named by picture id. They never get a URL
            // with a cache-buster, because their seed is stable.
            var dir = Path.Combine(DataPaths.Pictures, t.Game.Id);
            Directory.CreateDirectory(dir);
            await File.WriteAllBytesAsync(Path.Combine(dir, file), png);
            _game.PicturePainted(t.Game, t.Pic.Id, file);
            Generated++;
            LastError = null;
            return;
        }
        var avatarDir = Path.Combine(DataPaths.Avatars, t.Game.Id);
        Directory.CreateDirectory(avatarDir);
        await File.WriteAllBytesAsync(Path.Combine(avatarDir, t.Seed + ".png"), png);

        // The cache-buster makes the client fetch a redrawn face.
        var path = $"/avatars/{t.Game.Id}/{t.Seed}.png?v={DateTime.UtcNow.Ticks}";
        // Only the live game is written under its lock and saved. A draft is touched without the
        // lock.
        if (t.Game == _game.State)
        {
            lock (_game.Sync) t.Game.AvatarImages[t.Seed] = path;
            _game.SaveNow();
            _game.RaiseChanged();   // Without this it appeared only when something else changed.
        }
        else
        {
            // This raises DraftChanged so the preview can refresh, since the live game's Changed
            // does not cover drafts.
            t.Game.AvatarImages[t.Seed] = path;       // A draft is not part of the game, and is never persisted.
            DraftChanged?.Invoke();
        }

        Generated++;
        LastError = null;
    }

    /// <summary>
    /// Renders one image on this device's own engine with its picture settings, for a house that
    /// borrows it. Throws when picture generation is off here.
    /// </summary>
    public Task<byte[]> PaintLocalAsync(string prompt, string negative, long seed, CancellationToken ct)
    {
        if (!Enabled) throw new InvalidOperationException("Picture generation is off on this PC.");
        var s = _settings.Images;
        return BuiltIn
            ? _sdcpp.GenerateAsync(s, prompt, negative, seed, ct)
            : _comfy.GenerateAsync(s, prompt, negative, seed, ct);
    }

    /// <summary>
    /// One character's face, out on <paramref name="helper"/>, into the game as always; an error on the other device
    /// bothers nobody, the bird stays. Reports whether it painted anything.
    /// </summary>
    private async Task<bool> PaintOnHelperAsync(Compute.ComputeEndpoint helper, CancellationToken ct)
    {
        // This checks only the setting, not Enabled, because the painting happens on the helper's
        // own engine.
        if (!_settings.Images.Enabled) return false;
        var t = NextTarget();
        if (t == null) return false;
        // Add returns false when another helper already has this seed. The finally below releases
        // the claim only on the path that took it.
        lock (_painting)
            if (!_painting.Add(t.Seed)) return false;       // This face, out on another helper meanwhile
        try
        {
            var (prompt, negative, seed) = PromptFor(t);
            var png = await helper.PaintAsync(prompt, negative, seed, ct);
            await SaveAsync(t, png);
            _log.LogInformation("{Helper} painted {Name}", helper.Name, t.Name);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { _log.LogWarning("{Helper} couldn't paint {Name}: {Message}", helper.Name, t.Name, ex.Message); return false; }
        finally { lock (_painting) _painting.Remove(t.Seed); }
    }

    private async Task GenerateAsync(Target t)
    {
        try
        {
            CurrentName = t.Name;
            var (prompt, negative, seed) = PromptFor(t);
            byte[] png = BuiltIn
                ? await _sdcpp.GenerateAsync(_settings.Images, prompt, negative, seed, default)
                : await _comfy.GenerateAsync(_settings.Images, prompt, negative, seed, default);

            await SaveAsync(t, png);
        }
        catch (Exception ex)
        {
            // The bird stays. Not retried until asked for again: a broken workflow doesn't get
            // better by being asked again after five seconds.
            _failed.Add(t.Seed);
            LastError = $"{t.Name}: {ex.Message}";
            _log.LogWarning("{Engine} couldn't paint {Name}: {Message}", EngineName, t.Name, ex.Message);
        }
        finally { CurrentName = null; }
    }

    /// <summary>Not <c>string.GetHashCode</c>, which is randomized per process: the same seed
    /// has to give the same face after a restart.</summary>
    private static long StableSeed(string s)
    {
        // FNV-1a over the UTF-16 chars. Each char is XORed in whole, not split into bytes. The
        // result is reduced into [0, long.MaxValue/2), so it always fits the same range as a
        // redraw's random seed.
        ulong h = 1469598103934665603;
        foreach (var c in s) { h ^= c; h *= 1099511628211; }
        // The modulo keeps the value non-negative after the cast from ulong; an empty string gives
        // the offset basis reduced by the same rule.
        return (long)(h % (long.MaxValue >> 1));
    }
}
