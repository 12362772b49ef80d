using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinobex.Game;

/// <summary>Per-world save files in the data folder.</summary>
public class SaveStore
{
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };

    /// <summary>Single writer per id, across every session and the autosave
    /// task — two threads sharing one file.tmp is how a save corrupts.</summary>
    private readonly object _io = new();

    /// <summary>
    /// SavedAt is stamped before serializing, so the file and the caller's state carry the same
    /// time.
    /// </summary>
    public void Save(GameState state)
    {
        state.SavedAt = DateTime.UtcNow;
        var json = JsonSerializer.Serialize(state, Opts);
        var path = Path.Combine(DataPaths.Saves, state.Id + ".json");
        // Writing to a side file and then moving it means a reader sees either the old save or the
        // whole new one, never a partial file.
        lock (_io)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
    }

    public GameState? Load(string id)
    {
        var path = Path.Combine(DataPaths.Saves, id + ".json");
        if (!File.Exists(path)) return null;
        lock (_io)
        {
            var json = File.ReadAllText(path);
            var state = Read(json, out var upgraded);
            // The backup is written only once, so later loads cannot replace the first pre-upgrade
            // bytes with already upgraded ones.
            if (upgraded && !File.Exists(BackupPath(id)))
                File.WriteAllText(BackupPath(id), json);  // the pre-upgrade bytes, once
            return state;
        }
    }

    private static string BackupPath(string id) => Path.Combine(DataPaths.Saves, id + ".single-player.bak");

    /// <summary>Parses a save and runs it through the upgrade.</summary>
    /// <remarks>Returns the result through a flag rather than writing it back
    /// here, because a caller that merely looked at the save must not quietly
    /// become one that changed it.</remarks>
    private static GameState? Read(string json, out bool upgraded)
    {
        upgraded = false;
        // JSON whose root is not an object gives null instead of throwing; malformed JSON still
        // throws.
        if (JsonNode.Parse(json) is not JsonObject root) return null;
        upgraded = SaveUpgrade.Upgrade(root);
        return root.Deserialize<GameState>(Opts);
    }

    public void Delete(string id)
    {
        var path = Path.Combine(DataPaths.Saves, id + ".json");
        lock (_io)
        {
            if (File.Exists(path)) File.Delete(path);
            // The backup goes with it — a deleted save must not leave its
            // pre-upgrade bytes behind.
            if (File.Exists(BackupPath(id))) File.Delete(BackupPath(id));
        }
    }

    /// <summary>Continue list: one entry per save, ordered most
    /// recent first. Spectated saves are listed with their cast size; corrupt
    /// records are skipped, never exceptional.</summary>
    public List<SaveSummary> List()
    {
        var summaries = new List<SaveSummary>();
        // Only *.json matches, so .tmp and .bak files are never listed.
        foreach (var file in Directory.GetFiles(DataPaths.Saves, "*.json"))
        {
            try
            {
                var state = Read(File.ReadAllText(file), out _);
                // Spectated saves are listed without a host, so they leave no player handle, level
                // or followers.
                if (state != null && state.Spectated)
                {
                    summaries.Add(new SaveSummary
                    {
                        Id = state.Id,
                        WorldName = state.World.Name,
                        Day = state.Day,
                        SavedAt = state.SavedAt,
                        Multiplayer = state.Multiplayer,
                        Spectated = true,
                        Cast = state.MainCharacters.Count(),
                    });
                    continue;
                }
                // A non-spectated save without a host is left out of the list.
                var host = state?.Host;
                if (host == null) continue;
                summaries.Add(new SaveSummary
                {
                    Id = state!.Id,
                    WorldName = state.World.Name,
                    PlayerHandle = host.Handle,
                    Day = state.Day,
                    Level = host.Level,
                    Followers = host.Followers,
                    SavedAt = state.SavedAt,
                    Multiplayer = state.Multiplayer,
                });
            }
            catch { /* corrupt or foreign file — skip, don't list */ }
        }
        // Ordering is by SavedAt alone; the order of ties is not defined.
        return summaries.OrderByDescending(s => s.SavedAt).ToList();
    }
}
