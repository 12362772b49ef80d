using System.Text.RegularExpressions;

namespace Brinobex.Game;

// Where a game's pictures are kept on disk and served from, and how they are
// found in its posts, messages and pages.
public static class PictureFiles
{
    /// <summary>
    /// Six mebibytes: 6 × 1024 × 1024.
    /// </summary>
    public const int MaxUploadBytes = 6_291_456;
    public const int MaxSide = 1280;

    public static string Url(string gameId, Picture p) =>
        p.File != null ? "/pictures/" + gameId + "/" + p.File : "";

    /// <summary>
    /// A picture with no file yet yields the game's directory itself.
    /// </summary>
    public static string PathOf(string gameId, Picture p) =>
        Path.Combine(DataPaths.Pictures, gameId, p.File ?? "");

    // Only JPEG and PNG are accepted, and the magic bytes say which it is.
    public static string Kind(byte[] b)
    {
        // Checks only the leading magic bytes; the length guards keep short arrays from being
        // indexed past their end.
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return ".jpg";
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return ".png";
        return null;
    }

    public static bool Save(string gameId, Picture p, byte[] bytes)
    {
        var kind = Kind(bytes);
        // The file name comes from the picture id plus the detected extension, so a re-save of the
        // same id overwrites in place.
        if (kind == null || bytes.Length > MaxUploadBytes) return false;
        var dir = Path.Combine(DataPaths.Pictures, gameId);
        Directory.CreateDirectory(dir);
        var name = p.Id + kind;
        File.WriteAllBytes(Path.Combine(dir, name), bytes);
        // File is set only after the write, so a failed write leaves the picture without one.
        p.File = name;
        return true;
    }

    // The inline tag a text writes where it means a picture: "[selfie of her
    // gym setup]", "[📷 photo of bridge riggers]", "(📷: a boarding pass)",
    // "*attaches a photo of the wreck*". The caption is returned, the tag left
    // out of what is shown.
    static readonly Regex Inline = new(
        @"\[\s*(?:📷|📸|🖼\uFE0F?)?\s*(?:attached\s+)?(?:photo|pic|picture|image|img|selfie|snap|screenshot)s?\s*(?:of|:|-|–|—)?\s*(?<d>[^\]]{6,300})\]" +
        @"|\*\s*(?:attaches|attached|sends|sent|posts|posted|shares|shared|snaps|takes)\s+(?:a\s+|an\s+)?(?:photo|pic|picture|image|selfie|snap|screenshot)\s*(?:of|:|-)?\s*(?<d>[^*]{4,300})\*" +
        @"|\((?:📷|📸)\s*:?\s*(?<d>[^)]{6,300})\)" +
        @"|(?:📷|📸)\s*(?:photo|pic|picture)?\s*:\s*(?<d>[^\n]{6,300})$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    // Picks the tag out of the text, tidying what is left; null when there is
    // no tag to take.
    public static string TakeInline(ref string text)
    {
        // Only the first tag is taken; further tags stay in the text.
        var m = Inline.Match(text);
        if (!m.Success) return null;
        // Closing the gap where the tag was can merge spaces on each side into one.
        text = Regex.Replace(text.Remove(m.Index, m.Length), @"[ \t]{2,}", " ").Trim();
        return m.Groups["d"].Value.Trim().TrimEnd('.', ' ');
    }

    // A game's pictures: posts and group messages newest first, then direct
    // messages, then web pages from the latest day back.
    public static IEnumerable<Picture> All(GameState g)
    {
        foreach (var p in g.Posts.AsEnumerable().Reverse())
            if (p.Picture != null) yield return p.Picture;
        foreach (var gc in g.Groups.AsEnumerable().Reverse())
            foreach (var m in gc.Messages.AsEnumerable().Reverse())
                if (m.Picture != null) yield return m.Picture;
        foreach (var p in g.Players.Values)
            foreach (var t in p.Dms.Values)
                foreach (var m in t.Messages.AsEnumerable().Reverse())
                    if (m.Picture != null) yield return m.Picture;
        // The ToList fixes the order before yielding, so the sort runs once on the pages as they
        // were at that point.
        foreach (var page in g.WebPages.Values.OrderByDescending(p => p.Day).ToList())
            foreach (var shot in page.Pictures) yield return shot.Picture;
    }
}
