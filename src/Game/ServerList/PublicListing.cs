using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game.ServerList;

/// <summary>
/// The host's side of the public list: while this app runs a public world (GameService.ListedGame)
/// it announces it to the list every minute, and says so when it stops. A host the list can't
/// reach directly keeps the list's tunnel open and carries each relayed visitor to the game port.
/// </summary>
public sealed class PublicListing
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(1);

    private readonly GameService _game;
    private readonly SettingsStore _store;
    private readonly HttpClient _http;
    private readonly ILogger<PublicListing> _log;
    private readonly SemaphoreSlim _poke = new(0, 1);
    private bool _listed;
    private CancellationTokenSource? _tunnel;

    /// <summary>What the listing is doing now, for the settings panel; null when not listed.</summary>
    public string? Status { get; private set; }

    /// <summary>The invite link the list gives visitors; null until the list has taken it.</summary>
    public string? Address { get; private set; }

    public event Action? Changed;

    public PublicListing(GameService game, SettingsStore store, HttpClient http, ILogger<PublicListing> log)
    {
        _game = game;
        _store = store;
        _http = http;
        _log = log;
        _game.Changed += Poke;
        _store.PublicChanged += Poke;
        _ = Task.Run(LoopAsync);
    }

    private void Poke()
    {
        try { _poke.Release(); } catch (SemaphoreFullException) { }
    }

    private async Task LoopAsync()
    {
        while (true)
        {
            try { await AnnounceAsync(); }
            catch (Exception e) { Set($"Couldn't reach the public list: {e.Message}", null); }
            // A busy world changes all the time; it is announced at most every few seconds.
            await Task.Delay(TimeSpan.FromSeconds(5));
            await _poke.WaitAsync(Every);
        }
    }

    private async Task AnnounceAsync()
    {
        var s = _store.Public;
        var game = _game.ListedGame(s);
        if (game is null && !_listed) return;
        var a = new Announce
        {
            Id = s.Id, Secret = s.Secret,
            Name = s.Name.Length > 0 ? s.Name : game?.Name is { Length: > 0 } n ? n : game?.World ?? "",
            Description = s.Description, World = game?.World ?? "", Players = game?.Players ?? 0,
            Lobby = game?.Lobby ?? false, Server = game?.Server ?? false, JoinCode = game?.JoinCode ?? "",
            Port = Lan.Port, Closing = game is null,
        };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var answer = await _http.PostAsJsonAsync($"{ServerListWire.DefaultAddress}/api/announce", a, ServerListWire.Json, cts.Token);
        var reply = await answer.Content.ReadFromJsonAsync<AnnounceReply>(ServerListWire.Json, cts.Token);
        if (a.Closing)
        {
            _listed = false;
            CloseTunnel();
            Set(null, null);
            return;
        }
        if (reply is not { Ok: true })
        {
            Set("The public list refused this world: " + (reply?.Error ?? answer.ReasonPhrase), null);
            return;
        }
        _listed = true;
        if (reply.Relayed) OpenTunnel(s);
        else CloseTunnel();
        Set(reply.Relayed ? "Listed publicly; players reach it through the list's relay." : "Listed publicly.", reply.Address);
    }

    private void Set(string? status, string? address)
    {
        if (status == Status && address == Address) return;
        Status = status;
        Address = address;
        try { Changed?.Invoke(); } catch { }
    }

    private void OpenTunnel(PublicSettings s)
    {
        if (_tunnel is { IsCancellationRequested: false }) return;
        var stop = _tunnel = new CancellationTokenSource();
        _ = Task.Run(() => TunnelAsync(s.Id, s.Secret, stop.Token));
    }

    private void CloseTunnel()
    {
        _tunnel?.Cancel();
        _tunnel = null;
    }

    /// <summary>Keeps the tunnel open and answers each "open" with a carriage to the game port.
    /// A dropped tunnel ends here; the next announcement opens it again.</summary>
    private async Task TunnelAsync(string id, string secret, CancellationToken ct)
    {
        var list = "ws" + ServerListWire.DefaultAddress["http".Length..];
        try
        {
            using var ws = Socket(id, secret);
            await ws.ConnectAsync(new Uri(list + "/api/tunnel"), ct);
            var buffer = new byte[4096];
            while (ws.State == WebSocketState.Open)
            {
                var got = await ws.ReceiveAsync(buffer, ct);
                if (got.MessageType == WebSocketMessageType.Close) break;
                if (JsonNode.Parse(buffer.AsSpan(0, got.Count)) is { } m && (string?)m["type"] == "open" && (string?)m["conn"] is { } conn)
                    _ = Task.Run(() => CarryAsync(list, id, secret, conn, ct));
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested) { _log.LogInformation("The public list's tunnel closed: {Message}", e.Message); }
        catch (OperationCanceledException) { }
        finally { if (_tunnel?.Token == ct) _tunnel = null; }
    }

    private async Task CarryAsync(string list, string id, string secret, string conn, CancellationToken ct)
    {
        int port = 0;
        try
        {
            using var carriage = Socket(id, secret);
            await carriage.ConnectAsync(new Uri($"{list}/api/tunnel/{conn}"), ct);
            using var game = new TcpClient();
            await game.ConnectAsync(IPAddress.Loopback, Lan.Port, ct);
            // The game sees this connection as loopback, so it is marked as relayed: a visitor is
            // never taken for the host.
            port = ((IPEndPoint)game.Client.LocalEndPoint!).Port;
            Lan.MarkRelayed(port);
            await ServerList.Pump(game.GetStream(), carriage, ct);
        }
        catch (Exception e) { _log.LogInformation("A relayed visitor was dropped: {Message}", e.Message); }
        finally { if (port > 0) Lan.RelayedClosed(port); }
    }

    private static ClientWebSocket Socket(string id, string secret)
    {
        var s = new ClientWebSocket();
        s.Options.SetRequestHeader("X-Chirp-List-Id", id);
        s.Options.SetRequestHeader("X-Chirp-List-Secret", secret);
        return s;
    }
}
