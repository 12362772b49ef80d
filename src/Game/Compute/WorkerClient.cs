using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game.Compute;

/// <summary>
/// Lending connection states, Off being the default value.
/// </summary>
public enum LendState
{
    Off,
    Connecting,
    Connected,
    Refused,
    Error,
}

/// <summary>
/// The other end of <see cref="WorkerHub"/>: opens the socket to the host's invite link, says
/// hello, and from then on runs the jobs <i>it</i> asks for, with this PC's own model or its own
/// painters.
///
/// <para>Everything that arrives is untrusted: it's a prompt, or a prompt for a picture. The only
/// things it can do here are send text to this PC's own model, or paint, with the user's opt-outs
/// enforced before it's touched. Nothing else exists in the worker protocol at all.</para>
/// </summary>
public class WorkerClient
{
    private readonly SettingsStore _settings;
    private readonly LlmClient _llm;
    private readonly AvatarService _avatars;
    private readonly ILogger<WorkerClient> _log;

    private readonly ConcurrentDictionary<string, CancellationTokenSource> _jobs = new();
    private int _running;
    /// <summary>One connection cycle's "stop now", linked into every job on it, so a settings
    /// change stops this cycle's work instead of letting it answer on a dead socket.</summary>
    private CancellationTokenSource _reconnect = new();

    public LendState State { get; private set; }
    public string? Message { get; private set; }
    public int Running => Volatile.Read(ref _running);
    public int JobsDone { get; private set; }
    public int JobsFailed { get; private set; }
    public double AverageSeconds { get; private set; }
    public DateTime? ConnectedSince { get; private set; }

    public event Action? Changed;

    internal static double ReconnectDelayScale { get; set; } = 1d;

    /// <summary>How a host's connection is opened: exactly <see cref="WorkerUri"/>, with the
    /// token in the `X-Chirp-Worker` header.</summary>
    internal Func<Uri, string, CancellationToken, Task<WebSocket>> Connect { get; set; } =
        async (uri, token, ct) =>
        {
            var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader(WorkerWire.TokenHeader, token);
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            await ws.ConnectAsync(uri, ct);
            return ws;
        };

    public WorkerClient(SettingsStore settings, LlmClient llm, AvatarService avatars,
        ILogger<WorkerClient> log)
    {
        _settings = settings;
        _llm = llm;
        _avatars = avatars;
        _log = log;
        settings.LendChanged += () =>
        {
            try { _reconnect.Cancel(); } catch (ObjectDisposedException) { }
        };
        // A runtime change while lending may leave the current connection on a stale token:
        // start over with what the settings hold now.
        settings.RuntimeChanged += () =>
        {
            // Runtime changes only force a reconnect while lending. When lending is off, the loop
            // is waiting and will read fresh settings anyway.
            if (settings.Lend.Lending)
                try { _reconnect.Cancel(); } catch (ObjectDisposedException) { }
        };
        _ = Task.Run(LoopAsync);
    }

