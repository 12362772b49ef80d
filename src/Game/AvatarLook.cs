using System.Text.RegularExpressions;

namespace Brinobex.Game;

/// <summary>
/// How generated avatars look: a named style or a free description of the style, and
/// whether avatars other than portraits are allowed.
/// </summary>
public class AvatarRules
{
    /// <summary>Whether some ordinary users get an abstract avatar instead of a portrait.</summary>
    public bool AllowAbstract { get; set; }

    /// <summary>One of <see cref="AvatarLook.Styles"/>' keys ("photo", "painted", "anime", …), or "custom".</summary>
    public string Style { get; set; } = "photo";

    /// <summary>The free description of the style, used when the style is "custom".</summary>
    public string CustomStyle { get; set; } = "";
}

/// <summary>
/// Turns avatar rules into prompt words for the image generator.
/// </summary>
public static class AvatarLook
{
    /// <summary>One of the named looks: its key, its label, its prompt words and what to avoid.</summary>
    public record StyleOption(string Key, string Label, string Words, string Avoid);

    /// <summary>The named looks, in the order they are offered.</summary>
    public static readonly StyleOption[] Styles =
    {
        new("photo", "Photo", "", ""),
        new("painted", "Painted", "digital oil painting, painterly brush strokes, rich colours", "photo, photograph, photorealistic"),
        new("anime", "Anime", "anime style illustration, cel shading, clean line art, vibrant colours", "photo, photograph, photorealistic, 3d render"),
        new("cartoon", "Cartoon", "cartoon illustration, bold outlines, flat colours, playful", "photo, photograph, photorealistic"),
        new("comic", "Comic book", "comic book art, inked lines, halftone shading, dramatic", "photo, photograph, photorealistic"),
        new("watercolour", "Watercolour", "soft watercolour painting, paper texture, gentle washes", "photo, photograph, photorealistic, 3d render"),
        new("pixel", "Pixel art", "pixel art, 16-bit retro game sprite style, limited palette", "photo, photograph, photorealistic, blurry, smooth"),
        new("3d", "3D render", "stylised 3d render, soft studio lighting, animated film style", "photo, photograph, flat, sketch")
    };

    /// <summary>The label a control shows for a stored style, or the custom words themselves.</summary>
    public static string Label(AvatarRules r)
        => r.Style == "custom"
            ? (string.IsNullOrWhiteSpace(r.CustomStyle) ? "Custom" : r.CustomStyle.Trim())
            : Styles.FirstOrDefault(s => s.Key == r.Style)?.Label ?? "Photo";

    /// <summary>What an avatar shows.</summary>
    public enum Kind { Portrait, Pet, Scenery, Hobby, Emblem, CartoonSelf, Silhouette, Food }

    /// <summary>
    /// A pet is picked by hash index, so reordering or inserting entries changes the pet of
    /// existing seeds.
    /// </summary>
    private static readonly string[] Pets =
    {
        "cat", "dog", "rabbit", "parrot", "hamster", "fox", "owl", "lizard", "corgi", "black cat"
    };

    /// <summary>
    /// The set is matched against whole lower-cased words. "Daily Bakery" matches on "daily";
    /// "Timeshare" does not match "times".
    /// </summary>
    private static readonly HashSet<string> OrgWords = new()
    {
        "official", "news", "daily", "times", "gazette", "radio", "tv", "inc", "ltd", "llc",
        "corp", "company", "council", "club", "team", "fc", "league", "guild", "society",
        "union", "store", "shop", "cafe", "café", "bakery", "bar", "restaurant", "studio",
        "agency", "brand", "updates", "alerts", "network", "foundation", "ministry",
        "department", "academy"
    };

    /// <summary>Whether the name or bio holds a word that suggests an organisation rather than a person.</summary>
    private static bool SoundsLikeOrganisation(string name, string bio)
        => Regex.Split((name + " " + bio).ToLowerInvariant(), @"[^\p{L}\p{N}]+")
            .Any(OrgWords.Contains);

    /// <summary>
    /// What kind one avatar is: always a portrait unless abstract avatars are allowed and
    /// the user is an ordinary one. An organisation gets an emblem; otherwise the seed's
    /// hash picks a portrait half the time and one of the other kinds the rest, so the
    /// same seed always gives the same answer.
    /// </summary>
    public static Kind KindFor(AvatarRules r, string seed, string name, string bio,
        bool ordinaryUser)
    {
        if (!r.AllowAbstract || !ordinaryUser) return Kind.Portrait;
        if (SoundsLikeOrganisation(name, bio)) return Kind.Emblem;
        var h = Hash(seed);
        // The low two decimal digits give the portrait half. The pick below uses h / 100, so it
        // does not depend on the same digits.
        if (h % 100 < 50) return Kind.Portrait;
        // Pet and Hobby appear twice: each gets 2/8 of the other half (1/8 overall), and every
        // other kind gets 1/16.
        Kind[] pick =
        {
            Kind.Pet, Kind.Pet, Kind.Scenery, Kind.Hobby, Kind.Hobby,
            Kind.CartoonSelf, Kind.Silhouette, Kind.Food
        };
        return pick[(h / 100) % (ulong)pick.Length];
    }

