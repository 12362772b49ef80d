using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinobex.Game;

/// <summary>A promise someone made: to do something for someone. Open until it's kept or lapses.</summary>
public class Promise
{
    public string By { get; set; } = "";            // NPC id, or "" when the player made it
    public string To { get; set; } = "";            // who should receive the thing promised
    public string Text { get; set; } = "";          // "surface-compliance monitoring"
    public int Day { get; set; }
    /// <summary>
    /// Kept as a plain string, so any other value is stored as it stands.
    /// </summary>
    public string Status { get; set; } = "open";    // open | kept | lapsed
    public int? ResolvedDay { get; set; }
}

/// <summary>One piece of evidence behind a milestone objective: what happened, on which day,
/// and where.</summary>
public class MilestoneEvidence
{
    public int Day { get; set; }
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    public string PostId { get; set; }
    public bool Public { get; set; }
    public bool BehindTheScenes { get; set; }
    /// <summary>The progress gain the evidence was credited with, if any.</summary>
    public int? Added { get; set; }

    /// <summary>The kind as a reader sees it.</summary>
    public string KindWord => Kind switch
    {
        "post" => "post",
        "dm" => "DMs",
        "chat" => "private chat",
        "group" => "group chat",
        "night" => "night",
        "plan" => "plan",
        "event" => "what happened",
        "circle" => "their circle",
        "scenario" => "scenario",
        _ => Kind
    };
}

/// <summary>One day's evidence, numbered as it is tagged ("[E1]", "[E2]", ...), so a verdict
/// can credit an objective by quoting the tags back.</summary>
public sealed class EvidenceSheet
{
    private readonly List<MilestoneEvidence> _items = new();

    public EvidenceSheet(int day)
    {
        Day = day;
    }

    public int Day { get; }

    public IReadOnlyList<MilestoneEvidence> Items => _items;

    /// <summary>
    /// Returns the tag with a trailing space, ready to put in front of the text. Numbers start at 1
    /// and follow insertion order, so "[E3]" is the third item added.
    /// </summary>
    public string Tag(string kind, string text, string postId = null, bool isPublic = false, bool behindTheScenes = false)
    {
        _items.Add(new MilestoneEvidence
        {
            Day = Day,
            Kind = kind,
            Text = text,
            PostId = postId,
            Public = isPublic,
            BehindTheScenes = behindTheScenes
        });
        return $"[E{_items.Count}] ";
    }

    public MilestoneEvidence Find(string tag)
    {
        // Takes "[E2]", "E2", "e2" or "2". Null or blank input, or text that does not parse, gives
        // null.
        var number = (tag ?? "").Trim().Trim('[', ']', ' ').TrimStart('E', 'e');
        // Tags out of range, such as "[E0]" or one beyond the count, give null.
        if (!int.TryParse(number, out int n) || n < 1 || n > _items.Count) return null;
        return _items[n - 1];
    }

    /// <summary>Adds the tagged evidence to the objective, skipping what it already holds.
    /// Returns how many were added.</summary>
    public int Credit(MilestoneObjective o, IEnumerable<string> tags, int? gain = null)
    {
        int credited = 0;
        foreach (var tag in tags ?? Array.Empty<string>())
        {
            var e = Find(tag);
            // An item counts as a duplicate by day, kind and text, not by post id. Unknown tags
            // and evidence already held are skipped without error.
            if (e == null || o.Evidence.Any(x => x.Day == e.Day && x.Kind == e.Kind && x.Text == e.Text)) continue;
            // A copy is stored, so setting Added on it leaves the sheet's item unchanged.
            o.Evidence.Add(new MilestoneEvidence
            {
                Day = e.Day,
                Kind = e.Kind,
                Text = e.Text,
                PostId = e.PostId,
                Public = e.Public,
                BehindTheScenes = e.BehindTheScenes,
                Added = gain
            });
            credited++;
        }
        return credited;
    }
}

/// <summary>A milestone a character is working toward.</summary>
public class Milestone
{
    /// <summary>
    /// Ten hex characters from a new GUID.
    /// </summary>
    public string Id {get;set;} = System.Guid.NewGuid().ToString("N")[..10];
    public string OwnerId { get; set; } = "";       // the character this one is for: any character, main story or NPC
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";   // what it involves, right now (accumulates)
    public MilestoneStatus Status { get; set; }

    public int CreatedDay { get; set; }
    public int? ResolvedDay { get; set; }
    public string Reason { get; set; }              // why it was refused, resolved another way, or overtaken
    public long? FollowerReward { get; set; }
    public int RuledDay { get; set; }

    /// <summary>Subgoals the character chooses toward it. <see cref="Progress"/> averages them.</summary>
    public List<MilestoneObjective> Objectives { get; set; } = new();

    public List<string> Consequences { get; set; } = new();
    public HashSet<string> AnnouncedTo { get; set; } = new();
    public List<string> CompletedBy { get; set; } = new();

    /// <summary>The evidence earned across every objective, without duplicates and ordered by day.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<MilestoneEvidence> Evidence
    {
        get
        {
            // Duplicates use the same day, kind and text key as Credit. OrderBy is stable, so
            // items on the same day keep their objective order.
            return Objectives.SelectMany(o => o.Evidence)
                .DistinctBy(e => (e.Day, e.Kind, e.Text))
                .OrderBy(e => e.Day)
                .ToList();
        }
    }

