using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

/// <summary>
/// App update for the Android build. The update site's latest.json names the current
/// release, and its APK sits beside it. A newer version is downloaded into a folder for
/// installing. A version Android refused to install is marked and not fetched again.
/// Every failure is reported in the log, and the installed version keeps playing.
/// </summary>
public static partial class AppUpdate
{
    /// <summary>The update site used when the build's metadata names none.</summary>
    public static string DefaultSource => UpdateSite.Address;

    /// <summary>The APK's file name on the update site.</summary>
    public const string ApkName = "brinobex-android.apk";

    /// <summary>
    /// The version and the update site stamped into the assembly's metadata by the build
    /// (ChirpVersion and ChirpUpdateSource). The version is null when the build named none.
    /// </summary>
    public static (string? version, string source) Baked(Assembly assembly) => (
        AssemblyMeta(assembly, "ChirpVersion"),
        (AssemblyMeta(assembly, "ChirpUpdateSource") ?? DefaultSource).TrimEnd('/')
    );

    /// <summary>Result: the downloaded APK to install, its version, and what happened.</summary>
    public sealed record Result(string? Apk, string? Version, string Log);

    /// <summary>
    /// What the update site names as the latest release, its subject, and what happened.
    /// </summary>
    public sealed record Latest(string? Version, string Subject, string Log);

    /// <summary>
    /// Ask the update site for the latest version, and download its APK when it is wanted.
    /// </summary>
    public static async Task<Result> CheckAsync(HttpClient http, string source, string have,
        string folder, CancellationToken ct = default, IProgress<int>? percent = null)
    {
        // An unreachable site or an unusable version ends the check here, so nothing in the folder
        // is touched.
        var latest = await LatestAsync(http, source, ct);
        if (latest.Version is null)
            return new Result(null, null, latest.Log);
        var version = latest.Version;
        if (!Wanted(version, have, folder, out var why))
        {
            if (version == have)
                Clean(folder, null);
            return new Result(null, version, why);
        }
        return await DownloadAsync(http, source, version, have, folder, percent, ct);
    }

    /// <summary>
    /// Read latest.json from the update site, giving up after eight seconds. A site that
    /// does not answer, or names no usable version, gives a result without a version.
    /// </summary>
    public static async Task<Latest> LatestAsync(HttpClient http, string source,
        CancellationToken ct = default)
    {
        source = source.TrimEnd('/');
        try
        {
            // The linked source adds the 8-second limit on top of the caller's token. The caller
            // can still cancel earlier.
            using var check = CancellationTokenSource.CreateLinkedTokenSource(ct);
            check.CancelAfter(TimeSpan.FromSeconds(8));
            // When the limit fires, the caller's token is not cancelled, so the filter below turns
            // the timeout into a logged result. Only the caller's own cancellation is thrown.
            using var doc = JsonDocument.Parse(
                await http.GetStringAsync(source + "/latest.json", check.Token));
            var version = Jstr(doc, "version");
            // The version becomes part of file names in the download folder, so it must pass the
            // pattern. A missing or non-string "version" reads as "", which fails the pattern's
            // minimum length of one.
            return SafeVersion().IsMatch(version)
                ? new Latest(version, Jstr(doc, "subject"), "The update site has version " + version + ".")
                : new Latest(null, "", "The update site's latest.json has no usable version.");
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            return new Latest(null, "", $"The update site ({source}) isn't answering ({e.Message}): playing the version here.");
        }
    }

    /// <summary>
    /// Whether a version the site names is wanted, and why or why not. Being up to date (the
    /// site's version no newer than this one) clears the download folder; a version Android
    /// refused before is not wanted.
    /// </summary>
    public static bool Wanted(string version, string have, string folder, out string why)
    {
        // && binds tighter than ||. Equal strings are up to date even when unparsable. If either
        // string fails Version.TryParse (for example "1.1-beta"), any different string counts as
        // newer. Parsed parts compare as numbers, so "1.0.10" is newer than "1.0.9".
        if (version == have || Version.TryParse(version, out var v) && Version.TryParse(have, out var h) && v <= h)
        {
            Clean(folder, null);
            why = "Up to date (version " + have + ").";
            return false;
        }
        // This is checked only after the up-to-date test, so a refused version that is also
        // current still clears the folder.
        if (File.Exists(RefusedMark(folder, version)))
        {
            why = "Version " + version + " was refused by Android before: not downloading it again.";
            return false;
        }
        why = $"Version {version} is out (installed: {have}).";
        return true;
    }

