using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Brinobex.Game.Dedicated;

/// <summary>
/// Dedicated servers the player runs on machines of their own, reached over SSH. The game is put
/// on them, started, stopped, updated and taken off again. Their admin page is reached through a
/// local SSH tunnel, so the player has nothing to set up for it.
/// </summary>
public sealed class RemoteServers : IDisposable
{
    public RemoteServers(ILogger<RemoteServers> log) => _log = log;

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public List<RemoteServer> List()
    {
        lock (_lock)
        {
            // A file that is missing or will not parse reads as an empty list, so a damaged
            // servers.json never stops the list from showing.
            try { return Read(); }
            catch { return []; }
        }
    }

    /// <summary>
    /// The stored list. A file that will not parse throws, so it is never overwritten with less.
    /// </summary>
    private List<RemoteServer> Read() =>
        File.Exists(_path) ? JsonSerializer.Deserialize<List<RemoteServer>>(File.ReadAllText(_path)) ?? [] : [];

    public void Save(RemoteServer s)
    {
        lock (_lock)
        {
            // The read, replace and write all happen under the lock, as one step.
            var all = Read();
            // Saving an id that is already stored replaces that entry, so each id appears at most
            // once. The saved server moves to the end of the list.
            all.RemoveAll(x => x.Id == s.Id);
            all.Add(s);
            File.WriteAllText(_path, JsonSerializer.Serialize(all, Opts));
        }
    }

    public void Forget(string id)
    {
        // The tunnel is closed before the entry goes, so no connection is left for a server that
        // is no longer listed.
        CloseTunnel(id);
        lock (_lock)
        {
            // A file that will not parse is left as it is rather than written over with less.
            try
            {
                var all = Read();
                all.RemoveAll(x => x.Id == id);
                File.WriteAllText(_path, JsonSerializer.Serialize(all, Opts));
            }
            catch (JsonException) { }
            // Dropping the password too means a server added again later has to be signed in to
            // afresh.
            _passwords.Remove(id);
        }
    }

