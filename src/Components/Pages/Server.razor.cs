using Brinobex.Game;
using Brinobex.Game.Dedicated;
using Microsoft.AspNetCore.Components;

namespace Brinobex.Components.Pages;

/// <summary>
/// The dedicated server's page, for the one who put it up: its name, what its door is, the
/// rotation of worlds it plays, and how a game starts and runs.
/// </summary>
[Route("/server")]
public partial class Server : GameComponent
{
    private ServerConfig? _config;
    private int _helpers;
    private bool _saved;
    private bool _moved;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // A private copy: edits take effect only on Save.
        if (Game.Server != null) _config = Copy(Game.Server);
        // Counted once when the page opens; the figure shown doesn't refresh while it stays open.
        _helpers = Game.Engine.Pool.Workers.Count(w => w.LendsAi && w.Healthy);
    }

    /// <summary>
    /// Maps the select's value to a tri-state: "on" and "off" force the setting, anything else (the
    /// empty option) leaves each world's own choice.
    /// </summary>
    private static bool? Tri(string? v) => v switch { "on" => true, "off" => false, _ => null };

    private void Move(int at, int by)
    {
        // Callers pass by = -1 or 1; the arrows are disabled at the ends of the list, so at + by
        // stays within 0..Count-1 after the removal.
        var w = _config!.Rotation[at];
        _config.Rotation.RemoveAt(at);
        _config.Rotation.Insert(at + by, w);
    }

    private static ServerConfig Copy(ServerConfig c) =>
        System.Text.Json.JsonSerializer.Deserialize<ServerConfig>(
            System.Text.Json.JsonSerializer.Serialize(c, LlmClient.JsonOpts), LlmClient.JsonOpts)!;

    private void Save()
    {
        // Hands over a copy of the edited one; until this call nothing on the page changes the
        // running server.
        Game.SaveServer(Copy(_config!));
        _saved = true;
    }

    private void Next()
    {
        Game.NextWorldNow();
        _moved = true;
    }
}
