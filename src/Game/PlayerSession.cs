namespace Brinobex.Game;

// A player's logged-in state, carried in a cookie as an opaque token.
public class PlayerSession
{
    public const string CookieName = "chirp_player";
    public const string RideCookie = "chirp_ride";
    public const string HomeCookie = "chirp_home";

    public string Token { get; set; }
    public bool IsLocal { get; set; }
    public bool IsHost { get; set; }

    // The player's own site, as a bare origin.
    public string Home { get; set; }

    // The public address of the next place to visit, relayed along when a portal's handoff sends
    // you here. Unverified, like the rest: worlds are honour-system peers.
    public string Ride { get; set; }

    // Validates a home URL handed in via a link and returns the normalized origin to
    // store, or null to discard it. Deliberately strict: http or https only, no
    // userinfo, and hosts limited to loopback or .localhost, so a cookie can't carry
    // an arbitrary off-net link. Only the origin is kept.
    public static string CleanHome(string url)
    {
        // Relative, malformed or null input fails TryCreate and yields null, like a disallowed
        // scheme.
        if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var u) ||
            (u.Scheme != "http" && u.Scheme != "https")) return null;
        // Any user or password part rejects the whole URL rather than being stripped.
        if (u.UserInfo.Length > 0) return null;
        // IsLoopback covers "localhost" and loopback IPs; the suffix check admits subdomains such
        // as "game.localhost", while a bare "localhost.com" fails both.
        if (!u.IsLoopback && !u.Host.EndsWith(".localhost", System.StringComparison.OrdinalIgnoreCase)) return null;
        return u.GetLeftPart(System.UriPartial.Authority);
    }

    // We left this world: a link back to our home, telling it which world we left.
    public static string LeaveLink(string home, string hostUrl)
        => home.TrimEnd('/') + "/?left=" + System.Uri.EscapeDataString(hostUrl.TrimEnd('/'));

    // A world lent us a character to play as: a link to our home's settings page carrying
    // the lending world, the worker token, the handle and the world name.
    public static string LendLink(string home, string hostUrl, Player p, string world)
        => home + "/settings?lend=" + System.Uri.EscapeDataString(hostUrl.TrimEnd('/'))
                + "&worker=" + System.Uri.EscapeDataString(p.WorkerToken)
                + "&handle=" + System.Uri.EscapeDataString(p.Handle)
                + "&world=" + System.Uri.EscapeDataString(world)
                + "#lend";
}
