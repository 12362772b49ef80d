using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinobex.Game.Dedicated;

/// <summary>
/// A dedicated server's own configuration. It is kept in a file beside the server, so it
/// survives a restart.
/// </summary>
public class ServerConfig
{
    public const int MaxRotation = 200;

    public string Name { get; set; } = "Brinobex server";
    public ServerMode Mode { get; set; } = ServerMode.Rotation;
    public List<WorldSetup> Rotation { get; set; } = [];
    /// <summary>
    /// Clean keeps this inside the rotation. It is 0 when the rotation is empty.
    /// </summary>
    public int Next { get; set; }   // which rotation entry is due

    public int MinPlayers { get; set; } = 1;
    public int LobbyMinutes { get; set; } = 5;
    public int Characters { get; set; } = 4;
    public int RotateAfterMinutes { get; set; } = 5;

    public string JoinCode { get; set; } = "";

    /// <summary>Whether this server uses AI of its own.</summary>
    public bool OwnAi { get; set; }

    /// <summary>
    /// Whether to wait for every player present before starting a game, and for each player's
    /// characters. Null where it isn't set.
    /// </summary>
    public bool? WaitForAll { get; set; }
    public bool? WaitForCharacters { get; set; }

    /// <summary>
    /// The world this server is running now. Null where it runs a fresh one.
    /// </summary>
    public string? CurrentWorldId { get; set; }

    /// <summary>
    /// Clean is run on every load and every save, so values edited by hand are always brought back
    /// within range.
    /// </summary>
    public void Clean()
    {
        // A name that is empty after trimming falls back to the default.
        Name = Prompts.Clip((Name ?? "").Trim(), 60);
        if (Name.Length == 0) Name = "Brinobex server";
        Rotation ??= [];
        // Entries beyond MaxRotation are dropped from the end.
        if (Rotation.Count > MaxRotation) Rotation.RemoveRange(MaxRotation, Rotation.Count - MaxRotation);
        // This is a wrap that also handles negative values. For example, Next = -1 with 3 entries
        // gives 2, and Next = 7 gives 1.
        Next = Rotation.Count == 0 ? 0 : ((Next % Rotation.Count) + Rotation.Count) % Rotation.Count;
        MinPlayers = Math.Clamp(MinPlayers, 0, 100);
        LobbyMinutes = Math.Clamp(LobbyMinutes, 0, 1440);
        Characters = Math.Clamp(Characters, 0, 30);
        RotateAfterMinutes = Math.Clamp(RotateAfterMinutes, 0, 1440);
    }
}

/// <summary>
/// Persistence for the dedicated server: the configuration, and the admin key that decides
/// who is allowed to change it.
/// </summary>
public class ServerStore
{
    public string Folder { get; }
    public string ConfigPath => Path.Combine(Folder, "server.json");
    public string KeyPath => Path.Combine(Folder, "admin.key");

    private readonly object _lock = new();

    public ServerStore(string? folder = null)
    {
        Folder = folder ?? DataPaths.Root;
        Directory.CreateDirectory(Folder);
    }

    public ServerConfig Load()
    {
        lock (_lock)
        {
            ServerConfig? c = null;
            try
            {
                if (File.Exists(ConfigPath))
                    c = JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(ConfigPath), Opts);
            }
            catch (Exception ex)
            {
                // A file that won't read is kept aside rather than lost.
                var bak = ConfigPath + ".broken-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                try { File.Copy(ConfigPath, bak); } catch { }
                // Loading still succeeds with the defaults, and Problem says why.
                Problem = $"server.json couldn't be read ({ex.Message}); it was kept as {Path.GetFileName(bak)} and the defaults are in use.";
            }
            c ??= new ServerConfig();
            c.Clean();
            return c;
        }
    }

    public void Save(ServerConfig c)
    {
        c.Clean();
        lock (_lock)
        {
            var tmp = ConfigPath + ".tmp";
            // The config is written to a temporary file and then moved over the real one, so a
            // crash partway through leaves the old file whole.
            File.WriteAllText(tmp, JsonSerializer.Serialize(c, Opts));
            File.Move(tmp, ConfigPath, overwrite: true);
        }
    }

    /// <summary>Why server.json couldn't be read, where it couldn't. Null otherwise.</summary>
    public string? Problem { get; private set; }

    /// <summary>
    /// The admin key: hex digits, made the first time it is asked for. It is kept in admin.key,
    /// which only its owner can read and write.
    /// </summary>
    public string AdminKey()
    {
        lock (_lock)
        {
            if (File.Exists(KeyPath))
            {
                var k = File.ReadAllText(KeyPath).Trim();
                // A key that is too short or not hex is replaced with a new one. Keys are returned
                // in lower case, so comparisons do not depend on case.
                if (k.Length >= 32 && k.All(Uri.IsHexDigit)) return k.ToLowerInvariant();
            }
            // 24 random bytes give 48 hex digits, which is above the 32-character minimum.
            var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            if (OperatingSystem.IsWindows()) File.WriteAllText(KeyPath, key + "\n");
            else
            {
                // The file is made anew with owner-only access, so it is never open to others.
                File.Delete(KeyPath);
                using var w = new StreamWriter(new FileStream(KeyPath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }));
                w.Write(key + "\n");
            }
            // Windows has no Unix file modes, so this step is skipped there. Failing to set the
            // mode does not stop the key from being returned.
            if (!OperatingSystem.IsWindows()) { try { File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { } }
            return key;
        }
    }

    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        // Enums as names, so the file reads well when edited by hand.
        Converters = { new JsonStringEnumConverter() },
    };
}
