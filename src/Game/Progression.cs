using System;
using System.Linq;

namespace Brinobex.Game;

/// <summary>A character's stat points, with a short description of what each one does.</summary>
public class PlayerStats
{
    public int Charisma { get; set; } = 1;
    public int Wit { get; set; } = 1;
    public int Empathy { get; set; } = 1;
    public int Influence { get; set; } = 1;
    public int Resilience { get; set; } = 1;

    /// <summary>
    /// Any kind not named here, including an out-of-range value, reads as Resilience.
    /// </summary>
    public int Get(StatKind k) => k switch
    {
        StatKind.Charisma => Charisma,
        StatKind.Wit => Wit,
        StatKind.Empathy => Empathy,
        StatKind.Influence => Influence,
        _ => Resilience
    };

    /// <summary>
    /// Unnamed kinds add to Resilience, matching Get. No clamp: a negative v can take a stat below
    /// its starting 1.
    /// </summary>
    public void Add(StatKind k, int v)
    {
        switch (k)
        {
            case StatKind.Charisma: Charisma += v; break;
            case StatKind.Wit: Wit += v; break;
            case StatKind.Empathy: Empathy += v; break;
            case StatKind.Influence: Influence += v; break;
            default: Resilience += v; break;
        }
    }

    public static string Describe(StatKind k) => k switch
    {
        StatKind.Charisma => "More likes and followers from every post.",
        StatKind.Wit => "People judge your words more kindly; better event outcomes.",
        StatKind.Empathy => "Relationship gains with main characters are amplified, and you read more finely how far along people are.",
        StatKind.Influence => "More retweets and wider reach.",
        _ => "Softens follower losses and relationship damage."
    };
}

/// <summary>What one character world's state has in common between the player and an NPC.</summary>
public interface IProgress
{
    long Xp { get; set; }
    int Level { get; set; }
    int StatPoints { get; set; }
    int CharacterSlots { get; set; }
    int ChapterSlots { get; set; }
    int StorySlots { get; set; }
    /// <summary>The chapter being played. Stat influence falls off as it climbs, so a veteran
    /// character faces tougher odds: see <see cref="StatEfficiency"/>.</summary>
    int Chapter { get; set; }
    /// <summary>
    /// Multiplier on XP gains, 1.0 by default.
    /// </summary>
    double XpScale { get; set; }
    PlayerStats Stats { get; set; }

    /// <summary>What each stat point is worth in the current chapter: full in chapter 1, half
    /// by chapter 3.</summary>
    double StatEfficiency => 1.0 / (1.0 + 0.5 * (Chapter - 1));
}

/// <summary>An NPC's progress: the same fields the player carries, see <see cref="Player"/>.</summary>
public class CharacterProgress : IProgress
{
    public long Xp { get; set; }
    public int ChapterSlots {get;set;}
    public int StorySlots { get; set; }

    /// <summary>
    /// Derived from Chapter, so it is left out of saved JSON and recomputed on load.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double StatEfficiency => 1.0 / (1.0 + 0.5 * (Chapter - 1));
    public int Level { get; set; } = 1;
    public int StatPoints { get; set; } = 3;
    public int CharacterSlots { get; set; } = 1;
    public int Chapter { get; set; } = 1;
    public double XpScale { get; set; } = 1.0;
    public PlayerStats Stats { get; set; } = new();
}
