namespace Brinobex.Game.Runtime;

/// <summary>
/// What the computer has, for fitting a model into it and choosing how to run.
/// </summary>
public record GpuInfo(string Name, string Vendor, long VramBytes)
{
    /// <summary>
    /// Binary gigabytes, so 8589934592 bytes gives 8.0.
    /// </summary>
    public double VramGb => VramBytes / 1024.0 / 1024 / 1024;
}

public record HardwareInfo(IReadOnlyList<GpuInfo> Gpus, long RamBytes)
{
    /// <summary>
    /// The GPU we'd actually use, if there is one: the one with the most video memory,
    /// provided it has at least 2 GB.
    /// </summary>
    public GpuInfo? BestGpu =>
        Gpus.Where(g => g.VramBytes >= 2L * 1024 * 1024 * 1024).OrderByDescending(g => g.VramBytes).FirstOrDefault();

    public double RamGb => RamBytes / 1024.0 / 1024 / 1024;

    public string Describe()
    {
        var gpu = BestGpu;
        // For an Apple vendor the memory is shared, so VramGb is shown as the part of RAM
        // available to the model rather than as a separate card.
        return gpu?.Vendor == "apple"
            ? $"{gpu.Name}, {RamGb:0} GB memory (about {gpu.VramGb:0.#} GB of it for the AI)"
            : gpu is null
                ? $"No suitable graphics card found, {RamGb:0} GB RAM"
                : $"{gpu.Name} ({gpu.VramGb:0.#} GB video memory), {RamGb:0} GB RAM";
    }
}
