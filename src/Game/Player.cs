using System;
using System.Collections.Generic;
using System.Linq;

namespace Brinobex.Game;

public class Player : IProgress, IOpinions
{
    public bool BioLocked { get; set; }
    /// <summary>
    /// Twelve hex characters, where NPC ids use ten.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Handle { get; set; } = "you";
    public string Name { get; set; } = "You";
    public string Bio { get; set; } = "";
    public string Appearance { get; set; } = "";
    public string AvatarSeed { get; set; } = Guid.NewGuid().ToString("N");
    public long Followers { get; set; } = 3;

    /// <summary>How far the account is featured, by its following (see <see cref="NpcUser.FeaturedTierOf"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int FeaturedTier => NpcUser.FeaturedTierOf(Followers);

    /// <summary>Prestige earned at public reputation events; it shows on your profile.</summary>
    public int Reputation { get; set; }

    /// <summary>Join invites someone has turned down, counted per person.</summary>
    public Dictionary<string, int> JoinRefusals { get; set; } = new();
    /// <summary>Just-ask-me invites someone has turned down, kept apart from joins so the
    /// two draw on separate tallies.</summary>
    public Dictionary<string, int> HelpRefusals { get; set; } = new();

    /// <summary>The character's own opinions, keyed by the id of the character they
    /// think about. See <see cref="NpcUser.Relationships"/> for the scale.</summary>
    public Dictionary<string, int> Opinions { get; set; } = new();

    /// <summary>Standing reasons about this character's opinions.</summary>
    public Dictionary<string, List<string>> OpinionNotes { get; set; } = new();
    /// <summary>
    /// A null id reads as neutral 0. An unknown id also gives 0.
    /// </summary>
    public int OpinionOf(string id) => id == null ? 0 : Opinions.GetValueOrDefault(id);
    /// <summary>
    /// Values are clamped to the -100..100 scale. A null id throws from the dictionary.
    /// </summary>
    public void SetOpinion(string id, int value) => Opinions[id] = Math.Clamp(value, -100, 100);

    public int ActionsToday { get; set; }

    /// <summary>The reason themself gave, shown on their profile.</summary>
    public string LeftReason { get; set; } = "";

    public long Xp { get; set; }
    public int Level { get; set; } = 1;
    public int StatPoints { get; set; } = 3;
    public int CharacterSlots { get; set; } = 1;

    public int ChapterSlots {get;set;}
    public int StorySlots { get; set; }
    public int Chapter { get; set; } = 1;
    public double XpScale { get; set; } = 1.0;

    [System.Text.Json.Serialization.JsonIgnore]
    public double StatEfficiency => 1.0 / (1.0 + 0.5 * (Chapter - 1));

    public PlayerStats Stats { get; set; } = new();
    public Dictionary<string, DmThread> Dms { get; set; } = new();
    public List<Notice> Notices { get; set; } = new();
    public List<Bookmark> Bookmarks { get; set; } = new();
    public List<DayEvent> PlansAhead { get; set; } = new();
    public List<DayEvent> Events { get; set; } = new();

    /// <summary>Candidates dismissed with a refusal this run, so they don't resurface.</summary>
    public List<string> DismissedCandidates { get; set; } = new();

    public List<string> Following { get; set; } = new();

    public string Token { get; set; } = Guid.NewGuid().ToString("N");
    public string WorkerToken { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Set when the character has left.</summary>
    public bool Left { get; set; }
    /// <summary>The day the character left.</summary>
    public int LeftDay { get; set; }
    public bool EventPending { get; set; }
    public bool ReadyForNight { get; set; }
    public bool NightDone { get; set; }
    public DayEvent Plan { get; set; }
    /// <summary>The latest event not yet resolved.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DayEvent ActiveEvent => Events.LastOrDefault(e => !e.Resolved);

}