    /// <summary>
    /// Checks a server's details before they are saved. Returns null when the details are fine,
    /// and otherwise says what is wrong.
    /// </summary>
    public static string? Check(RemoteServer s)
    {
        // Whitespace, '/' and '@' are refused because the host goes into an SSH connection as one
        // bare name or address.
        if (s.Host.Trim().Length == 0 || s.Host.Any(c => char.IsWhiteSpace(c) || c is '/' or '@'))
            return "The server's address is a name or IP address, like 203.0.113.7.";
        // The username is limited to letters, digits, '-', '.' and '_'.
        if (s.User.Trim().Length == 0 || !s.User.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'))
            return "The username is the account you sign in to over SSH.";
        // The game port must be 1024 or higher; the SSH port may be any valid port.
        if (s.SshPort is < 1 or > 65535 || s.GamePort is < 1024 or > 65535)
            return "Ports: SSH 1-65535; the game 1024-65535.";
        // An empty key path means password sign-in.
        if (s.KeyPath.Length > 0 && !File.Exists(s.KeyPath))
            return $"There's no key file at {s.KeyPath}.";
        if (!SafeDir(s.Dir))
            return "The folder there may use letters, digits, . _ - / and start with ~/ or /.";
        return null;
    }

    /// <summary>
    /// Passwords are kept for this session only and are never written down.
    /// </summary>
    public void RememberPassword(string id, string password)
    {
        lock (_lock) _passwords[id] = password;
    }

    public bool NeedsPassword(RemoteServer s)
    {
        // Only servers without a key file need a password, and only until one has been remembered
        // this session.
        lock (_lock) return s.KeyPath.Length == 0 && !_passwords.ContainsKey(s.Id);
    }

    public async Task<ServerReport> InstallAsync(RemoteServer s, string? packageFile,
        IProgress<string> progress, CancellationToken ct = default)
    {
        // SSH.NET calls block, so the whole install runs on the thread pool. The token only stops
        // the work if it has not started yet.
        return await Task.Run(() =>
        {
            progress.Report("Connecting…");
            using var client = Connect(s);

            // The script and the package go over SFTP to the home folder under one-off names,
            // and are removed once the install has run.
            var tag = Guid.NewGuid().ToString("N")[..8];
            var script = $".brinobex-upload-{tag}.sh";
            var tarball = $".brinobex-upload-{tag}.tar.gz";
            // The uploads go to relative paths, which SFTP resolves against the home folder. The
            // shell needs the same files as $HOME paths.
            var rs = QuotedRemote("~/" + script);
            var rt = QuotedRemote("~/" + tarball);

            using (var sftp = new SftpClient(Connection(s)))
            {
                // Unlike Connect, this accepts only the fingerprint already stored. Connect runs
                // first and records the fingerprint if none is stored.
                sftp.HostKeyReceived += (_, e) => e.CanTrust = e.FingerPrintSHA256 == s.Fingerprint;
                sftp.Connect();
                progress.Report("Sending the server script…");
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(ScriptSource())))
                    sftp.UploadFile(stream, script);
                if (packageFile is not null)
                {
                    var size = new FileInfo(packageFile).Length;
                    var shown = -1;
                    using var source = File.OpenRead(packageFile);
                    sftp.UploadFile(source, tarball,
                        sent =>
                        {
                            // Math.Max(1, size) avoids dividing by zero for an empty file. For
                            // example, 50 MB sent of 200 MB gives 25%.
                            var pct = (int)(sent * 100UL / (ulong)Math.Max(1, size));
                            // A report is sent only when the percentage enters a new 5% band, so
                            // at most about 21 updates go out. Starting shown at -1 makes sure 0%
                            // is reported.
                            if (pct / 5 != shown / 5)
                            {
                                shown = pct;
                                progress.Report($"Sending the game ({size / 1_000_000} MB): {pct}%…");
                            }
                        });
                }
            }

            progress.Report(packageFile is null ? "Downloading the game there and installing…" : "Installing…");
            var args = $"--dir {QuotedRemote(s.Dir)} --port {s.GamePort} --source {UpdateSite.Address}"
                       + (packageFile is null ? "" : $" --package {rt}");
            // The exit code is saved before the cleanup, so removing the uploads never hides
            // whether the install failed. rm -f does not complain when no package was sent.
            var cmd = client.CreateCommand($"bash {rs} install {args}; rc=$?; rm -f {rs} {rt}; exit $rc");
            cmd.CommandTimeout = TimeSpan.FromMinutes(15);
            cmd.Execute();
            var report = ServerReport.Parse(cmd);
            // Only a successful install marks the server installed and saves it.
            if (report.Ok) { s.Installed = true; Save(s); }
            return report;
        }, ct);
    }

    public async Task<ServerReport> RunAsync(RemoteServer s, string command, CancellationToken ct = default)
    {
        // Only these words reach the remote shell, so nothing the caller passes in can add to the
        // command line.
        if (command is not ("start" or "stop" or "restart" or "status" or "update"
                or "uninstall" or "log" or "key"))
            throw new ArgumentException("Unknown command", nameof(command));

        if (command is "stop" or "update" or "uninstall")
            CloseTunnel(s.Id); // don't leave a player waiting in a tunnel to a server going away

        return await Task.Run(() =>
        {
            using var client = Connect(s);
            var cmd = client.CreateCommand(
                $"bash {QuotedRemote(s.Dir)}/brinobex-server.sh {command} --dir {QuotedRemote(s.Dir)}");
            // An update can download the game, so it gets the same 15 minutes as an install. Every
            // other command gets 3.
            cmd.CommandTimeout = TimeSpan.FromMinutes(command == "update" ? 15 : 3);
            cmd.Execute();
            var report = ServerReport.Parse(cmd);
            if (command == "uninstall" && report.Ok) { s.Installed = false; Save(s); }
            return report;
        }, ct);
    }

    public async Task<string> ManageLinkAsync(RemoteServer s, string home, CancellationToken ct = default)
    {
        var report = await RunAsync(s, "key", ct);
        // Anything shorter than 32 characters is not accepted as an admin key. 32 characters is
        // the same minimum ServerStore.AdminKey accepts.
        if (!report.Ok || report.Values.GetValueOrDefault("KEY") is not { Length: >= 32 } admin)
            throw new InvalidOperationException(report.Message.Length > 0 ? report.Message : "The server didn't give its key.");

        var local = await Task.Run(() => Tunnel(s), ct);
        // The home address is escaped so it travels as a single query value.
        return $"http://127.0.0.1:{local}/host/{admin}?home={Uri.EscapeDataString(home)}";
    }

    /// <summary>One tunnel per server, opened the first time its lobby is managed.</summary>
    private uint Tunnel(RemoteServer s)
    {
        lock (_lock)
        {
            // A tunnel is reused only while both its SSH session and its local port are still
            // alive. A dead one is torn down and replaced.
            if (_tunnels.TryGetValue(s.Id, out var t) && t.Ssh.IsConnected && t.Port.Server.IsBound)
                return (uint)((IPEndPoint)t.Port.LocalEndpoint).Port;
            if (_tunnels.Remove(s.Id, out var old))
                try { old.Port.Stop(); old.Ssh.Dispose(); } catch { }
        }

        // The new connection is made outside the lock, so a slow connect cannot hold up other
        // calls.
        var ssh = Connect(s);
        // Keep-alives stop an idle tunnel from being dropped by the network in between.
        ssh.KeepAliveInterval = TimeSpan.FromSeconds(30);
        // Local port 0 lets the operating system choose a free port. It binds only to loopback,
        // and each connection to it goes on to the game port on the server itself.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        _ = Task.Run(async () =>
        {
            // Stopping the listener ends the loop.
            try { while (true) Carry(s, ssh, await port.AcceptTcpClientAsync()); }
            catch { }
        });
        var bound = (uint)((IPEndPoint)port.LocalEndpoint).Port;

        lock (_lock) _tunnels[s.Id] = (ssh, port);
        _log.LogInformation("Managing {Server} through 127.0.0.1:{Port}", s.Name, bound);
        return bound;
    }

    /// <summary>
    /// Carries one local connection to the game port through a forward of its own. One
    /// ForwardedPortLocal for them all would serve connections that arrive together one after
    /// another, each waiting until the one before it closes, and a browser opens several at once.
    /// </summary>
    private void Carry(RemoteServer s, SshClient ssh, TcpClient local)
    {
        var port = new ForwardedPortLocal("127.0.0.1", 0, "127.0.0.1", (uint)s.GamePort);
        port.Exception += (_, e) => _log.LogInformation("Tunnel to {Server}: {Message}", s.Name, e.Exception.Message);
        _ = Task.Run(async () =>
        {
            try
            {
                lock (ssh) ssh.AddForwardedPort(port);
                port.Start();
                using var remote = new TcpClient();
                await remote.ConnectAsync(IPAddress.Loopback, (int)port.BoundPort);
                var (a, b) = (local.GetStream(), remote.GetStream());
                // Either side closing ends both.
                await Task.WhenAny(a.CopyToAsync(b), b.CopyToAsync(a));
            }
            catch (Exception e) { _log.LogInformation("Tunnel to {Server}: {Message}", s.Name, e.Message); }
            finally
            {
                local.Dispose();
                try { port.Stop(); lock (ssh) ssh.RemoveForwardedPort(port); } catch { }
            }
        });
    }

    public bool TunnelOpen(string id)
    {
        lock (_lock) return _tunnels.TryGetValue(id, out var t) && t.Ssh.IsConnected;
    }

    public void CloseTunnel(string id)
    {
        (SshClient Ssh, TcpListener Port) t;
        lock (_lock)
        {
            // The entry is taken out under the lock, but the slower stop and dispose happen
            // outside it. Errors during teardown are ignored.
            if (!_tunnels.Remove(id, out t)) return;
        }
        try { t.Port.Stop(); t.Ssh.Disconnect(); t.Ssh.Dispose(); } catch { }
    }

    public void Dispose()
    {
        List<string> ids;
        // The ids are copied first because CloseTunnel changes the dictionary.
        lock (_lock) ids = _tunnels.Keys.ToList();
        foreach (var id in ids) CloseTunnel(id);
    }

    private Renci.SshNet.ConnectionInfo Connection(RemoteServer s)
    {
        AuthenticationMethod auth;
        if (s.KeyPath.Length > 0)
        {
            auth = new PrivateKeyAuthenticationMethod(s.User, new PrivateKeyFile(s.KeyPath));
        }
        else
        {
            string? pw;
            // The password is read under the lock because other calls can add to or change this
            // dictionary.
            lock (_lock) _passwords.TryGetValue(s.Id, out pw);
            auth = new PasswordAuthenticationMethod(s.User,
                pw ?? throw new InvalidOperationException("This server's password is needed."));
        }
        return new Renci.SshNet.ConnectionInfo(s.Host, s.SshPort, s.User, auth)
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>
    /// An SSH connection to this server, identified by the fingerprint it presented when it
    /// was registered. The first time is trusted, because that's the only honest beginning
    /// there is; after that the fingerprint is the thing that says it's the same machine.
    /// </summary>
    private SshClient Connect(RemoteServer s)
    {
        var client = new SshClient(Connection(s));
        string? seen = null;
        client.HostKeyReceived += (_, e) =>
        {
            seen = e.FingerPrintSHA256;
            // An empty stored fingerprint accepts any key, which covers the first connection.
            // After that, only an exact match is accepted.
            e.CanTrust = s.Fingerprint.Length == 0 || s.Fingerprint == seen;
        };
        try
        {
            client.Connect();
        }
        catch (SshConnectionException) when (seen is not null && s.Fingerprint.Length > 0 && seen != s.Fingerprint)
        {
            client.Dispose();
            throw new InvalidOperationException(
                $"This server's identity has changed (it was {s.Fingerprint}, now {seen}). If it was reinstalled, forget it and add it again; otherwise someone may be in the way.");
        }
        catch
        {
            client.Dispose();
            throw;
        }
        // The fingerprint is stored only after a successful first connection, so a failed attempt
        // never pins a key.
        if (s.Fingerprint.Length == 0 && seen is not null)
        {
            s.Fingerprint = seen;
            try { Save(s); } catch { client.Dispose(); throw; }
        }
        return client;
    }

    /// <summary>The embedded script, with Unix line endings.</summary>
    private static string ScriptSource()
    {
        using var stream = typeof(RemoteServers).Assembly.GetManifestResourceStream("brinobex-server.sh")
                           ?? throw new InvalidOperationException("The server script is missing from this build.");
        using var reader = new StreamReader(stream);
        // Windows line endings would break the script under bash on the server.
        return reader.ReadToEnd().Replace("\r\n", "\n");
    }

    /// <summary>
    /// A folder the player named, checked before it goes near a shell. The home folder and the
    /// root themselves are refused.
    /// </summary>
    private static bool SafeDir(string d)
    {
        // Example: "~/cv" is accepted. "~/", "/" and anything containing ".." are refused. The
        // allowed characters include no quotes or '$', so the path can sit inside the double
        // quotes used by QuotedRemote.
        return d.Length is > 2 and < 200
            && (d.StartsWith("~/") || d.StartsWith('/'))
            && !d.Contains("..")
            && d.All(c => char.IsAsciiLetterOrDigit(c) || c is '/' or '~' or '-' or '.' or '_')
            && d.TrimEnd('/') is not ("~" or "" or "/");
    }

    /// <summary>
    /// A path for the server's shell, in double quotes so it stays one word. A leading <c>~/</c>
    /// becomes <c>$HOME/</c>, which the server's shell still expands inside the quotes.
    /// </summary>
    private static string QuotedRemote(string dir)
    {
        // A "~" inside double quotes would not be expanded, so it is rewritten as $HOME.
        var d = dir.StartsWith("~/") ? "$HOME/" + dir[2..] : dir;
        // The trailing slash is trimmed so callers can add "/name" without getting a double slash.
        return "\"" + d.TrimEnd('/') + "\"";
    }

    private readonly ILogger<RemoteServers> _log;
    private readonly string _path = Path.Combine(DataPaths.Root, "servers.json");
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _passwords = [];                 // for the session only
    private readonly Dictionary<string, (SshClient Ssh, TcpListener Port)> _tunnels = [];
}