    /// <summary>
    /// Download the APK for a version into the folder, reporting the percentage done
    /// (-1 when the size is unknown). A failure is reported in the log, not thrown.
    /// </summary>
    public static async Task<Result> DownloadAsync(HttpClient http, string source,
        string version, string have, string folder,
        IProgress<int>? percent = null, CancellationToken ct = default)
    {
        source = source.TrimEnd('/');
        // The check is repeated here because callers may pass a version that never went through
        // LatestAsync.
        if (!SafeVersion().IsMatch(version))
            return new Result(null, null, "Not a usable version.");
        var apk = Path.Combine(folder, "brinobex-" + version + ".apk");
        try
        {
            Directory.CreateDirectory(folder);
            // This runs before the existence check, so leftovers of other versions go even when
            // this APK is already present.
            Clean(folder, version); // other versions' downloads, partials and refusal marks go
            // A file only gets the final name through the Move below, after its length matched. So
            // an existing APK is a complete download.
            if (File.Exists(apk))
                return new Result(apk, version, "Version " + version + " is already downloaded.");
            var part = apk + ".part";
            // The body is streamed as it arrives instead of being buffered whole, which lets
            // progress be reported during the download.
            using (var resp = await http.GetAsync(
                source + "/" + ApkName, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                var expected = resp.Content.Headers.ContentLength;
                await using (var from = await resp.Content.ReadAsStreamAsync(ct))
                await using (var to = File.Create(part))
                {
                    var buffer = new byte[64 * 1024];
                    long got = 0;
                    // -2 is never a real report, so the first chunk is always reported, even when
                    // the percentage is -1.
                    int last = -2;
                    int read;
                    while ((read = await from.ReadAsync(buffer, ct)) > 0)
                    {
                        await to.WriteAsync(buffer.AsMemory(0, read), ct);
                        got += read;
                        // 3,276,800 of 6,553,600 bytes gives 50. A zero or absent length gives -1,
                        // so nothing is divided by zero. Only changes are reported, at most 101
                        // distinct values.
                        int p = expected is > 0 ? (int)(got * 100 / expected.Value) : -1;
                        if (p != last)
                        {
                            percent?.Report(p);
                            last = p;
                        }
                    }
                }
                // A body cut short still ends the read loop normally. The length check turns that
                // into a failure, and the catch then deletes the partial file.
                if (expected is { } n && new FileInfo(part).Length != n)
                    throw new IOException($"got {new FileInfo(part).Length} of {n} bytes");
            }
            // The streams are disposed by now, so the partial file is complete on disk before it
            // is renamed.
            File.Move(part, apk, overwrite: true);
            return new Result(apk, version, $"Downloaded version {version} (installed: {have}).");
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            // A cancellation by the caller skips this and leaves the partial file. The next
            // attempt's File.Create truncates it.
            TryDelete(apk + ".part");
            return new Result(null, version, $"Downloading version {version} failed ({e.Message}): playing the version here.");
        }
    }

    /// <summary>
    /// Mark a version whose APK Android refused to install: Android refuses one for good
    /// when it is signed with a different key than the installed app, and downloading that
    /// same file on every start just adds the download time every time.
    /// </summary>
    public static void Refuse(string folder, string version)
    {
        if (!SafeVersion().IsMatch(version)) return;
        try
        {
            // The refused APK is deleted so that DownloadAsync cannot hand it back as "already
            // downloaded".
            TryDelete(Path.Combine(folder, "brinobex-" + version + ".apk"));
            Directory.CreateDirectory(folder);
            // Only the file's existence is checked. The timestamp is just its content.
            File.WriteAllText(RefusedMark(folder, version), DateTime.UtcNow.ToString("O"));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>The version an APK in the folder is ("brinobex-1.0.9.apk" → "1.0.9"), or null.</summary>
    public static string? VersionOf(string apk)
    {
        var n = Path.GetFileName(apk);
        if (!n.StartsWith("brinobex-", StringComparison.Ordinal)
            || !n.EndsWith(".apk", StringComparison.Ordinal)) return null;
        // ^4 drops ".apk". A partial download such as "brinobex-1.0.9.apk.part" fails the suffix
        // test and gives null.
        return n["brinobex-".Length..^4];
    }

    private static string RefusedMark(string folder, string version)
        => Path.Combine(folder, "refused-" + version);

    /// <summary>
    /// Delete every file in the folder except the kept version's APK, partial download and
    /// refusal mark; with no version kept, delete them all.
    /// </summary>
    private static void Clean(string folder, string? keep)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var f in Directory.GetFiles(folder))
        {
            var n = Path.GetFileName(f);
            // The prefix test keeps both "brinobex-1.0.9.apk" and "brinobex-1.0.9.apk.part" for
            // keep "1.0.9".
            if (keep is not null
                && (n.StartsWith("brinobex-" + keep + ".apk", StringComparison.Ordinal)
                    || n == "refused-" + keep))
                continue;
            TryDelete(f);
        }
    }

    /// <summary>
    /// A file that cannot be deleted stays until a later clean.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// No slash or backslash is allowed, so with the fixed file-name prefixes a version stays a
    /// plain name inside the folder.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-z._-]{1,40}$")]
    private static partial Regex SafeVersion();

    /// <summary>
    /// Blank metadata counts as absent, so Baked falls back to the default site.
    /// </summary>
    private static string? AssemblyMeta(Assembly a, string key)
        => a.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == key)?.Value?.Trim() is { Length: > 0 } v ? v : null;

    /// <summary>
    /// A missing or non-string property gives "", never null.
    /// </summary>
    private static string Jstr(JsonDocument doc, string key)
        => doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!.Trim() : "";
}
