using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinobex.Game.Runtime;

/// <summary>
/// Models that can be downloaded from Hugging Face, and what the computer can run.
///
/// Brinobex runs single-file GGUF models. Rather than browsing every upload on Hugging Face,
/// we look at a short list of models worth naming.
/// </summary>
public class HuggingFaceModels
{
    /// <summary>
    /// Models known to be worth naming on Brinobex. These are what we advertise; anything
    /// else works fine too if someone types it in. The flag is whether a local run through
    /// our usual test has actually been measured, which is better evidence than a rating.
    /// </summary>
    public static readonly (string Repo, bool Tested)[] Suggested =
    [
        ("unsloth/gemma-4-E2B-it-GGUF", true),
        ("unsloth/gemma-4-E4B-it-GGUF", true),
        ("unsloth/gemma-4-12b-it-GGUF", true),
        ("unsloth/gemma-4-26B-A4B-it-GGUF", true),
        ("unsloth/gemma-4-31B-it-GGUF", false),
        ("unsloth/Qwen3.5-4B-GGUF", false),
        ("unsloth/Qwen3.5-9B-GGUF", false),
        ("unsloth/Qwen3.8-27B-GGUF", false),
        ("unsloth/Qwen3.6-35B-A3B-GGUF", false),
        ("unsloth/gpt-oss-20b-GGUF", false),
        ("unsloth/Qwen3-30B-A3B-Instruct-2507-GGUF", false),
    ];

    private HttpClient _http;
    private const string Hf = "https://huggingface.co";

