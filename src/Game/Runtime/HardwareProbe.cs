/*
 * Builds a HardwareInfo of GPUs (name, vendor, memory bytes) plus total system RAM, picking a
 * source per platform. A numeric CHIRP_FAKE_VRAM_GB overrides detection entirely: a positive value
 * yields one pretend NVIDIA GPU and zero or less yields none. Windows reads adapters from the
 * registry, Linux asks nvidia-smi and sysfs, and Apple Silicon macOS reports part of unified RAM
 * as GPU memory. Probe failures are caught, so a broken source just adds no GPUs, and other
 * platforms get an empty list.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Brinobex.Game.Runtime;

/// <summary>Probes GPU(s) and RAM so Tutorial can judge whether a model will fit. Best-effort and zero-dependency.</summary>
public static class HardwareProbe
{
    /// <summary>
    /// Registry key whose all-digit subkeys Detect reads as adapters.
    /// </summary>
    const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static HardwareInfo Detect()
    {
        var gpus = new List<GpuInfo>();
        // Parsed with the invariant culture, so "1.5" works and becomes 1.5 × 2^30 = 1610612736
        // bytes.
        if (double.TryParse(Environment.GetEnvironmentVariable("CHIRP_FAKE_VRAM_GB"),
                System.Globalization.CultureInfo.InvariantCulture, out var fakeGb))
        {
            if (fakeGb > 0) gpus.Add(new GpuInfo("Pretend GPU", "nvidia", (long)(fakeGb * 1024 * 1024 * 1024)));
            return new HardwareInfo(gpus, Ram());
        }

        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DisplayClass);
                foreach (var sub in cls?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    // Only all-digit subkey names are treated as adapters; any others are skipped.
                    if (!sub.All(char.IsDigit)) continue;
                    using var k = cls!.OpenSubKey(sub);
                    if (k?.GetValue("DriverDesc") is not string name) continue;
                    var dev = (k.GetValue("MatchingDeviceId") as string ?? "").ToLowerInvariant();
                    var vendor = dev.Contains("ven_10de") ? "nvidia" : dev.Contains("ven_1002") ? "amd" : dev.Contains("ven_8086") ? "intel" : "other";
                    // Prefers the 64-bit size value and falls back to the older value when the
                    // first is missing or not positive.
                    var bytes = ReadSize(k.GetValue("HardwareInformation.qwMemorySize"));
                    if (bytes <= 0) bytes = ReadSize(k.GetValue("HardwareInformation.MemorySize"));
                    // An adapter listed under several subkeys with the same name and size is kept
                    // once.
                    if (gpus.Any(g => g.Name == name && g.VramBytes == bytes)) continue;
                    // Math.Max keeps a negative size at zero.
                    gpus.Add(new GpuInfo(name, vendor, Math.Max(0, bytes)));
                }
            }
            catch { /* registry access can be locked down */ }
        }
        else if (OperatingSystem.IsLinux())
        {
            gpus.AddRange(LinuxGpus());
        }
        else if (OperatingSystem.IsMacOS() && RuntimeInformation.OSArchitecture == Architecture.Arm64)
        {
            gpus.Add(AppleGpu(Ram()));
        }
        return new HardwareInfo(gpus, Ram());
    }

    /// <summary>Apple Silicon has one unified memory pool, not a discrete VRAM count. The part left
    /// after a system reserve is reported as the "GPU" memory; if the chip name can't be read it is
    /// reported as "Apple Silicon".</summary>
    internal static GpuInfo AppleGpu(long ramBytes)
    {
        // Keep back at least 4 GB, or a quarter of RAM when that is more, for the system.
        var systemReserve = Math.Max(4L << 30, ramBytes / 4);
        // For example, 16 GB of RAM reserves max(4, 4) = 4 GB and reports 12 GB, while 32 GB
        // reserves 8 GB and reports 24 GB.
        return new GpuInfo(MacChipName() ?? "Apple Silicon", "apple", Math.Max(0, ramBytes - systemReserve));
    }

    static string? MacChipName()
    {
        try
        {
            var psi = new ProcessStartInfo("sysctl", "-n machdep.cpu.brand_string")
            { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi)!;
            var name = p.StandardOutput.ReadToEnd().Trim();
            // Output is read to the end before the wait, and the wait's result is ignored.
            p.WaitForExit(2000);
            return name.Length > 0 ? name : null;
        }
        catch { return null; }
    }

    static List<GpuInfo> LinuxGpus()
    {
        var list = new List<GpuInfo>();
        // NVIDIA via nvidia-smi (values in MiB).
        try
        {
            var psi = new ProcessStartInfo("nvidia-smi", "--query-gpu=name,memory.total --format=csv,noheader,nounits")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var p = Process.Start(psi)!;
            // Reading stdout asynchronously before waiting stops a full pipe from stalling the
            // tool; after 5 seconds it is killed and no GPUs are returned.
            var readOut = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(5000)) { try { p.Kill(); } catch { } return list; }
            var stdout = readOut.Result;
            if (p.ExitCode == 0)
                foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Splitting at the last comma keeps commas inside a name; "Some GPU, 24576"
                    // gives 24576 MiB = 25769803776 bytes.
                    var comma = line.LastIndexOf(',');
                    if (comma > 0 && long.TryParse(line[(comma + 1)..].Trim(), out var mib))
                        list.Add(new GpuInfo(line[..comma].Trim(), "nvidia", mib * 1024 * 1024));
                }
        }
        catch { /* nvidia-smi absent */ }
        // AMD via sysfs, vendor 0x1002. Discrete cards report mem_info_vram_total.
        try
        {
            foreach (var dir in Directory.EnumerateDirectories("/sys/class/drm", "card*"))
            {
                var card = Path.GetFileName(dir);
                // Keeps only "card" followed by digits; connector entries contain other
                // characters, and a bare "card" is skipped too.
                if (!card.Substring(4).All(char.IsDigit) || card.Length == 4) continue; // skip "card0-HDMI-A-1"
                var dev = Path.Combine(dir, "device");
                if (ReadText(Path.Combine(dev, "vendor")) != "0x1002") continue;
                if (long.TryParse(ReadText(Path.Combine(dev, "mem_info_vram_total")), out var vram))
                    list.Add(new GpuInfo($"AMD Radeon graphics ({card})", "amd", vram));
            }
        }
        catch { }
        return list;
    }

    static string? ReadText(string path)
    {
        // Returns the trimmed contents, or null when the file is missing or unreadable, so callers
        // compare or parse without their own checks.
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch { return null; }
    }

    static long Ram()
    {
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsLinux())
        {
            try
            {
                // MemTotal is in kB: "MemTotal: 16318412 kB" yields 16318412 × 1024 bytes; a
                // malformed line throws and is caught.
                var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:"));
                if (line != null && long.TryParse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], out var kb))
                    return kb * 1024;
            }
            catch { /* absent on some Android builds */ }
        }
        // Used on other platforms, or when /proc/meminfo could not be read.
        return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    }

    /// <summary>
    /// An int is reinterpreted as unsigned so sizes above 2 GB stay positive (-1 gives 4294967295);
    /// byte arrays use their first 8 or 4 bytes, and anything else gives 0.
    /// </summary>
    static long ReadSize(object? v) => v switch
    {
        long l => l,
        int i => (uint)i,
        byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0),
        byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
        _ => 0
    };
}
