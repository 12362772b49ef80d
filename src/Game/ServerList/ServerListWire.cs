using System.Security.Cryptography;
using System.Text.Json;

namespace Brinobex.Game.ServerList;

/// <summary>
/// What the list and the apps that use it agree on: where the list is, how its JSON is written,
/// and the shape of a listing's id and secret.
/// </summary>
public static class ServerListWire
{
    /// <summary>The list the app asks. CHIRP_SERVER_LIST_URL points it elsewhere, e.g. at a list
    /// run on this machine with --server-list.</summary>
    public static string DefaultAddress =>
        (Environment.GetEnvironmentVariable("CHIRP_SERVER_LIST_URL") is { Length: > 0 } url ? url : "http://localhost:5291").TrimEnd('/');

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>An id is 32 lower-case hex digits; a secret is 64.</summary>
    public static bool IsId(string? s) => IsHex(s, 32);
    public static bool IsSecret(string? s) => IsHex(s, 64);

    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    public static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    static bool IsHex(string? s, int length) =>
        s is not null && s.Length == length && s.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}

/// <summary>A host saying it is there (or, with Closing, that it is going). It is sent again
/// every minute or so; a listing not announced again within ListOptions.Expiry is dropped.</summary>
public class Announce
{
    public string Id { get; set; } = "";
    public string Secret { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string World { get; set; } = "";
    public int Players { get; set; }
    public bool Lobby { get; set; }
    /// <summary>A dedicated server rather than somebody's hosted world.</summary>
    public bool Server { get; set; }
    public string JoinCode { get; set; } = "";
    /// <summary>The game port on the host, for visitors who can reach it directly.</summary>
    public int Port { get; set; }
    public bool Closing { get; set; }
}

public class AnnounceReply
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    /// <summary>The invite link visitors are given: the host's own, or the relay's.</summary>
    public string? Address { get; set; }
    public bool Relayed { get; set; }
}

public class ServerListReply
{
    public List<ListedServer> Servers { get; set; } = [];
}

/// <summary>One game as the list shows it.</summary>
public class ListedServer
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string World { get; set; } = "";
    /// <summary>"server" for a dedicated server, "hosted" for a player's world.</summary>
    public string Kind { get; set; } = "hosted";
    /// <summary>The invite link.</summary>
    public string Join { get; set; } = "";
    public int Players { get; set; }
    public bool Lobby { get; set; }
    public bool Relayed { get; set; }
}
