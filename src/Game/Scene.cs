using System.Text.Json.Serialization;

namespace Brinobex.Game;

public class SceneChoice
{
    public string         Id      { get; set; } = "";
    public string         Text    { get; set; } = "";
    public string         Outcome { get; set; } = "";
    public List<ScenarioEffect> Effects { get; set; } = [];
    public List<SceneChoice> Choices { get; set; } = [];
    public List<ScenarioCondition> Requires { get; set; } = [];

    // -- The roll ---------------------------------------------------------
    //
    // A choice the fiction has put at risk: a stat, and how hard it is to do.
    // When present this choice only comes to pass if the d20 roll meets the
    // number (and the natural 1 always fails — snake eyes always bites). When
    // it fails, the fiction's own failure is played instead — `Fail`. A choice
    // with no stat is certain.
    public bool? Achieved { get; set; }
    // The story's weight on the dial, -5 to 5.
    public int    Appeal { get; set; }

    /// <summary>
    /// Derived from Stat and not serialized, so a round trip keeps it in step with the stored stat.
    /// </summary>
    [JsonIgnore] public bool Checked => Stat.Length > 0;
    public string Stat { get; set; } = "";
    // The choice named a stat the world doesn't have: kept as written.
    [JsonIgnore] public string UnknownStat { get; private set; } = "";
    public int Dc { get; set; }
    public SceneChoice? Fail { get; set; }

    // Marks the failure branch of a pick.
    public const char Missed = '!';

    // Who owns a stat key: the stat's own words are turned into the key the
    // sheet uses. `named` looks up a stat the story invented, when the caller
    // knows the word.
    public static string StatKey(string stat, Func<string, string>? named = null)
    {
        var s = (stat ?? "").Trim();
        // Both prefixes are five characters long, which is why one slice drops either of them.
        if (s.StartsWith("game.", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("game_", StringComparison.OrdinalIgnoreCase))
            s = s[5..];
        if (s.Length == 0) return "";
        // A direct match wins; the caller's lookup is tried only for words the rules do not know,
        // and its answer must itself be a known stat.
        if (LevelRules.KindOf(s) is { } k) return LevelRules.Key(k);
        if (named?.Invoke(s) is { } id && LevelRules.KindOf(id) is { } m)
            return LevelRules.Key(m);
        return "";
    }

    // A draw is kept, clipped and cut back — 3 levels of 6 picks at the most.
    public const int MaxDepth = 3;
    public const int MaxOptions = 6;

    // Clips, caps the depth and moves the stats back on to the world's keys.
    public static List<SceneChoice> Tidy(
        List<SceneChoice>? list,
        Func<string, int, string> clip,
        string prefix = "", int depth = 1,
        Func<string, string>? named = null)
    {
        var outList = new List<SceneChoice>();
        // Null and blank-text entries are dropped before the cap, so up to six usable picks
        // survive even when the input has junk in front.
        foreach (var c in (list ?? []).Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Text))
                 .Take(MaxOptions))                                // the model cannot make a seventh pick
        {
            // Ids are numbered by position among kept choices, not by their place in the input, so
            // a dropped blank choice shifts every later id. Example: under prefix "2." the third
            // kept pick is "2.3".
            var key   = prefix + (outList.Count + 1);
            var text  = clip(c.Text.Trim(), 160);
            var stat  = StatKey(c.Stat, named);
            // A DC outside 1 to 20 becomes 10, and a choice with no recognised stat always gets DC
            // 0, so Dc is meaningful only when Stat is set.
            var dc    = stat.Length == 0 ? 0 : (c.Dc is >= 1 and <= 20 ? c.Dc : 10);
            outList.Add(new SceneChoice
            {
                Id      = key,
                Text    = text,
                Outcome = clip((c.Outcome ?? "").Trim(), 900),
                Effects = (c.Effects ?? []).Where(e => e is not null).Take(12).ToList(),
                Achieved = c.Achieved,
                Appeal  = Math.Clamp(c.Appeal, -5, 5),
                Choices = depth < MaxDepth ? Tidy(c.Choices, clip, key + ".", depth + 1, named) : [],
                Requires = (c.Requires ?? []).Where(r => r is not null).ToList(),
                Stat    = stat,
                UnknownStat = stat.Length == 0 ? (c.Stat ?? "").Trim() : "",
                Dc      = dc,
                // The failure is a choice too: the outcome this one ends in,
                // and the picks that grow out of it. A choice with no roll
                // behind it has no failure branch. `Path` reads `!` as
                // taking the Fail.
                Fail    = stat.Length == 0 ? null : new SceneChoice
                {
                    Id      = key + Missed,
                    Text    = text,
                    Outcome = clip((c.Fail?.Outcome ?? "").Trim(), 900),
                    Effects = (c.Fail?.Effects ?? []).Where(e => e is not null).Take(12).ToList(),
                    Achieved = c.Fail?.Achieved,
                    Appeal  = Math.Clamp(c.Fail?.Appeal ?? 0, -5, 5), // +5 at most even here — still the story's weight
                    // Still the same clip — the failure's picks keep `key!.`,
                    // nested no deeper than the same three levels.
                    Choices = depth < MaxDepth ? Tidy(c.Fail?.Choices, clip, key + "!.", depth + 1, named) : [],
                },
            });
        }
        return outList;
    }

    /// <summary>
    /// Walks the tree depth first, each choice before its children and then its failure branch and
    /// that branch's children. Every reachable node is listed once.
    /// </summary>
    public static IEnumerable<SceneChoice> All(IEnumerable<SceneChoice> list)
        => (list ?? Enumerable.Empty<SceneChoice>()).Where(c => c is not null)
            .SelectMany(c => All(c.Choices).Prepend(c)
                .Concat(c.Fail is { } f ? All(f.Choices).Prepend(f) : Enumerable.Empty<SceneChoice>()));

    // The picks that got you here, root first:
    // `1.2.1!` walked from `top` is what you saw and said. A stale
    // path — edited out since — cuts the trail short, honestly.
    public static List<SceneChoice> Path(List<SceneChoice> top, IEnumerable<string> picks)
    {
        var outList = new List<SceneChoice>();
        var list = top;
        foreach (var pick in picks)
        {
            var fail = pick.EndsWith(Missed);
            var key  = fail ? pick[..^1] : pick;
            // Ids are unique within one level, so the first match is the only one.
            var c    = list.FirstOrDefault(x => x.Id == key);
            if (c is null) break;                                  // the path left the tree
            // A "!" on a choice with no Fail falls back to the choice itself, so the path still
            // advances.
            var step = fail ? (c.Fail ?? c) : c;                    // `!`: the Fail
            outList.Add(step);
            // Each pick is looked up only among the children of the previous step, so a path must
            // be given root first.
            list = step.Choices;
        }
        return outList;
    }
}

