/*
 * Describes a dedicated game server reached over SSH, and turns what a server script prints into a
 * structured report. RemoteServer holds the connection settings and install state.
 * ServerReport.Parse reads KEY=value lines from a command's output and error together, and judges
 * success from the exit status and any ERROR key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using Renci.SshNet;

namespace Brinobex.Game.Dedicated;

/// <summary>One persistent server reached over SSH.</summary>
public class RemoteServer
{
    /// <summary>
    /// Ten-character id made from the first ten hex digits of a new GUID in the hyphen-free N
    /// format. Each instance gets a fresh one unless a stored value overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int SshPort { get; set; } = 22;
    public string User { get; set; } = "";
    public string KeyPath { get; set; } = "";       // private key
    public string Fingerprint { get; set; } = "";
    public string Dir { get; set; } = "~/brinobex-server";       // server root on the machine
    public int GamePort { get; set; } = 5283;

    /// <summary>
    /// Rebuilt from Host and GamePort on every read, so with the default port the address ends in
    /// :5283.
    /// </summary>
    public string JoinAddress => $"http://{Host}:{GamePort}";
    public bool Installed { get; set; }
}

/// <summary>Parses the status a server script prints (KEY=value per line).</summary>
public record ServerReport(bool Ok, string State, string Version, string Message, IReadOnlyDictionary<string, string> Values)
{
    public static ServerReport Parse(Renci.SshNet.SshCommand c) => Parse(c.Result, c.Error, c.ExitStatus);

    public static ServerReport Parse(string output, string error, int? exitStatus)
    {
        var map = new Dictionary<string, string>();
        var other = new List<string>();
        foreach (var raw in (output + "\n" + error).Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var i = line.IndexOf('=');
            // The key must be non-empty and use only A–Z or underscore, so lowercase or prose
            // lines that contain '=' fall through to the unkeyed lines.
            if (i > 0 && line[..i].All(ch => ch is >= 'A' and <= 'Z' or '_'))
            {
                var key = line[..i];
                // Repeated LOG lines accumulate, joined by newlines; any other key keeps its last value.
                map[key] = key == "LOG" && map.TryGetValue(key, out var before)
                            ? before + "\n" + line[(i + 1)..] : line[(i + 1)..];
                continue;
            }
            if (line.Trim().Length > 0) other.Add(line);
        }
        var ok = exitStatus == 0 && !map.ContainsKey("ERROR");
        // With exit status 1, no ERROR key and unkeyed lines a, b, c, d, the message is "b c d".
        var message = map.GetValueOrDefault("ERROR") ?? (ok ? "" : string.Join(" ", other.TakeLast(3)));
        return new(ok, map.GetValueOrDefault("STATE", ""), map.GetValueOrDefault("VERSION", ""),
            message, map);
    }
}
