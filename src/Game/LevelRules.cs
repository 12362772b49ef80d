using System;
using System.Linq;

namespace Brinobex.Game;

/// <summary>
/// The levelling rules in this world, read from the running scenarios'
/// progression declarations. These cover the stats' local names and
/// descriptions, whether a scenario rules XP or stat spends, and how many
/// points a level-up brings. Scenarios that are over are skipped. With no
/// declaration the usual rules apply.
/// </summary>
public sealed class LevelRules
{
    /// <summary>
    /// Shared fallback handed out whenever no running scenario declares progression; Of never
    /// writes to it, since it builds a fresh instance for declared rules.
    /// </summary>
    public static readonly LevelRules Usual = new();

    /// <summary>
    /// The default keys of all stats.
    /// </summary>
    public static readonly string[] Keys = Enum.GetValues<StatKind>().Select(Key).ToArray();

    /// <summary>
    /// Indexed by (int)StatKind, so the enum values must run 0..n-1 in declaration order.
    /// </summary>
    private readonly string[] _names = Enum.GetValues<StatKind>().Select(k => k.ToString()).ToArray();

    private readonly string[] _descriptions =
        Enum.GetValues<StatKind>().Select(PlayerStats.Describe).ToArray();

    /// <summary>A scenario rules XP.</summary>
    public bool RulesXp { get; private set; }

    /// <summary>A scenario rules stat spends.</summary>
    public bool RulesStats { get; private set; }

    /// <summary>
    /// A scenario gave at least one stat its own name.
    /// </summary>
    public bool Renamed { get; private set; }

    /// <summary>Points a level-up brings.</summary>
    public int PointsPerLevel { get; private set; } = 2;

    /// <summary>The scenario that rules levelling, or empty.</summary>
    public string By { get; private set; } = "";

    /// <summary>
    /// The stat's name here: its declared name, or the enum name by default.
    /// </summary>
    public string Name(StatKind k) => _names[(int)k];

    /// <summary>
    /// What it does in this world: the declared description where a scenario
    /// gave one, otherwise PlayerStats.Describe.
    /// </summary>
    public string Describe(StatKind k) => _descriptions[(int)k];

    /// <summary>
    /// What the stat stands for in a moment: the given usual sense, or this world's own description
    /// where a scenario gave one; withAdds also says what it adds in play (PlayerStats.Describe).
    /// </summary>
    public string Means(StatKind k, string usual, bool withAdds = true)
    {
        var own = Describe(k);
        var means = own != PlayerStats.Describe(k) ? own : usual;
        return withAdds ? means + "; in play: " + PlayerStats.Describe(k).TrimEnd('.') : means;
    }

    /// <summary>
    /// The stat's key, with its local name added when it is renamed -
    /// "strength (called appetite here)".
    /// </summary>
    public string Called(StatKind k)
    {
        // Case is ignored here, so a declared name differing from the enum name only in case is
        // not shown as a rename, though HasName counts it as one.
        if (!Name(k).Equals(k.ToString(), StringComparison.OrdinalIgnoreCase))
            return Key(k) + " (called " + Name(k) + " here)";
        return Key(k);
    }

    /// <summary>
    /// The given stats (all when none are given) with their values, each by
    /// its local name where it has one and by its key otherwise.
    /// </summary>
    public string Line(PlayerStats s, params StatKind[] kinds) =>
        string.Join(", ",
            (kinds.Length == 0 ? Enum.GetValues<StatKind>() : kinds)
            .Select(k => (HasName(k) ? Name(k) : Key(k)) + " " + s.Get(k)));

    /// <summary>The stat's key: its name in lower case.</summary>
    public static string Key(StatKind k) => k.ToString().ToLowerInvariant();

    /// <summary>
    /// IsDefined rejects numeric strings such as "99" that TryParse would otherwise accept as an
    /// undefined enum value.
    /// </summary>
    public static StatKind? KindOf(string key)
    {
        if (!Enum.TryParse<StatKind>(key, true, out var k) || !Enum.IsDefined(k)) return null;
        return k;
    }

