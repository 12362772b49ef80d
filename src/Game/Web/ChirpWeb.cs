using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Brinobex.Components;
using Brinobex.Game;
using Brinobex.Game.Compute;
using Brinobex.Game.Packs;
using Brinobex.Game.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using SameSiteMode = Microsoft.AspNetCore.Http.SameSiteMode;

namespace Brinobex.Game.Web;

// The game's web endpoints, as an extension on the finished WebApplication.
public static class ChirpWeb
{
    // `hostCookies` turns on the host's browser cookie (HostCookie). `webRoot` is where the
    // music library lives — /music/* is served with no-cache so a file replaced under the same
    // name is never shown stale. `staticFiles` is the host's own static serving; it runs after
    // the music route and before the endpoints.
    public static void MapBrinobex(this WebApplication app, string webRoot, bool hostCookies,
                                     Action<WebApplication> staticFiles)
    {
        HostCookie.Enabled = hostCookies;

        // Anyone who isn't this PC is turned away — except an invite link, a handle already
        // seated in the current multiplayer world, a machine proving its seat by worker token,
        // and the hello probe.
        app.Use(async (ctx, next) =>
        {
            // This PC is never filtered. Every other check below applies only to other devices.
            if (Lan.IsLocal(ctx.Connection))
            {
                await next();
                return;
            }
            var gs = ctx.RequestServices.GetRequiredService<GameService>();
            var path = ctx.Request.Path.Value ?? "";
            // Only the first segment after /join/ is checked as a code. So /join/{code}/app and
            // /join/{code}/login/{key} get past the gate for a live code, and each handler checks
            // the code again itself.
            var invite = path.StartsWith("/join/", StringComparison.OrdinalIgnoreCase) &&
                gs.IsJoinCode(path["/join/".Length..].Split('/')[0]);
            var seated = ctx.Request.Cookies["chirp_player"];
            // A player cookie only admits while a multiplayer world is running. A leftover cookie
            // from an ended or single-player world gets the closed page.
            bool rejoining = gs.State is { Multiplayer: true } && (gs.PlayerByToken(seated) != null || gs.ArrivingByToken(seated) != null);
            // Lending machines and rejoining apps have no cookie; they prove their seat by the worker token.
            bool lending = path.Equals(WorkerWire.Path, StringComparison.OrdinalIgnoreCase) && gs.PlayerByWorkerToken(ctx.Request.Headers[WorkerWire.TokenHeader]) != null;
            // /rejoin gets past the gate only with a worker token that already matches a player,
            // so the handler's own lookup repeats this check.
            bool rejoiningAsWorker = path.Equals("/rejoin", StringComparison.OrdinalIgnoreCase) && gs.PlayerByWorkerToken(ctx.Request.Headers[WorkerWire.TokenHeader]) != null;
            bool helloProbe = path.Equals("/chirp-hello", StringComparison.OrdinalIgnoreCase); // the app checking its address is really a world
            // The hello probe is let through with no credential, which is why /chirp-hello answers
            // only with an id.
            if (invite || rejoining || lending || rejoiningAsWorker || helloProbe) { await next(); return; }
            // The 403 is set before choosing a body, so both the HTML page and the plain-text
            // answer carry it.
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            // Browsers that ask for HTML get the closed page. Scripts and apps get one plain-text
            // line.
            if (HttpMethods.IsGet(ctx.Request.Method) && ctx.Request.Headers.Accept.ToString()
                .Contains("text/html", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.ContentType = "text/html; charset=utf-8";
                await ctx.Response.WriteAsync(JoinPage.Closed(PlayerSession.CleanHome(ctx.Request.Cookies["chirp_home"])));
            }
            else
            {
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                await ctx.Response.WriteAsync("This Brinobex game isn't open to other devices right now. Ask the host for an invite link.");
            }
        });

        // Only the host's own browser is admitted (see HostCookie). Every request passes
        // HostCookie.Admit first — pages, static assets, API calls and websocket upgrades alike.
        if (hostCookies)
        {
            // Admit runs on every request and then always calls next. Whatever it decides is left
            // on the context for later handlers, and the request is never cut short here.
            app.Use(async (ctx, next) => { HostCookie.Admit(ctx, ctx.RequestServices.GetRequiredService<GameService>()); await next(); });

            // The host link on this machine: it hands out the host cookie and sends the host on,
            // to /server for a dedicated server, otherwise to the world. A dedicated server's
            // ?home= rides along into a cookie of its own.
            app.MapGet("/host/{key}", (string key, HttpContext ctx, GameService game) =>
            {
                // A host key sent from another device gets the same 404 as a wrong key, so it
                // cannot be told apart.
                if (!Lan.IsLocal(ctx.Connection) || !game.IsHostKey(key))
                    return Results.NotFound();
                HostCookie.Give(ctx, game);
                if (game.Dedicated)
                {
                    string? home = PlayerSession.CleanHome((string?)ctx.Request.Query["home"]);
                    if (home != null) ctx.Response.Cookies.Append("chirp_home", home, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, IsEssential = true });
                }
                // The redirect carries the cookie set by Give along with it.
                return Results.Redirect(game.Dedicated ? "/server" : "/");
            });
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                var game = app.Services.GetRequiredService<GameService>();
                // A dedicated server logs no host link.
                if (game.Dedicated) return;
                app.Logger.LogInformation("To be the host in another browser on this PC, open http://localhost:{Port}/host/{Key}", Lan.Port, game.HostKey);
            });
        }

        if (!app.Environment.IsDevelopment())
        {
            // The exception page is used only outside development, so the developer page still
            // shows there.
            app.UseExceptionHandler("/Error", createScopeForErrors: true);
        }
        // Status codes without a body, such as the 404s below, are re-run through /not-found. The
        // admission gate's 403 already has a body written.
        app.UseStatusCodePagesWithReExecute("/not-found");
        app.UseAntiforgery();

        // Worker connections come in over websockets (see /worker below).
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

        // Music as a file on disk: /music/{id}.ogg (or .json), served ahead of the static files
        // with no-cache, so replacing a file under the same name is never shown stale. Names stay
        // one segment of [A-Za-z0-9_-]; anything else falls through.
        string musicFolder = Path.Combine(webRoot ?? "wwwroot", "music");
        // The anchors and the one-segment character set keep the name inside musicFolder. A name
        // with a slash, dots or another extension falls through to the static files.
        var musicName = new Regex(@"^[A-Za-z0-9_-]{1,64}\.(ogg|json)$");
        app.Use(async (ctx, next) =>
        {
            string path = ctx.Request.Path.Value ?? "";
            if ((HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method)) &&
                path.StartsWith("/music/", StringComparison.OrdinalIgnoreCase) &&
                musicName.IsMatch(path["/music/".Length..]) &&
                new FileInfo(Path.Combine(musicFolder, path["/music/".Length..])) is { Exists: true } file)
            {
                ctx.Response.Headers.CacheControl = "no-cache";
                // The ETag is built from length and write time. For example, 4096 bytes gives
                // "1000-<ticks>". Replacing the file changes the tag, and together with no-cache
                // that forces a fresh copy.
                var etag = new EntityTagHeaderValue($"\"{file.Length:x}-{file.LastWriteTimeUtc.Ticks:x}\"");
                await Results.File(file.FullName, file.Extension == ".json" ? "application/json" : "audio/ogg",
                    lastModified: file.LastWriteTimeUtc, entityTag: etag, enableRangeProcessing: true).ExecuteAsync(ctx);
                return;
            }
            await next();
        });
        // Static files run after the music route, so a /music file on disk is always served with
        // no-cache rather than cached static headers.
        staticFiles(app);

        // Game ids and file names in the routes below stay one segment of [A-Za-z0-9_-].
        var safeName = new Regex(@"^[A-Za-z0-9_-]{1,64}$");
        // Sets the desktop host's racer cookie and goes on to the feed.
        app.MapGet("/ride/{handle}", (string handle, HttpContext ctx) =>
        {
            // The racer cookie can only be set from this PC.
            if (!Lan.IsLocal(ctx.Connection)) return Results.NotFound();
            ctx.Response.Cookies.Append("chirp_ride", GameService.CleanHandle(handle),
                new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, IsEssential = true });
            return Results.Redirect("/feed");
        });
        // Drops the racer cookie and goes back to a local ?to= page, else the feed.
        app.MapGet("/release", (HttpContext ctx) =>
        {
            ctx.Response.Cookies.Delete("chirp_ride");
            var to = ctx.Request.Query["to"];
            // The target must be a local path. A leading // or /\ would let the browser treat it
            // as a different host, so those fall back to /feed.
            return Results.Redirect(to.Count > 0 && to.ToString().StartsWith('/') && !to.ToString().StartsWith("//") && !to.ToString().StartsWith("/\\") ? to.ToString() : "/feed");
        });
        // The "is this really a world" check: answers with the public world's id, or 404.
        app.MapGet("/chirp-hello", (SettingsStore store, GameService game) =>
        {
            var pub = store.Public;
            // No public world, or one that is not listed, gives a 404, so the app treats the
            // address as not a world.
            if (pub == null || game.ListedGame(pub) == null) return Results.NotFound();
            // Only the world's id, not its name.
            return Results.Json(new { chirp = pub.Id });
        });
        app.MapGet("/join/{code}", (string code, HttpContext ctx, GameService game) =>
        {
            // A cookie naming a racer still in play in a multiplayer world sends them straight to
            // the feed, so a player who closes the tab and reopens the link picks up where they were.
            var live = game.State is { Multiplayer: true };
            // A returning player goes to the feed even when the code in the link has since
            // changed, because the seat check comes before the code check.
            if (live && (game.PlayerByToken(ctx.Request.Cookies["chirp_player"])
                      ?? game.ArrivingByToken(ctx.Request.Cookies["chirp_player"])) != null) return Results.Redirect("/feed");

            if (!game.IsJoinCode(code)) return Results.Content(JoinPage.Expired(), "text/html; charset=utf-8", statusCode: StatusCodes.Status404NotFound);

            // The address the page offers to copy: this request's own origin and invite path.
            var canonical = $"{ctx.Request.Scheme}://{ctx.Request.Host}/join/{Uri.EscapeDataString(code)}";
            return Results.Content(JoinPage.FromApp(game.State, canonical), "text/html; charset=utf-8");
        });
        // A plain form post to the invite answers with the same page and a 403. Mapped
        // dynamically, so antiforgery has to be opted out explicitly.
        app.MapPost("/join/{code}", (string code, HttpContext ctx, GameService game) =>
        {
            if (!game.IsJoinCode(code)) return Results.Content(JoinPage.Expired(), "text/html; charset=utf-8", statusCode: StatusCodes.Status404NotFound);
            var canonical = $"{ctx.Request.Scheme}://{ctx.Request.Host}/join/{Uri.EscapeDataString(code)}";
            return Results.Content(JoinPage.FromApp(game.State, canonical), "text/html; charset=utf-8", statusCode: StatusCodes.Status403Forbidden);
        }).DisableAntiforgery();
        // The app's join: mint a player and answer with everything the app needs (handle, game,
        // a sign-in link) as JSON.
        app.MapPost("/join/{code}/app", async (string code, HttpContext ctx, GameService game) =>
        {
            // An app that already holds a seat sends it along; it is matched back before a new join.
            JoinFromApp? body = null;
            // A missing or malformed body is not an error here. It just means there is no rejoin
            // attempt and a fresh join follows.
            try { body = await JsonSerializer.DeserializeAsync<JoinFromApp>(ctx.Request.Body, LlmClient.JsonOpts); } catch (JsonException) { }

            // A held seat is only matched back when the invite code is still live, so an old seat
            // cannot get in through a dead code.
            var rejoined = game.IsJoinCode(code) ? game.ReturningPlayer(body?.Tokens) : null;
            if (rejoined != null) return Results.Json(JoinReply(game, rejoined, rejoined: true));
            // Join returns null when the code is not open, and that becomes the 404 below.
            var player = game.Join(code);
            if (player == null) return Results.NotFound(new { error = "That invite isn't open any more." });
            return Results.Json(JoinReply(game, player, rejoined: false));
        }).DisableAntiforgery();
        // A relaunched app's rejoin: the seat is proven by the X-Chirp-Worker token instead of a
        // cookie, and the answer is the same as an invite join, with `rejoined: true`.
        app.MapPost("/rejoin", (HttpContext ctx, GameService game) =>
        {
            var player = game.PlayerByWorkerToken(ctx.Request.Headers[WorkerWire.TokenHeader]);
            if (player == null) return Results.NotFound(new { error = "The host isn't running that world right now." });
            return Results.Json(JoinReply(game, player, rejoined: true));
        }).DisableAntiforgery();
        app.MapGet("/join/{code}/login/{key}", (string code, string key, HttpContext ctx, GameService game) =>
        {
            if (!game.IsJoinCode(code)) return Results.Content(JoinPage.Expired(), "text/html; charset=utf-8", statusCode: StatusCodes.Status404NotFound);
            // If the key does not redeem, the answer is the same expired page as a bad code, so
            // the two cannot be told apart.
            var player = game.RedeemLoginKey(key);
            if (player == null) return Results.Content(JoinPage.Expired(), "text/html; charset=utf-8", statusCode: StatusCodes.Status404NotFound);
            ctx.Response.Cookies.Append("chirp_player", player.Token,
                new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, IsEssential = true, Expires = DateTimeOffset.UtcNow.AddYears(1) });
            string? home = PlayerSession.CleanHome((string?)ctx.Request.Query["home"]);
            if (home != null) ctx.Response.Cookies.Append("chirp_home", home,
                new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, IsEssential = true, Expires = DateTimeOffset.UtcNow.AddYears(1) });
            // frame=1 is the only value passed on. Any other query is dropped.
            return Results.Redirect(ctx.Request.Query["frame"] == "1" ? "/feed?frame=1" : "/feed");
        });
        // A machine connects here to lend its compute (see Brinobex.Game.Compute); its player's
        // worker token rides in the X-Chirp-Worker header.
        app.Map(WorkerWire.Path, async (HttpContext ctx, GameService game, ComputePool pool, ILogger<WorkerEndpoint> log) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            var player = game.PlayerByWorkerToken(ctx.Request.Headers[WorkerWire.TokenHeader]);
            if (player == null) { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return; }

            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // The hello must arrive within 15 seconds, or the receive is cancelled.
            JsonObject? hello = await WorkerWire.ReceiveAsync(ws, new CancellationTokenSource(TimeSpan.FromSeconds(15)).Token);
            // The first message must be a hello, because capabilities are read from it before the
            // machine joins the pool.
            if (hello?["type"]?.GetValue<string>() != "hello") { await WorkerWire.CloseQuietlyAsync(ws, "expected hello"); return; }

            // One lender per player: a reconnect supersedes its own older connection instead of
            // counting the same machine's cores twice under two names.
            foreach (var old in pool.Workers.OfType<WorkerEndpoint>().Where(w => w.PlayerId == player.Id).ToList())
            {
                pool.Remove(old);
                await old.DisconnectAsync("replaced by a newer connection");
            }
            // A player still arriving can have an empty handle, and the fallback name keeps log
            // lines readable.
            var endpoint = new WorkerEndpoint(ws, player.Handle.Length > 0 ? player.Handle : "someone arriving") { PlayerId = player.Id };
            endpoint.ApplyCapabilities(hello);
            await endpoint.SendAsync(new JsonObject { ["type"] = "welcome", ["world"] = game.State?.World.Name, ["handle"] = player.Handle }, ctx.RequestAborted);
            // The welcome is sent before the worker joins the pool. If the send fails, the
            // endpoint never enters the pool.
            pool.Add(endpoint);
            log.LogInformation("{Name} is lending (AI {Ai}, pictures {Pictures}, {Parallel} at once, tier {Tier})",
                endpoint.Name, endpoint.LendsAi, endpoint.LendsPictures, endpoint.Parallel, endpoint.TierName);
            try { await endpoint.RunAsync(ctx.RequestAborted); }
            finally { pool.Remove(endpoint); log.LogInformation("{Name} stopped lending", endpoint.Name); }
        });
        // Cast portraits, one folder per game id.
        app.MapGet("/avatars/{gameId}/{file}", (string gameId, string file) =>
        {
            // The name and the extension are checked separately. The game id and the bare name
            // must each be one safe segment, and only the three image types are served.
            string id = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string? type = ext switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg",
                                        ".webp" => "image/webp", _ => null };
            if (!safeName.IsMatch(gameId) || !safeName.IsMatch(id) || type == null) return Results.NotFound();
            string path = Path.Combine(DataPaths.Avatars, gameId, id + ext);
            return File.Exists(path) ? Results.File(path, type) : Results.NotFound();
        });
        // A pack as one archive file, built in memory before the response starts. This machine only.
        app.MapGet("/pack-files/{id}.zip", (string id, HttpContext ctx) =>
        {
            // Load must succeed first, so an unknown id is a 404 before anything is exported.
            if (!Lan.IsLocal(ctx.Connection) || PackStore.Load(id) is not { } pack) return Results.NotFound();
            var zip = new MemoryStream();
            PackStore.Export(id, zip);
            // The stream is rewound so the response reads the archive from its first byte.
            zip.Position = 0;
            return Results.File(zip, "application/zip", pack.Id + ".zip");
        });
        // A pack's avatar files, read from disk per request. This machine only.
        app.MapGet("/pack-files/{id}/avatars/{file}", (string id, string file, HttpContext ctx) =>
        {
            // Whether the path is valid is left to PackStore.FilePath. Any result that is not null
            // is served, and an unknown extension is sent as JPEG.
            if (!Lan.IsLocal(ctx.Connection) || PackStore.FilePath(id, "avatars/" + file) is not { } path) return Results.NotFound();
            string type = Path.GetExtension(path).ToLowerInvariant() switch
            { ".png" => "image/png", ".webp" => "image/webp", _ => "image/jpeg" };
            return Results.File(path, type);
        });
        // A pack's music: this machine gets any pack's, other devices only the running world's pack.
        app.MapGet("/pack-music/{id}/{file}", (string id, string file, HttpContext ctx, GameService game) =>
        {
            // Other devices get music only from the running world's pack. With no world running,
            // every request from another device is a 404.
            if (!Lan.IsLocal(ctx.Connection) && game.State?.Pack?.Id != id) return Results.NotFound();
            if (PackStore.FilePath(id, "music/" + file) is not { } path) return Results.NotFound();
            string type = Path.GetExtension(path).ToLowerInvariant() switch
            { ".ogg" => "audio/ogg", ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4",
              ".wav" => "audio/wav", _ => "application/octet-stream" };
            FileStream stream;
            // Sharing ReadWrite and Delete lets the file be rewritten or removed while a player is
            // still streaming it.
            try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.Asynchronous); }
            catch (IOException) { return Results.NotFound(); } // a file being saved or renamed at this moment is a 404
            return Results.Stream(stream, type, lastModified: File.GetLastWriteTimeUtc(path), enableRangeProcessing: true);
        });
        app.MapGet("/pictures/{gameId}/{file}", (string gameId, string file, GameService game) =>
        {
            string id = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file);
            // The current world's pictures and nothing else's.
            if (gameId != game.State?.Id || !safeName.IsMatch(gameId) || !safeName.IsMatch(id) ||
                (ext != ".png" && ext != ".jpg")) return Results.NotFound();
            string path = Path.Combine(DataPaths.Pictures, gameId, id + ext);
            return File.Exists(path) ? Results.File(path, ext == ".png" ? "image/png" : "image/jpeg") : Results.NotFound();
        });

        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
    }

    /// <summary>
    /// JoinReply requires a running world, because it reads State without a null check. Each call
    /// makes a new login key, so every reply carries a fresh sign-in link.
    /// </summary>
    private static object JoinReply(GameService game, Player p, bool rejoined) => new
    {
        Handle = p.Handle,
        Name = p.Name,
        World = game.State!.World.Name,
        WorldId = game.State.Id,
        Code = game.State.JoinCode,
        WorkerToken = p.WorkerToken,
        Rejoined = rejoined,
        Login = "/join/" + Uri.EscapeDataString(game.State.JoinCode) + "/login/" + game.NewLoginKey(p)
    };
}
