/*
 * Catalogues agent positions, their standing missions and the scheme kinds as constant keys plus
 * static record arrays, and looks entries up by key. Uncover and WinOver appear both as missions
 * and as Kind entries, so one key can find both. The position helpers map a key to display text
 * and fall back for unknown keys.
 */
#nullable enable

namespace Brinobex.Game;

/// <summary>
/// The kinds of scheme a player's agent can run, and the positions that run
/// them.
/// </summary>
public static class SchemeKinds
{
    /// <summary>
    /// The lookups and switches below compare against these string values, so changing one changes
    /// which keys match.
    /// </summary>
    public const string Schemer = "schemer", Promoter = "promoter", Watcher = "watcher",
        TalkUp = "talkup", Push = "push", Mend = "mend",
        RunScheme = "scheme", Guard = "guard", Secrets = "secrets",
        Uncover = "uncover", WinOver = "winover", Scout = "scout";

    /// <summary>
    /// Callers that enumerate positions see them in this order.
    /// </summary>
    public static readonly string[] Positions = [Schemer, Promoter, Watcher];

    /// <summary>
    /// Any key that is not one of the three positions, including an empty one, gives "No position".
    /// </summary>
    public static string PositionName(string p) => p switch
    { Schemer => "Schemer", Promoter => "Promoter", Watcher => "Watcher", _ => "No position" };

    public static string PositionBlurb(string p) => p switch
    {
        Schemer => "runs schemes against people, guards you, or digs up secrets",
        Promoter => "talks you up, pushes your calls, or mends your name",
        Watcher => "scouts recruits, wins someone over, or uncovers part of someone's goal",
        _ => ""
    };

    /// <summary>How a player's goal scheme measures up, in plain words.</summary>
    public static string ProgressWord(int p) =>
        p >= 90 ? "nearly there" : p >= 70 ? "well along" : p >= 45 ? "about halfway" : p >= 20 ? "making headway" : "only just started";

    /// <summary>
    /// Targeted is true for every entry in All. Pace and CoolDays are only carried as data here;
    /// drive is the one entry with a pace of 0.6 and int.MaxValue cool days.
    /// </summary>
    public sealed record Kind(string Key, string Name, string Position, StatKind Stat, double Pace,
        int CoolDays, bool Targeted, string Blurb);

    /// <summary>A standing mission a player holds within their position.</summary>
    public sealed record Mission(string Key, string Position, string Icon, string Name, string Blurb,
        bool IsScheme = false, bool Targeted = false);

    /// <summary>The standing missions, three a position.</summary>
    public static readonly Mission[] Missions =
    [
        new(TalkUp,  Promoter, "📣", "Talk you up", "brings you a few followers every day, more with their Charisma"),
        new(Push,    Promoter, "#️⃣", "Push your calls", "more people answer your calls to action (and spread your hashtags), more with their Charisma"),
        new(Mend,    Promoter, "🕊", "Mend your name", "your name slowly recovers, faster with their Charisma"),
        new(RunScheme, Schemer, "🗡", "Run a scheme", "smear someone, turn people against them, poach an ally or drive them off Brinobex", IsScheme: true),
        new(Guard,   Schemer, "🛡", "Guard you", "schemes against you are harder, and some days they uncover one and who's carrying it out"),
        new(Secrets, Schemer, "🔍", "Dig up secrets", "shadow one person: some days they bring back a scene that person was in or a private message of theirs; they might be caught", Targeted: true),
        new(Uncover, Watcher, "👁", "Uncover a goal", "a scheme to learn part of someone's goal: its name or one objective, never all of it", IsScheme: true),
        new(WinOver, Watcher, "🎯", "Win someone over", "a scheme to bring a particular person round: someone who isn't in a circle, or someone you made up", IsScheme: true),
        new(Scout,   Watcher, "🧭", "Scout recruits", "finds one person a day who'd join you; each waits a few days. Better scouts find people with better stats"),
    ];

    /// <summary>
    /// Smear, turn, poach and drive exist only here, and all four belong to Schemer. Uncover and
    /// WinOver reuse their mission keys, but RunScheme's "scheme" key has no entry here.
    /// </summary>
    public static readonly Kind[] All =
    [
        new("smear", "Smear", Schemer, StatKind.Wit, 1.0, 10, true,
            "spread damaging talk about them: they lose followers and name"),
        new("turn",  "Turn people against", Schemer, StatKind.Wit, 1.0, 10, true,
            "work on the people who trust your agent until they think worse of the target"),
        new("poach", "Poach", Schemer, StatKind.Charisma, 1.0, 10, true,
            "work on someone in another circle until their loyalty there wears thin and they'd hear you out"),
        new("drive", "Drive off Brinobex", Schemer, StatKind.Wit, 0.6, int.MaxValue, true,
            "hound them until they quit Brinobex (they get one last chance to hold on)"),
        new(Uncover, "Uncover a goal", Watcher, StatKind.Wit, 1.0, 7, true,
            "find out part of what they're working towards: its name, or one of its objectives"),
        new(WinOver, "Win someone over", Watcher, StatKind.Charisma, 0.8, 10, true,
            "bring round someone who isn't in anyone's circle (or someone you made up) until they'd join yours"),
    ];

    /// <summary>
    /// The match is exact and case-sensitive, and the result is null when no mission has the key.
    /// </summary>
    public static Mission? MissionOf(string key) => Missions.FirstOrDefault(m => m.Key == key);
    /// <summary>
    /// Results keep the declaration order of Missions. For that reason DefaultMission picks the
    /// first non-scheme entry: Promoter opens on TalkUp, Schemer on Guard and Watcher on Scout, and
    /// an unknown position gives an empty string.
    /// </summary>
    public static IEnumerable<Mission> MissionsFor(string position) => Missions.Where(m => m.Position == position);

    /// <summary>The standing mission a fresh position opens on.</summary>
    public static string DefaultMission(string position) => MissionsFor(position).FirstOrDefault(m => !m.IsScheme)?.Key ?? "";

    /// <summary>
    /// Unlike MissionOf, this lookup trims the key and ignores case, so " Smear " finds smear. A
    /// null key becomes a null comparand and matches nothing, giving null.
    /// </summary>
    public static Kind? Of(string key) => All.FirstOrDefault(k => string.Equals(k.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));
}