// The shape of a turn. `prompt` throws the ball: each character that
// did something this hour (`key` a seat key, or the player's handle), what
// they mean to do. `happened` is the fiction's account of what came of that.
public class SceneRound
{
    public string                      Prompt   { get; set; } = "";
    public Dictionary<string, string>  Intents  { get; set; } = new(); // key -> what they mean to do
    public string                      Happened { get; set; } = "";    // what the account left open, and what it did
    public Dictionary<string, SceneRoll> Rolls { get; set; } = new();  // key -> their d20, empty when none fit
}
public class SceneRoll
{
    public int Die { get; set; }                                       // the d20
    // Per stat for this one check.
    public Dictionary<StatKind, int> Bonus { get; set; } = new();
    public int Dc { get; set; }

    // The stat judged against: set when the choice is taken, else Wit.
    public StatKind? Stat { get; set; }
    /// <summary>
    /// Wit stands in only for judging; Stat stays null so StatOpen can tell no choice from a chosen
    /// Wit.
    /// </summary>
    [JsonIgnore] public StatKind Used => Stat ?? StatKind.Wit;

    public int BonusIn(StatKind k) => Bonus.GetValueOrDefault(k);
    public int TotalIn(StatKind k) => Die + BonusIn(k);
    /// <summary>
    /// Stats missing from Bonus count as zero.
    /// </summary>
    public bool SucceedsIn(StatKind k) => Succeeds(Die, BonusIn(k), Dc);

    // Outcome words, not scale words.
    [JsonIgnore] public bool Success => SucceedsIn(Used);
    [JsonIgnore] public string Word => Success ? "succeeds" : "fails";

    // Some grit, the die is not 1, and the miss is not too big to have
    // shrugged off.
    public int Grit { get; set; }
    /// <summary>
    /// A natural 1 is never shrugged off, however small the miss, and zero grit never shrugs
    /// anything off.
    /// </summary>
    [JsonIgnore] public bool ShruggedOff => Grit > 0 && !Success && Die > 1 && MissedBy <= Grit;

    // How far the roll fell short: against the judged stat when the stat
    // decides the outcome, else against the best bonus the sheet has.
    [JsonIgnore] public int MissedBy => Success ? 0
        : Math.Max(0, Dc - (DependsOnStat ? TotalIn(Used) : Die + Enum.GetValues<StatKind>().Max(BonusIn)));

    // Some stats would succeed with this die and some would not.
    [JsonIgnore] public bool DependsOnStat =>
        Enum.GetValues<StatKind>().Any(SucceedsIn) && !Enum.GetValues<StatKind>().All(SucceedsIn);

    // No stat chosen, and no stat deciding the answer.
    [JsonIgnore] public bool StatOpen => Stat is null && !DependsOnStat;

    // A natural 20 always lands, a natural 1 always fails.
    public static bool Succeeds(int die, int bonus, int dc) => die >= 20 || (die > 1 && die + bonus >= dc);

