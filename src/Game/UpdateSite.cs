namespace Brinobex.Game;

public static class UpdateSite
{
    /// <summary>
    /// HTTPS, so update downloads can't be read or swapped on the way. CHIRP_UPDATE_SITE points it elsewhere,
    /// e.g. at a folder served on this machine.
    /// </summary>
    public static string Address { get; } =
        (Environment.GetEnvironmentVariable("CHIRP_UPDATE_SITE") is { Length: > 0 } url ? url : "https://203.0.113.10/updates").TrimEnd('/');
}
