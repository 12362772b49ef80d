using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Http;

namespace Brinobex.Game;

public static class Lan
{
    /// <summary>
    /// Default game port; CHIRP_LAN_PORT overrides it when OpenGamePort runs.
    /// </summary>
    public static int Port { get; private set; } = 5283;

    public static bool Enabled { get; private set; }

    public static string FirewallHint =>
        OperatingSystem.IsWindows() ? "Windows may ask you to allow Brinobex on private networks."
        : OperatingSystem.IsAndroid() ? "Keep Brinobex running on this phone while friends play, on the same Wi-Fi."
        : $"If your PC runs a firewall, allow port {Port} (TCP) on your home network.";

    public static string NotOpenHint =>
        OperatingSystem.IsAndroid()
            ? $"This phone isn't open to the network: its game server didn't start (another app may be using port {Port}). Close Brinobex fully and open it again to invite players."
            : $"This PC isn't open to the network: start the game on port {Port} (the normal way) to invite players.";

    /// <summary>Invite links need this process to accept other devices, so a loopback http address
    /// on the game port is opened to all interfaces. Returns the rewritten URLs, or null when
    /// nothing was changed.</summary>
    public static string? OpenGamePort(string? urls)
    {
        // The port override is read before the early returns, so it applies even when nothing gets
        // rewritten.
        if (int.TryParse(Environment.GetEnvironmentVariable("CHIRP_LAN_PORT"), out var env) && env > 0)
            Port = env;
        // CHIRP_LAN=0 turns LAN opening off; Enabled then keeps its current value.
        if (string.IsNullOrWhiteSpace(urls) ||
            Environment.GetEnvironmentVariable("CHIRP_LAN") == "0")
            return null;

        var parts = urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var patched = false;
        for (var i = 0; i < parts.Count; i++)
        {
            if (Uri.TryCreate(parts[i], UriKind.Absolute, out var u) &&
                u.Scheme == "http" &&
                u.IsLoopback &&
                u.Port == Port)
            {
                parts[i] = $"http://*:{Port}";
                patched = true;
            }
        }
        // Enabled reflects only whether this call rewrote something.
        Enabled = patched;
        return patched ? string.Join(';', parts) : null;
    }

    /// <summary>This machine's LAN IPv4 addresses. Best-effort — empty when nothing on the box
    /// is up.</summary>
    public static List<string> Addresses()
    {
        // Adapters with a gateway, then the usual home ranges, come before whatever else the box
        // happens to have up (virtual switches, VPNs, tunnels), so an invite built from the first
        // one doesn't point at a network nobody else can reach.
        var found = new List<(System.Net.IPAddress ip, bool gateway)>();
        // A failure while enumerating adapters leaves whatever was found so far rather than
        // throwing.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var props = nic.GetIPProperties();
                var hasGateway = false;
                // Not every platform implements this one.
                try
                {
                    hasGateway = props.GatewayAddresses.Any(gw => gw.Address.AddressFamily ==
                        System.Net.Sockets.AddressFamily.InterNetwork && !gw.Address.Equals(System.Net.IPAddress.Any));
                }
                catch (PlatformNotSupportedException)
                {
                }
                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    if (System.Net.IPAddress.IsLoopback(ua.Address)) continue;
                    // 169.254.x.x addresses are dropped.
                    if (ua.Address.ToString().StartsWith("169.254.")) continue; // link-local, useless for invites
                    found.Add((ua.Address, hasGateway));
                }
            }
        }
        catch
        {
        }
        // Distinct runs after sorting, so when one address appears on several adapters its
        // best-ranked entry keeps its place.
        return found
            .OrderByDescending(f => f.gateway)
            .ThenByDescending(f => Rank(f.ip))
            .Select(f => f.ip.ToString())
            .Distinct()
            .ToList();
    }

    /// <summary>Prefers the usual home ranges: 192.168.x.x first, then 10.x.x.x and
    /// 172.16–31.x.x, then anything else.</summary>
    internal static int Rank(System.Net.IPAddress ip)
    {
        // Only IPv4 addresses reach this point, so the array always holds four bytes.
        var b = ip.GetAddressBytes();
        if (b[0] == 192 && b[1] == 168) return 2;
        if (b[0] == 10 || (b[0] == 172 && b[1] is >= 16 and <= 31)) return 1;
        return 0;
    }

    /// <summary>Connections that arrived over the relay, keyed by port. An open one never
    /// expires; a closed one is kept briefly, since requests still in flight then keep the
    /// remote permissions they already had.</summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<int, DateTime> _relayed = new();
    /// <summary>
    /// How long a closed relay port still counts as relayed.
    /// </summary>
    static readonly TimeSpan RelayedKeep = TimeSpan.FromMinutes(5);

    /// <summary>The host is someone on this machine. Relayed invite traffic also arrives over
    /// loopback, so it is excluded; otherwise the people you invited would also be handed the
    /// host's profile, settings and seat.</summary>
    public static bool IsLocal(ConnectionInfo c) =>
        c != null && IsLocal(c.RemoteIpAddress) && !IsRelayed(c.RemotePort);

    /// <summary>Whether the connection on this port came over the relay and is still
    /// treated as such.</summary>
    public static bool IsRelayed(int localPort) =>
        _relayed.TryGetValue(localPort, out var at) && (at == DateTime.MaxValue || at > DateTime.UtcNow);

    /// <summary>Marks a relay connection's port for as long as the connection stays open, so its
    /// requests keep the trust of the link itself.</summary>
    internal static void MarkRelayed(int localPort) => _relayed[localPort] = DateTime.MaxValue;

    /// <summary>
    /// The closing port's expiry is written first, so the sweep below can't remove it; only entries
    /// already past their expiry are dropped.
    /// </summary>
    internal static void RelayedClosed(int localPort)
    {
        _relayed[localPort] = DateTime.UtcNow + RelayedKeep;
        foreach (var (p, at) in _relayed)
            if (at != DateTime.MaxValue && at < DateTime.UtcNow)
                _relayed.TryRemove(new KeyValuePair<int, DateTime>(p, at));
    }

    public static bool IsLocal(System.Net.IPAddress ip)
    {
        if (ip == null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return System.Net.IPAddress.IsLoopback(ip);
    }
}
