namespace Brinobex.Game;

/// <summary>What the updater's little window looks like.</summary>
public static class UpdateLook
{
    /// <summary>The window's background: the game's.</summary>
    public const string Background = "#12151c";

    /// <summary>The accent colour, the game's.</summary>
    public const string Accent = "#7c5cff";

    /// <summary>The title's colour.</summary>
    public const string TitleColour = "#ffffff";

    /// <summary>The note's colour.</summary>
    public const string NoteColour = "#9aa3b5";

    /// <summary>The progress bar's unfilled part.</summary>
    public const string BarTrack = "#2a2f3d";

    /// <summary>The star's size in points.</summary>
    public const int StarSize = 44;

    /// <summary>The title's size in points.</summary>
    public const int TitleSize = 22;

    /// <summary>The note's size in points.</summary>
    public const int NoteSize = 15;

    /// <summary>The spinner's size in points.</summary>
    public const int SpinnerSize = 36;

    /// <summary>Space between the pieces, in pixels.</summary>
    public const int Spacing = 18;

    /// <summary>Space around the whole thing, in pixels.</summary>
    public const int Padding = 32;

    /// <summary>The button's rounding, in pixels.</summary>
    public const int ButtonRadius = 22;

    /// <summary>The star shown above the title.</summary>
    public const string Star = "✦";

    /// <summary>What the window says while the game is coming up.</summary>
    public const string Starting = "Starting Brinobex…";

    /// <summary>What the window says while it asks what the newest version is.</summary>
    public const string Checking = "Checking for updates…";

    /// <summary>The title while an update is in progress.</summary>
    public const string Updating = "Updating Brinobex";

    /// <summary>The note while the release is downloading.</summary>
    public const string Downloading = "Downloading…";

    /// <summary>The note while the new files are being put in place.</summary>
    public const string Installing = "Installing the update…";

    /// <summary>The note once the new game is opening.</summary>
    public const string Reopening = "Opening the new version…";

    /// <summary>The title when an update could not be fetched.</summary>
    public const string CouldNotUpdate = "Couldn't update";

    /// <summary>The note that says the game will run the version already here.</summary>
    public const string PlayingThisVersion = "Playing the version you have.";

    /// <summary>The note while the game starts straight away without looking for updates.</summary>
    public const string StartingGame = "Starting the game…";

    /// <summary>The label of the button that installs the update.</summary>
    public const string InstallButton = "Install the update";

    /// <summary>The note while the release is downloading, showing how far along it is when that is known.</summary>
    /// <param name="percent">How far along, from 0 to 100. A negative number means the size is unknown and the plain note is used.</param>
    /// <returns>The note.</returns>
    public static string DownloadNote(int percent) => percent >= 0 ? $"{Downloading} {percent}%" : Downloading;
}
