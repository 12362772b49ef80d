using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Brinobex.Game;
using Brinobex.Game.Compute;
using Brinobex.Game.ServerList;
using Brinobex.Game.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brinobex.Tests;

[Collection("Runtime")]
public class MultiplayerTests
{
    /// <summary>The game's web endpoints (MapBrinobex) over the world's own services, as the
    /// program's second part is built, on a free loopback port.</summary>
    static async Task<WebApplication> Web(World w)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Logging.ClearProviders();
        b.Services.AddRazorComponents().AddInteractiveServerComponents();
        b.Services.AddBrinobexGameFrom(w.Host.Services);
        var app = b.Build();
        app.MapBrinobex(app.Environment.WebRootPath, hostCookies: true, _ => { });
        await app.StartAsync();
        return app;
    }

    /// <summary>A multiplayer world whose lobby is open for friends to join.</summary>
    static async Task<GameState> Lobby(World w, bool isPublic = false)
    {
        var draft = await w.Game.GenerateWorldAsync(new WorldSetup { Theme = "A night market on a river barge", PlayerName = "Ada Lune", PlayerHandle = "ada", Multiplayer = true, Public = isPublic },
            new Progress<string>(), CancellationToken.None);
        w.Game.OpenLobby(draft);
        return draft;
    }

    [Fact]
    public async Task AnAppJoiningByTheInviteIsSeatedAndComesBackAsTheSamePlayer()
    {
        await using var w = await World.StartAsync();
        var g = await Lobby(w);
        await using var web = await Web(w);
        var host = web.Urls.First();
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        var joined = await WorkerClient.JoinAsync(http, $"{host}/join/{g.JoinCode}", []);
        var login = await http.GetAsync(host + joined.LoginUrl[host.Length..]);
        Assert.Equal("/feed", login.Headers.Location?.OriginalString);
        var cookie = login.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("chirp_player="));
        var seated = w.Engine.PlayerByToken(cookie["chirp_player=".Length..cookie.IndexOf(';')]);
        Assert.NotNull(seated);
        Assert.Equal(seated.WorkerToken, joined.Lend.WorkerToken);
        Assert.Equal((g.Id, g.World.Name, g.JoinCode), (joined.Game.WorldId, joined.Game.WorldName, joined.Game.Code));

        // The same app joining again, or rejoining by its worker token, is met as the same player.
        var again = await WorkerClient.JoinAsync(http, $"{host}/join/{g.JoinCode}", [joined.Game]);
        var rejoined = await WorkerClient.RejoinAsync(http, joined.Game);
        Assert.True(again.Rejoined && rejoined.Rejoined);
        Assert.Equal([seated.WorkerToken, seated.WorkerToken], [again.Lend.WorkerToken, rejoined.Lend.WorkerToken]);
        Assert.Single(g.Players.Values, p => p.WorkerToken == seated.WorkerToken);

        // A code that isn't open is refused with the host's own words.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => WorkerClient.JoinAsync(http, $"{host}/join/WRONGCOD", []));
        Assert.Equal("That invite isn't open any more.", wrong.Message);
    }

    [Fact]
    public async Task AWorkersResultForAnUnknownJobIdIsIgnored()
    {
        await using var w = await World.StartAsync();
        var g = await Lobby(w);
        await using var web = await Web(w);
        var host = web.Urls.First();
        using var http = new HttpClient();
        var joined = await WorkerClient.JoinAsync(http, $"{host}/join/{g.JoinCode}", []);

        // The test plays the guest's app: its socket to /worker, its hello.
        using var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader(WorkerWire.TokenHeader, joined.Lend.WorkerToken);
        await ws.ConnectAsync(WorkerClient.WorkerUri(host), default);
        var gate = new SemaphoreSlim(1, 1);
        await WorkerWire.SendAsync(ws, gate, new JsonObject { ["type"] = "hello", ["lendAi"] = true }, default);
        Assert.Equal("welcome", (string?)(await WorkerWire.ReceiveAsync(ws, default))?["type"]);
        var pool = w.Host.Services.GetRequiredService<ComputePool>();
        await World.Until(() => pool.Workers.Count == 1, "the guest in the pool");
        var helper = pool.Workers[0];

        var answer = helper.ChatAsync(new ChatRequest("system", "the test's job", "answer", new JsonObject()), default);
        while (await WorkerWire.ReceiveAsync(ws, default) is { } m)
        {
            // The world's own work may come first: this guest is busy for it.
            var id = (string?)m["id"];
            if ((string?)m["user"] != "the test's job")
            {
                await WorkerWire.SendAsync(ws, gate, new JsonObject { ["type"] = "result", ["id"] = id, ["ok"] = false, ["error"] = "busy" }, default);
                continue;
            }
            await WorkerWire.SendAsync(ws, gate, new JsonObject { ["type"] = "result", ["id"] = "no-such-job", ["ok"] = true, ["content"] = "stray" }, default);
            await WorkerWire.SendAsync(ws, gate, new JsonObject { ["type"] = "result", ["id"] = id, ["ok"] = true, ["content"] = "mine" }, default);
            break;
        }
        Assert.Equal("mine", await answer.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(helper.Connected);
    }

    [Fact]
    public async Task APublicWorldIsAnnouncedAndListed()
    {
        await using var w = await World.StartAsync();
        await Lobby(w, isPublic: true);
        var store = w.Host.Services.GetRequiredService<SettingsStore>();
        await using var app = Local.App();
        var list = new ServerList(new ListOptions
        {
            DataFolder = Directory.CreateTempSubdirectory("list-").FullName, DirectPrivate = true,
            Hello = (_, _) => Task.FromResult<string?>(store.Public.Id),
        }, NullLogger<ServerList>.Instance);
        app.MapServerList(list);
        await app.StartAsync();
        Environment.SetEnvironmentVariable("CHIRP_SERVER_LIST_URL", app.Urls.First());
        try
        {
            var listing = w.Host.Services.GetRequiredService<PublicListing>();
            await World.Until(() => listing.Address != null, "the listing", 30);

            var listed = Assert.Single(list.Servers());
            Assert.Equal((w.Engine.State!.World.Name, "hosted", true), (listed.Name, listed.Kind, listed.Lobby));
            Assert.Equal(listed.Join, listing.Address);
            Assert.EndsWith("/join/" + w.Engine.State.JoinCode, listed.Join);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CHIRP_SERVER_LIST_URL", null);
            list.Dispose();
        }
    }
}