    private void Set(LendState state, string? message)
    {
        State = state;
        Message = message;
        // Listener exceptions are swallowed so a faulty UI handler can't stop the connection loop.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>The host's socket address for an invite link's host part: worker traffic is
    /// <i>only</i> ever this one path on the same port, never an address of its own choosing.</summary>
    public static Uri WorkerUri(string hostUrl)
    {
        // Only the scheme and authority of the host URL survive, because Path is overwritten.
        // https maps to wss and any other scheme maps to ws.
        var b = new UriBuilder(hostUrl.Trim().TrimEnd('/'));
        b.Scheme = b.Scheme == "https" ? "wss" : "ws";
        b.Path = WorkerWire.Path;
        return b.Uri;
    }

    private async Task LoopAsync()
    {
        var failures = 0;
        while (true)
        {
            // Each cycle gets a fresh token source, so a cancel from a settings change only ends
            // the cycle that was running when it fired.
            _reconnect = new CancellationTokenSource();
            var stop = _reconnect.Token;
            var s = _settings.Lend;
            if (!s.Lending)
            {
                Set(LendState.Off, null);
                // Nothing to do until the settings change.
                try { await Task.Delay(Timeout.Infinite, stop); }
                catch (OperationCanceledException) { /* a settings change: re-read what we hold */ }
                continue;
            }

            try
            {
                Set(LendState.Connecting, $"Connecting to {s.HostUrl}…");
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                using var ws = await Connect(WorkerUri(s.HostUrl), s.WorkerToken, cts.Token);
                await RunAsync(ws, s, stop);
                failures = 0;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // a settings change: re-read what we hold and go again
                failures = 0;
                continue;
            }
            catch (WebSocketException ex) when (ex.Message.Contains("403"))
            {
                Set(LendState.Refused, "The host turned this connection away: it may be running "
                    + "a different game now. Rejoin from the main menu.");
                failures++;
            }
            catch (Exception ex)
            {
                Set(LendState.Error, $"Can't reach the host: {ex.Message}");
                failures++;
            }
            finally
            {
                // Jobs are stopped here because their replies would go to a socket that is already
                // gone. A job that finished a moment ago may already have disposed its source,
                // hence the guard.
                ConnectedSince = null;
                // a finished connection can't deliver any results: stop its jobs.
                foreach (var j in _jobs.Values)
                    try { j.Cancel(); } catch (ObjectDisposedException) { } // finished a moment ago
            }
            // The backoff grows by 5 seconds per consecutive failure and caps at 60. One failure
            // waits 5s, three wait 15s, twelve or more wait 60s, and a clean end (failures 0)
            // still waits 5s before reconnecting.
            var delay = TimeSpan.FromSeconds(
                Math.Min(60, 5 * Math.Max(1, failures)) * ReconnectDelayScale);
            // A settings change during the wait cancels it and resets the failure count, so the
            // new settings are tried at once instead of after the old backoff.
            try { await Task.Delay(delay, stop); }
            catch (OperationCanceledException) { failures = 0; }
        }
    }

    private async Task RunAsync(WebSocket ws, LendSettings s, CancellationToken stop)
    {
        // Every send on this socket goes through one gate, because concurrent jobs may reply at
        // once and a WebSocket allows only one send at a time.
        var gate = new SemaphoreSlim(1, 1);
        var (rank, name, parallel, context) = _llm.LocalEngineInfo();
        // The advertised parallelism is the smaller of the user's limit and the engine's, kept
        // within 1 to 4. For example, MaxParallel 8 with an engine reporting 2 gives 2, and 0 with
        // 0 gives 1.
        parallel = Math.Clamp(Math.Min(s.MaxParallel, parallel), 1, 4);
        // Pictures are offered only when the user allows them and the painters are enabled, and
        // the same value gates paint jobs below, so hello and enforcement agree.
        var lendPictures = s.LendPictures && _avatars.Enabled;

        await WorkerWire.SendAsync(ws, gate, new JsonObject
        {
            ["type"] = "hello",
            ["lendAi"] = s.LendAi,
            ["lendPictures"] = lendPictures,
            ["parallel"] = parallel,
            ["tierRank"] = rank,
            ["tierName"] = name,
            ["context"] = context,
        }, stop);
        var welcome = await WorkerWire.ReceiveAsync(ws, stop);
        // Anything but a welcome ends this cycle as an error, and no jobs are read before it
        // arrives.
        if (welcome?["type"]?.GetValue<string>() != "welcome")
            throw new InvalidDataException("The host didn't accept this PC.");

        ConnectedSince = DateTime.UtcNow;
        var handle = welcome["handle"]?.GetValue<string>();
        var prefix = handle != null ? "@" + handle + " in " : "";
        Set(LendState.Connected, "Lending as " + prefix
            + (welcome["world"]?.GetValue<string>() ?? s.HostUrl));

        try
        {
            while (!stop.IsCancellationRequested)
            {
                var m = await WorkerWire.ReceiveAsync(ws, stop);
                // A null message means the socket closed, so the loop ends and the cycle reports
                // that the host closed it.
                if (m is null) break;
                var id = m["id"]?.GetValue<string>() ?? "";
                switch (m["type"]?.GetValue<string>())
                {
                    case "cancel":
                        if (_jobs.TryRemove(id, out var c))
                            try { c.Cancel(); } catch (ObjectDisposedException) { }
                        break;
                    // Both busy cases come before the lending cases, so a full worker answers
                    // "busy" even for a job type it wouldn't lend. Running counts jobs already
                    // started, so a burst of requests read before any job increments it can
                    // briefly exceed parallel.
                    case "chat" when Running >= parallel:
                    case "paint" when Running >= parallel:
                        await WorkerWire.SendAsync(ws, gate, new JsonObject
                        {
                            ["type"] = "result",
                            ["id"] = id,
                            ["ok"] = false,
                            ["error"] = "busy",
                        }, stop);
                        break;
                    case "chat" when s.LendAi:
                    case "paint" when lendPictures:
                        _ = Task.Run(() => DoJobAsync(ws, gate, m, id, stop));
                        break;
                    default:
                        await WorkerWire.SendAsync(ws, gate, new JsonObject
                        {
                            ["type"] = "result",
                            ["id"] = id,
                            ["ok"] = false,
                            ["error"] = "not lending that",
                        }, stop);
                        break;
                }
            }
        }
        finally
        {
            // Best-effort goodbye: the host's own close handler drops this worker at once either way.
            await WorkerWire.CloseQuietlyAsync(ws, "stopped lending");
        }
        Set(LendState.Error, "The host closed the connection.");
    }

    private async Task DoJobAsync(WebSocket ws, SemaphoreSlim gate, JsonObject m, string id,
        CancellationToken stop)
    {
        // The job's source is linked to the cycle token, so a settings change or the end of the
        // connection cancels it, as does a host "cancel" found by id in _jobs.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // A duplicate id replaces the earlier entry, so a later "cancel" reaches only the newest
        // job with that id. Whichever job finishes first removes the entry for both.
        _jobs[id] = cts;
        Interlocked.Increment(ref _running);
        Changed?.Invoke();
        var reply = new JsonObject { ["type"] = "result", ["id"] = id };
        var sw = Stopwatch.StartNew();
        try
        {
            if (m["type"]?.GetValue<string>() == "chat")
            {
                var system = m["system"]?.GetValue<string>() ?? "";
                var user = m["user"]?.GetValue<string>() ?? "";
                // Combined prompt length is capped at 400,000 characters before anything reaches
                // the local model.
                if (system.Length + user.Length > 400_000) throw new InvalidDataException("Prompt too large.");
                // A chat job without a schema is refused. The schema is deep-cloned so the request
                // doesn't share a node with the incoming message.
                var schema = m["schema"] ?? throw new InvalidDataException("A JSON schema is required.");
                var req = new ChatRequest(system, user, m["schemaName"]?.GetValue<string>() ?? "answer",
                    schema.DeepClone());
                reply["content"] = await _llm.LocalChatAsync(req, true, cts.Token);
            }
            else
            {
                var png = await _avatars.PaintLocalAsync(
                    m["prompt"]?.GetValue<string>() ?? "", m["negative"]?.GetValue<string>() ?? "",
                    m["seed"]?.GetValue<long>() ?? 1, cts.Token);
                reply["png"] = Convert.ToBase64String(png);
            }
            reply["ok"] = true;
            reply["seconds"] = sw.Elapsed.TotalSeconds;
            JobsDone++;
            // The first job sets the average outright. After that it is an exponential average
            // weighting the newest job 0.2, so 10s then 20s gives 12s.
            AverageSeconds = JobsDone == 1 ? sw.Elapsed.TotalSeconds
                : AverageSeconds * 0.8 + sw.Elapsed.TotalSeconds * 0.2;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            reply["ok"] = false;
            reply["error"] = "cancelled";
        }
        catch (Exception ex)
        {
            JobsFailed++;
            reply["ok"] = false;
            // The error text sent to the host is cut to 300 characters, while the full message is
            // only logged locally.
            reply["error"] = ex.Message.Length > 300 ? ex.Message[..300] : ex.Message;
            _log.LogWarning("Job for the host failed: {Message}", ex.Message);
        }
        finally
        {
            _jobs.TryRemove(id, out _);
            Interlocked.Decrement(ref _running);
        }
        // A reply that can't be sent is dropped silently, since the connection is usually ending
        // when that happens.
        try { await WorkerWire.SendAsync(ws, gate, reply, stop); } catch { }
        Changed?.Invoke();
    }

    public record JoinResult(string LoginUrl, LendSettings Lend, JoinedGame Game,
        bool Rejoined);

    /// <summary>Paste an invite link (what the host sees at the bottom of the page): joins the
    /// world and returns the settings to start lending with plus a local record to rejoin with.</summary>
    /// <remarks>The host is whoever the link points at, but only the <i>host</i> part: the path
    /// must start with <c>join/CODE</c>, and the socket opened ever after is always <c>/worker</c>
    /// on that same host and port. A worker never sends its token to any other address, so nobody
    /// can hand out a link that steers this app's token somewhere else.</remarks>
    public static async Task<JoinResult> JoinAsync(HttpClient http, string inviteLink,
        IEnumerable<JoinedGame> joinedBefore, CancellationToken ct = default)
    {
        var (hostUrl, invite) = ParseInvite(inviteLink);
        // Tokens from earlier joins to this same host are sent along, which lets the host
        // recognise a returning PC and report it as rejoined.
        var tokens = joinedBefore.Where(j => j.HostUrl == hostUrl)
            .Select(j => j.WorkerToken).ToList();
        using var resp = await http.PostAsJsonAsync($"{hostUrl}/join/{Uri.EscapeDataString(invite)}/app",
            new { tokens }, ct);
        return await ReadJoinAsync(resp, hostUrl, ct);
    }

    /// <exception cref="ArgumentException">The link must be absolute (http or https), and its
    /// path must start with "join" followed by the invite code.</exception>
    private static (string hostUrl, string invite) ParseInvite(string inviteLink)
    {
        if (!Uri.TryCreate(inviteLink.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException(
                "Paste the whole invite link, e.g. http://192.168.1.20:5283/join/ABCD2345.");
        var segs = uri.AbsolutePath.Trim('/').Split('/');
        if (segs.Length < 2 || !segs[0].Equals("join", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "That doesn't look like a Brinobex invite link (it should end in /join/CODE).");
        // Only scheme, host and port are kept. Anything after the code in the path, and any query,
        // is dropped.
        return (uri.GetLeftPart(UriPartial.Authority), segs[1]);
    }

    /// <summary>Rejoin a world from the record the joining PC kept: the host authenticates by this
    /// PC's worker token and hands the settings back. Needs the host to be running.</summary>
    public static async Task<JoinResult> RejoinAsync(HttpClient http, JoinedGame game, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, game.HostUrl + "/rejoin");
        req.Headers.Add(WorkerWire.TokenHeader, game.WorkerToken);
        HttpResponseMessage resp;
        try { resp = await http.SendAsync(req, ct); }
        catch (HttpRequestException) { throw new InvalidOperationException($"Can't reach {game.HostUrl}: is your friend's Brinobex running?"); }
        using (resp)
        {
            // 403 and 404 are both read as the world not running. Other failures surface the
            // host's error text through ReadJoinAsync.
            if (resp.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
                throw new InvalidOperationException($"Your friend isn't running {game.WorldName} right now. Ask them to open it, then try again.");
            return await ReadJoinAsync(resp, game.HostUrl, ct);
        }
    }

    private static async Task<JoinResult> ReadJoinAsync(
        HttpResponseMessage resp, string hostUrl, CancellationToken ct)
    {
        var text = await resp.Content.ReadAsStringAsync(ct);
        JsonObject? body = null;
        try { body = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { }
        // A non-JSON body or a failed status both throw. The host's "error" field is preferred,
        // then the HTTP status code.
        if (!resp.IsSuccessStatusCode || body is null)
            throw new InvalidOperationException(body?["error"]?.GetValue<string>()
                ?? $"The host said no (HTTP {(int)resp.StatusCode}).");
        // Missing fields become empty strings rather than null, so a partial reply still yields
        // settings, which then fail when connecting.
        string Val(string k) => body[k]?.GetValue<string>() ?? "";
        var settings = new LendSettings
        {
            HostUrl = hostUrl,
            WorkerToken = Val("workerToken"),
            HostWorld = Val("world"),
            PlayerHandle = Val("handle"),
        };
        var game = new JoinedGame
        {
            HostUrl = hostUrl, WorldId = Val("worldId"), WorldName = Val("world"),
            Handle = Val("handle"), Name = Val("name"), Code = Val("code"),
            WorkerToken = Val("workerToken"),
        };
        return new JoinResult(hostUrl + Val("login"), settings, game, body["rejoined"]?.GetValue<bool>() ?? false);
    }
}
