/*
 * Runs the server list in-process on loopback and drives it over HTTP and WebSockets. StartList
 * maps the list, ties its disposal to the app stopping and returns a client bound to the app's
 * address. The tests cover rejecting malformed announcements, expiry, ownership checked by secret,
 * removal on closing, and the relay. In the relay test, a visitor's TCP connection to a relay port
 * is announced over the host's tunnel socket, and its bytes then travel through a per-connection
 * carriage socket. FreePort is also used by other test classes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Brinobex.Game.ServerList;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brinobex.Tests;

public class ServerListTests
{
    /// <summary>The list as ServerListApp.Run maps it, on a free loopback port.</summary>
    static async Task<(WebApplication App, HttpClient Http)> StartList(ListOptions o)
    {
        var b = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose; app.Urls reports the bound address after StartAsync.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Logging.ClearProviders();
        var app = b.Build();
        var list = new ServerList(o, NullLogger<ServerList>.Instance);
        app.MapServerList(list);
        // The list is disposed when the app stops, which happens when each test's await using
        // disposes the app.
        app.Lifetime.ApplicationStopping.Register(list.Dispose);
        await app.StartAsync();
        return (app, new HttpClient { BaseAddress = new Uri(app.Urls.First()) });
    }

    /// <summary>
    /// Each call gets a fresh Id and Secret. Port and JoinCode are fixed, so the expected join
    /// addresses below can be built from them.
    /// </summary>
    static Announce NewAnnounce(string name) => new()
    {
        Id = ServerListWire.NewId(), Secret = ServerListWire.NewSecret(),
        Name = name, World = "Testland", Players = 2, JoinCode = "abc", Port = 5283,
    };

    /// <summary>
    /// A new temporary folder per call keeps one test's stored list out of another's.
    /// </summary>
    static string Data() => Directory.CreateTempSubdirectory("list-").FullName;

    [Fact]
    public async Task AnnouncedGameIsListedUntilItExpires()
    {
        var a = NewAnnounce("Night owls");
        // Expiry is one second so the later 1.5-second wait outlasts it. Hello answers every call
        // with the announcement's own Id.
        var (app, http) = await StartList(new ListOptions
        {
            DataFolder = Data(), Expiry = TimeSpan.FromSeconds(1), DirectPrivate = true,
            Hello = (_, _) => Task.FromResult<string?>(a.Id),
        });
        await using var _ = app;

        // A body that is not JSON is refused with 400 before anything is listed.
        var bad = await http.PostAsync("/api/announce", new StringContent("not json", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        var ok = await http.PostAsJsonAsync("/api/announce", a, ServerListWire.Json);
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var listed = Assert.Single((await http.GetFromJsonAsync<ServerListReply>("/api/servers", ServerListWire.Json))!.Servers);
        Assert.Equal("Night owls", listed.Name);
        Assert.False(listed.Relayed);
        // Not relayed, so the join address is built from the host address plus the announced Port
        // and JoinCode.
        Assert.Equal("http://127.0.0.1:5283/join/abc", listed.Join);
        Assert.Contains("Night owls", await http.GetStringAsync("/"));

        await Task.Delay(1500);
        Assert.Empty((await http.GetFromJsonAsync<ServerListReply>("/api/servers", ServerListWire.Json))!.Servers);
    }

    [Fact]
    public async Task AnotherHostsSecretIsRefusedAndClosingRemoves()
    {
        int port = FreePort();
        // FirstPort equal to LastPort gives a relay range of exactly one port, so the visitor
        // below knows where to connect.
        var (app, http) = await StartList(new ListOptions { DataFolder = Data(), RelayAll = true, FirstPort = port, LastPort = port });
        await using var _ = app;
        var a = NewAnnounce("Mine");
        (await http.PostAsJsonAsync("/api/announce", a, ServerListWire.Json)).EnsureSuccessStatusCode();

        var thief = NewAnnounce("Not mine");
        // Reusing the Id with a different secret must be refused, and the listing keeps its first
        // owner's name.
        thief.Id = a.Id;
        var refused = await http.PostAsJsonAsync("/api/announce", thief, ServerListWire.Json);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("Mine", Assert.Single((await http.GetFromJsonAsync<ServerListReply>("/api/servers", ServerListWire.Json))!.Servers).Name);

        // With the owner's secret, a closing announcement removes the entry at once instead of
        // waiting for expiry.
        a.Closing = true;
        (await http.PostAsJsonAsync("/api/announce", a, ServerListWire.Json)).EnsureSuccessStatusCode();
        Assert.Empty((await http.GetFromJsonAsync<ServerListReply>("/api/servers", ServerListWire.Json))!.Servers);
    }

    [Fact]
    public async Task RelayedVisitorReachesTheHostsCarriageAndBack()
    {
        int port = FreePort();
        var (app, http) = await StartList(new ListOptions { DataFolder = Data(), RelayAll = true, FirstPort = port, LastPort = port });
        await using var _ = app;
        var a = NewAnnounce("Behind a router");
        var reply = await (await http.PostAsJsonAsync("/api/announce", a, ServerListWire.Json)).Content.ReadFromJsonAsync<AnnounceReply>(ServerListWire.Json);
        Assert.True(reply!.Relayed);
        Assert.Contains($":{port}/join/abc", reply.Address);

        // The test plays the host: its tunnel, then the carriage the list asks for.
        string ws = "ws" + http.BaseAddress!.ToString()[4..];
        using var tunnel = Socket(a);
        await tunnel.ConnectAsync(new Uri(ws + "api/tunnel"), default);
        using var visitor = new TcpClient();
        await Task.Delay(200);
        await visitor.ConnectAsync(IPAddress.Loopback, port);

        var buffer = new byte[4096];
        // The list's first tunnel message is JSON whose type is "open" and whose conn names the
        // visitor connection; five seconds bound the wait.
        var got = await tunnel.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        var open = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, got.Count))!;
        Assert.Equal("open", (string?)open["type"]);
        using var carriage = Socket(a);
        // The carriage joins at api/tunnel/{conn} with the same id and secret headers, and from
        // then on carries that one visitor's bytes.
        await carriage.ConnectAsync(new Uri(ws + "api/tunnel/" + (string?)open["conn"]), default);

        var stream = visitor.GetStream();
        // The text only looks like HTTP; the test checks that raw bytes pass unchanged in each
        // direction.
        await stream.WriteAsync(Encoding.UTF8.GetBytes("GET / HTTP/1.1"));
        got = await carriage.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        Assert.Equal("GET / HTTP/1.1", Encoding.UTF8.GetString(buffer, 0, got.Count));
        await carriage.SendAsync(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK"), WebSocketMessageType.Binary, true, default);
        // WaitAsync bounds the read so that a broken relay fails the test after five seconds
        // instead of hanging.
        int n = await stream.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("HTTP/1.1 200 OK", Encoding.UTF8.GetString(buffer, 0, n));
    }

    static ClientWebSocket Socket(Announce a)
    {
        var s = new ClientWebSocket();
        // The list identifies the host by these two headers on both the tunnel and the carriage
        // sockets.
        s.Options.SetRequestHeader("X-Chirp-List-Id", a.Id);
        s.Options.SetRequestHeader("X-Chirp-List-Secret", a.Secret);
        return s;
    }

    internal static int FreePort()
    {
        // Port 0 binds whatever free port the OS assigns. The listener is stopped before
        // returning, so the port is only known to have been free at that moment.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
