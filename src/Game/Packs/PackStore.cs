using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Brinobex.Game.Packs;

/// <summary>
/// Setting packs: a world (pack.json), its scenarios (scenarios/*.json), avatars,
/// and music, derived from a theme and details with AI and edited by the GM. One
/// zip is that folder; the zip's top level can be the pack's own folder or its
/// contents.
/// </summary>
public static class PackStore
{
    /// <summary>
    /// Web defaults (camelCase), comments and trailing commas allowed, nulls left out and enums
    /// written as names.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Pack ids: lowercase letters, digits and '-', up to 48 characters. The "." in temp import
    /// folders never matches.
    /// </summary>
    private static readonly Regex SafeId = new("^[a-z0-9-]{1,48}$");
    private static readonly Regex SafeStem = new("^[A-Za-z0-9_-]{1,64}$");
    public static readonly string[] PictureTypes = [".png", ".jpg", ".jpeg", ".webp"];
    public static readonly string[] MusicTypes = [".ogg", ".mp3", ".m4a", ".wav"];

    /// <summary>
    /// MaxZipBytes caps a zip's declared total, and MaxFileBytes caps each file both as declared
    /// and as really read.
    /// </summary>
    public const long MaxZipBytes = 300L * 1024 * 1024;
    private const long MaxFileBytes = 40L * 1024 * 1024;
    private const int MaxFiles = 400;
    private const int MaxPeople = 200;
    private const int MaxEvents = 500;
    private const int MaxMilestones = 300;
    private const int MaxBeats = 300;
    private const int MaxPosts = 200;
    /// <summary>How many milestones a character's own storyline keeps.</summary>
    private const int MaxStoryline = 30;
    /// <summary>
    /// Effects on one called event (a beat's own, a night event's, or one of its
    /// choices').
    /// </summary>
    private const int MaxEffects = 12;

    public static string Folder
    {
        // The folder is created on every access, so callers never meet a missing directory.
        get { var f = Path.Combine(DataPaths.Root, "packs"); Directory.CreateDirectory(f); return f; }
    }

