// Stand-in for an OpenAI-style chat completions server (e.g. LM Studio, llama.cpp's llama-server),
// used here because no LLM server can be had. Replies are built from the request's own words.

using System.Text.Json;
using System.Text.Json.Nodes;

namespace ChatStandIn;

/// <summary>Builds the stand-in chat server: <c>GET /v1/models</c> and <c>POST /v1/chat/completions</c>.</summary>
public static class Server
{
    static int _calls;

    /// <summary>
    /// Returns the configured, not-yet-started app. Reads <c>--host H</c> (default 127.0.0.1),
    /// <c>--port N</c> (default 5300; 0 picks a free port) and <c>--alias NAME</c> (the listed model,
    /// default "stand-in-chat"); every other llama-server style flag is ignored.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        string host = "127.0.0.1", port = "5300", model = "stand-in-chat";
        for (var i = 0; i + 1 < args.Length; i++)
            switch (args[i])
            {
                case "--host": host = args[++i]; break;
                case "--port": port = args[++i]; break;
                case "--alias": model = args[++i]; break;
            }

        // Args are not handed to the builder: its command-line config rejects short flags like -m.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions());
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://{host}:{port}");
        var app = builder.Build();

        app.MapGet("/v1/models", () => Results.Json(new JsonObject
        {
            ["object"] = "list",
            ["data"] = new JsonArray(new JsonObject { ["id"] = model, ["object"] = "model", ["owned_by"] = "stand-in" }),
        }));

        app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
        {
            JsonNode? body;
            try { body = await JsonNode.ParseAsync(request.Body); }
            catch (JsonException) { return Error("The request body is not valid JSON."); }
            if (body is not JsonObject || body["messages"] is not JsonArray { Count: > 0 } messages)
                return Error("The request has no messages.");

            var user = Texts(messages, "user");
            var system = Texts(messages, "system");
            var prompt = user.Length + system.Length > 0 ? $"{user}\n{system}" : Texts(messages, "assistant");
            var filler = new Filler(user, system, prompt, Interlocked.Increment(ref _calls));

            string content;
            var format = body["response_format"];
            var type = (format as JsonObject)?["type"]?.ToString();
            if (type == "json_schema" && (format as JsonObject)?["json_schema"] is JsonObject js && js["schema"] is JsonNode schema)
                content = filler.Fill(schema)?.ToJsonString() ?? "null";
            else if (type == "json_object")
                content = new JsonObject { ["text"] = filler.Text() }.ToJsonString();
            else
            {
                content = filler.Text();
                if (body["max_tokens"] is JsonValue v && v.TryGetValue(out int max) && max > 0 && content.Length > 4 * max)
                    content = content[..(4 * max)].TrimEnd();
            }

            int promptTokens = Math.Max(1, prompt.Length / 4), completionTokens = Math.Max(1, content.Length / 4);
            return Results.Json(new JsonObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..24],
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                    ["finish_reason"] = "stop",
                }),
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = promptTokens,
                    ["completion_tokens"] = completionTokens,
                    ["total_tokens"] = promptTokens + completionTokens,
                },
            });
        });
        return app;
    }

    static IResult Error(string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message } }, statusCode: 400);

    /// <summary>The text of every message with this role, newest first; image parts are skipped.</summary>
    static string Texts(JsonArray messages, string role) => string.Join("\n", messages.Reverse()
        .OfType<JsonObject>().Where(m => m["role"]?.ToString() == role)
        .Select(m => m["content"] switch
        {
            JsonValue s when s.GetValueKind() == JsonValueKind.String => s.GetValue<string>(),
            JsonArray parts => string.Join("\n", parts
                .OfType<JsonObject>().Where(p => p["type"]?.ToString() == "text")
                .Select(p => p["text"]?.ToString() ?? "")),
            _ => "",
        }));
}
