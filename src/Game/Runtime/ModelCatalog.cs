/*
 * Holds the pinned downloads for the local text and picture engines, the model files, and the
 * hardware tiers built from them. LlamaEngine and SdEngine pick an engine build from the OS and a
 * GPU flag. The tier lists bundle a model, its vision projector and its settings. Tiers selects
 * the list for the running platform, and Find, Recommend and Fits all read from it. Static fields
 * start up in the order they are written, so each tier list sits below every Download and the
 * argument array it uses.
 */
namespace Brinobex.Game.Runtime;

/// <summary>
/// The built-in AI catalog: pinned llama.cpp + Gemma 4 builds for each hardware tier.
/// </summary>
public static class ModelCatalog
{
    private const string Hf = "https://huggingface.co";

    /// <summary>
    /// Goes into both the release path and the saved file name of every llama.cpp engine, including
    /// the macOS one. Changing it means changing every paired value in those Download calls too.
    /// </summary>
    public const string LlamaBuild = "b12484";
    /// <summary>
    /// Used by the Windows and macOS picture engines. Its last seven characters, "532d2c1", become
    /// the file name suffix.
    /// </summary>
    public const string SdBuild = "master-1106-532d2c1";
    /// <summary>
    /// Only the Linux picture engines use this build. Its suffix "3be2378" keeps their file names
    /// apart from the other builds.
    /// </summary>
    public const string SdLinuxBuild = "master-1043-3be2378";

    /// <summary>The llama.cpp engine for this platform: Metal on macOS,
    /// Vulkan with a GPU, CPU otherwise.</summary>
    public static Download LlamaEngine(bool gpu, bool? mac = null)
    {
        // An explicit mac argument overrides OS detection. True returns the Metal build whatever
        // the OS or gpu value, so gpu is ignored on this path.
        if (mac ?? OperatingSystem.IsMacOS()) return MacLlama;

        // Linux bundles ship as tar.gz (loose binaries keep their exec bits);
        // Windows ships as zip. Same engine either way.
        if (mac == null && OperatingSystem.IsLinux())
        {
            // The Linux branch needs mac to be null, not just false. So LlamaEngine(true, false)
            // on Linux skips this branch and returns the Windows Vulkan zip.
            return gpu
                ? new Download("llama.cpp engine (Vulkan)",
                    $"https://github.com/ggml-org/llama.cpp/releases/download/{LlamaBuild}/llama-{LlamaBuild}-bin-ubuntu-vulkan-x64.tar.gz",
                    $"llama-{LlamaBuild}-linux-vulkan.tar.gz", 36630947, "4e72f3bf340dae86d568dd4ca327dc1768fda31a02abfbd43f73f4d4706b4351")
                : new Download("llama.cpp engine (CPU)",
                    $"https://github.com/ggml-org/llama.cpp/releases/download/{LlamaBuild}/llama-{LlamaBuild}-bin-ubuntu-x64.tar.gz",
                    $"llama-{LlamaBuild}-linux-cpu.tar.gz", 23694803, "0c191ce8078c823e1d97067eb9f4a9556700ee65928ad60550bf02a69dbbcff1");
        }

        // Covers Windows, any other OS that is neither macOS nor Linux, and any call with mac
        // passed as false.
        return gpu
            ? new Download("llama.cpp engine (Vulkan)",
                $"https://github.com/ggml-org/llama.cpp/releases/download/{LlamaBuild}/llama-{LlamaBuild}-bin-win-vulkan-x64.zip",
                $"llama-{LlamaBuild}-vulkan.zip", 38524593, "7b3e8d08c7a309cc527be2074d73c4b9ecda76f9e021eae5feccb9fbb11f9595")
            : new Download("llama.cpp engine (CPU)",
                $"https://github.com/ggml-org/llama.cpp/releases/download/{LlamaBuild}/llama-{LlamaBuild}-bin-win-cpu-x64.zip",
                $"llama-{LlamaBuild}-cpu.zip", 25443789, "2858e4a791f17203b76708918f0bf3d298aaea40f4a7ee476dbc857c23cf9d77");
    }

