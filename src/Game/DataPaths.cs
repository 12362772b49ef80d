/*
 * Resolves the app's storage folders and creates each one on every read, so callers can write into
 * the returned path at once. The saves, avatars and pictures folders all sit under Root.
 */
namespace Brinobex.Game;

/// <summary>
/// Where the app keeps its files. Overridable with CHIRP_DATA_DIR.
/// </summary>
public static class DataPaths
{
    public static string Root
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("CHIRP_DATA_DIR");
            // An empty variable counts as unset, so the path falls back to a Brinobex folder under
            // local application data.
            string dir = !string.IsNullOrEmpty(env)
                         ? env
                         : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinobex");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string Saves { get { string d = Path.Combine(Root, "saves"); Directory.CreateDirectory(d); return d; } }
    public static string Avatars { get { string d = Path.Combine(Root, "avatars"); Directory.CreateDirectory(d); return d; } }
    public static string Pictures { get { string d = Path.Combine(Root, "pictures"); Directory.CreateDirectory(d); return d; } }
}
