using System.Text.RegularExpressions;

namespace Brinobex.Game;

/// <summary>
/// Prompt settings for a small model: the world's list counts and size ranges
/// are cut down, and the reply budget is sized to fit them.
/// </summary>
public static partial class SmallModel
{
    public const int MaxTokens = 1200;

    /// <summary>
    /// Each find must match the prompt's wording exactly, since Replace is ordinal; a reworded
    /// prompt silently skips the cut.
    /// </summary>
    private static readonly (string Find, string Replace)[] Fixed =
    [
        ("- setting: 2 short paragraphs", "- setting: 1 short paragraph"),
        ("- trending: 5 hashtags", "- trending: 3 hashtags"),
        ("- characters: 6 distinct MAIN CHARACTERS", "- characters: 4 distinct MAIN CHARACTERS"),
        ("- users: 10 ordinary users", "- users: 6 ordinary users"),
        ("- posts: 10 timeline posts", "- posts: 6 timeline posts"),
    ];

    /// <summary>"N-M words" ranges (M under 10) narrow to "N-N+1" (N = the old min).</summary>
    [GeneratedRegex(@"(?<![\d.+-])(\d)-(\d+)(?= [A-Za-z])")]
    private static partial Regex Range();

    /// <summary>
    /// Order matters: the fixed swaps run first, so their counts (2, 5, 6, 10) are already replaced
    /// before the range pass looks at the text.
    /// </summary>
    public static string Shrink(string prompt)
    {
        foreach (var (find, replace) in Fixed) prompt = prompt.Replace(find, replace, StringComparison.Ordinal);
        return Range().Replace(prompt, m =>
        {
            // Both groups are digit-only, so Parse cannot fail; a huge second number could still
            // overflow it.
            int lo = int.Parse(m.Groups[1].Value), hi = int.Parse(m.Groups[2].Value);
            // Ranges of ten or more and reversed or flat ranges stay as written.
            if (hi >= 10 || hi <= lo) return m.Value;
            // For example "3-8 words" becomes "3-4 words", and "2-3 words" is left as "2-3".
            return $"{lo}-{Math.Min(hi, lo + 1)}";
        });
    }

    /// <summary>Asks the model to keep its lists and fields short.</summary>
    public const string SystemNote =
        "\nKEEP IT SHORT: this runs on a phone. Use the fewest list items allowed," +
        " one or two short sentences per text field, no filler.";
}