    /// <summary>The stable-diffusion.cpp engine for picture tiers: Metal on
    /// macOS, Vulkan with a GPU, CPU otherwise.</summary>
    public static Download SdEngine(bool gpu, bool? mac = null)
    {
        // Same override rule as LlamaEngine: mac true returns the Metal picture build and ignores
        // gpu.
        if (mac ?? OperatingSystem.IsMacOS()) return MacSd;

        // Like the text engine, this branch only runs when mac is null. Unlike llama.cpp, the
        // Linux picture builds ship as zip here, not tar.gz.
        if (mac == null && OperatingSystem.IsLinux())
        {
            // The file name takes SdLinuxBuild[^7..]. For "master-1043-3be2378" that gives
            // "sd-3be2378-linux-vulkan.zip" or "sd-3be2378-linux-cpu.zip".
            return gpu
                ? new Download("stable-diffusion.cpp engine (Vulkan)",
                    $"https://github.com/leejet/stable-diffusion.cpp/releases/download/{SdLinuxBuild}/sd-master-3be2378-bin-Linux-Ubuntu-24.04-x86_64-vulkan.zip",
                    $"sd-{SdLinuxBuild[^7..]}-linux-vulkan.zip", 37675781, "7608901016fb4a348bc5b75c46fc971085dadadf44e6f30daa97301844b1ce2e")
                : new Download("stable-diffusion.cpp engine (CPU)",
                    $"https://github.com/leejet/stable-diffusion.cpp/releases/download/{SdLinuxBuild}/sd-master-3be2378-bin-Linux-Ubuntu-24.04-x86_64.zip",
                    $"sd-{SdLinuxBuild[^7..]}-linux-cpu.zip", 27322680, "01e1c773c1bc2a6276952f6dbd13294e58b7255c659b4a770086934c4e8fad3a");
        }

        // These Windows builds come from SdBuild, so the names read "sd-532d2c1-vulkan.zip" and
        // "sd-532d2c1-cpu.zip".
        return gpu
            ? new Download("stable-diffusion.cpp engine (Vulkan)",
                $"https://github.com/leejet/stable-diffusion.cpp/releases/download/{SdBuild}/sd-master-532d2c1-bin-win-vulkan-x64.zip",
                $"sd-{SdBuild[^7..]}-vulkan.zip", 30312081, "3e66222c87ca27074e1fd8ce79706eef17a8aaf39949906aa1bee7e060f22ecc")
            : new Download("stable-diffusion.cpp engine (CPU)",
                $"https://github.com/leejet/stable-diffusion.cpp/releases/download/{SdBuild}/sd-master-532d2c1-bin-win-cpu-x64.zip",
                $"sd-{SdBuild[^7..]}-cpu.zip", 18358541, "abef332cfca7861cc567910e79bedb70bfb2920bb4eedac97fcbb6db477f1596");
    }

    /// <summary>
    /// Returned for every macOS call no matter the gpu flag. It is initialised before the tier
    /// lists but is only read when LlamaEngine runs.
    /// </summary>
    private static readonly Download MacLlama = new("llama.cpp engine (Metal)",
        $"https://github.com/ggml-org/llama.cpp/releases/download/{LlamaBuild}/llama-{LlamaBuild}-bin-macos-arm64.tar.gz",
        $"llama-{LlamaBuild}-macos.tar.gz", 17212689, "90678411dc8ce85dfe47ecd0d0a42a21c7122b00d181d670faf86703cbf987ea");

    /// <summary>
    /// Comes from SdBuild, the same build as Windows, not the Linux one.
    /// </summary>
    private static readonly Download MacSd = new("stable-diffusion.cpp engine (Metal)",
        $"https://github.com/leejet/stable-diffusion.cpp/releases/download/{SdBuild}/sd-master-532d2c1-bin-Darwin-macOS-26.7.2-arm64.zip",
        $"sd-{SdBuild[^7..]}-macos.zip", 38331254, "8146d6ffc75f8ff8f64b62a80fffee8fb714ab65e368e202084135fa07cc6f36");

    /// <summary>
    /// Each model path names a fixed revision in place of a branch, so the file fetched always
    /// matches the paired checks.
    /// </summary>
    private static readonly Download Gemma26 = new("Gemma 4 26B-A4B",
        $"{Hf}/unsloth/gemma-4-26B-A4B-it-GGUF/resolve/c099eb48e663fd284577b04978a94ffccb261841/gemma-4-26B-A4B-it-UD-Q4_K_M.gguf",
        "gemma-4-26B-A4B-it-UD-Q4_K_M.gguf", 16947541728, "f2c28b3dc4776931ac6f879e11f203dec637ea0f14267a86ec8f6165f63f293f");

