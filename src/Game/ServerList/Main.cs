/*
 * Runs a web app that serves a game server list: a front page, a JSON listing, an announce
 * endpoint and WebSocket tunnels through which the list relays traffic for hosts. Run strips its
 * own flags from the command line, passes the rest to the ASP.NET builder, builds ListOptions from
 * those flags and registers one shared ServerList. It then maps the endpoints, writes a ready
 * marker on start and disposes the list on stopping. A host announces first, then holds a tunnel
 * socket open; further sockets on /api/tunnel/{conn} are accepted only for an id and secret the
 * list owns and a connection it reports pending.
 */
using System.Net.WebSockets;
using System.Text.Json;

using Microsoft.AspNetCore.Http;

namespace Brinobex.Game.ServerList;

public static class ServerListApp
{
    /// <summary>
    /// Either the flag anywhere in args or the environment variable equal to exactly "1" selects
    /// this mode.
    /// </summary>
    public static bool Wanted(string[] args) =>
        Array.IndexOf(args, "--server-list") >= 0 ||
        Environment.GetEnvironmentVariable("CHIRP_SERVER_LIST") == "1";

    public static void Run(string[] args)
    {
        bool relayAll = Array.IndexOf(args, "--relay-all") >= 0;
        // The two bare flags are removed first, so they never reach the builder and IsOwnArg sees
        // the shortened array.
        args = args.Where(a => a != "--server-list" && a != "--relay-all").ToArray();
        // IsOwnArg drops each valued flag and the word after it, so "--data /srv/x" is kept out of
        // the builder's configuration.
        var builder = WebApplication.CreateSlimBuilder(args
                        .Where((a, i) => !IsOwnArg(args, i))
                        .ToArray());

        // The fallback to port 5291 on every interface applies only when no urls setting came from
        // configuration.
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls($"http://*:{5291}");

        (int first, int last) = ParsePorts(Arg(args, "--relay-ports") ?? "40100-40199");
        // Priority is the flag, then the environment variable, then a folder beside the
        // application's binaries.
        string data = Arg(args, "--data")
                   ?? Environment.GetEnvironmentVariable("CHIRP_DATA_DIR")
                   ?? Path.Combine(AppContext.BaseDirectory, "server-list-data");

        var options = new ListOptions
        {
            DataFolder = data,
            FirstPort = first, LastPort = last,
            PublicHost = Arg(args, "--public-host"),
            RelayAll = relayAll,
        };
        // Registered as a singleton, so every endpoint and the shutdown hook share one list built
        // from these options.
        builder.Services.AddSingleton(sp => new ServerList(options, sp.GetRequiredService<ILogger<ServerList>>()));

        var app = builder.Build();
        // Resolving the list here creates it before the app starts listening.
        var list = app.Services.GetRequiredService<ServerList>();
        app.MapServerList(list);
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            app.Logger.LogInformation(
                "Brinobex server list on {Urls}; relay ports {First}-{Last}; data in {Data}",
                string.Join(", ", app.Urls), first, last, data);
            // Any failure to write the marker is swallowed, so startup still counts as successful.
            try { File.WriteAllText(Path.Combine(data, "list.ready"),
                                    DateTime.UtcNow.ToString("o")); }
            catch { }
        });
        app.Lifetime.ApplicationStopping.Register(list.Dispose);

        app.Run();
    }

    static string? Arg(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // Returns the word after the first occurrence of the flag, or null when the flag is absent
        // or is the last word.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    static bool IsOwnArg(string[] args, int i) =>
        args[i] is "--relay-ports" or "--public-host" or "--data"
        || (i > 0 && args[i - 1] is "--relay-ports" or "--public-host" or "--data");

    /// <summary>
    /// "40100-40199" gives (40100, 40199) and "40100" gives (40100, 40100). "40199-40100", "0-10"
    /// and "-5" all throw; "-5" splits into an empty part that fails to parse.
    /// </summary>
    public static (int First, int Last) ParsePorts(string s)
    {
        string[] parts = s.Split('-', StringSplitOptions.TrimEntries);
        if (parts.Length == 2 &&
            int.TryParse(parts[0], out int first) && int.TryParse(parts[1], out int last) &&
            first > 0 && first < 65536 && last >= first && last < 65536)
            return (first, last);
        if (parts.Length == 1 &&
            int.TryParse(parts[0], out int one) && one > 0 && one < 65536)
            return (one, one);
        throw new ArgumentException(
            $"--relay-ports wants a range such as 40100-40199, not \"{s}\".");
    }

    /// <summary>The site, its two free endpoints, and the two half-connections that become relays.</summary>
    public static void MapServerList(this WebApplication app, ServerList list)
    {
        // Keep-alive pings every 20 seconds keep idle tunnel sockets from looking dead.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

        // The front page.
        app.MapGet("/", () => Results.Content(list.Page(), "text/html; charset=utf-8"));

        // Plain HTTP so even the older builds' checker will read it.
        app.MapGet("/api/servers", () => Results.Json(new ServerListReply { Servers = list.Servers() },
                                                      ServerListWire.Json));

        // A host says it is there, or that it is closing.
        app.MapPost("/api/announce", async (HttpContext ctx) =>
        {
            Announce? a;
            try
            {
                // ContentLength is null for bodies that do not declare a length, and null > 16384
                // is false, so only declared oversize bodies are refused here.
                if (ctx.Request.ContentLength > 16_384)
                    return Results.Json(new AnnounceReply { Error = "Too large." }, ServerListWire.Json, statusCode: StatusCodes.Status413PayloadTooLarge);
                // A JSON null literal yields null, and malformed JSON is caught below; both end in
                // the 400 reply.
                a = await JsonSerializer.DeserializeAsync<Announce>(ctx.Request.Body, ServerListWire.Json, ctx.RequestAborted);
            }
            catch (JsonException) { a = null; }

            if (a is null) return Results.Json(new AnnounceReply { Error = "Not an announcement." }, ServerListWire.Json, statusCode: StatusCodes.Status400BadRequest);

            AnnounceReply reply = await list.AnnounceAsync(a, ctx.Connection.RemoteIpAddress, HostOf(ctx), ctx.RequestAborted);
            // Any reply that is not Ok is sent as 403.
            return Results.Json(reply, ServerListWire.Json, statusCode: reply.Ok ? StatusCodes.Status200OK : StatusCodes.Status403Forbidden);
        });

        // The half a host keeps open, carrying nothing until the first visitor arrives.
        app.Map("/api/tunnel", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();

            // Missing headers become empty strings, which are left for Owns to judge.
            string id = ctx.Request.Headers["X-Chirp-List-Id"].ToString();
            string secret = ctx.Request.Headers["X-Chirp-List-Secret"].ToString();
            // Nobody else gets to occupy the listings another host has the name for.
            if (!list.Owns(id, secret)) return Results.StatusCode(StatusCodes.Status403Forbidden);

            using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // Awaiting keeps the request open for the tunnel's whole life; the socket is disposed
            // only after this returns.
            await list.RunTunnelAsync(id, ws, HostOf(ctx), ctx.RequestAborted);
            return Results.Empty;
        });

        // A carriage, on its own connection, back to the host it was opened for.
        app.Map("/api/tunnel/{conn}", async (string conn, HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            string id = ctx.Request.Headers["X-Chirp-List-Id"].ToString();
            string secret = ctx.Request.Headers["X-Chirp-List-Secret"].ToString();
            // The caller must own the id, and the list must be expecting this connection under it.
            if (!list.Owns(id, secret) || !list.IsPending(id, conn)) return Results.StatusCode(StatusCodes.Status403Forbidden);

            using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await list.CarryAsync(id, conn, ws, ctx.RequestAborted);
            return Results.Empty;
        });
    }

    /// <summary>
    /// Only the host name, without a port, is passed on to the list.
    /// </summary>
    static string HostOf(HttpContext ctx) => ctx.Request.Host.Host;
}

/// <summary>Tunables.</summary>
public class ListOptions
{
    public string DataFolder { get; set; } = "";

    /// <summary>The address visitors dial for a relayed game.  Empty: they use the host they asked of.</summary>
    public string? PublicHost { get; set; }

    /// <summary>The range the relays dial from, one per server.</summary>
    public int FirstPort { get; set; } = 40100;
    public int LastPort { get; set; } = 40199;

    /// <summary>
    /// Run sets none of the properties from here down, so they keep these defaults there;
    /// DirectPrivate stays false and Hello stays null.
    /// </summary>
    public TimeSpan Expiry { get; set; } = TimeSpan.FromMinutes(3);
    public TimeSpan RecheckAfter { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan PickUpWait { get; set; } = TimeSpan.FromSeconds(10);
    public bool RelayAll { get; set; }
    public bool DirectPrivate { get; set; }
    public Func<string, CancellationToken, Task<string?>>? Hello { get; set; }
}
