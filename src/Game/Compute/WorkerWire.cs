using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Brinobex.Game.Compute;

/// <summary>
/// How a farm computer (the local app) talks with the main app: one WebSocket, JSON text frames.
/// Requests flow main → farm (numbered, so answers are out of order), everything else (hello, capabilities, pokes)
/// flows farm → main.
/// </summary>
public static class WorkerWire
{
    public const string TokenHeader = "X-Chirp-Worker";
    public const string Path = "/worker";
    /// <summary>A picture comes back as base64 inside the result, ~4 MB is a 1280×1280 PNG with room to spare.</summary>
    public const int MaxMessageBytes = 12 * 1024 * 1024;

    /// <summary>
    /// Serialized before taking the gate so only the send itself is held; the gate is needed
    /// because a WebSocket allows one send at a time and answers, cancels and pokes share it.
    /// </summary>
    public static async Task SendAsync(WebSocket ws, SemaphoreSlim gate, JsonObject message, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await gate.WaitAsync(ct);
        try
        { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        finally { gate.Release(); }
    }

    public static async Task<JsonObject?> ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        // Frames arrive in chunks of up to 64 KB; they are gathered in the stream until the
        // end-of-message flag.
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) { return null; }
            ms.Write(buffer, 0, result.Count);
            // Checked after each chunk, so the stream holds at most one chunk beyond
            // MaxMessageBytes before this throws.
            if (ms.Length > MaxMessageBytes) { throw new InvalidDataException("Worker message too large."); }
            if (result.EndOfMessage) { break; }
        }
        // Valid JSON that isn't an object (an array, a number) is treated the same as a broken
        // message.
        return JsonNode.Parse(Encoding.UTF8.GetString(ms.ToArray())) as JsonObject
            ?? throw new InvalidDataException("Not a JSON object.");
    }

    /// <summary>Close politely, never throwing (the other side may already be gone).</summary>
    public static async Task CloseQuietlyAsync(WebSocket ws, string reason)
    {
        try
        {
            // Closing in any other state would throw; CloseReceived still needs our half of the
            // close handshake.
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
            { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, new CancellationTokenSource(2000).Token); }
        }
        catch { }
    }
}
