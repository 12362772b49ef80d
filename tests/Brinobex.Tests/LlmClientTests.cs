using Brinobex.Game;
using Brinobex.Game.Compute;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brinobex.Tests;

[Collection("Runtime")]
public class LlmClientTests
{
    /// <summary>A client whose settings point at <paramref name="server"/> (started here), routed through a pool holding only the host's own AI.</summary>
    static async Task<(LlmClient Llm, HostEndpoint Host, SettingsStore Settings)> ClientOf(WebApplication server, string path = "")
    {
        await server.StartAsync();
        var settings = Local.Settings(builtInAi: false);
        // The optional path prefix lets one app serve several routes, such as /broken and /chatty,
        // each ending in /v1.
        settings.Llm.BaseUrl = server.Urls.First() + path + "/v1";
        var runtime = Local.Runtime(settings);
        var pool = new ComputePool();
        var llm = new LlmClient(settings, pool, runtime, NullLogger<LlmClient>.Instance);
        var host = new HostEndpoint(llm, runtime);
        // The host is set only after the client exists, because HostEndpoint is built from the
        // client while the client is built from the pool.
        pool.SetHost(host);
        return (llm, host, settings);
    }

    [Fact]
    public async Task TheReplyIsFilledFromThePromptsWords()
    {
        await using var server = ChatStandIn.Server.Build(["--port", "0"]);
        var (llm, _, _) = await ClientOf(server);
        const string system = "You answer questions about the harbour town of Wrenmouth.";
        const string user = "Why do the lighthouse keepers paint the gulls blue every spring?";

        var reply = await llm.ChatJsonAsync<AiAnswerResult>(system, user);

        // Words are lower-cased, split on spaces and stripped of edge punctuation, so "Wrenmouth."
        // in the prompt and "wrenmouth" in the reply count as the same word.
        static IEnumerable<string> Words(string s) => s.ToLowerInvariant().Split(' ').Select(w => w.Trim('.', ',', '?'));
        Assert.NotEmpty(reply.Answer);
        Assert.All(Words(reply.Answer), w => Assert.Contains(w, Words(system + " " + user)));
    }

    [Fact]
    public async Task WithNoGuestsTheHostsOwnAiAnswers()
    {
        await using var server = ChatStandIn.Server.Build(["--port", "0"]);
        var (llm, host, _) = await ClientOf(server);

        await llm.ChatJsonAsync<DmReplyResult>("You are @mira, who bakes bread.", "Say hello to @tomas.");

        // A count of one on the host endpoint shows the pool sent this call there.
        Assert.Equal(1, host.Done);
    }

    [Fact]
    public async Task AServerErrorOrAnAnswerThatIsNotJsonIsAnLlmException()
    {
        await using var server = Local.App();
        server.MapPost("/broken/v1/chat/completions", () => Results.StatusCode(500));
        // A well-formed chat reply whose content is prose rather than JSON, so only the parsing
        // step can fail.
        server.MapPost("/chatty/v1/chat/completions", () => Results.Json(new { choices = new[] { new { message = new { role = "assistant", content = "Sure, here you go!" } } } }));
        var (llm, _, settings) = await ClientOf(server, "/broken");

        await Assert.ThrowsAsync<LlmException>(() => llm.ChatJsonAsync<AiAnswerResult>("Answer.", "Why?"));
        settings.Llm.BaseUrl = server.Urls.First() + "/chatty/v1";
        await Assert.ThrowsAsync<LlmException>(() => llm.ChatJsonAsync<AiAnswerResult>("Answer.", "Why?"));
    }

    [Fact]
    public async Task TheServersModelsAreListed()
    {
        await using var server = ChatStandIn.Server.Build(["--port", "0", "--alias", "wren-7b"]);
        var (llm, _, settings) = await ClientOf(server);

        Assert.Contains("wren-7b", await llm.ListModelsAsync(settings.Llm));
    }
}
