using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Brinobex.Game;
using Brinobex.Game.Compute;
using Brinobex.Game.Packs;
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

    /// <summary>A guest's app joined by the invite: the guest's own session on the host, and its
    /// worker token.</summary>
    static async Task<(PlayerGame Guest, string WorkerToken)> JoinAsync(World w, string host, string code)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var joined = await WorkerClient.JoinAsync(http, $"{host}/join/{code}", []);
        var login = await http.GetAsync(host + joined.LoginUrl[host.Length..]);
        var cookie = login.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("chirp_player="));
        var session = w.Host.Services.CreateScope().ServiceProvider;
        session.GetRequiredService<PlayerSession>().Token = cookie["chirp_player=".Length..cookie.IndexOf(';')];
        return (session.GetRequiredService<PlayerGame>(), joined.Lend.WorkerToken);
    }

    /// <summary>The test plays the guest's app lending its AI: its socket to /worker and its hello,
    /// until the host has it in the pool.</summary>
    static async Task<(ClientWebSocket Socket, SemaphoreSlim Gate, ComputeEndpoint Helper)> LendAsync(World w, string host, string workerToken)
    {
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader(WorkerWire.TokenHeader, workerToken);
        await ws.ConnectAsync(WorkerClient.WorkerUri(host), default);
        var gate = new SemaphoreSlim(1, 1);
        await WorkerWire.SendAsync(ws, gate, new JsonObject { ["type"] = "hello", ["lendAi"] = true }, default);
        Assert.Equal("welcome", (string?)(await WorkerWire.ReceiveAsync(ws, default))?["type"]);
        var pool = w.Host.Services.GetRequiredService<ComputePool>();
        await World.Until(() => pool.Workers.Count == 1, "the guest in the pool");
        return (ws, gate, pool.Workers[0]);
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
        var (_, token) = await JoinAsync(w, host, g.JoinCode);
        var (ws, gate, helper) = await LendAsync(w, host, token);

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

    /// <summary>
    /// With the host's own AI down and the guest's one slot taken, the guest answers "busy": the
    /// work waits for the slot to free and is done then, not lost.
    /// </summary>
    [Fact]
    public async Task WorkTheGuestIsTooBusyForIsDoneOnceItIsFree()
    {
        await using var w = await World.StartAsync();
        var g = await Lobby(w);
        await using var web = await Web(w);
        var host = web.Urls.First();
        var (_, token) = await JoinAsync(w, host, g.JoinCode);
        var (ws, gate, _) = await LendAsync(w, host, token);
        w.Host.Services.GetRequiredService<SettingsStore>().Llm.BaseUrl = "http://127.0.0.1:9/v1";
        var llm = w.Host.Services.GetRequiredService<LlmClient>();

        var calls = Task.WhenAll(llm.ChatJsonAsync<AiAnswerResult>("Answer.", "first"), llm.ChatJsonAsync<AiAnswerResult>("Answer.", "second"));
        Task Answer(string id, bool busy) => WorkerWire.SendAsync(ws, gate, busy
            ? new JsonObject { ["type"] = "result", ["id"] = id, ["ok"] = false, ["error"] = "busy" }
            : new JsonObject { ["type"] = "result", ["id"] = id, ["ok"] = true, ["content"] = $$"""{"answer":"{{id}}"}""" }, default);
        // The guest's one slot: the test's first job is held there while it answers busy to the
        // next, then done; the job turned away is done when it comes again.
        string? held = null;
        var (turnedAway, done) = (false, 0);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (done < 2 && await WorkerWire.ReceiveAsync(ws, stop.Token) is { } m)
        {
            var id = (string)m["id"]!;
            var ours = (string?)m["user"] is "first" or "second";
            if (ours && held is null && !turnedAway) { held = id; continue; }
            if (ours && held is null) { await Answer(id, busy: false); done++; continue; }
            await Answer(id, busy: true);
            if (!ours) continue;
            turnedAway = true;
            await Answer(held!, busy: false);
            (held, done) = (null, done + 1);
        }

        Assert.Equal(2, (await calls.WaitAsync(TimeSpan.FromSeconds(10))).Length);
    }

    /// <summary>A guest in a pack world's lobby who picks a character already in it takes that
    /// character's id; the AI their app lends is theirs under it.</summary>
    [Fact]
    public async Task AGuestWhoTakesOverAPackCharacterStillLendsTheirAi()
    {
        await using var w = await World.StartAsync();
        var pack = WorldsAndPacksTests.Harbour();
        pack.SideCharacters[0].Playable = true;
        var setup = new WorldSetup { PlayerName = "Ada Lune", PlayerHandle = "ada", Multiplayer = true };
        GameService.FillSetup(setup, PackStore.Save(pack));
        var g = await w.Game.GenerateWorldAsync(setup, new Progress<string>(), CancellationToken.None);
        w.Game.OpenLobby(g);
        await using var web = await Web(w);
        var (guest, token) = await JoinAsync(w, web.Urls.First(), g.JoinCode);
        await LendAsync(w, web.Urls.First(), token);
        var nell = g.Users.Values.Single(u => u.Handle == "nell").Id;

        Assert.Null(guest.LobbyChoose("nell"));

        Assert.Equal(nell, guest.PlayerId);
        Assert.True(w.Engine.IsSharingAi(nell));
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
