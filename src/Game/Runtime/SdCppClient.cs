using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinobex.Game.Runtime;

/// <summary>
/// Paints pictures on the built-in stable-diffusion.cpp server (sd-server), through its
/// OpenAI-style images endpoint. The server is started on first use.
/// </summary>
public class SdCppClient
{
    /// <summary>
    /// Its own client, without the shared one's 100 s limit: a picture on the processor can take
    /// longer, and the settings' timeout is the limit instead.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly RuntimeManager _runtime;

    public SdCppClient(RuntimeManager runtime) => _runtime = runtime;

    /// <summary>One square picture of the settings' size, as PNG bytes.</summary>
    public async Task<byte[]> GenerateAsync(ImageSettings s, string prompt, string negative, long seed, CancellationToken ct)
    {
        var url = await _runtime.EnsurePicturesAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(s.TimeoutSeconds));
        var body = new JsonObject
        {
            ["prompt"] = prompt,
            ["negative_prompt"] = negative,
            ["seed"] = seed,
            ["width"] = s.Size,
            ["height"] = s.Size,
            ["size"] = $"{s.Size}x{s.Size}",
            ["steps"] = s.Steps,
            ["cfg_scale"] = s.Cfg,
            ["n"] = 1,
            ["response_format"] = "b64_json",
        };
        try
        {
            using var response = await Http.PostAsync(url + "/v1/images/generations", JsonContent.Create(body), timeout.Token);
            var text = await response.Content.ReadAsStringAsync(timeout.Token);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"The picture engine answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            var b64 = JsonNode.Parse(text)?["data"]?[0]?["b64_json"]?.ToString();
            return string.IsNullOrEmpty(b64)
                ? throw new InvalidOperationException("The picture engine sent no picture.")
                : Convert.FromBase64String(b64);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"The picture engine took longer than {s.TimeoutSeconds} s.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("The picture engine's answer wasn't JSON.", ex);
        }
    }
}