    private static readonly Download Gemma12 = new("Gemma 4 12B",
        $"{Hf}/unsloth/gemma-4-12b-it-GGUF/resolve/fc034cfff751157913579611efad8462ac1be606/gemma-4-12b-it-Q4_K_M.gguf",
        "gemma-4-12b-it-Q4_K_M.gguf", 7121861440, "0a270ec9fe6b34f4a0d33992b6135117b484ebc4766ab76b51d4ae8c457e4c42");

    private static readonly Download GemmaE4 = new("Gemma 4 E4B",
        $"{Hf}/unsloth/gemma-4-E4B-it-GGUF/resolve/bfc15c382204943c3a8fff0c750b94ae2364d7a3/gemma-4-E4B-it-Q4_K_M.gguf",
        "gemma-4-E4B-it-Q4_K_M.gguf", 4977171584, "85a896a047553e842f25297ee5b031d64ff30147d9c4af17b1e4b394cd1fab87");

    private static readonly Download GemmaE2 = new("Gemma 4 E2B",
        $"{Hf}/unsloth/gemma-4-E2B-it-GGUF/resolve/0314792d7f1f7e229411f620751375812bb9faf2/gemma-4-E2B-it-Q4_K_M.gguf",
        "gemma-4-E2B-it-Q4_K_M.gguf", 3106738272, "740185b21d22ceb83a11c3aa62ad5842ef32c70f6096d756bbee85a1e4ec34b8");

    // Vision projectors: let the model look at pictures.
    private static readonly Download Vision26 = new("Gemma 4 26B vision",
        $"{Hf}/unsloth/gemma-4-26B-A4B-it-GGUF/resolve/c099eb48e663fd284577b04978a94ffccb261841/mmproj-BF16.gguf",
        "mmproj-gemma-4-26B-A4B-it-BF16.gguf", 1194828256, "41926ed5f1403cf5add23b0684992805ea6f97253096132e769e65646b8cef9d");
    private static readonly Download Vision12 = new("Gemma 4 12B vision",
        $"{Hf}/unsloth/gemma-4-12b-it-GGUF/resolve/fc034cfff751157913579611efad8462ac1be606/mmproj-BF16.gguf",
        "mmproj-gemma-4-12B-it-BF16.gguf", 175115840, "2e269f906eb15169ee9ce880ea649bd6d42d4964c21f8ede10d0d0efc738bcbb");
    private static readonly Download VisionE4 = new("Gemma 4 E4B vision",
        $"{Hf}/unsloth/gemma-4-E4B-it-GGUF/resolve/bfc15c382204943c3a8fff0c750b94ae2364d7a3/mmproj-BF16.gguf",
        "mmproj-gemma-4-E4B-it-BF16.gguf", 991552320, "ee01cba03fd9c71ea2ea722225d24a84f72e7197714367e550ef705ef8851bc6");
    private static readonly Download VisionE2 = new("Gemma 4 E2B vision",
        $"{Hf}/unsloth/gemma-4-E2B-it-GGUF/resolve/0314792d7f1f7e229411f620751375812bb9faf2/mmproj-BF16.gguf",
        "mmproj-gemma-4-E2B-it-BF16.gguf", 986833728, "a402f10fb5780bf91d03a10cd89061139f522bee2e679b1291bbfdcd71d9547d");

    /// <summary>
    /// Public, unlike the other model downloads, so code outside the catalog can fetch the picture
    /// model directly.
    /// </summary>
    public static readonly Download Pictures = new("DreamShaper 8 (pictures)",
        $"{Hf}/Lykon/DreamShaper/resolve/228d79cb20811466f5c5710aa91f05dabd0b8a14/DreamShaper_8_pruned.safetensors",
        "DreamShaper_8_pruned.safetensors", 2132625894, "879db523c30d3b9017143d56705015e15a2cb5628762c11d086fed9538abd7fd");

    /// <summary>
    /// Only the phone-small tier uses this model.
    /// </summary>
    private static readonly Download Qwen17 = new("Qwen3 1.7B",
        $"{Hf}/unsloth/Qwen3-1.7B-GGUF/resolve/d7f544eead698dbd1f15126ef60b45a1e1933222/Qwen3-1.7B-Q4_K_M.gguf",
        "Qwen3-1.7B-Q4_K_M.gguf", 1107409472, "b139949c5bd74937ad8ed8c8cf3d9ffb1e99c866c823204dc42c0d91fa181897");

    /// <summary>
    /// All three phone tiers hold this one array instance, so a change to its contents reaches
    /// every phone tier.
    /// </summary>
    private static readonly string[] PhoneArgs = ["-t", "4", "-ctk", "q8_0", "-ctv", "q8_0"];