    public static List<SettingPack> All()
    {
        var list = new List<SettingPack>();
        foreach (var dir in Directory.EnumerateDirectories(Folder))
        {
            var p = Load(Path.GetFileName(dir));
            if (p != null) list.Add(p);
        }
        // Culture-aware order, ignoring case, for showing to people.
        return list.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static SettingPack? Load(string id)
    {
        // SafeId keeps the id a single plain folder name, so it can't leave Folder.
        if (!SafeId.IsMatch(id ?? "")) return null;
        var file = Path.Combine(Folder, id, "pack.json");
        if (!File.Exists(file)) return null;
        try
        {
            var p = JsonSerializer.Deserialize<SettingPack>(File.ReadAllText(file), Json);
            if (p == null) return null;
            // The folder name is the id, whatever pack.json says.
            p.Id = id;
            // Tidying with dir drops music and avatars the folder lacks. This happens in memory
            // only, and the file is rewritten only on Save.
            return Tidy(p, Path.Combine(Folder, id));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The problems the content of this pack's pack.json would be dropped for, by
    /// the same checks a GM's goes through. Tidy keeps what passes; this says why
    /// the rest didn't.
    /// </summary>
    public static List<string> Problems(string id)
    {
        // This reads the raw file, untidied, so the problems Tidy would hide are still visible.
        if (!SafeId.IsMatch(id ?? "")) return new List<string>();
        var file = Path.Combine(Folder, id, "pack.json");
        if (!File.Exists(file)) return new List<string>();
        try
        {
            var p = JsonSerializer.Deserialize<SettingPack>(File.ReadAllText(file), Json);
            return p != null ? EffectProblems(p) : new List<string>();
        }
        catch (JsonException ex) { return ["pack.json isn't valid: " + ex.Message]; }
    }

    /// <summary>The folder a pack's files are in, or null for an unknown one.</summary>
    public static string? Dir(string id) =>
        SafeId.IsMatch(id ?? "") && Directory.Exists(Path.Combine(Folder, id))
            ? Path.Combine(Folder, id) : null;

    public static SettingPack Save(SettingPack pack)
    {
        // A missing or unsafe id gets a fresh one from the name, so Save can create new packs.
        if (!SafeId.IsMatch(pack.Id ?? "")) pack.Id = NewId(pack.Name);
        var dir = Path.Combine(Folder, pack.Id);
        Directory.CreateDirectory(dir);
        Tidy(pack, dir);
        File.WriteAllText(Path.Combine(dir, "pack.json"), JsonSerializer.Serialize(pack, Json));
        return pack;
    }

    /// <summary>A copy of a pack (with its files) under a new name, for letting the GM start over.</summary>
    public static SettingPack? Duplicate(string id)
    {
        // Dir is looked up only after Load succeeded.
        var pack = Load(id); var dir = pack == null ? null : Dir(id);
        if (pack == null || dir == null) return null;
        pack.Name = Clip(pack.Name + " (copy)", 80);
        pack.Id = NewId(pack.Name);
        var target = Path.Combine(Folder, pack.Id);
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(target, Path.GetRelativePath(dir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // The target is a new id, so no copy overwrites. The copied pack.json is then
            // rewritten by Save.
            File.Copy(file, to);
        }
        return Save(pack);
    }

    /// <summary>A pack's file by its relative path (pack.json excepted: that isn't a world's), or null.</summary>
    public static string? FilePath(string id, string rel)
    {
        var dir = Dir(id);
        var safe = dir == null ? null : AllowedPath(rel);
        // FilePath only resolves names AllowedPath accepts, so pack.json is never served.
        return safe == null || !File.Exists(Path.Combine(dir, safe.Replace('/', Path.DirectorySeparatorChar)))
            ? null : Path.Combine(dir, safe.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Save an image as a pack character's avatar: the name the file is served
    /// under, or null if the file or the name isn't usable. The handle both names
    /// the file (so saving again under the same handle replaces it, whatever file
    /// type was uploaded before) and guarantees no two characters share one, since
    /// a handle is unique within a pack. Content is checked by its bytes elsewhere;
    /// this only limits it to these types' extensions.
    /// </summary>
    public static string? SavePicture(string id, string? handle, string fileName, Stream data)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Characters outside [A-Za-z0-9_-] are stripped, so "@ana.b" becomes "anab". A handle with
        // none of them left gives null.
        var stem = Regex.Replace(handle ?? "", "[^A-Za-z0-9_-]", "");
        if (Dir(id) is not { } dir || !PictureTypes.Contains(ext) || stem.Length == 0) return null;
        var folder = Path.Combine(dir, "avatars");
        Directory.CreateDirectory(folder);
        // One image per character whatever file it's saved as this time: the old
        // one under another type mustn't linger.
        foreach (var old in PictureTypes.Select(t => Path.Combine(folder, stem + t)).Where(File.Exists))
            File.Delete(old);
        using (var outs = File.Create(Path.Combine(folder, stem + ext))) CopyCapped(data, outs, MaxFileBytes);
        return "avatars/" + stem + ext;
    }

    /// <summary>
    /// The music a pack has: the pack's own clips (as "music/&lt;file&gt;"), each
    /// with a title taken from its file name.
    /// </summary>
    public static List<PackTrack> Music(string id)
    {
        if (Dir(id) is not { } dir || !Directory.Exists(Path.Combine(dir, "music"))) return new();
        return Directory.EnumerateFiles(Path.Combine(dir, "music"))
            .Select(f => AllowedPath("music/" + Path.GetFileName(f)))
            .OfType<string>()
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Select(f => new PackTrack { File = f, Title = TrackTitle(f) })
            .ToList();
    }

    /// <summary>
    /// A pack's clips, by what they may be for: the ones for the open world, and
    /// the ones the pack has kept back from it.
    /// </summary>
    public static (List<PackTrack> World, List<PackTrack> Reserved) MusicOf(SettingPack p)
    {
        var all = Music(p.Id);
        return (all.Where(t => !p.ReservedMusic.Any(r => string.Equals(r, t.File, StringComparison.OrdinalIgnoreCase))).ToList(),
                all.Where(t => p.ReservedMusic.Any(r => string.Equals(r, t.File, StringComparison.OrdinalIgnoreCase))).ToList());
    }

    /// <summary>
    /// A pack's clip as "music/&lt;file&gt;", given either that or a bare file name.
    /// "" when the song doesn't exist in the pack: silence is nicer than a
    /// broken link in someone's stored settings.
    /// </summary>
    public static string MusicFile(string? file, string? dir)
    {
        var f = (file ?? "").Trim().Replace('\\', '/');
        if (f.Length > 0 && !f.Contains('/')) f = "music/" + f;
        var safe = AllowedPath(f);
        // Only paths inside music/ count. With no dir, existence isn't checked.
        f = safe != null && safe.StartsWith("music/") ? safe : "";
        if (f.Length > 0 && dir != null && !File.Exists(Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar))))
            f = "";
        return f;
    }

    /// <summary>
    /// The music an event or a beat plays: either one of the themes' sets (by
    /// name, no dot or slash in it) or one of the pack's clips (in any shape
    /// MusicFile() takes). "" when it resolves to neither.
    /// </summary>
    public static string EventMusic(string? music, string? dir)
    {
        var m = (music ?? "").Trim();
        if (m.Length == 0) return "";
        // A bare name is a theme set name, matched lowercased. An unknown one gives "".
        if (!m.Contains('.') && !m.Contains('/'))
            return MusicThemes.Sets.Any(s => s.Item1 == m.ToLowerInvariant()) ? m.ToLowerInvariant() : "";
        return MusicFile(m, dir);
    }

    /// <summary>The track the title music names, or the first track when it names none of them.</summary>
    public static PackTrack? TitleTrack(string titleMusic, List<PackTrack> tracks) =>
        tracks.FirstOrDefault(t => string.Equals(t.File, titleMusic, StringComparison.OrdinalIgnoreCase))
        ?? tracks.FirstOrDefault();

    /// <summary>A file name, said as a title (its start: "01-first-light.ogg" is "first light").</summary>
    public static string TrackTitle(string file)
    {
        var stem = Path.GetFileNameWithoutExtension(file);
        // A leading number and its separators are dropped and '-' or '_' become spaces. If nothing
        // is left, as with "01.ogg", the raw stem is the title.
        var spoken = Regex.Replace(Regex.Replace(stem, @"^\d+[-_ .]*", ""), @"[-_]+", " ").Trim();
        return spoken.Length > 0 ? spoken : stem;
    }

    /// <summary>Save an uploaded clip under a name the pack's files may have.</summary>
    public static string? SaveMusic(string id, string fileName, Stream data)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Runs of other characters become '-', so "My Song (v2).mp3" becomes "My-Song-v2.mp3". The
        // same stem overwrites an existing clip.
        var stem = Regex.Replace(Path.GetFileNameWithoutExtension(fileName), @"[^A-Za-z0-9_-]+", "-").Trim('-');
        // The 64-character cut matches SafeStem's limit, so Music() lists the saved file.
        if (stem.Length > 64) stem = stem[..64];
        if (Dir(id) is not { } dir || !MusicTypes.Contains(ext) || stem.Length == 0) return null;
        var folder = Path.Combine(dir, "music");
        Directory.CreateDirectory(folder);
        using (var outs = File.Create(Path.Combine(folder, stem + ext))) CopyCapped(data, outs, MaxFileBytes);
        return "music/" + stem + ext;
    }

    public static void DeleteMusic(string id, string rel)
    {
        var file = FilePath(id, rel);
        // Only clips can be deleted this way, never avatars, scenarios or look.css.
        if (file != null && rel.StartsWith("music/")) File.Delete(file);
    }

    /// <summary>The pack's look: the CSS saved with it, as-is ("" for none).</summary>
    public static string LookCss(string id)
    {
        var dir = Dir(id);
        return dir != null && File.Exists(Path.Combine(dir, "look.css"))
            ? File.ReadAllText(Path.Combine(dir, "look.css")) : "";
    }

    /// <summary>Save the pack's look (an empty one removes it).</summary>
    public static void SaveLookCss(string id, string css)
    {
        var dir = Dir(id); if (dir == null) return;
        var file = Path.Combine(dir, "look.css");
        if (string.IsNullOrWhiteSpace(css)) { if (File.Exists(file)) File.Delete(file); }
        else File.WriteAllText(file, css.Length > 200000 ? css[..200000] : css);
    }

    /// <summary>
    /// One pack's CSS, made safe to put in a page: it can restyle and animate, but
    /// it can't pull in anything from another site or bring a closing tag.
    /// </summary>
    public static string SafeCss(string css)
    {
        // Escaped letters are read as the letters they stand for (and escaped line breaks
        // dropped; an escaped backslash stays), so an escaped name or scheme is filtered like a
        // plain one.
        css = Regex.Replace(css ?? "", @"\\([0-9a-fA-F]{1,6})(?:\r\n|[ \t\r\n\f])?|\\([g-zG-Z])|\\(\r\n|[\r\n\f])|\\\\", CssLetter);
        // Escaping "</" stops the CSS from closing the style element it sits in.
        css = css.Replace("</", @"<\/");
        css = Regex.Replace(css, @"@import[^;]*;?", "", RegexOptions.IgnoreCase);
        // Only http(s) and protocol-relative urls become none, and such quoted addresses (as in
        // image-set) become "". Relative urls to the pack's own files stay.
        var colon = @"(?::|\\0{0,4}3a(?:\r\n|[ \t\r\n\f])?|\\:)";
        var slash = @"(?:/|\\0{0,4}2f(?:\r\n|[ \t\r\n\f])?|\\/)";
        var remote = "(?:https?" + colon + "|" + slash + slash + ")";
        css = Regex.Replace(css, @"url\(\s*['""]?\s*" + remote + @"[^)]*\)", "none", RegexOptions.IgnoreCase);
        css = Regex.Replace(css, @"(['""])\s*" + remote + @"(?:\\.|(?!\1)[^\\\r\n])*\1", "\"\"", RegexOptions.IgnoreCase);
        return css;
    }

    /// <summary>A CSS escape as its letter (or nothing for an escaped line break); other escapes stay.</summary>
    private static string CssLetter(Match m)
    {
        if (m.Groups[3].Success) return "";
        if (m.Groups[2].Success) return m.Groups[2].Value;
        var code = m.Groups[1].Success ? Convert.ToInt32(m.Groups[1].Value, 16) : 0;
        return code is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') ? ((char)code).ToString() : m.Value;
    }

    /// <summary>The size of all the pack's files, in bytes.</summary>
    public static long Size(string id) => Dir(id) is { } dir
        ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length) : 0;

    public static void Delete(string id)
    {
        if (Dir(id) is { } dir) Directory.Delete(dir, true);
    }

    private static string NewId(string? name)
    {
        // "Dark Harbor!" gives "dark-harbor". If that folder exists, the id becomes
        // "dark-harbor-2", then "-3" and so on.
        var baseId = Regex.Replace((name ?? "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (baseId.Length == 0) baseId = "pack";
        // The cut to 40 leaves room for a "-n" suffix within SafeId's 48 characters. Trimming
        // again drops a '-' the cut exposed.
        if (baseId.Length > 40) baseId = baseId[..40].Trim('-');
        var id = baseId; int n = 2;
        while (Directory.Exists(Path.Combine(Folder, id))) id = $"{baseId}-{n++}";
        return id;
    }

    public sealed record ImportResult(SettingPack? Pack, string? Error, List<string>? Problems = null);

    /// <summary>Import a setting pack zip (pack.json plus what it lists).</summary>
    public static ImportResult Import(Stream zip)
    {
        string? tmp = null;
        try
        {
            using var archive = new ZipArchive(zip, ZipArchiveMode.Read);
            // The shallowest pack.json wins (fewest slashes), so a pack.json in a subfolder never
            // outranks one nearer the top of the zip.
            var root = archive.Entries.Where(e => e.Name.Equals("pack.json", StringComparison.OrdinalIgnoreCase))
                                      .OrderBy(e => e.FullName.Count(c => c == '/'))
                                      .FirstOrDefault();
            if (root == null) return new ImportResult(null, "That zip has no pack.json in it, so it isn't a setting pack.");
            // The folder prefix in front of pack.json, e.g. "Harbor/pack.json" gives "Harbor/",
            // and a top-level pack.json gives "". Only entries under this prefix are read, and
            // their paths are taken relative to it.
            var rootDir = root.FullName[..^root.Name.Length];

            SettingPack? pack;
            using (var s = root.Open()) pack = JsonSerializer.Deserialize<SettingPack>(ReadCapped(s, 8 * 1024 * 1024), Json);
            if (pack == null) return new ImportResult(null, "pack.json is empty.");

            // The temp folder sits inside Folder so the later Directory.Move stays on one volume.
            // Its leading dot fails SafeId, so All(), Load() and Dir() never treat it as a pack.
            tmp = Path.Combine(Folder, ".import-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(tmp);
            long total = 0; int count = 0;
            foreach (var e in archive.Entries)
            {
                // An entry with an empty Name is a directory entry, so it has nothing to copy.
                if (!e.FullName.StartsWith(rootDir, StringComparison.Ordinal) || e.Name.Length == 0) continue;
                var rel = e.FullName[rootDir.Length..];
                var safe = AllowedPath(rel);
                // Anything AllowedPath refuses is skipped, not an error, so a zip with stray files
                // still imports.
                if (safe == null) continue;
                // e.Length is only what the zip declares. CopyCapped below also counts the real
                // bytes and throws if they run past the cap.
                if (e.Length > MaxFileBytes) return new ImportResult(null, $"{rel} is too big ({e.Length / (1024 * 1024)} MB; the limit is {MaxFileBytes / (1024 * 1024)} MB).");
                // The total adds up declared sizes of kept entries only. The count goes up only
                // when the size check passes, and either overflow ends the import.
                if ((total += e.Length) > MaxZipBytes || ++count > MaxFiles)
                    return new ImportResult(null, "That pack is too big.");
                var dest = Path.Combine(tmp, safe.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                using var src = e.Open();
                using var outs = File.Create(dest);
                CopyCapped(src, outs, MaxFileBytes);
            }

            // Scenarios come as files; they go into the pack itself.
            var scenariosDir = Path.Combine(tmp, "scenarios");
            if (Directory.Exists(scenariosDir))
            {
                foreach (var f in Directory.EnumerateFiles(scenariosDir, "*.json").OrderBy(f => f))
                {
                    var sd = GameService.ImportScenario(File.ReadAllText(f));
                    if (sd.Spec != null) pack.Scenarios.Add(sd.Spec);
                }
                // Imported scenarios now live in pack.json, so their loose files are removed
                // before the folder becomes the pack.
                Directory.Delete(scenariosDir, true);
            }

            // Problems first, so Tidy (which keeps only what passes) reports what it dropped: the import message is the record of it.
            var problems = EffectProblems(pack);
            pack.Id = NewId(pack.Name);
            var dir = Path.Combine(Folder, pack.Id);
            // tmp is cleared straight after the move so the finally block doesn't delete the new
            // pack.
            Directory.Move(tmp, dir); tmp = null;
            return new ImportResult(Save(pack), null, problems);
        }
        catch (InvalidDataException) { return new ImportResult(null, "That file isn't a zip."); }
        catch (JsonException ex) { return new ImportResult(null, "pack.json isn't valid: " + ex.Message); }
        catch (IOException ex) { return new ImportResult(null, "Couldn't read that pack: " + ex.Message); }
        finally { if (tmp != null && Directory.Exists(tmp)) try { Directory.Delete(tmp, true); } catch { } }
    }

    /// <summary>Export a pack as a zip.</summary>
    public static void Export(string id, Stream to)
    {
        var dir = Dir(id) ?? throw new FileNotFoundException("No such pack.");
        // leaveOpen keeps the caller's stream usable after the archive writes its central
        // directory on dispose.
        using var zip = new ZipArchive(to, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(dir, file).Replace(Path.DirectorySeparatorChar, '/');
            // pack.json fails AllowedPath, so it is let through by name. Every other file must
            // have an allowed name to be exported.
            if (rel != "pack.json" && AllowedPath(rel) == null) continue;
            zip.CreateEntryFromFile(file, rel, CompressionLevel.Optimal);
        }
    }

    /// <summary>Only their own file kinds, with our own names (so storing a pack doesn't write anything we didn't mean to).</summary>
    public static string? AllowedPath(string rel)
    {
        rel = rel.Replace('\\', '/');
        if (rel.Equals("look.css", StringComparison.OrdinalIgnoreCase)) return "look.css";
        var parts = rel.Split('/');
        if (parts.Length != 2) return null;
        var folder = parts[0].ToLowerInvariant();
        var ext = Path.GetExtension(parts[1]).ToLowerInvariant();
        // The stem must match SafeStem (letters, digits, '_' and '-', 1 to 64 characters). Dots,
        // spaces and ".." can never reach a path.
        if (!SafeStem.IsMatch(Path.GetFileNameWithoutExtension(parts[1]))) return null;
        return folder switch
        {
            "avatars" when PictureTypes.Contains(ext) => "avatars/" + Path.GetFileNameWithoutExtension(parts[1]) + ext,
            "music" when MusicTypes.Contains(ext) => "music/" + Path.GetFileNameWithoutExtension(parts[1]) + ext,
            "scenarios" when ext == ".json" => "scenarios/" + Path.GetFileNameWithoutExtension(parts[1]) + ext,
            _ => null,
        };
    }

    private static string ReadCapped(Stream s, int max)
    {
        using var ms = new MemoryStream();
        CopyCapped(s, ms, max);
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Copies until the source ends and throws once more than max bytes have come. Bytes already
    /// written stay in the target.
    /// </summary>
    private static void CopyCapped(Stream from, Stream to, long max)
    {
        var buf = new byte[81920]; long count = 0; int n;
        while ((n = from.Read(buf, 0, buf.Length)) > 0)
        {
            count += n;
            // Import turns this into its "Couldn't read that pack" result, and other callers get
            // the IOException.
            if (count > max) throw new IOException("a file in it is bigger than it says");
            to.Write(buf, 0, n);
        }
    }

    /// <summary>
    /// Clean and clamp a pack from any source (an upload, the store, the GM's form). A
    /// dir is the folder its files are in, when there is one yet: the open world's
    /// music is limited to songs the folder really has, so a stale name in an uploaded
    /// pack.json never points at nothing.
    /// </summary>
    public static SettingPack Tidy(SettingPack p, string? dir = null)
    {
        p.Format = SettingPack.CurrentFormat;
        p.Name = Clip(p.Name, 80);
        if (p.Name.Length == 0) p.Name = "Untitled pack";
        p.Description = Clip(p.Description, 600);
        p.Author = Clip(p.Author, 80);
        p.Look = Clip(p.Look, 24).ToLowerInvariant();
        p.Music = Clip(p.Music, 24).ToLowerInvariant();
        p.TitleMusic = MusicFile(p.TitleMusic, dir);
        p.ReservedMusic = (p.ReservedMusic ?? new()).Select(r => MusicFile(r, dir)).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();

        var w = p.World ??= new PackWorld();
        w.Theme = Clip(w.Theme, 200); w.Details = Clip(w.Details, 2000);
        w.Name = Clip(w.Name, 80); w.Setting = Clip(w.Setting, Prompts.WorldTextLength); w.Tone = Clip(w.Tone, 200);
        w.Situation = Clip(w.Situation, 900); w.Lore = Clip(w.Lore, Prompts.WorldTextLength);
        w.Trending = Tags(w.Trending);
        w.StartDate = DateText(w.StartDate);

        var o = p.Options ??= new();
        // Clamped to 3..MaxEffects (3..12). A null value stays null.
        if (o.ActionsPerDay is { } perDay) o.ActionsPerDay = Math.Clamp(perDay, 3, MaxEffects);
        if (o.FirstToTarget is { } first) o.FirstToTarget = Math.Clamp(first, 1, 50);
        if (o.MostOfTarget is { } most) o.MostOfTarget = Math.Clamp(most, 1, 200);
        var a = p.Avatars ??= new();
        a.Style = Clip(a.Style, 24).ToLowerInvariant();
        a.CustomStyle = Clip(a.CustomStyle, 120);

        // Scenarios are tidied before people, events and beats because Effects, Requires and
        // ScenarioOf read p.Scenarios. Only the first three that keep an id survive.
        p.Scenarios = (p.Scenarios ?? new List<ScenarioSpec>()).Where(s => s != null).Select(ScenarioEngine.Normalize).Where(s => s.Id.Length > 0).Take(GameService.MaxScenarios).ToList();

        // The handle set is shared by both lists, so a handle is unique across main and side
        // characters, and a main character wins a clash.
        var seen = new HashSet<string>();
        p.MainCharacters = People(p.MainCharacters, seen, dir);
        p.SideCharacters = People(p.SideCharacters, seen, dir);
        p.Posts = (p.Posts ?? new()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Text)).Take(MaxPosts)
            .Select(x => new PackPost { Handle = GameService.CleanHandle(x.Handle), Text = Clip(x.Text, MaxFiles) }).ToList();
        p.Relationships = (p.Relationships ?? new()).Where(r => r != null)
            .Select(r => new PackRelationship { From = GameService.CleanHandle(r.From), To = GameService.CleanHandle(r.To), Value = Math.Clamp(r.Value, -100, 100), Note = Clip(r.Note, 200) })
            .Where(r => r.From.Length > 0 && r.To.Length > 0 && r.From != r.To).Take(800).ToList();
        // The map, kept only when it has maps in it.
        var world = p.Map; p.Map = world == null || world.Maps is not { Count: > 0 } ? null : GameService.CopyMap(world).Tidy() is { Maps.Count: > 0 } tidied ? tidied : null;
        p.NightEvents = (p.NightEvents ?? new()).Select(e => TidyEvent(p, e, dir)).Where(e => e != null).Take(MaxEvents).ToList()!;
        p.Milestones = Milestones(p.Milestones, MaxMilestones);
        foreach (var m in p.Milestones) m.For = m.For is "player" or "character" ? m.For : "anyone";
        // A beat needs a day of at least 1 or a valid date. A date-only beat with Day 0 is clamped
        // to day 1.
        p.Beats = (p.Beats ?? new()).Where(b => b != null && (b.Day >= 1 || DateText(b.Date).Length > 0)).Select(b =>
        {
            return new PackBeat
            {
                Day = Math.Clamp(b.Day, 1, 10000), Date = DateText(b.Date),
                Calendar = Clip(b.Calendar, 80), CalendarIcon = Clip(b.CalendarIcon, 8),
                Situation = Clip(b.Situation, 900), Trending = Tags(b.Trending),
                Post = b.Post == null || string.IsNullOrWhiteSpace(b.Post.Text) ? null
                    : new PackPost { Handle = GameService.CleanHandle(b.Post.Handle), Text = Clip(b.Post.Text, MaxFiles) },
                Event = TidyEvent(p, b.Event, dir),
                Scenario = ScenarioOf(p, b.Scenario)?.Id ?? "",
                Effects = Effects(p, b.Scenario, b.Effects, false, false),
                Requires = Requires(p, b.Scenario, b.Requires),
                Missable = b.Missable,
            };
        }).Where(b => b.Situation.Length > 0 || b.Trending.Count > 0 || b.Post != null || b.Event != null || b.Effects.Count > 0 || b.Calendar.Length > 0).OrderBy(b => b.Day).Take(MaxBeats).ToList();
        // Calendar entries allow Day 0 (clamped 0..10000), since a date alone places them.
        p.Calendar = (p.Calendar ?? new()).Where(c => c != null && !string.IsNullOrWhiteSpace(c.Title) && (c.Day >= 1 || DateText(c.Date).Length > 0)).Take(MaxBeats)
            .Select(c => new PackCalendarEntry
            {
                Date = DateText(c.Date), Day = Math.Clamp(c.Day, 0, 10000),
                Title = Clip(c.Title, 80), Icon = Clip(c.Icon, 8), Note = Clip(c.Note, 300)
            }).ToList();
        return p;
    }

    /// <summary>
    /// A date in the shape the engine matches on (yyyy-MM-dd); what isn't one is
    /// "" (the engine's own day count runs beside a date, so it isn't lost).
    /// </summary>
    public static string DateText(string? s) =>
        ParseDate(s) is { } d ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// What a date is in a pack's own terms: its yyyy-MM-dd shape (what a beat, a
    /// calendar entry and the date rule keep), as well as the shorter one a GM
    /// usually writes. Null for what isn't one.
    /// </summary>
    public static DateOnly? ParseDate(string? s) =>
        DateOnly.TryParseExact((s ?? "").Trim(), ["yyyy-MM-dd", "yyyy-M-d"],
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d : null;

    /// <summary>The pack's scenario a beat names, or its first one when it doesn't name one.</summary>
    public static ScenarioSpec? ScenarioOf(SettingPack p, string? id) =>
        !string.IsNullOrWhiteSpace(id)
            ? p.Scenarios.FirstOrDefault(s => s.Id == id.Trim().ToLowerInvariant())
            : p.Scenarios.FirstOrDefault();

    /// <summary>
    /// What a pack's effects on one called event (a beat's own, a night event's or
    /// one of its choices') keep: at most MaxEffects of them, each one passing the
    /// same check a GM's goes through under its scenario. A pack without scenarios
    /// keeps only the kinds that need none; one that names a scenario it lacks
    /// keeps nothing.
    /// </summary>
    private static List<ScenarioEffect> Effects(SettingPack p, string? scenario, List<ScenarioEffect>? effects, bool hasActor, bool hasTarget)
    {
        if (effects == null || effects.Count == 0) return new();
        // If a scenario is named but missing, spec is null and nothing is kept. If the pack has no
        // scenarios, NoScenario is used instead.
        var spec = ScenarioOf(p, scenario) ?? ((p.Scenarios ?? new()).Count == 0 ? NoScenario : null);
        if (spec == null) return new();
        if (ReferenceEquals(spec, NoScenario))
            // Without one only the effects that need none may come: outside a scenario
            // an unlock would sit on a lock nothing here reads, and a required check
            // has no scenario's check to roll.
            effects = effects.Where(e => e != null
                && ScenarioEngine.NoScenarioKinds.Contains((e.Kind ?? "").Trim().ToLowerInvariant())).ToList();
        // The cap comes before validation: the first 12 non-null effects are copied, and any
        // invalid ones among them are then dropped. So later valid effects never replace dropped
        // ones.
        var list = effects.Where(e => e != null).Take(MaxEffects).Select(ScenarioEngine.Copy).ToList();
        foreach (var e in list) { e.Text = Clip(e.Text, 600); e.Title = Clip(e.Title, 80); }
        // Each effect is checked on its own, so one bad effect doesn't take the others with it.
        return list.Where(e => ScenarioEngine.ValidateEffects(spec, new List<ScenarioEffect> { e }, "", hasActor, hasTarget).Count == 0).ToList();
    }

    /// <summary>
    /// How the pack's beats, night events, people and places fail the same checks
    /// as a GM's typing, one line per problem, before anything has run.
    /// </summary>
    public static List<string> EffectProblems(SettingPack p)
    {
        // Clones are normalized so the checks see what Tidy would see without changing the
        // caller's pack.
        var scenarios = (p.Scenarios ?? new()).Where(s => s != null).Select(s => ScenarioEngine.Normalize(ScenarioEngine.Clone(s))).ToList();
        var bad = new List<string>();
        // The numbering is 1-based and counts non-null beats only.
        foreach (var (b, i) in (p.Beats ?? new()).Where(b => b != null).Select((b, i) => (b, i + 1)))
        {
            Check($"Beat {i} (day {b.Day})", b.Scenario, b.Effects, false, false);
            CheckRequires($"Beat {i} (day {b.Day})", b.Scenario, b.Requires, false, false);
            if (b.Requires?.Any(c => c != null && c.Previous) == true)
                bad.Add($"Beat {i} (day {b.Day}): a beat is judged as the day begins, so previous (the value as the day began) is always the value now there; use a scenario rule at dawn instead.");
            if (b.Missable && (b.Requires == null || b.Requires.Count == 0))
                bad.Add($"Beat {i} (day {b.Day}): missable goes with requires (without them it always happens on its day).");
            if (b.Event != null)
            {
                Check($"Beat {i}'s event", b.Event.Scenario, b.Event.Effects, true, b.Event.People?.Count > 1);
                CheckShape($"Beat {i}'s event", b.Event);
            }
        }
        foreach (var (e, n) in (p.NightEvents ?? new()).Where(e => e != null).Select((e, i) => (e, i + 1)))
        {
            Check($"Night event {n} (\"{e.Title}\")", e.Scenario, e.Effects, true, e.People?.Count > 1);
            CheckShape($"Night event {n} (\"{e.Title}\")", e);
        }
        // A character who arrives later arrives on a set day: the day a story begins is day 1 itself.
        foreach (var ch in (p.MainCharacters ?? new()).Concat(p.SideCharacters ?? new()).Where(c => c != null && c.ArrivesDay == 1))
            bad.Add($"@{ch.Handle}: arrivesDay 1 is the start (leave it 0); a set day is 2 or later.");
        var names = ScenarioEngine.StatNames(scenarios);
        foreach (var c in (p.MainCharacters ?? new()).Concat(p.SideCharacters ?? new()).Where(c => c?.Stats is { Count: > 0 }))
            foreach (var (name, v) in c.Stats)
            {
                if (GameService.StartingStatKey(name, names) == null)
                    bad.Add($"@{c.Handle}'s stats: \"{name}\" isn't one of the game's stats (charisma, wit, empathy, influence, resilience, or a name one of the pack's scenarios gives one).");
                else if (v < 1 || v > GameService.MaxStat)
                    bad.Add($"@{c.Handle}'s stats: {name} is {v}; a stat is 1 to 40.");
            }
        var map = p.Map == null || p.Map.Maps is not { Count: > 0 } ? null : GameService.CopyMap(p.Map).Tidy();
        // The scenarios' spots, by id (or name where there's none), and those everyone has their own of.
        var spots = (p.Scenarios ?? new()).Where(s => s != null).SelectMany(s => s.Spots ?? new())
            .Where(x => x != null).Select(x => ScenarioEngine.PlaceId(!string.IsNullOrEmpty(x.Id) ? x.Id : x.Name)).ToHashSet();
        var ownSpots = (p.Scenarios ?? new()).Where(s => s != null).SelectMany(s => s.Spots ?? new())
            .Where(x => x != null && x.PerPerson).Select(x => ScenarioEngine.PlaceId(!string.IsNullOrEmpty(x.Id) ? x.Id : x.Name)).ToHashSet();
        foreach (var c in (p.MainCharacters ?? new()).Concat(p.SideCharacters ?? new()).Where(c => c != null))
            if (Place($"@{c.Handle}'s home", c.Home) is { } problem) bad.Add(problem);
        foreach (var c in (p.SideCharacters ?? new()).Where(c => c != null))
            foreach (var h in c.Haunts ?? new())
                if (Place($"@{c.Handle}'s haunts", h, hauntOk: true) is { } problem) bad.Add(problem);
        foreach (var e in (p.NightEvents ?? new()).Where(e => e != null).Concat((p.Beats ?? new()).Where(b => b?.Event != null).Select(b => b.Event)))
        {
            if (Place($"The night event \"{e.Title}\"", e.At, hauntOk: true) is { } problem) bad.Add(problem);
            if (GatherProblem(p, e) is { } gather) bad.Add(gather);
            bad.AddRange(CastProblems(p, e));
        }
        foreach (var (where, results) in
                 (p.Beats ?? new()).Where(b => b != null).Select(b => ($"The beat on day {b.Day}", b.Effects))
                 .Concat((p.NightEvents ?? new()).Concat((p.Beats ?? new()).Where(b => b?.Event != null).Select(b => b.Event)).Where(e => e != null)
                     .SelectMany(e => new[] { ($"The night event \"{e.Title}\"", e.Effects) }
                         .Concat(SceneChoice.All(e.Choices ?? new()).Select(c => ($"The night event \"{e.Title}\", a choice", c.Effects))))))
            foreach (var ef in (results ?? new()).Where(ef => ef != null && ScenarioEngine.AccessKinds.Contains((ef.Kind ?? "").Trim().ToLowerInvariant())))
                if (Place(where + "'s " + ef.Kind, ef.At, hauntOk: true) is { } problem) bad.Add(problem);

        // A reserved event's own id (or title, where it has none) is how a pack_event effect names it.
        var events = (p.NightEvents ?? new()).Where(e => e != null).ToList();
        foreach (var e in events.Where(e => e.Reserved && ScenarioEngine.Slug(e.Id).Length == 0 && ScenarioEngine.Slug(e.Title).Length == 0))
            bad.Add("A reserved night event needs an id (or a title): it's how a pack_event effect names it.");
        // This uses the same naming as TidyEvent, where a reserved event's id falls back to its
        // title.
        var reserved = events.Where(e => e.Reserved).Select(e => ScenarioEngine.Slug(e.Id.Length > 0 ? e.Id : e.Title)).Where(id => id.Length > 0).ToList();
        // Duplicate reserved ids make a pack_event effect ambiguous, so each repeated id is
        // reported once.
        foreach (var id in reserved.GroupBy(x => x).Where(x => x.Count() > 1)) bad.Add($"Two reserved night events have the id \"{id.Key}\".");
        // This collects every pack_event target fired anywhere: scenario actions and triggers,
        // beats, beat events and night events.
        var fires = scenarios.SelectMany(s => s.Actions.SelectMany(a => a.Effects).Concat(s.Triggers.SelectMany(t => t.Effects)))
            .Concat((p.Beats ?? new()).Where(b => b != null).SelectMany(b => (b.Effects ?? new()).Concat(b.Event?.Effects ?? new())))
            .Concat(events.SelectMany(e => e.Effects ?? new())).Where(e => e != null)
            .Where(e => ScenarioEngine.Slug(e.Kind) == "pack_event").Select(e => ScenarioEngine.Slug(e.Event)).Distinct().ToList();
        foreach (var id in fires.Where(id => id.Length > 0 && !reserved.Contains(id)))
            bad.Add($"A pack_event effect fires \"{id}\", but no reserved night event has that id.");
        foreach (var id in reserved.Distinct().Where(id => !fires.Contains(id)))
            bad.Add($"The reserved night event \"{id}\" is never fired by a pack_event effect, so it can never happen.");

        // A rule that says success/failure is read off the named event's goal: one to be found in the pack, with a goal saying what to judge.
        var every_event = events.Concat((p.Beats ?? new()).Where(b => b?.Event != null).Select(b => b.Event)).ToList();
        foreach (var spec in scenarios)
        {
            var known = ScenarioEngine.EventNames(spec);
            foreach (var name in spec.Triggers.Where(t => t.When is "success" or "failure" && t.Event.Length > 0).Select(t => t.Event).Distinct(StringComparer.OrdinalIgnoreCase))
                if (!known.Contains(name))
                {
                    // An event matches a rule's name by slugged id (when it has one) or by its
                    // title, ignoring case.
                    var theirs = every_event.FirstOrDefault(e => string.Equals(ScenarioEngine.Slug(e.Id), ScenarioEngine.Slug(name), StringComparison.Ordinal) && e.Id.Length > 0
                        || string.Equals(e.Title.Trim(), name, StringComparison.OrdinalIgnoreCase));
                    if (theirs == null)
                        bad.Add($"Scenario \"{spec.Id}\": a success/failure rule follows \"{name}\", but neither its rules nor the pack has an event by that id or title.");
                    else if (string.IsNullOrWhiteSpace(theirs.Goal))
                        bad.Add($"Scenario \"{spec.Id}\": a success/failure rule follows the pack event \"{name}\", which has no goal, so nothing is ever judged.");
                    else if (ScenarioOf(p, theirs.Scenario) is { } rolled && rolled.Id != spec.Id)
                        bad.Add($"The pack event \"{name}\" is judged under scenario \"{rolled.Id}\" (its scenario), but its success/failure rule is in \"{spec.Id}\".");
                }
        }
        return bad;

        // The pack's scenario a rule names (its first one when it names none), among the checked copies.
        ScenarioSpec? Find(string? scenario) =>
            string.IsNullOrWhiteSpace(scenario)
                ? scenarios.FirstOrDefault()
                : scenarios.FirstOrDefault(s => s.Id == scenario.Trim().ToLowerInvariant());

        void Check(string @where, string? scenario, List<ScenarioEffect>? effects, bool hasActor, bool hasTarget)
        {
            if (effects == null || effects.Count == 0) return;
            var spec = Find(scenario);
            if (spec == null && scenarios.Count == 0 && string.IsNullOrWhiteSpace(scenario))
            {
                foreach (var e in effects.Where(e => e != null && !ScenarioEngine.NoScenarioKinds.Contains((e.Kind ?? "").Trim().ToLowerInvariant())))
                    bad.Add(@where + ": a " + e.Kind + " effect needs one of the pack's scenarios (only unlock, lock and story_dates work without one).");
                spec = NoScenario;
            }
            if (spec == null) { bad.Add(@where + ": there's no scenario \"" + scenario + "\" for its effects."); return; }
            if (effects.Count > MaxEffects) bad.Add($"{@where}: at most {MaxEffects} effects.");
            bad.AddRange(ScenarioEngine.ValidateEffects(spec, effects.Where(e => e != null).Select(ScenarioEngine.Copy).ToList(), @where, hasActor, hasTarget));
        }

        void CheckRequires(string @where, string? scenario, List<ScenarioCondition>? list, bool hasActor, bool hasTarget)
        {
            if (list is not { Count: > 0 }) return;
            var spec = Find(scenario);
            if (spec == null) { bad.Add(scenarios.Count == 0 ? @where + ": requires needs one of the pack's scenarios to be judged in (without one they never hold)." : @where + ": there's no scenario \"" + scenario + "\" for its requirements."); return; }
            bad.AddRange(ScenarioEngine.ValidateConditions(spec, list.Where(c => c != null).Select(ScenarioEngine.Copy).ToList(), @where, hasActor, hasTarget));
        }

        // A night event's own shape: its choices against its scenario's stats, and its rounds.
        void CheckShape(string @where, PackEvent e)
        {
            var customStats = ScenarioEngine.StatNames(scenarios);
            var choices = SceneChoice.Tidy(e.Choices, Clip, "", 1, customStats);
            bad.AddRange(ScenarioEngine.SceneShapeProblems(@where, choices, e.Rounds, !string.IsNullOrWhiteSpace(e.Goal)));
            if (e.Rounds is < 0 or > DayEvent.MaxRounds) bad.Add(@where + ": rounds is 2 or 3 (or 0/1: one response).");
            foreach (var c in SceneChoice.All(choices))
            {
                var at = $"{@where}, choice {c.Id} (\"{Clip(c.Text, 40)}\")";
                if (c.Outcome.Length == 0) bad.Add(c.Id.EndsWith('!') ? at + ": its check needs a fail outcome (fail.outcome: what happens when the roll misses)." : at + ": it needs an outcome (what happens when someone picks it).");
                if (c.UnknownStat.Length > 0) bad.Add(ScenarioEngine.UnknownCheck(at, c.UnknownStat));
                Check(at, e.Scenario, c.Effects, true, true);
                CheckRequires(at, e.Scenario, c.Requires, true, true);
            }
        }

        // A place someone or something names: one on the pack's map, or (where a spot may be meant) one of
        // the scenarios' shared spots. Judged by name, as the engine finds the first place with that name.
        string? Place(string @where, string? at, bool hauntOk = false)
        {
            // The per-person spot check must come first. Per-person spots are also in spots, so
            // the shared-spot pass below would otherwise accept them.
            if (hauntOk && !string.IsNullOrWhiteSpace(at) && ownSpots.Contains(ScenarioEngine.SpotRef(ScenarioEngine.PlaceId(at)).Item1)) return @where + " names \"" + at.Trim() + "\", a spot everyone has their own of (perPerson): there's nobody's to mean here; name a place, or a shared spot.";
            // An empty place is fine. Where a spot may be meant, a shared spot needs no map.
            if (string.IsNullOrWhiteSpace(at) || (hauntOk && spots.Contains(ScenarioEngine.PlaceId(at)))) return null;
            if (map == null) return @where + " names the place \"" + at.Trim() + "\", but the pack has no map (add one with that place).";
            return map.FindPlace(at) != null || map.FindMap(at) != null ? null
                : @where + " names the place \"" + at.Trim() + "\", which isn't on the pack's map.";
        }
    }

    private static List<PackCharacter> People(List<PackCharacter>? list, HashSet<string> seen, string? dir)
    {
        var outs = new List<PackCharacter>();
        foreach (var c in list ?? new())
        {
            // The cap applies to each list separately, so there are up to 200 main and 200 side
            // characters.
            if (c == null || string.IsNullOrWhiteSpace(c.Name) || outs.Count >= MaxPeople) continue;
            // A character without a handle takes one from its name.
            var handle = GameService.CleanHandle(c.Handle.Length > 0 ? c.Handle : c.Name);
            if (handle.Length == 0 || !seen.Add(handle)) continue;
            // Only an avatar that's really in the pack's folder.
            var pic = AllowedPath(c.Picture ?? "");
            var picture = pic != null && pic.StartsWith("avatars/") ? pic : "";
            // With no dir (nothing on disk yet), the avatar path is kept without checking that the
            // file exists.
            if (picture.Length > 0 && dir != null && !File.Exists(Path.Combine(dir, picture.Replace('/', Path.DirectorySeparatorChar)))) picture = "";
            outs.Add(new PackCharacter
            {
                Handle = handle, Name = Clip(c.Name, 60),
                Bio = Clip(c.Bio, 300), Personality = Clip(c.Personality, 600), Storyline = Clip(c.Storyline, 900),
                Appearance = Clip(c.Appearance, MaxFiles), Picture = picture,
                FirstPost = Clip(c.FirstPost, MaxFiles),
                Milestones = Milestones(c.Milestones, MaxStoryline),
                Scenario = Preset(c.Scenario),
                Playable = c.Playable,
                // Arrival: a set day from 2 on (0 is the start), or a date.
                ArrivesDay = c.ArrivesDay >= 2 ? Math.Min(c.ArrivesDay, 10000) : 0,
                ArrivesDate = DateText(c.ArrivesDate),
                CircleMode = (c.CircleMode ?? "").Trim().ToLowerInvariant() is "full" or "main" ? "full" : (c.CircleMode ?? "").Trim().ToLowerInvariant() is "ally" or "passive" ? "ally" : "",
                StartsInCircle = c.StartsInCircle,
                Group = GameService.CleanHandle(c.Group),
                Locked = c.Locked, Reserved = c.Reserved, Leader = c.Leader && c.Group.Trim().Length > 0,
                Home = Clip(c.Home, 60),
                Haunts = (c.Haunts ?? new()).Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => Clip(h, 60)).Distinct().ToList(),
                StaysHome = c.StaysHome,
                Stats = (c.Stats ?? new()).Where(kv => Clip(kv.Key, 40).Length > 0)
                    .DistinctBy(kv => Clip(kv.Key, 40).ToLowerInvariant()).Take(10)
                    .ToDictionary(kv => Clip(kv.Key, 40).ToLowerInvariant(), kv => Math.Clamp(kv.Value, 1, GameService.MaxStat)),
            });
        }
        return outs;
    }

    /// <summary>
    /// A night event (or a beat's own) cleaned and clamped: null when it has no
    /// description. Its effects and choices are judged against its scenario, and
    /// what only makes sense at a place (watch, missable, unseen) needs one.
    /// </summary>
    private static PackEvent? TidyEvent(SettingPack p, PackEvent? e, string? dir = null)
    {
        if (e == null || string.IsNullOrWhiteSpace(e.Description)) return null;
        // Handles are cleaned and deduplicated, at most 6. Also below leaves out anyone already in
        // People.
        var people = (e.People ?? new()).Select(GameService.CleanHandle).Where(h => h.Length > 0).Distinct().Take(6).ToList();
        // A reserved event without an id of its own is named by its title.
        var id = ScenarioEngine.Slug(!string.IsNullOrEmpty(e.Id) ? e.Id : e.Reserved ? e.Title : "");
        return new PackEvent
        {
            Id = id,
            Reserved = e.Reserved && id.Length > 0,
            Repeat = e.Repeat,
            Goal = Clip(e.Goal, 300),
            Music = EventMusic(e.Music, dir),
            Notes = Clip(e.Notes, 800),
            Title = Clip(e.Title, 80), Description = Clip(e.Description, 1200),
            People = people,
            Also = (e.Also ?? new()).Select(GameService.CleanHandle).Where(h => h.Length > 0 && !people.Contains(h)).Distinct().Take(6).ToList(),
            Scenario = ScenarioOf(p, e.Scenario)?.Id ?? "",
            Effects = Effects(p, e.Scenario, e.Effects, true, people.Count > 1),
            Choices = TidyChoices(p, e.Scenario, e.Choices),
            // An event with choices has no rounds of its own.
            Rounds = e.Choices is { Count: > 0 } ? 0 : Math.Clamp(e.Rounds, 0, DayEvent.MaxRounds),
            Difficulty = e.Difficulty is >= 1 and <= 20 ? e.Difficulty : 0,
            At = Clip(e.At, 60),
            Watch = e.Watch && (e.At ?? "").Trim().Length > 0,
            Missable = e.Missable && (e.At ?? "").Trim().Length > 0,
            Gather = string.Join(",", (e.Gather ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(ScenarioEngine.PersonList).Where(x => x.Length > 0).Distinct()),
            Except = (e.Except ?? new()).Select(x => ScenarioEngine.PersonList(x ?? "")).Where(x => x.Length > 0).Distinct().ToList(),
            Focus = GameService.CleanHandle(e.Focus),
            // "once" is "any"; "each" is the default ("").
            Settle = (e.Settle ?? "").Trim().ToLowerInvariant() switch
            {
                "any" or "once" => "any",
                "all" => "all",
                _ => "",
            },
            Unseen = e.Unseen && (e.At ?? "").Trim().Length > 0,
        };
    }

    /// <summary>
    /// The problems with whom an event names: who it leaves out (except), whom it's
    /// about (focus), how its goal is settled, and an unseen event without a place.
    /// </summary>
    private static IEnumerable<string> CastProblems(SettingPack p, PackEvent e)
    {
        var name = "The night event \"" + e.Title + "\"";
        var people = (e.People ?? new()).Select(GameService.CleanHandle).ToList();
        var also = (e.Also ?? new()).Select(GameService.CleanHandle).ToList();
        foreach (var d in e.Except ?? new())
        {
            var x = ScenarioEngine.PersonList(d ?? "");
            // Empty names, "players" and "status:…" always pass here. Role and team names are
            // checked against the scenarios next.
            if (x.Length == 0 || x == "players" || x.StartsWith("status:")) continue;
            if (RoleOrTeamProblem(p, x) is { } problem) { yield return $"{name} leaves out \"{d}\": {problem}"; continue; }
            if (x.StartsWith("role:") || x.StartsWith("team:")) continue;
            if (!PackPeople(p).Any(c => GameService.CleanHandle(c.Handle) == x))
                yield return name + " leaves out \"" + d + "\", which is none of the pack's people (or \"players\", \"status:…\", \"role:…\", \"team:…\").";
            else if (people.Contains(x))
                yield return name + " both names @" + x + " in its people and leaves them out (except): pick one.";
        }
        var focus = GameService.CleanHandle(e.Focus);
        // Focus must be one of People or Also, compared by cleaned handle.
        if (focus.Length > 0 && !people.Contains(focus) && !also.Contains(focus))
            yield return name + " has focus \"" + e.Focus + "\", who must be one of its people (or also) by handle.";
        if (focus.Length == 0 && (e.Description ?? "").Contains("{focus}"))
            yield return name + " says {focus} but has no focus: name whom the scene is about (focus, one of its people).";
        var settle = (e.Settle ?? "").Trim().ToLowerInvariant();
        if (settle.Length > 0)
        {
            if (settle is not ("each" or "any" or "once" or "all"))
                yield return name + " has settle \"" + e.Settle + "\": it must be each (its success/failure rules run for each person in it), any (once: achieved if anyone achieved it) or all (once: achieved only if everyone did).";
            else if (string.IsNullOrWhiteSpace(e.Goal))
                yield return name + " has settle but no goal: settle says how a goal's success/failure rules run.";
        }
        if (e.Unseen && string.IsNullOrWhiteSpace(e.At))
            yield return name + " is unseen but has no at: unseen is for a scene at a place, which nobody else there sees.";
    }

    /// <summary>Everyone the pack has, main and side characters alike.</summary>
    private static IEnumerable<PackCharacter> PackPeople(SettingPack p) =>
        (p.MainCharacters ?? new()).Concat(p.SideCharacters ?? new()).Where(c => c != null);

    /// <summary>Why a "role:…" or "team:…" name means nobody in the pack's scenarios, or null when it's fine.</summary>
    private static string? RoleOrTeamProblem(SettingPack p, string x)
    {
        var scenarios = (p.Scenarios ?? new()).Where(s => s != null).ToList();
        if (x.StartsWith("role:") && !scenarios.Any(s => (s.Roles ?? new()).Any(r => r != null && ScenarioEngine.Slug(r.Id) == x[5..])))
            return "no scenario of the pack has a role \"" + x[5..] + "\".";
        if (x.StartsWith("team:") && !scenarios.Any(s => (s.Roles ?? new()).Any(r => r != null
                && (ScenarioEngine.Slug(r.Team) is { Length: > 0 } team ? team : ScenarioEngine.Slug(r.Id)) == x[5..])))
            return "no scenario of the pack has a team \"" + x[5..] + "\".";
        return null;
    }

    /// <summary>
    /// The first of an event's gathered names (comma-separated) that means nobody:
    /// each is "player", "people", "players", a role or team, or one of the pack's
    /// people or groups. Null when all of them are fine.
    /// </summary>
    private static string? GatherProblem(SettingPack p, PackEvent e)
    {
        var packPeople = (p.MainCharacters ?? new()).Concat(p.SideCharacters ?? new()).Where(c => c != null).ToList();
        foreach (var g in (e.Gather ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var x = GameService.CleanHandle(g);
            if (g == "player" || g == "people" || g == "players") continue;
            var y = ScenarioEngine.PersonList(g);
            if (y.StartsWith("role:") || y.StartsWith("team:"))
            {
                if (RoleOrTeamProblem(p, y) is { } problem) return $"The night event \"{e.Title}\" gathers \"{g}\": {problem}";
                continue;
            }
            // A name passes if it matches a character's handle or a non-empty group.
            if (!packPeople.Any(c => GameService.CleanHandle(c.Handle) == x || (GameService.CleanHandle(c.Group) == x && x.Length > 0)))
                return $"The night event \"{e.Title}\" gathers \"{g}\", which is none of the pack's people or groups (or \"player\", \"people\").";
        }
        return null;
    }

    /// <summary>An event's choices through the shared tidier, their effects and requirements judged against its scenario.</summary>
    private static List<SceneChoice> TidyChoices(SettingPack p, string? scenario, List<SceneChoice>? choices)
    {
        // Choices go through the same tidier that CheckShape uses, so both see the same shape.
        var tidy = SceneChoice.Tidy(choices, Clip, "", 1, ScenarioEngine.StatNames(p.Scenarios));
        foreach (var c in SceneChoice.All(tidy))
        {
            c.Effects = Effects(p, scenario, c.Effects, true, true);
            c.Requires = Requires(p, scenario, c.Requires);
        }
        return tidy;
    }

    private static List<ScenarioCondition> Requires(SettingPack p, string? scenario, List<ScenarioCondition>? list)
    {
        if (list is not { Count: > 0 }) return new();
        // The conditions are copied, so validation works on copies and never on the caller's list.
        var tidy = list.Where(c => c != null).Select(ScenarioEngine.Copy).ToList();
        ScenarioEngine.ValidateConditions(ScenarioOf(p, scenario) ?? NoScenario, tidy, "", true, true);
        return tidy;
    }

    /// <summary>A pack's milestone list as the shape the engine keeps (milestones without a title are nothing).</summary>
    private static List<PackMilestone> Milestones(List<PackMilestone>? list, int max) =>
        (list ?? new()).Where(m => m != null && !string.IsNullOrWhiteSpace(m.Title)).Take(max)
            .Select(m => new PackMilestone
            {
                Title = Clip(m.Title, 100), Description = Clip(m.Description, 600),
                For = Clip(m.For, 12).ToLowerInvariant(),
                Objectives = (m.Objectives ?? new()).Select(o => Clip(o ?? "", 200)).Where(o => o.Length > 0).Take(4).ToList(),
            }).ToList();

    /// <summary>A character's named choice of scenario (what the preset and the pack's character entry keep).</summary>
    private static PackScenarioPreset Preset(PackScenarioPreset? s) => new()
    {
        Roles = (s?.Roles ?? new Dictionary<string, string>()).Where(kv => ClipKey(kv.Key).Length > 0 && ClipKey(kv.Value ?? "").Length > 0)
            .DistinctBy(kv => ClipKey(kv.Key)).Take(10).ToDictionary(kv => ClipKey(kv.Key), kv => ClipKey(kv.Value)),
        Stats = (s?.Stats ?? new()).Where(kv => ClipKey(kv.Key).Length > 0 && kv.Value != null)
            .DistinctBy(kv => ClipKey(kv.Key)).Take(10)
            .ToDictionary(kv => ClipKey(kv.Key),
                kv => (kv.Value ?? new()).Where(st => ClipKey(st.Key).Length > 0).DistinctBy(st => ClipKey(st.Key)).Take(20)
                    .ToDictionary(st => ClipKey(st.Key), st => Math.Clamp(st.Value, -1_000_000_000, 1_000_000_000))),
    };

    /// <summary>
    /// "#" and whitespace are removed from each tag, so "#Big News" becomes "BigNews". Empty tags
    /// and duplicates are dropped, and up to 6 are kept.
    /// </summary>
    private static List<string> Tags(List<string>? tags) =>
        (tags ?? new()).Select(t => Regex.Replace(t ?? "", @"[#\s]", ""))
            .Where(t => t.Length > 0).Distinct().Take(6).ToList();

    /// <summary>
    /// Trims, cuts to max, then trims the end again, so a result can be shorter than max. Null
    /// becomes "".
    /// </summary>
    private static string Clip(string? s, int max) { s = (s ?? "").Trim(); return s.Length <= max ? s : s[..max].TrimEnd(); }
    internal static string ClipKey(string? k) => Clip(k, 40);

    /// <summary>The scenario effects and requirements are judged against when the pack has none.</summary>
    private static readonly ScenarioSpec NoScenario = ScenarioEngine.Normalize(new ScenarioSpec { Id = "", Name = "" });
}
