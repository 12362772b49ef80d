using Microsoft.AspNetCore.Http;

namespace Brinobex.Game;

/// <summary>The LAN host's seat, recognised by a cookie rather than by origin. An origin
/// identifies a browser, not a person: one device can open Brinobex several ways, each with
/// its own origin. This cookie is handed to the local device that starts the game and is sent
/// by every copy of the app and every browser alike, which makes "who is the host" a question
/// about a device rather than a webview.</summary>
public static class HostCookie
{
    /// <summary>
    /// Key in HttpContext.Items under which one request's admission answer is cached.
    /// </summary>
    private const string ItemKey = "brinobex.host";

    /// <summary>Consulted per request rather than at startup.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>Keyed by port as well as name: two Brinobexs on one machine would otherwise
    /// hand each other's copy of the host's key.</summary>
    public static string Name(HttpContext ctx) => "chirp_host_" + (ctx.Request.Host.Port ?? (ctx.Request.IsHttps ? 443 : 80));

    /// <summary>Admission for this request: a local connection presenting the host's cookie is the
    /// host, and while no game is running a local device may take the seat. A dedicated server
    /// never hands the seat out this way. The answer is remembered for the rest of the request.</summary>
    public static bool Admit(HttpContext ctx, GameService game)
    {
        // A decision already made earlier in this request wins, including one written by Give.
        if (ctx.Items.TryGetValue(ItemKey, out var marked))
            return marked is true;
        var host = false;
        // Only loopback connections that are not relayed can ever be the host; remote and relayed
        // guests always get false.
        if (Enabled && Lan.IsLocal(ctx.Connection))
        {
            // The cookie holding the current host key admits the host even while a game is
            // running.
            if (game.IsHostKey(ctx.Request.Cookies[Name(ctx)])) host = true;
            else if (game.State == null && !game.Dedicated) { Give(ctx, game); host = true; }
        }
        // A false answer is cached too, so later checks in the same request give the same result.
        ctx.Items[ItemKey] = host;
        return host;
    }

    public static void Give(HttpContext ctx, GameService game)
    {
        // Once headers are sent the cookie can't be set; the request is still marked as the host,
        // but later requests need the cookie from an earlier response.
        if (!ctx.Response.HasStarted)
            ctx.Response.Cookies.Append(Name(ctx), game.HostKey, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Lax,
                IsEssential = true,
                MaxAge = TimeSpan.FromDays(365),
            });
        ctx.Items[ItemKey] = true;
    }
}