    /// <summary>Android tiers, sized by phone memory: Gemma E4B, Gemma E2B,
    /// and a Qwen3 fallback for small phones.</summary>
    public static readonly IReadOnlyList<Tier> PhoneTiers = new List<Tier>
    {
        new("phone-large", "Large (phone)",
            "Gemma 4 E4B: good characters. For phones with 12 GB of memory or more. Not yet tested on a real phone.",
            0, GemmaE4, 16384, 1, FlashAttention: false, EngineArgs: PhoneArgs,
            MinRamGb: 10.5, VisionGpuGb: 8),
        new("phone-medium", "Medium (phone)",
            "Gemma 4 E2B: simpler writing, still playable. For phones with 8 GB of memory. Not yet tested on a real phone.",
            0, GemmaE2, 16384, 1, FlashAttention: false, EngineArgs: PhoneArgs,
            MinRamGb: 7, VisionGpuGb: 3),
        new("phone-small", "Small (phone)",
            "Qwen3 1.7B: short, plain writing and long waits, but it runs on 4 GB phones.",
            0, Qwen17, 6144, 1, NoThinking: true, EngineArgs: PhoneArgs,
            MinRamGb: 0.1, VisionGpuGb: 56),
    };

    /// <summary>
    /// Recommend returns the first entry whose MinVramGb fits. Keep the list ordered from most to
    /// least demanding, or a weaker tier will shadow a stronger one.
    /// </summary>
    public static readonly IReadOnlyList<Tier> PcTiers = new List<Tier>
    {
        new("ultra", "Ultra",
            "Gemma 4 26B (mixture of experts): the sharpest writing. Needs a 24 GB-class GPU.",
            22, Gemma26, 32768, 2, FlashAttention: true, Vision: Vision26, VisionGpuGb: 20, Pictures: true),
        new("high", "High",
            "Gemma 4 12B: rich, consistent characters. Needs a 12 GB-class GPU.",
            11, Gemma12, 32768, 2, true, null, true, Vision: Vision12, VisionGpuGb: 16, Pictures: true),
        new("medium", "Medium",
            "Gemma 4 E4B: good characters, faster. Fits 8 GB GPUs.",
            7, GemmaE4, 16384, 2, true, "q8_0", true, Vision: VisionE4, VisionGpuGb: 16, Pictures: true),
        new("low", "Low",
            "Gemma 4 E2B: simpler writing, still playable. Fits 4-6 GB GPUs.",
            3.5, GemmaE2, 16384, 1, true, "q8_0", true, Vision: VisionE2, VisionGpuGb: 6),
        new("cpu", "CPU only",
            "Gemma 4 E2B on the processor: slow but works anywhere. Pictures off by default (drawn avatars); Settings can paint them anyway, slowly.",
            0, GemmaE2, 16384, 1, CacheTypeV: "q8_0", Vision: VisionE2, VisionGpuGb: 6),
    };

    /// <summary>The tiers for this platform: phone tiers on Android, PC tiers elsewhere.</summary>
    public static IReadOnlyList<Tier> Tiers => OperatingSystem.IsAndroid() ? PhoneTiers : PcTiers;

    /// <summary>
    /// The match ignores case, so "ULTRA" finds "ultra". It only searches the current platform's
    /// list, so a PC id on Android returns null.
    /// </summary>
    public static Tier? Find(string id) => Tiers.FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Picks a tier by scanning Tiers in order and taking the first whose floor fits. Android
    /// compares RAM and every other platform compares GPU memory.
    /// </summary>
    public static Tier Recommend(HardwareInfo hw)
    {
        // Android: fit follows memory, not VRAM.
        if (OperatingSystem.IsAndroid())
            return Tiers.FirstOrDefault(t => t.MinRamGb <= hw.RamGb) ?? Tiers[^1];

        // No GPU counts as 0 GB, so only a tier with a MinVramGb of 0 or less can match.
        var gb = hw.BestGpu?.VramGb ?? 0;
        // First throws InvalidOperationException when no tier fits. It has no fallback like the
        // Android path. With 8 GB, the first tier whose floor is 8 or lower is chosen.
        return Tiers.First(t => t.MinVramGb <= gb);
    }

    /// <summary>Whether a tier's memory floor fits this machine.</summary>
    public static bool Fits(Tier t, HardwareInfo hw, bool phone) =>
        phone ? t.MinRamGb <= hw.RamGb : t.MinVramGb <= (hw.BestGpu?.VramGb ?? 0);
}