    public HuggingFaceModels(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Accepts an owner/name or a full URL and gives back the repository id.
    /// </summary>
    public static string? RepoId(string input)
    {
        var id = (input ?? "").Trim();
        if (Uri.TryCreate(id, UriKind.Absolute, out var url))
        {
            if (!url.Host.Equals("huggingface.co", StringComparison.OrdinalIgnoreCase) &&
                !url.Host.Equals("www.huggingface.co", StringComparison.OrdinalIgnoreCase))
                return null;
            var seg = url.AbsolutePath.Trim('/').Split('/');
            if (seg.Length < 2) return null;
            id = seg[0] + "/" + seg[1];
        }
        // Each half must start with a letter or digit and be at most 96 characters. Since dots are
        // allowed but slashes are not, a third segment or a leading "." is rejected before the id
        // is put into a request path.
        return Regex.IsMatch(id, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,95}/[A-Za-z0-9][A-Za-z0-9._-]{0,95}$") ? id : null;
    }

    /// <summary>
    /// The files a repository offers, with sizes. Hugging Face doesn't include sizes in its
    /// listing, so we walk the tree ourselves, keeping it shallow so one odd repository can't
    /// send us wandering.
    /// </summary>
    public async Task<RepoFiles> ListAsync(string repo, CancellationToken ct = default)
    {
        using var info = await GetAsync($"{Hf}/api/models/{repo}", ct);
        // Any value other than false or null counts as gated, including strings such as "auto" or
        // "manual".
        if (info.RootElement.TryGetProperty("gated", out var gated) &&
            gated.ValueKind is not (JsonValueKind.False or JsonValueKind.Null))
            throw new InvalidOperationException(
                $"{repo} asks people to sign in and accept its terms first, so Brinobex can't download it. " +
                "Download it yourself and choose the file instead.");

        // We pin the download to a revision, so the sha256 Hugging Face lists corresponds to
        // the exact bytes later, even if the repository is updated in the meantime.
        var rev = info.RootElement.TryGetProperty("sha", out var sha) ? sha.GetString() ?? "" : "";
        if (rev.Length == 0)
            throw new InvalidOperationException($"Couldn't read {repo} on Hugging Face.");

        var files = new List<RepoFile>();
        async Task WalkAsync(string dir)
        {
            using var tree = await GetAsync(
                $"{Hf}/api/models/{repo}/tree/{rev}" + (dir.Length > 0 ? "/" + dir : ""), ct);
            foreach (var e in tree.RootElement.EnumerateArray())
            {
                var path = e.GetProperty("path").GetString() ?? "";
                var type = e.TryGetProperty("type", out var t) ? t.GetString() : "file";
                if (type == "directory")
                {
                    // Only top-level directories are entered, so nesting is at most one level
                    // deep. Once 200 files have been collected, further directories are skipped,
                    // though the current listing is still read in full.
                    if (dir.Length == 0 && files.Count < 200) await WalkAsync(path);
                    continue;
                }
                var name = Path.GetFileName(path);
                // Vision projector files and split multi-part files such as "-00001-of-00003.gguf"
                // are left out because neither can be run on its own.
                if (!name.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("mmproj", StringComparison.OrdinalIgnoreCase) ||
                    Regex.IsMatch(name, @"-\d{5}-of-\d{5}\.gguf$", RegexOptions.IgnoreCase))
                    continue;
                // Files stored with git-lfs carry their size and sha256 as metadata, which is
                // exactly what we want to pin the download with.
                if (e.TryGetProperty("lfs", out var lfs) && lfs.TryGetProperty("oid", out var oid))
                    files.Add(new RepoFile(path, lfs.GetProperty("size").GetInt64(), oid.GetString() ?? ""));
            }
        }
        await WalkAsync("");
        if (files.Count == 0)
            throw new InvalidOperationException($"{repo} has no single-file .gguf models (Brinobex runs GGUF files).");
        // Sorting by size puts the smallest file first.
        return new RepoFiles(repo, rev, files.OrderBy(f => f.Bytes).ToList());
    }

    /// <summary>
    /// Options worth showing first: the named models at the standard middle-of-the-road
    /// compression, ordered by how well they fit this machine.
    /// </summary>
    public async Task<List<ModelOption>> SuggestAsync(HardwareInfo hw, CancellationToken ct = default)
    {
        // All suggested repositories are queried at once. A repository that fails for any reason
        // other than cancellation is just left out, so one bad repository never empties the list.
        var probes = Suggested.Select(async s =>
        {
            try
            {
                var r = await ListAsync(s.Repo, ct);
                // The standard Q4_K_M is what we recommend; if only the UD variant of it is
                // offered, that one will do.
                var f = r.Files.FirstOrDefault(x => x.Path.Contains("Q4_K_M", StringComparison.OrdinalIgnoreCase) && !x.Path.Contains("UD-Q4", StringComparison.OrdinalIgnoreCase));
                f ??= r.Files.FirstOrDefault(x => x.Path.Contains("Q4_K_M", StringComparison.OrdinalIgnoreCase));

                return f is null ? null : Option(r, f, hw, s.Tested);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        });
        var found = await Task.WhenAll(probes);
        // The best fit comes first, then the higher rating, then the smaller file.
        return found.OfType<ModelOption>().OrderBy(o => o.Fit).ThenByDescending(o => o.Stars).ThenBy(o => o.Bytes).ToList();
    }

    public static ModelOption Option(RepoFiles r, RepoFile f, HardwareInfo hw, bool tested = false)
    {
        var name = Path.GetFileNameWithoutExtension(f.Path);
        var (fit, why) = ModelEstimate.FitFor(f.Bytes, hw);
        return new ModelOption(r.Repo, r.Revision, f.Path, f.Bytes, f.Sha256, name, ModelEstimate.Stars(name, f.Bytes), tested, fit, why);
    }

    private async Task<JsonDocument> GetAsync(string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd("Brinobex/1.0");
        using var resp = await _http.SendAsync(req, ct);
        // Hugging Face answers 401 as well as 404 for repositories that don't exist or are
        // private, so both get the same message. Any other failure status throws from
        // EnsureSuccessStatusCode.
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.NotFound)
            throw new InvalidOperationException("There's no public model by that name on Hugging Face.");
        resp.EnsureSuccessStatusCode();
        return await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
    }

    public record RepoFile(string Path, long Bytes, string Sha256);
    public record RepoFiles(string Repo, string Revision, List<RepoFile> Files);
}
