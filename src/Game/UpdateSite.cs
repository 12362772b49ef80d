namespace Brinobex.Game;

public static class UpdateSite
{
    /// <summary>
    /// Plain HTTP, so update downloads travel unencrypted.
    /// </summary>
    public const string Address = "http://203.0.113.10/updates";
}
