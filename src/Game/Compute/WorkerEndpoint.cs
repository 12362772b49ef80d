using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace Brinobex.Game.Compute;

/// <summary>
/// A connected worker, as the compute endpoint it plays: requests go down the socket (numbered), answers
/// come back and are matched by number, so the AI and the pictures of different games share the one wire.
/// </summary>
public sealed class WorkerEndpoint : ComputeEndpoint
{
    /// <summary>How long one request may take before this endpoint is given up on.</summary>
    public static TimeSpan JobTimeout { get; set; } = TimeSpan.FromMinutes(3);

    private readonly WebSocket _ws;
    private readonly string _name;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by the request id; an entry lives only while CallAsync awaits it, so a late or unknown
    /// result is dropped by the read loop.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _pending = new();
    private volatile bool _open = true;

    public WorkerEndpoint(WebSocket ws, string handle)
    {
        _ws = ws;
        _name = "@" + handle + "'s PC";
    }

    public override string Name => _name;
    public override bool Connected => _open && _ws.State == WebSocketState.Open;

    /// <summary>Capabilities as the app and the browser should see them. Set when the worker's hello arrives or settings change.</summary>
    public void ApplyCapabilities(JsonObject m)
    {
        // A key left out of the message keeps the current value, so a settings message can change
        // one thing alone.
        LendsAi = m["lendAi"]?.GetValue<bool>() ?? LendsAi;
        LendsPictures = m["lendPictures"]?.GetValue<bool>() ?? LendsPictures;
        // Out-of-range numbers from the worker are pulled into range, not refused: parallel 9
        // becomes 4, tierRank -2 becomes 0.
        if (m["parallel"] is JsonValue pv && pv.TryGetValue<int>(out var p)) { Parallel = Math.Clamp(p, 1, 4); }
        if (m["tierRank"] is JsonValue rv && rv.TryGetValue<int>(out var r)) { TierRank = Math.Clamp(r, 0, 4); }
        var tn = m["tierName"]?.GetValue<string>();
        if (tn != null) { TierName = tn.Length > 60 ? tn[..60] : tn; }
        if (m["context"] is JsonValue cv && cv.TryGetValue<int>(out var c)) { Context = Math.Clamp(c, 0, 1_000_000); }
    }

    public override async Task<string> ChatAsync(ChatRequest request, CancellationToken ct)
    {
        if (!LendsAi) { throw new EndpointUnavailableException(Name + " isn't lending its AI."); }
        var message = new JsonObject
        {
            ["type"] = "chat",
            ["system"] = request.System,
            ["user"] = request.User,
            ["schemaName"] = request.SchemaName,
            ["schema"] = request.Schema.DeepClone()
        };
        var result = await CallAsync(message, ct);
        var content = result["content"]?.GetValue<string>();
        return content ?? throw new LlmException(Name + " sent no answer.");
    }

    public override async Task<byte[]> PaintAsync(string prompt, string negative, long seed, CancellationToken ct)
    {
        if (!LendsPictures) { throw new EndpointUnavailableException(Name + " isn't lending picture generation."); }
        var message = new JsonObject
        {
            ["type"] = "paint",
            ["prompt"] = prompt,
            ["negative"] = negative,
            ["seed"] = seed
        };
        var result = await CallAsync(message, ct);
        var b64 = result["png"]?.GetValue<string>() ?? "";
        var bytes = Convert.FromBase64String(b64);
        // Checks the first four PNG signature bytes and at least the 8-byte signature length;
        // empty or missing base64 decodes to zero bytes and fails here.
        if (bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4E || bytes[3] != 0x47)
        { throw new InvalidDataException(Name + " didn't send a PNG."); }
        return bytes;
    }

    private async Task<JsonObject> CallAsync(JsonObject message, CancellationToken ct)
    {
        if (!Connected) { throw new EndpointUnavailableException(Name + " has disconnected."); }
        var id = Guid.NewGuid().ToString("N");
        message["id"] = id;
        // Continuations run asynchronously so completing this from the read loop doesn't run the
        // caller's code on the receive thread and stall further reads.
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a fast answer always finds its entry.
        _pending[id] = tcs;
        try
        {
            await WorkerWire.SendAsync(_ws, _gate, message, ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(JobTimeout);
            // Either the caller's token or the timeout ends the wait; both surface as
            // OperationCanceledException below.
            using var reg = timeout.Token.Register(() => tcs.TrySetCanceled());
            JsonObject result;
            try
            { result = await tcs.Task; }
            catch (OperationCanceledException)
            {
                // Tell the farm to stop; the caller's own cancellation passes through, anything else was the
                // timeout.
                _ = SendQuietlyAsync(new JsonObject { ["type"] = "cancel", ["id"] = id });
                // ct alone tells the two apart: if the caller didn't cancel, the linked source
                // fired from JobTimeout.
                if (ct.IsCancellationRequested) { throw; }
                throw new TimeoutException(Name + " took too long.");
            }
            if (result["ok"]?.GetValue<bool>() != true)
            {
                var error = result["error"]?.GetValue<string>() ?? "failed";
                // A turned-off model is unavailability (the switcher's sense of it), not a final 
                // answer: the game's next thought goes to whoever else is up.
                if (error == "busy" || error == "not lending that") { throw new EndpointUnavailableException(Name + ": " + error, error == "busy"); }
                throw new LlmException(Name + ": " + error);
            }
            return result;
        }
        finally { _pending.TryRemove(id, out _); }
    }

    private async Task SendQuietlyAsync(JsonObject m)
    {
        try { await WorkerWire.SendAsync(_ws, _gate, m, CancellationToken.None); }
        catch { }
    }

    /// <summary>Sends any other message to the worker.</summary>
    public Task SendAsync(JsonObject m, CancellationToken ct) => WorkerWire.SendAsync(_ws, _gate, m, ct);

    /// <summary>Reads the worker's answers until the socket dies, then fails whatever was still waiting.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var message = await WorkerWire.ReceiveAsync(_ws, ct);
                if (message == null) { break; }
                switch (message["type"]?.GetValue<string>())
                {
                    case "result":
                        // A result whose id was already removed (timed out or cancelled) is
                        // ignored.
                        if (message["id"]?.GetValue<string>() is { } rid && _pending.TryGetValue(rid, out var tcs))
                        { tcs.TrySetResult(message); }
                        break;
                    case "settings":
                        ApplyCapabilities(message);
                        break;
                }
            }
        }
        catch when (!ct.IsCancellationRequested) { }
        finally
        {
            // Marked closed before failing the waiters so no new CallAsync slips in and waits
            // forever.
            _open = false;
            foreach (var tcs in _pending.Values) { tcs.TrySetException(new EndpointUnavailableException(Name + " disconnected.")); }
            await WorkerWire.CloseQuietlyAsync(_ws, "bye");
        }
    }

    /// <summary>Politely closes the socket. The read loop over it ends, and that end is the disconnecting.</summary>
    public async Task DisconnectAsync(string reason)
    {
        _open = false;
        try { await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, new CancellationTokenSource(1000).Token); }
        catch { }
        // Abort after the close attempt, so the read loop in RunAsync ends even if the worker
        // never answers the close.
        _ws.Abort();
    }
}
