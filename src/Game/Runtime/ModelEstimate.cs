using System.Globalization;
using System.Text.RegularExpressions;

namespace Brinobex.Game.Runtime;

/// <summary>A model the hunter fetches: where it lives, plus what it costs to run.</summary>
/// <param name="Repo">Hugging Face repo the model lives in.</param>
/// <param name="Revision">Commit of that repo, pinned so the bytes never change underfoot.</param>
/// <param name="RepoPath">File inside the repo.</param>
/// <param name="Bytes">Size of that file.</param>
/// <param name="Sha256">Content hash of that file.</param>
/// <param name="Label">Name shown on the site.</param>
/// <param name="Stars">Estimated stars, 1-5.</param>
/// <param name="Tested">Whether this exact model has been run and passed.</param>
/// <param name="Fit">Whether it can run well on this player's computer (relative to their HW).</param>
/// <param name="FitNote">Short reason: fits your card / partly in RAM / too big.</param>
public record ModelOption(string Repo, string Revision, string RepoPath, long Bytes, string Sha256,
    string Label, double Stars, bool Tested, ModelFit Fit, string FitNote)
{
    /// <summary>Size in GB.</summary>
    public double Gb => Bytes / 1_073_741_824.0;

    /// <summary>This option as the chosen assignment: the file the hunter fetches.</summary>
    public CustomModelChoice ToChoice() => new()
    {
        Label = Label, Repo = Repo, Revision = Revision, RepoPath = RepoPath,
        Bytes = Bytes, Sha256 = Sha256
    };
}

/// <summary>Size-of-hierarchy and spot-check stars, given name and bytes.</summary>
/// <remarks>
/// Heuristic stars computed from the file name and size, so they can be recomputed.
/// Parameter counts are parsed from names ("70B", "30B-A3B", "E4B").
/// A spot check then lowers older generations and specialized models,
/// and the quant's bit width nudges the result.
/// </remarks>
public static class ModelEstimate
{
    /// <summary>Total and active parameter counts, from the model name.</summary>
    /// <returns>
    /// Total and active parameters in billions; for a dense model they are equal.
    /// MoE names state active explicitly ("A3B"), total the leading count;
    /// "E4B" is taken as 4 billion for both.
    /// No explicit count means size is estimated from bytes
    /// (roughly 0.6 GB per billion parameters), at least 0.5 billion.
    /// </returns>
    public static (double Total, double Active) Parameters(string name, long bytes)
    {
        var n = name.Replace('_', '-');
        if (Regex.IsMatch(n, @"gpt-oss-120b", RegexOptions.IgnoreCase)) return (117, 5.1);
        if (Regex.IsMatch(n, @"gpt-oss-20b", RegexOptions.IgnoreCase)) return (21, 3.6);

        // MoE names like "30B-A3B" give total 30 and active 3; the lookbehind stops a count from
        // starting inside a longer number or decimal.
        var moe = Regex.Match(n, @"(?<![\d.])(\d+(?:\.\d+)?)B-A(\d+(?:\.\d+)?)B", RegexOptions.IgnoreCase);
        if (moe.Success) return (D(moe.Groups[1].Value), D(moe.Groups[2].Value));

        // The lookbehind skips an E that ends a word, so only a standalone "E4B" counts, giving 4
        // for both.
        var eff = Regex.Match(n, @"(?<![A-Za-z\d.])E(\d+(?:\.\d+)?)B", RegexOptions.IgnoreCase);
        if (eff.Success) { var p = D(eff.Groups[1].Value); return (p, p); }

        // Every standalone count is collected and the largest wins; values outside 0.1 to 2000 are
        // dropped as noise, and the trailing lookahead rejects a B that begins a word.
        var all = Regex.Matches(n, @"(?<![\d.A-Za-z])(\d+(?:\.\d+)?)[Bb](?![a-zA-Z])")
            .Select(m => D(m.Groups[1].Value)).Where(v => v > 0.1 && v < 2000).ToList();
        if (all.Count > 0) { var max = all.Max(); return (max, max); }

        // A 6 GB file with no count gives 6 / 0.6 = 10 billion.
        var est = Math.Max(0.5, bytes / 1_073_741_824.0 / 0.6);
        return (est, est);
    }

