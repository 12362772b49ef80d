namespace Brinobex.Game.Runtime;

/// <summary>A file a tier downloads: where it comes from, its size and its SHA-256.</summary>
public record Download(string Label, string Url, string FileName, long Bytes, string Sha256, string? LocalPath = null)
{
    /// <summary>
    /// Binary gigabytes: 4294967296 bytes gives 4.0.
    /// </summary>
    public double Gb => Bytes / (double)(1024L * 1024 * 1024);
}

/// <summary>
/// MinVramGb and MinRamGb are compared with HardwareProbe figures; KvKbPerToken times Context
/// estimates cache size, e.g. 128 KB × 8192 tokens is 1 GB.
/// </summary>
public record Tier(
    string Id,
    string Name,
    string Blurb,
    double MinVramGb,
    Download Llm,
    int Context,
    int Parallel,
    bool FlashAttention = false,  // the engine is told to use flash attention; otherwise it decides
    string? PictureWeights = null,
    bool OffloadPictures = false, // image model on the CPU when VRAM is tight
    bool Pictures = false,        // also serves the image-generation model
    double MinRamGb = 0,          // extra system memory needed beyond the GPU, for CPU offload/mapping; a phone's whole need
    string[]? EngineArgs = null,  // extra engine flags for this tier
    bool Lite = false,            // the lightweight tier
    Download? Vision = null,      // multimodal projector: lets the model see images
    double VisionGpuGb = 0,       // GPU memory from which the projector runs on the GPU too; below it, on the CPU
    string? CacheTypeV = null,    // KV cache value type (e.g. "q8_0"): a smaller cache for the same context
    bool NoThinking = false,      // the model's thinking is switched off
    int KvKbPerToken = 0,         // KV cache footprint per context token (KB); 0 = unknown
    bool PostPictures = false);   // agents post images