    /// <summary>
    /// Sets one of a person's stats to a pack's starting value, once: the person's key and the
    /// stat are noted in the pack's StatsGiven, so later calls leave spends and level-ups alone.
    /// </summary>
    public static void SetStat(GameState g, IProgress p, string key, string stat, int value)
    {
        if (KindOf(stat) is not { } k || g.Pack?.StatsGiven.Add(key + "|" + Key(k)) != true) return;
        p.Stats.Add(k, value - p.Stats.Get(k));
    }

    /// <param name="g">
    /// The player's world; only scenarios that are not over are read. When
    /// none declares progression, the usual rules apply.
    /// </param>
    public static LevelRules Of(GameState? g)
    {
        if (g == null || g.Scenarios.Count == 0)
            return Usual;
        LevelRules? rules = null;
        var linked = g.Scenarios.Where(x => !x.Over).ToArray();
        foreach (var s in linked)
        {
            var p = s.Spec.Progression;
            if (p == null)
                continue;
            // A declaration that sets nothing is skipped, so it neither takes the By slot nor
            // turns the usual rules off.
            if (p.Stats.Count == 0 && !p.RulesXp && !p.RulesStats && p.PointsPerLevel == 0)
                continue;
            // Starts at 0 so the first scenario giving a nonzero value can be told apart from the
            // usual 2.
            rules ??= new LevelRules { PointsPerLevel = 0 };
            // The first scenario to name a stat names it.
            foreach (var n in p.Stats)
            {
                var k = KindOf(n.Stat);
                // Blank names are ignored and an earlier scenario's name wins; a description is
                // only taken along with a name.
                if (k is StatKind s2 && n.Name.Length > 0 && !rules.HasName(s2))
                {
                    rules._names[(int)s2] = n.Name;
                    if (n.Description.Length > 0) rules._descriptions[(int)s2] = n.Description;
                    rules.Renamed = true;
                }
            }
            if (p.RulesXp || p.RulesStats || p.PointsPerLevel != 0)
            {
                // The first scenario that rules anything about levelling is credited, even if a
                // later one also does.
                if (rules.By.Length == 0) rules.By = s.Spec.Name;
            }
            // Ruling is or-ed in, so any single running scenario is enough.
            rules.RulesXp |= p.RulesXp;
            rules.RulesStats |= p.RulesStats;
            // The first scenario to set points per level sets them.
            if (rules.PointsPerLevel == 0 && p.PointsPerLevel != 0)
                rules.PointsPerLevel = p.PointsPerLevel;
        }
        if (rules == null)
            return Usual;
        // Ruling stat spends means no automatic points; a negative value also becomes 0, and an
        // unset value falls back to 2. Example: declared points 3 with RulesStats true gives 0.
        if (rules.RulesStats || rules.PointsPerLevel < 0) rules.PointsPerLevel = 0;
        else if (rules.PointsPerLevel == 0) rules.PointsPerLevel = 2;
        return rules;
    }

    /// <summary>
    /// The key of the stat this world's own name names, or null when no
    /// renamed stat matches.
    /// </summary>
    public string? KeyOf(string name)
    {
        // Both sides are slugged, so matching ignores whatever Slug strips; an empty slug never
        // matches anything.
        var want = ScenarioEngine.Slug(name);
        foreach (StatKind k in Enum.GetValues<StatKind>())
            if (want.Length > 0 && HasName(k) && ScenarioEngine.Slug(Name(k)) == want)
                return Key(k);
        return null;
    }

    /// <summary>
    /// Exact-case check, unlike Called, which ignores case.
    /// </summary>
    private bool HasName(StatKind k) =>
        !_names[(int)k].Equals(k.ToString(), StringComparison.Ordinal);
}