    public int Progress
    {
        get
        {
            // With no objectives the result is 0, which also keeps Average from throwing on an
            // empty list.
            if (Objectives.Count == 0) return 0;
            // Rounded to even by default: objectives at 50 and 51 average 50.5 and give 50.
            return (int)Math.Round(Objectives.Average(o => o.Progress));
        }
    }
    /// <summary>The evidence one character may quote from: the owner sees everything but the
    /// behind-the-scenes notes; others see only the public evidence of a completed milestone.</summary>
    public List<MilestoneEvidence> EvidenceSeenBy(string viewerId) =>
        viewerId == OwnerId ? Evidence.Where(e => !e.BehindTheScenes).ToList() :
        Status == MilestoneStatus.Completed ? Evidence.Where(e => e.Public).ToList() : new();

    /// <summary>What the owner may quote from: never his/her own behind-the-scenes notes.</summary>
    public static List<MilestoneEvidence> OwnersView(MilestoneObjective o)
        => o.Evidence.Where(e => !e.BehindTheScenes).ToList();

}

/// <summary>How a world is won: the mode, its target and, once decided, the winner.</summary>
public class VictoryRules
{
    public VictoryMode Mode { get; set; }
    public int Target { get; set; }
    public string WinnerId { get; set; }
    public int? WonDay { get; set; }
    public List<VictoryPoint> Points { get; set; } = new();
    public string WinnerName { get; set; } = "";
    public string WinnerHandle { get; set; } = "";
    public string WonBy { get; set; } = "";
    public HashSet<string> AnnouncedTo { get; set; } = new();

    /// <summary>Whether a race for victory is on and nobody has won yet.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Racing => Mode != default && Target > 0 && WinnerId == null;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Decided => WinnerId != null;

    [System.Text.Json.Serialization.JsonIgnore]
    public string Describe => Mode switch
    {
        VictoryMode.FirstTo => $"First to {Target} completed milestone{(Target == 1 ? "" : "s")} wins",
        VictoryMode.MostOf => $"Most completed milestones after {Target} in all wins",
        _ => "Sandbox: no victory condition, the world goes on forever"
    };
}

/// <summary>A dated point on the way to a victory.</summary>
public class VictoryPoint
{
    public int Day { get; set; }
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

public class MilestoneObjective
{
    /// <summary>The most progress that others' backing alone can give an objective.</summary>
    public const int MaxBacked = 80;

    public int Progress { get; set; }

    /// <summary>The progress others have backed the objective with, capped at <see cref="MaxBacked"/>.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int Backed =>
        Math.Min(MaxBacked, Backers.Sum(b => b.Gain));

    /// <summary>The objective's standing today: the <paramref name="reported"/> score, the
    /// recorded <see cref="Progress"/> or the backing, whichever is highest.</summary>
    public int Judged(int reported) =>
        Math.Max(Math.Clamp(reported, 0, 100), Math.Max(Progress, Backed));

    public string Text { get; set; } = "";
    public string Note { get; set; } = "";
    public HashSet<string> Helpers { get; set; } = new();

    public List<ObjectiveBacker> Backers { get; set; } = new();

    /// <summary>Evidence tags earned when this objective got credit.</summary>
    public List<MilestoneEvidence> Evidence { get; set; } = new();
}

/// <summary>Someone who backed an objective, and by how much.</summary>
public class ObjectiveBacker
{
    public string UserId { get; set; } = "";
    public string Handle { get; set; } = "";
    public int Gain { get; set; }
    public int Day { get; set; }
}

/// <summary>A dated note with an id.</summary>
public class StandingNote
{
    public string Id { get; set; } = "";
    public int Day { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>A property a person shows on their profile: something about them that their friends see.</summary>
public class PersonProperty
{
    public int Day { get; set; }
    public string Text { get; set; } = "";
    public string Source { get; set; } = "";
    public HashSet<string> KnownBy { get; set; } = new();
    /// <summary>Label naming the property, optional.</summary>
    public string Tag { get; set; } = "";
    /// <summary>Whether the property is locked.</summary>
    public bool Locked { get; set; }
    /// <summary>A short emoji on every profile it shows on.</summary>
    public string Icon { get; set; } = "";
    /// <summary>Free for friends to ask about, unlike the others.</summary>
    public bool Public { get; set; }
    public bool Hidden { get; set; }

    public bool Fades { get; set; }

    /// <summary>The picture to show for it: its own icon, with the bullet as the nothing-chosen
    /// default.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Shown => Icon.Length > 0 ? Icon : "•";

    /// <summary>The tidied form of a model written icon, or "" when it is unusable (anything
    /// that is not a single emoji, so free text can never smuggle itself in as an icon).</summary>
    public static string CleanIcon(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        // Only the first grapheme is kept, so any trailing text is dropped.
        var first = System.Globalization.StringInfo.GetNextTextElement(s);
        // An emoji is not a letter or digit or punctuation: rules all of those out...
        return first.Length <= 16 && !first.Any(char.IsLetterOrDigit) && !char.IsPunctuation(first[0]) ? first : "";
    }
}