    /// <summary>
    /// The generator's prompt and negative prompt for an avatar: the style words, then
    /// the subject for its kind, then the theme. Without style words a portrait uses the
    /// settings' style prompt.
    /// </summary>
    public static (string Prompt, string Negative) Build(AvatarRules r, ImageSettings s,
        string theme, string seed, string name, string? subject, string bio, bool ordinaryUser)
    {
        // A custom style has no named look, so it adds no avoid words.
        var look = r.Style == "custom" ? null : Styles.FirstOrDefault(x => x.Key == r.Style);
        var style = r.Style == "custom" ? (r.CustomStyle ?? "").Trim() : look?.Words ?? "";
        // No style words covers "photo", an unknown key and a blank custom description. All of
        // them fall back to the settings' style prompt.
        bool standard = style.Length == 0;
        var kind = KindFor(r, seed, name, bio, ordinaryUser);
        var negative = s.NegativePrompt;
        if (look?.Avoid is { Length: > 0 }) negative = look.Avoid + ", " + negative;
        // A portrait shows the caller's subject.
        string choice = kind switch
        {
            Kind.Pet => "a " + Pets[Hash(seed + "pet") % (ulong)Pets.Length] + ", the pet of someone described as: " + bio,
            Kind.Scenery => "a scenic view, no people, the kind of place loved by someone described as: " + bio,
            Kind.Hobby => "a single object that sums up the interests of someone described as: " + bio + ", no people",
            Kind.Emblem => $"a simple bold emblem or logo symbol for {name}: {bio}, no words, no letters",
            Kind.CartoonSelf => "a cute cartoon mascot character standing in for " + name + ", " + bio,
            Kind.Silhouette => "a person seen from behind or in silhouette, face hidden, moody, " + bio,
            Kind.Food => "a close-up of a favourite dish or drink of someone described as: " + bio + ", no people",
            _ => subject!
        };
        // Every non-portrait drops "logo, " (an emblem needs a logo) and excludes faces. The
        // silhouette is the exception, because it shows a person.
        if (kind != Kind.Portrait)
            negative = negative.Replace("logo, ", "")
                + (kind == Kind.Silhouette ? "" : ", face, portrait, person");
        var words = kind == Kind.Portrait
            ? (standard
                ? s.StylePrompt + ", " + choice
                : style + ", social media profile picture, head and shoulders portrait, centered, high quality, " + choice)
            : (standard
                ? "social media profile picture, square, centered, high quality, photo, " + choice
                : style + ", social media profile picture, square, centered, high quality, " + choice);
        // The theme always comes last in the prompt.
        return (words + ", " + theme, negative);
    }

    /// <summary>
    /// The prompt and negative prompt of a picture that shows a plain description, such
    /// as one for a post: no avatar wording, only the chosen style, the description and
    /// the theme.
    /// </summary>
    public static (string Prompt, string Negative) BuildPicture(AvatarRules r, string theme,
        string description)
    {
        var look = r.Style == "custom" ? null : Styles.FirstOrDefault(x => x.Key == r.Style);
        var style = r.Style == "custom" ? (r.CustomStyle ?? "").Trim() : look?.Words ?? "";
        // Pictures use their own fixed negative prompt, not the image settings' one.
        var negative = "text, words, letters, caption, watermark, signature, logo, frame, " +
                       "border, deformed, blurry, lowres, extra fingers, nsfw";
        if (look?.Avoid is { Length: > 0 }) negative = look.Avoid + ", " + negative;
        var words = (style.Length == 0
            ? "photo shared on social media, candid, natural light, high quality, " + description
            : style + ", high quality, " + description) + ", " + theme;
        return (words, negative);
    }

    /// <summary>A stable hash in the manner of FNV-1a: the same string gives the same
    /// answer in every run, without this runtime's random hash seed in the way
    /// (String.GetHashCode varies per process, which would move avatars around).</summary>
    private static ulong Hash(string s)
    {
        // These are the 64-bit FNV offset basis and prime. Changing either moves every avatar.
        ulong h = 1469598103934665603;
        foreach (var c in s)
        {
            // Whole UTF-16 chars are mixed in, not bytes, so results match byte-wise FNV-1a only
            // for ASCII strings.
            h ^= c;
            h *= 1099511628211;
        }
        return h;
    }
}
