// Stand-in for a ComfyUI server and for stable-diffusion.cpp's sd-server: no picture renderer can
// be had here, so this draws a plain PNG from the prompt and seed (see Png.cs). Both HTTP APIs are
// served by the same process.

using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PictureStandIn;

/// <summary>Builds the stand-in picture server.</summary>
public static class Server
{
    /// <summary>One rendered ComfyUI prompt, kept in memory.</summary>
    sealed record Job(int Number, string SaveNodeId, string FileName);

    /// <summary>
    /// The configured, not-started app. Reads <c>--port</c>/<c>--listen-port</c>,
    /// <c>--host</c>/<c>--listen-ip</c> and <c>--checkpoints</c>; every other flag (and its value,
    /// if it has one) is ignored. Defaults: 127.0.0.1:8188, <c>./checkpoints</c>.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        string host = "127.0.0.1", port = "8188";
        var checkpoints = Path.Combine(Directory.GetCurrentDirectory(), "checkpoints");
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[i + 1] : null;
            switch (args[i])
            {
                case "--port" or "--listen-port" when value is not null: port = value; break;
                case "--host" or "--listen-ip" when value is not null: host = value; break;
                case "--checkpoints" when value is not null: checkpoints = value; break;
            }
            if (value is not null && args[i].StartsWith('-')) i++;
        }

        // Command-line args are not handed to the host: sd-server's flags mean nothing to it.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions());
        builder.WebHost.UseUrls($"http://{host}:{port}");
        var app = builder.Build();

        var jobs = new ConcurrentDictionary<string, Job>();
        var files = new ConcurrentDictionary<string, byte[]>();
        var counter = 0;

        // --- ComfyUI-style API ---

        app.MapGet("/system_stats", () => Results.Json(new
        {
            system = new
            {
                os = OperatingSystem.IsWindows() ? "nt" : "posix",
                comfyui_version = "stand-in",
                python_version = "",
                embedded_python = false,
            },
            devices = new[]
            {
                new { name = "stand-in (no GPU)", type = "cpu", index = 0, vram_total = 0, vram_free = 0, torch_vram_total = 0, torch_vram_free = 0 },
            },
        }));

        // Real ComfyUI lists the checkpoint files in its models folder here. This stub reads the
        // --checkpoints folder instead, creating it if missing, and when the folder holds none it
        // lists one made-up name where ComfyUI would give an empty list.
        app.MapGet("/object_info/CheckpointLoaderSimple", () =>
        {
            Directory.CreateDirectory(checkpoints);
            var names = Directory.EnumerateFiles(checkpoints)
                .Select(Path.GetFileName)
                .Where(n => n!.EndsWith(".safetensors", StringComparison.OrdinalIgnoreCase)
                    || n.EndsWith(".ckpt", StringComparison.OrdinalIgnoreCase)
                    || n.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal)
                .ToList();
            if (names.Count == 0) names.Add("stand-in.safetensors");
            return Results.Json(new Dictionary<string, object>
            {
                ["CheckpointLoaderSimple"] = new { input = new { required = new { ckpt_name = new object[] { names, new { } } } } },
            });
        });

        // ComfyUI checks the workflow, reports bad nodes in node_errors and renders later from a
        // queue. This stub checks nothing and draws the picture at once, so /history holds the
        // finished job as soon as /prompt returns.
        app.MapPost("/prompt", async (HttpRequest req) =>
        {
            var workflow = (await ReadJson(req))?["prompt"] as JsonObject;
            if (workflow is null)
                return Results.Json(new { error = new { type = "invalid_prompt", message = "No prompt object in the request." }, node_errors = new { } }, statusCode: 400);

            long seed = 0;
            int width = 512, height = 512;
            string? positiveId = null, saveId = null;
            var texts = new List<(string Id, string Text)>();
            foreach (var (id, node) in workflow)
            {
                if (node is not JsonObject { } n || n["inputs"] is not JsonObject inputs) continue;
                var type = Text(n["class_type"]);
                seed = Number(inputs["seed"]) ?? Number(inputs["noise_seed"]) ?? seed;
                width = Clamp(Number(inputs["width"]) ?? width);
                height = Clamp(Number(inputs["height"]) ?? height);
                if (type == "CLIPTextEncode" && Text(inputs["text"]) is { } text) texts.Add((id, text));
                if (inputs["positive"] is JsonArray { Count: > 0 } link && Text(link[0]) is { } linked) positiveId = linked;
                if (type == "SaveImage") saveId = id;
            }
            var prompt = texts.FirstOrDefault(t => t.Id == positiveId).Text ?? texts.FirstOrDefault().Text ?? "";

            var number = Interlocked.Increment(ref counter);
            var promptId = Guid.NewGuid().ToString();
            var fileName = $"standin_{number}_.png";
            files[fileName] = Png.Draw(prompt, seed, width, height);
            jobs[promptId] = new Job(number, saveId ?? "9", fileName);
            return Results.Json(new { prompt_id = promptId, number, node_errors = new { } });
        });

        app.MapGet("/history/{promptId}", (string promptId) =>
        {
            if (!jobs.TryGetValue(promptId, out var job)) return Results.Json(new { });
            return Results.Json(new Dictionary<string, object>
            {
                [promptId] = new
                {
                    prompt = new object[] { job.Number, promptId, new { }, new { }, Array.Empty<object>() },
                    outputs = new Dictionary<string, object>
                    {
                        [job.SaveNodeId] = new { images = new[] { new { filename = job.FileName, subfolder = "", type = "output" } } },
                    },
                    status = new { status_str = "success", completed = true, messages = Array.Empty<object>() },
                },
            });
        });

        // Only filename is read. ComfyUI's subfolder and type parameters are ignored, and pictures
        // live only in this process's memory.
        app.MapGet("/view", (string? filename) =>
            filename is not null && files.TryGetValue(filename, out var png) ? Results.Bytes(png, "image/png") : Results.NotFound());

        // ComfyUI unloads models or frees memory here; this stub does nothing but answer 200.
        app.MapPost("/free", () => Results.Ok());

        // --- sd-server-style (OpenAI images) API ---

        app.MapGet("/v1/models", () => Results.Json(new
        {
            @object = "list",
            data = new[] { new { id = "sd-cpp-local", @object = "model", owned_by = "stand-in" } },
        }));

        app.MapPost("/v1/images/generations", async (HttpRequest req) =>
        {
            var body = await ReadJson(req);
            if (body is null || Text(body["prompt"]) is not { Length: > 0 } prompt)
                return Results.Json(new { error = new { message = "A prompt is required." } }, statusCode: 400);

            int width = Clamp(Number(body["width"]) ?? 512), height = Clamp(Number(body["height"]) ?? 512);
            if (Text(body["size"]) is { } size && size.Split('x', 'X') is [var w, var h] && int.TryParse(w, out var sw) && int.TryParse(h, out var sh))
                (width, height) = (Clamp(sw), Clamp(sh));
            var seed = Number(body["seed"]) ?? -1;
            if (seed < 0) seed = Random.Shared.NextInt64();
            var n = (int)Math.Clamp(Number(body["n"]) ?? 1, 1, 8);

            var data = Enumerable.Range(0, n)
                .Select(i => new { b64_json = Convert.ToBase64String(Png.Draw(prompt, seed + i, width, height)) })
                .ToArray();
            return Results.Json(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data });
        });

        return app;
    }

    static int Clamp(long size) => (int)Math.Clamp(size, 64, 2048);

    /// <summary>The request body as a JSON object, or null when it isn't one.</summary>
    static async Task<JsonObject?> ReadJson(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>A JSON string, or null.</summary>
    static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>A JSON number as a long (seeds may be unsigned 64-bit), or null.</summary>
    static long? Number(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<ulong>(out var u)) return unchecked((long)u);
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return null;
    }
}