    /// <summary>
    /// Probability over the twenty faces with every face counted, so the natural 20 always lands
    /// and the natural 1 always fails. Example: bonus 3 against DC 15 succeeds on faces 12 through
    /// 20, 9 of 20, so 0.45.
    /// </summary>
    public static double Chance(int bonus, int dc)
        => Enumerable.Range(1, 20).Count(die => Succeeds(die, bonus, dc)) / 20d;
}

// How much the story moved at the table and whether it is still open.
public class SceneRoundResult
{
    public bool   Over       { get; set; }
    public int    Difficulty { get; set; }
    public string Happened   { get; set; } = "";
    public List<GenRollStat> Stats { get; set; } = [];
}

// A stat the model named for a handle, kept only for the record.
public class GenRollStat
{
    public string Handle { get; set; } = "";
    public string Stat   { get; set; } = "";
}

// A narrator's choice: the pick from the scene's list.
public class SceneChoiceResult
{
    public int Choice { get; set; }                                    // 1-based index into the scene's list
}

// ---------------------------------------------------------------------------
// The schemes and offers that ride on a character.
// They live on the character, not beside it: everything that dies with a
// person goes when they do, with no list to repair.

public class Scheme
{
    /// <summary>
    /// Ten hex characters of a fresh GUID, so ids are short but not guaranteed unique.
    /// </summary>
    public string           Id            { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string           Kind          { get; set; } = "";
    public string           LeaderId      { get; set; } = "";          // whose bar it is: they pay on close (leader kinds)
    public string           AgentId       { get; set; } = "";          // who moves it — leader "scheme", runner "grift"
    public string           TargetId      { get; set; } = "";          // the coercion target or fixer kinds; "" otherwise (friendly turf)
    public CharacterCandidate? Custom     { get; set; }                 // a bespoke run's sheet: the
                                                                  // grant kinds ("tank", "ambush") stat the mover up for the play
    public string           Status        { get; set; } = "running";

    /// <summary>
    /// Any status other than the exact lowercase "running" counts as stopped.
    /// </summary>
    [JsonIgnore] public bool Running      => Status == "running";
    public int              Progress      { get; set; }
    public List<SchemeStep> Steps         { get; set; } = [];
    /// <summary>
    /// Also true when both ids are empty.
    /// </summary>
    [JsonIgnore] public bool Solo         => AgentId == LeaderId;      // the leader moves this run themselves
    public int              StartDay      { get; set; }
    public int              LastSceneDay  { get; set; }
    public bool             Exposed       { get; set; }                // somebody saw a move
    public bool             LeaderNamed   { get; set; }                // the target knows who set it up
}

// One move on someone else's bar: `text` is the move the mover played.
// `change` is the bar's word on it — -1|0|+1 steps.
public class SchemeStep
{
    public int    Day    { get; set; }
    public int    Change { get; set; }
    public string Text   { get; set; } = "";
}

public class SchemeBar
{
    public string LeaderId  { get; set; } = "";
    public string TargetId  { get; set; } = "";
    public string Kind      { get; set; } = "";                        // how fast it moves
    public int    UntilDay  { get; set; }                              // given up once the leader sits past this day
}

// The asks a leader is owed: a candidate brought by a recruiter.

public class RecruitOffer
{
    /// <summary>
    /// Same ten-character GUID slice as Scheme ids.
    /// </summary>
    public string Id         { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string ForId      { get; set; } = "";            // the leader
    public string UserId     { get; set; } = "";            // the recruiter's sitting
    public CharacterCandidate Candidate { get; set; }
    public string How        { get; set; } = "";            // who brought you: a pointer
    public string ById       { get; set; } = "";            // who's putting you on (a seat key, or the old fallback id)
    public int    Day        { get; set; }
    public int    UntilDay   { get; set; }
    public int    ExtraStats { get; set; }                 // declared on the page
}

// A made-up person, owned by whoever made them.
public class MadeUpPerson
{
    public string             OwnerId { get; set; } = "";
    public CharacterCandidate Person  { get; set; } = new();
}

// A secret hung off a scheme: what someone overheard, what a runner leaks,
// what an enquiry turns up on somebody else — the text the story deals in.

public class SchemeSecret
{
    public string  LeaderId { get; set; } = "";
    public string  TargetId { get; set; } = "";
    public int     Day      { get; set; }
    public string  ById     { get; set; } = "";
    public string  Source   { get; set; } = "";                        // player | overheard | sharp-room | leak | s:HIT:first|second
    public string  Text     { get; set; } = "";
}

// A piece of the goal the character can find out.

public class GoalReveal
{
    public string LeaderId   { get; set; } = "";
    public string TargetId   { get; set; } = "";
    public string MilestoneId { get; set; } = "";
    public int    Piece      { get; set; }
    public int    Day        { get; set; }
}
