using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

/// <summary>A simulated user: who they keep up with, their opinions of others, their
/// memories, promises and goals.</summary>
public class NpcUser : IOpinions
{
    public bool BioLocked { get; set; }
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Handle { get; set; } = "";
    public string Name { get; set; } = "";
    public string Bio { get; set; } = "";
    public bool IsMain { get; set; } // NPC is one of the original main story character, not custom story.
    public string AvatarSeed { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Who they keep up with, by id.</summary>
    public HashSet<string> CircleOf { get; set; } = new();
    public string CircleMode { get; set; } = "";

    public HashSet<string> LockedIn { get; set; } = new();

    public string Personality { get; set; } = "";
    public string Storyline { get; set; } = "";
    public string Appearance { get; set; } = "";

    /// <summary>Their opinion of each character, by id, from -100 to 100.</summary>
    public Dictionary<string, int> Relationships { get; set; } = new();

    /// <summary>Standing reasons about held relationships: judged text bound to a value, seen
    /// only in the holder's view, never in prose.</summary>
    public Dictionary<string, List<string>> OpinionNotes { get; set; } = new();

    /// <summary>The players they follow, by id.</summary>
    public HashSet<string> FollowsPlayers { get; set; } = new();

    public List<string> Memories { get; set; } = new();
    public List<string> PublicExchanges { get; set; } = new();
    public List<string> Facts { get; set; } = new();

    /// <summary>Promises they've given, to you or each other: "I'll send you X": open until
    /// kept (the promised thing appears) or lapses.</summary>
    public List<Promise> Promises { get; set; } = new();
    public long FollowerCount { get; set; } = 100;
    public DateTime JoinedAt { get; set; } = DateTime.UtcNow;
    public bool Free { get; set; }

    public Dictionary<string, string> Missions { get; set; } = new();
    public Dictionary<string, string> MissionTargets { get; set; } = new();
    public Dictionary<string, string> Positions { get; set; } = new();

    public Dictionary<string, int> HelpRefusals { get; set; } = new();
    public Dictionary<string, int> JoinRefusals { get; set; } = new();
    public CharacterProgress Progress { get; set; }
    public Dictionary<string, int> Loyalty { get; set; } = new();

    public Dictionary<string, int> LoyaltyContact { get; set; } = new();

    public List<JournalEntry> Journal { get; set; } = new();

    public bool Custom { get; set; }

    [Obsolete("Older saves only: moved into GameState.Milestones on load.")]
    public CharacterGoal Goal { get; set; }

    [Obsolete("Older saves only: moved into GameState.Milestones on load.")]
    public List<CharacterGoal> PastGoals { get; set; } = new();

    public int TurnsDay { get; set; }
    public bool Left { get; set; }

    public bool RenamePending { get; set; }
    /// <summary>Why they walked away, shown on their profile.</summary>
    public string LeftReason { get; set; }
    public int TurnsUsed { get; set; }

    public int Reputation { get; set; }

    /// <summary>
    /// A null id or an unknown one reads as neutral 0.
    /// </summary>
    public int RelationshipWith(string playerId) =>
        playerId == null ? 0 : Relationships.GetValueOrDefault(playerId);

    public void SetRelationship(string playerId, int value) =>
        Relationships[playerId] = Math.Clamp(value, -100, 100);

    /// <summary>
    /// Explicit implementation, so IOpinions works on Relationships.
    /// </summary>
    int IOpinions.OpinionOf(string id) => RelationshipWith(id);
    void IOpinions.SetOpinion(string id, int value) => SetRelationship(id, value);

    public bool Follows(string playerId) => playerId != null && FollowsPlayers.Contains(playerId);

    /// <summary>Whether the text @-mentions the handle.</summary>
    public static bool Mentions(string text, string handle) =>
        handle.Length > 0 && text.Contains("@" + handle, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the text names this person outright: their handle, with or without the @, or
    /// their name.</summary>
    public static bool IsSelf(string text, string name, string handle)
    {
        var t = text.Trim().TrimStart('@');
        return t.Equals(handle, StringComparison.OrdinalIgnoreCase) || (name.Length > 0 && t.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether the text mentions this person: their @handle, or their name as a whole word.</summary>
    public static bool Mentions(string text, string name, string handle) =>
        Mentions(text, handle) || (name.Length > 0 && Regex.IsMatch(text, $@"\b{Regex.Escape(name.Trim())}\b", RegexOptions.IgnoreCase));

    /// <summary>How far an account is featured, by its following: 1 from 1K followers, 2 from 10K,
    /// 3 (golden) from 100K; 0 below.</summary>
    public static int FeaturedTierOf(long followers) =>
        followers >= 100_000 ? 3 : followers >= 10_000 ? 2 : followers >= 1_000 ? 1 : 0;

    [System.Text.Json.Serialization.JsonIgnore]
    public int FeaturedTier => FeaturedTierOf(FollowerCount);

    public List<string> MemoriesAbout(string handle) =>
        Memories.Where(m => Mentions(m, handle)).ToList();

    /// <summary>Up to <paramref name="count"/> recent memories to recall for someone: the ones
    /// mentioning them first, then the latest night's notes when that night is recent, then
    /// whatever else is freshest.</summary>
    public List<string> RecallFor(string handle, int count)
    {
        // Looks at no fewer than 12 recent memories, and at twice the count when that is more.
        var recent = Memories.TakeLast(Math.Max(count * 2, 12)).ToList();
        // Highest "Day N" prefix among recent memories. Memories without the prefix count as 0.
        int latestDay = recent.Select(m =>
        {
            var match = Regex.Match(m, @"^Day (\d+)");
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }).DefaultIfEmpty(0).Max();
        int nightDay = recent.Select(m => CharacterHistory.NightNoteDay(m))
            .Where(d => d.HasValue)
            .Select(d => d.Value)
            .DefaultIfEmpty(0)
            .Max();

        // Night notes are used only if at least one other slot is left, and only when that night
        // is no older than the day before the latest memory. They take at most 2 slots.
        var night = count > 1 && nightDay > 0 && nightDay >= latestDay - 1
            ? recent.Where(m => CharacterHistory.NightNoteDay(m) == nightDay)
                .TakeLast(Math.Min(2, count - 1))
                .ToList()
            : new List<string>();
        // Memories that mention the handle fill the slots left after night notes, newest kept.
        var aboutThem = recent.Where(m => Mentions(m, handle) && !night.Contains(m))
            .TakeLast(count - night.Count)
            .ToList();
        // Whatever slots are still free go to the freshest other memories. Math.Max keeps the
        // count from going negative.
        var rest = recent.Where(m => !Mentions(m, handle) && !night.Contains(m))
            .TakeLast(Math.Max(0, count - night.Count - aboutThem.Count));

        // Mentions come first, then night notes, then the rest. The total never exceeds count.
        return aboutThem.Concat(night).Concat(rest).ToList();
    }

    public List<string> ExchangesWith(string handle) =>
        PublicExchanges.Where(e => Mentions(e, handle)).ToList();
}

public class CharacterGoal
{
    public string Description { get; set; } = "";
    public string Title { get; set; } = "";

    public string Note { get; set; } = "";

    public List<string> Consequences { get; set; } = new();

    public int Progress { get; set; }

    public string Status { get; set; } = "active";

    public int CreatedDay { get; set; }
    public string Outcome { get; set; } = "";
    public int? ResolvedDay { get; set; }

    public int? NearlyDoneSince { get; set; }
}
