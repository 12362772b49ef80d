namespace Brinobex.Game;

/// <summary>
/// What kind of device this app runs on, in the words the pages use for it, and what the device can do.
/// </summary>
public static class AppPlatform
{
    /// <summary>A phone or tablet: the AI is sized by system memory and runs on the processor.</summary>
    public static bool IsPhone => OperatingSystem.IsAndroid() || (OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst());

    public static bool IsMac => OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst();

    /// <summary>This machine, as a sentence names it: "This PC", "this phone".</summary>
    public static string Device => IsPhone ? "phone" : IsMac ? "Mac" : "PC";

    /// <summary>The memory a model has to fit in: a Mac's and a phone's is shared with everything else.</summary>
    public static string AiMemory => IsPhone || IsMac ? "memory" : "VRAM";

    /// <summary>
    /// Whether friends can join a world on this device. iOS stops an app's server once it leaves the
    /// screen, so an iPhone or iPad only ever joins.
    /// </summary>
    public static bool CanHost => !(OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst());

    /// <summary>The web root folder, set by Program at start; null until then.</summary>
    public static string? WebRoot { get; set; }

    /// <summary>
    /// Whether pages shown by this renderer can load pack files (music, looks) from this app's own
    /// address. A WebView has its own origin, where those paths aren't served.
    /// </summary>
    public static bool ServesPackFiles(string rendererName) => rendererName != "WebView";
}