    /// <summary>Bits per parameter implied by the file name's quant tag.</summary>
    public static double Bits(string fileName)
    {
        var u = fileName.ToUpperInvariant();
        // BF16 also contains F16, so one check covers both; tags are tested high bits first, so a
        // name carrying two tags takes the wider width.
        if (u.Contains("BF16") || u.Contains("F16")) return 16;
        if (u.Contains("Q8")) return 8.5;
        if (u.Contains("Q6")) return 6.6;
        if (u.Contains("Q5")) return 5.5;
        if (u.Contains("Q4") || u.Contains("MXFP4") || u.Contains("IQ4")) return 4.6;
        if (u.Contains("Q3") || u.Contains("IQ3")) return 3.5;
        if (u.Contains("Q2") || u.Contains("IQ2")) return 2.6;
        if (u.Contains("IQ1") || u.Contains("Q1")) return 1.8;
        // No recognised quant tag is treated as a 4-bit quant.
        return 4.6;
    }

    /// <summary>Stars from total and active parameters, generation, specialization, and bit width.</summary>
    public static double Stars(string name, long bytes)
    {
        var (total, active) = Parameters(name, bytes);
        // The geometric mean lets active parameters weigh in: 30B-A3B gives sqrt(90), about 9.5,
        // between its active and total counts.
        var geo = Math.Sqrt(active * total);
        // The floor of 0.5 keeps Log2 finite for tiny models.
        var stars = 1.0 + 1.15 * Math.Log2(Math.Max(0.5, geo));
        // An 8B dense model gives 1 + 1.15 * 3 = 4.45, then 0.75 + 4.45 * 0.62, about 3.5.
        stars = 0.75 + stars * 0.62;

        var bits = Bits(name);
        if (bits < 3) stars -= 0.8;
        else if (bits < 4) stars -= 0.35;
        else if (bits >= 6) stars += 0.15;

        var n = name.ToLowerInvariant();
        if (Regex.IsMatch(n, @"llama-?3\.[0-2]|qwen2\.5|gemma-?[23]-|phi-?3|mistral-7b")) stars -= 0.4;
        if (Regex.IsMatch(n, @"coder|code|embed|vl-|vision|image|tts|audio")) stars -= 0.6;

        // Rounds to the nearest half star, then clamps into 1 to 5.
        return Math.Clamp(Math.Round(stars * 2) / 2, 1, 5);
    }

    /// <summary>How well a model with the given file size fits on this computer.</summary>
    public static (ModelFit Fit, string Note) FitFor(long bytes, HardwareInfo hw)
    {
        double gb = bytes / 1_073_741_824.0;
        double vram = hw.BestGpu?.VramGb ?? 0;
        bool appleUnified = hw.BestGpu?.Vendor == "apple";
        // 1.5 GB of headroom is kept beyond the file size on the card.
        if (vram > 0 && gb + 1.5 <= vram)
            return (ModelFit.Gpu, appleUnified ? "fits this Mac" : "fits your graphics card");
        // On unified memory the GPU figure is the only pool checked, so there is no partial tier.
        if (appleUnified)
            return (ModelFit.TooBig, "too big for this Mac");
        // Half of system RAM may be added to VRAM; with no GPU, VRAM is 0 and this is RAM alone.
        if (gb + 1.5 <= vram + hw.RamGb * 0.5)
            return (ModelFit.Partly, vram > 0 ? "partly in system memory: slower" : "runs on the processor: slow");
        return (ModelFit.TooBig, "too big for this PC");
    }

    internal static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
}
