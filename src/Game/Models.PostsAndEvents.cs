namespace Brinobex.Game;

/// <summary>A novel web page found (or founded) on the dark web, shown in its own address-bar chrome.</summary>
public class WebPage
{
    public string Host { get; set; } = "";            // domain, e.g. "salvage.ponds"
    public string Path { get; set; } = "/";           // inside the site, e.g. "/trash-guide"
    public string SiteName { get; set; } = "";        // e.g. "Salvage & Know-how"
    public string Tagline { get; set; } = "";         // small italic subtitle
    public string Kind { get; set; } = "other";       // news, market, lab, tool, academic, listing, forum, business,
                                                      // job-board, real-estate, travel, emergency, health, restaurant,
                                                      // government, encyclopedia, recruiting, news-magazine, political,
                                                      // blog, other — picks the layout
    public string Title { get; set; } = "";           // the page H1
    public string Byline { get; set; } = "";          // who filed it, when, and for which outlet
    public List<string> Paragraphs { get; set; } = new();
    public List<WebLink> Links { get; set; } = new(); // link-list sections
    public List<WebPicture> Pictures { get; set; } = new();   // pictures shown on the page (art works, graphics, charts…)
    [System.Text.Json.Serialization.JsonIgnore]
    public string Address => Host + (Path == "/" ? "" : Path);   // computed — keeps old saves (which stored Address) loading
    public int Day { get; set; }
    public string Summary { get; set; } = "";         // one line, used if Claude wants to know what was found
}

/// <summary>A labelled picture shown on a web page.</summary>
public class WebPicture
{
    public Picture Picture { get; set; } = new();     // same Picture record the art model uses — found or painted
    public string Caption { get; set; } = "";
}

/// <summary>A link on a page.</summary>
public class WebLink
{
    public string Text { get; set; } = "";            // the link text shown
    public string Url { get; set; } = "";             // a fake address
}

/// <summary>A quietly remembered note about how the well-known people changed recently.</summary>
public class TrendNote
{
    public int Day { get; set; }
    public long Change { get; set; }
    public string Text { get; set; } = "";            // what a sharp-eyed NPC would have noticed
}

/// <summary>One attempt to convince a well-known person to put you in their inner circle.</summary>
public class JoinAttempt
{
    public int Day { get; set; }
    public string ById { get; set; } = "";
    public string Handle { get; set; } = "";
    public string Name { get; set; } = "";
    public string Why { get; set; } = "";
    public double Odds { get; set; }
    public double Roll { get; set; }
    public bool Accepted { get; set; }
}

/// <summary>One meaningful thing that happened — a row in the chronicle ("what's happened so far").</summary>
public class ChronicleEntry
{
    public int Day { get; set; }                          // the game day the row is listed under (move rows: the day they were chosen)
    public string Text { get; set; } = "";                // what happened, in one line
    public string Key { get; set; } = "";                 // kind|person|place for similarity matching; empty on old/special rows
    public List<MoveLeg> Legs { get; set; } = new();      // move rows only: what each crosser did or felt during their day on the road
}

/// <summary>One crosser's note for one day of a move's journey, on <see cref="ChronicleEntry.Legs"/>.</summary>
public class MoveLeg
{
    public string Where { get; set; } = "";               // where they were that day
    public string Why { get; set; } = "";                 // what they did or felt then
}

/// <summary>One person up for the inner circle: their name and a short profile (custom, or the best of a draw).</summary>
public class CharacterCandidate
{
    /// <summary>
    /// Ten hex characters taken from a new Guid: short enough to show, but unlike a full Guid not
    /// guaranteed unique.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N")[..10];
    public string Handle { get; set; } = "";              // an @ prefix is added/removed as needed
    public string Name { get; set; } = "";
    public string Bio { get; set; } = "";
    public string Personality { get; set; } = "";
    public string Storyline { get; set; } = "";
    public string Appearance { get; set; } = "";
    public string CircleMode { get; set; } = "";          // spectator or joinable
    public bool Custom { get; set; }
}

/// <summary>One post: the player's own, an NPC reply, a dark-web leak, or a system announcement.</summary>
public class Post
{
    /// <summary>
    /// Twelve hex characters of a new Guid serve as the post id. Picture ids use the same scheme.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string AuthorId { get; set; } = "";            // "you" for the player, else an NPC id
    public string Text { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public int Day { get; set; }
    public HashSet<string> LikedByPlayers { get; set; } = new();
    public HashSet<string> LikedByUsers { get; set; } = new();
    public string? ReplyToId { get; set; }                // set on a reply; empty on the post itself
    public string? RetweetOfId { get; set; }              // set when one user re-posts another user's post: the original it amplifies
    public string? QuoteOfId { get; set; }                // set when a post reproduces another post complete with full commentary: the original it quotes
    public int? ResurfacedDay { get; set; }               // set when this post resurfaced down the timelines (this day's number); null for the original entry
    public string? ResurfacedBy { get; set; }             // the author behind the resurfacing in that edition (a name, or "Various accounts")
    /// <summary>
    /// Counts replies already attached, so a fresh batch can add only what is still missing.
    /// </summary>
    public int Waves { get; set; }                        // mob replies already attached (old system) — used to top up a fresh batch
    public long Likes { get; set; }                       // total likes rolled when the post went out
    public long Retweets { get; set; }                    // total retweets rolled when the post went out
    public HashSet<string> RetweetedByPlayers { get; set; } = new();
    public List<string> RepostedBy { get; set; } = new();   // commentary taken: authors whose original replies came with reposts awarded
    public Dictionary<string, RepostComment> RepostComments { get; set; } = new();  // per account id: the comment their repost went out with
    /// <summary>
    /// A set, so the same NPC cannot be drawn on twice for one post.
    /// </summary>
    public HashSet<string> BoostedByPlayers { get; set; } = new();  // NPCs whose clout the player drew on (each used at most once)
    public DateTime? BoostedAt { get; set; }
    public Picture? Picture { get; set; }                 // an uploaded or painted picture shown under the post
    public string PlaceId { get; set; } = "";             // where the writer was — threads with travellers can follow
    public bool IsSystem { get; set; }                    // forum announcements (fuss settling, who moved where)
    public bool Pending { get; set; }
    public int? SeededReplies { get; set; }
    public bool RepliesGenerated { get; set; }
    public int? Appeal { get; set; }
    public string? Verdict { get; set; }
    public CallToAction? Call { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string Said => Picture.Say(Text, Picture);
}

/// <summary>One account's comment on their commentary: a repost with their voice on it, unfolding over following updates.</summary>
public class RepostComment
{
    public int Day { get; set; }                          // the day their comment was posted
    public string Text { get; set; } = "";
    public DateTime At { get; set; } = DateTime.UtcNow;
    public bool Pending { get; set; }                     // the generated follow-up wave hasn't run yet
    /// <summary>
    /// Caps at 3 waves, after which the repost gets no further updates.
    /// </summary>
    public int Wave { get; set; }                         // how many update waves this repost has been through (tops out at 3)
    public bool Judged { get; set; }                      // whether the dispute-judging call has run once
    /// <summary>
    /// Stays null until judging has run. Judged marks that it ran, even if no verdict was stored.
    /// </summary>
    public int? Appeal { get; set; }                      // last judging verdict, -50..50
    public string? Verdict { get; set; }                  // its one-line summary ("Backed&nbsp;+37")
}

/// <summary>An image textured onto a post, DM, dilemma scene, event poster or web page.</summary>
public class Picture
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public bool Uploaded { get; set; }                    // player-picked file, saved as Data/img/<Id>{ext}
    public string? File { get; set; }                     // filename within Data/img/ once it exists
    public string Description { get; set; } = "";         // what it shows, from the describe part of the same call
    public string Note { get; set; } = "";                // pictures on web pages: what the described picture shows
    public string AuthorId { get; set; } = "";            // who uploaded or chose it — so the eyes know
    public bool Failed { get; set; }
    public bool DescribeTried { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NeedsDescribing => Uploaded && File != null && !DescribeTried; // a player-uploaded picture the game hasn't yet asked the eyes to describe
    public int Day { get; set; }

    /// <summary>true while this picture still needs painting (no file, no give-up yet).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NeedsPainting => !Uploaded && File == null && !Failed;
    /// <summary>What a person who looked at the picture would say it shows.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Seen => Description.Length > 0 ? Description : (Note.Length > 0 ? Note : "a picture (you can't make out what it shows)");

    /// <summary>A caption for anyone who can't see it: the words, with the picture noted.</summary>
    public static string Say(string text, Picture? p) => p == null ? text : (string.IsNullOrWhiteSpace(text) ? "" : text + " ") + $"[📷 picture: {Prompts.Clip(p.Seen, 400)}]";
}

/// <summary>One line of a chat — with an account, with an LLM-run person, or in a group chat.</summary>
public record DirectMessage
{
    public bool FromPlayer { get; set; }                  // false for something said back to the player
    public string Text { get; set; } = "";
    public Picture? Picture { get; set; }                 // a picture shown in the message (uploaded / chosen / sent back)
    public int Day { get; set; }                          // whose day the line is timestamped with on their screen — the _seen tick waits for this day to catch up
    public DateTime At { get; set; } = DateTime.UtcNow;   // kept for ordering the thread's lines
    [System.Text.Json.Serialization.JsonIgnore]
    public string Said => Picture.Say(Text, Picture);
}

/// <summary>One group chat — its whole membership, whether the player is in it and on its terms, and the lines said there.</summary>
public class GroupChat
{
    /// <summary>
    /// The cap for a group built with the tool; nothing in this class enforces it when members are
    /// added.
    /// </summary>
    public const int MaxMembers = 25;                     // a group built with the "+ group" tool — deeper pools go in through Then add more?

    public string Id { get; set; } = System.Guid.NewGuid().ToString("N")[..10];
    public string Name { get; set; } = "";                // the fallback name, and each member's line under it (joined by interests)
    public string OwnerId { get; set; } = "";             // a custom chat's owner (the player, or an NPC through ownCustomChat) — "" for the ordinary schedule groups
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public List<GroupMembership> Members { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<GroupMembership> Current => Members.Where(m => m.LeftAt == null);
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<string> CurrentIds => Current.Select(m => m.Id);
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Ended => !Current.Any();
    public List<GroupMessage> Messages { get; set; } = new();
    public HashSet<string> UnreadBy { get; set; } = new();   // ids (the player, or an NPC that queued) with a ping since their game last loaded
    /// <summary>
    /// Only memberships with no LeftAt count, while WasEverMember counts past seats too. A null id
    /// is never a member.
    /// </summary>
    public bool IsMember(string? id) => id != null && Current.Any(m => m.Id == id);
    public bool WasEverMember(string? id) => id != null && Members.Any(m => m.Id == id);
    /// <summary>
    /// Both ends are inclusive, so a line stamped at the exact join or leave moment is visible. A
    /// member who left and rejoined has several rows, and any one of them covering the time is
    /// enough.
    /// </summary>
    public bool WasPresent(string? id, DateTime at) => Members.Any(m => m.Id == id && m.JoinedAt <= at && (m.LeftAt == null || at <= m.LeftAt.Value));

    /// <summary>
    /// Visibility is decided by timestamps, not day numbers, so a member added later never sees
    /// earlier history.
    /// </summary>
    public IEnumerable<GroupMessage> VisibleTo(string id) => Messages.Where(x => WasPresent(id, x.At));   // each member sees only what passed while they were in it
    public bool Typing { get; set; }                      // per-viewer "…" still open when Day 1 ran — resettled in ReconcileSeen
    public int CreatedDay { get; set; }                   // the player's day the chat came together — in-chat times count from here
}

/// <summary>One person's seat in a group chat — when they were in it, how their membership ended, and the day counters behind the departure logic.</summary>
public class GroupMembership
{
    public string Id { get; set; } = "";                  // the player ("you") or an NPC id
    public DateTime JoinedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LeftAt { get; set; }                 // null while they're still in it
    public int JoinedDay { get; set; }                    // the player's day when this person joined — although they show their game's day; the NPCs check their own games instead
    public string? HowLeft { get; set; }                  // "action" / "entropy" / "claim" / "remove" / "settle" / "going"; null while still in
}

/// <summary>One line said in a group chat — a member's message, or a quiet line about the chat itself.</summary>
public class GroupMessage
{
    public string AuthorId { get; set; } = "";
    public string Text { get; set; } = "";
    public Picture? Picture { get; set; }                 // a picture shown on the line (a selfie, something that's happened…)
    public int Day { get; set; }                          // the player's day for a message, an NPC's for any other member's — a member's queued line is held back until the reader's own day gets there
    public DateTime At { get; set; } = DateTime.UtcNow;   // kept for ordering the chat's lines
    public bool System { get; set; }                      // quiet lines: who joined, who left, moved on
    public List<string> To { get; set; } = new();         // a whisper's members, the only ones meant to hear it; empty when said to the whole chat
    [System.Text.Json.Serialization.JsonIgnore]
    public string Said => Picture.Say(Text, Picture);
}

/// <summary>One account's direct-message thread.</summary>
public class DmThread
{
    public string UserId { get; set; } = "";
    public List<DirectMessage> Messages { get; set; } = new();
    public bool Unread { get; set; }
    public bool Typing { get; set; }                      // per-viewer "…" still open when Day 1 ran — resettled in ReconcileSeen
    [System.Text.Json.Serialization.JsonIgnore]
    public int Day => Messages.Count > 0 ? Messages[^1].Day : 0;   // the day of its latest line; 0 while it has none
    [System.Text.Json.Serialization.JsonIgnore]
    public List<(bool FromPlayer, string Text)> Lines => Messages.Select(m => (m.FromPlayer, m.Said)).ToList();   // every line, oldest first: whether the player said it, and what was said
}

/// <summary>A notification: someone liked the player's post, or something else happened.</summary>
public class Notice
{
    public NoticeKind Kind { get; set; }
    public string Text { get; set; } = "";
    public string? PostId { get; set; }                   // which post it's about, if any
    public string? UserId { get; set; }                   // which account it's about, if any
    public string? Link { get; set; }                     // overrides the view-post button when set (e.g. /search/tag/… for a regulation)
    public DateTime At { get; set; } = DateTime.UtcNow;
    public bool Read { get; set; }
    /// <summary>The player's day when this came to them — one exchange per day on every dated account (the stranger's read-later story included).</summary>
    public int Day { get; set; }
}

/// <summary>A scene the player has to respond to, the world turning on the answer (merger, inheritance, med crisis…),
/// or on their behalf: the player's first reply can be a MOVE — a journey, a portal, arriving somewhere uninvited — which
/// plays out first (auto-replies on both sides) and then rewrites the event for where they wound up (the Where record).</summary>
public class DayEvent
{
    /// <summary>The default scene difficulty (d20 + a skill's modifier vs this). Omen day-events ride around this.</summary>
    public const int DefaultDifficulty = 10;
    /// <summary>The ceiling on a scene's rounds — a big convergence can't run away.</summary>
    public const int MaxRounds = 3;

    public string Id { get; set; } = System.Guid.NewGuid().ToString("N")[..10];
    public int Day { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";         // the scene as written (empty until an omen day's scene is written)
    public string PlaceId { get; set; } = "";
    /// <summary>Scene keys whose player response ran (and reached the writer) since this was filed — agreements and moves close their read-later window without the player's tap.</summary>
    public Dictionary<string, bool> Witnesses { get; set; } = new();
    public bool Unseen { get; set; }                      // unread — a surprising "come back to this" scene gets one natural day before the prompt
    public string Opposition { get; set; } = "";          // what's in the way — a faction, a word from someone, a power, or a spirit
    public string Goal { get; set; } = "";                // what they're trying to do (short)
    public string ScenarioId { get; set; } = "";          // which day-event template this came from (if any) — matched again at the next adjacent daytime
    public string EventName { get; set; } = "";           // the template's name — the template's settle script runs this exact occurrence
    public string Settle { get; set; } = "";              // the template's settle script (if any) — a timed read-later replay beat, whatever eventName is
    public string Music { get; set; } = "";               // the ambient track for the scene: dark, lounge or pop (unset falls back to eventName)
    public string? PlayerResponse { get; set; }           // what they typed each round, drafted into bullets (ignored for a multi-participant scene — see Intents)
    public List<string> ParticipantIds { get; set; } = new();     // every account in the scene: the player ("you") and/or NPCs — empty = single-participant
    public Dictionary<string, string> Intents { get; set; } = new();   // per participant id: what they do this round, drafted into bullets — same key new players are added under
    public Dictionary<string, SceneOutcome> Outcomes { get; set; } = new();  // the happening dealt per participant id when a multi-participant scene resolves
    public HashSet<string> SeenBy { get; set; } = new();          // ids whose record has already been through the narrator
    public bool Resolved { get; set; }                    // an adjacent-day recital was played — later converged events know it happened after this mind's timeline
    public bool Resolving { get; set; }
    public string? Outcome { get; set; }                  // the happening — computed server-side from the roll
    public long? FollowerChange { get; set; }
    public bool Planned { get; set; }                     // an omen day — the event was filed ahead: participant discovered only when its adjacent day is reached
    public string? OrganizerId { get; set; }              // who the character behind an omen planned it for
    public string? Topic { get; set; }                    // what this omen day is about (from a scenario template, or made up)
    public List<string> InvolvedUserIds { get; set; } = new();    // who was discovered for this event
    public bool InvitesAnswered { get; set; }             // the organizer's room has decided on the plan (agreed or dropped)
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AwaitingScene => Planned && string.IsNullOrEmpty(Description);     // agreed — the scene is written close enough to its day to know who pulled up
    /// <summary>
    /// The organizer's invitees, apart from ParticipantIds; each one's Accepted stays null until
    /// they answer.
    /// </summary>
    public List<EventInvite> Invites { get; set; } = new();       // the other participants, who answer the organizer's invitation
    public List<string> RelationshipNotes { get; set; } = new();  // memory lines the narrator asked for (players and NPCs, mirrored)
    public string Notes { get; set; } = "";
    public bool Shared { get; set; }                      // the decision was made together — everyone present self-resolves their own happening from the shared record
    public bool Custom { get; set; }                      // player-made with ✨ event — the AI judges the player's own peg and rate (Difficulty 1–20, the judge's call) instead of the fixed 10 / the scenario template's modifiers, and the roll decides the story (no narrator)
    /// <summary>
    /// Left at 0 until a judge sets it, which Dc reads as the default.
    /// </summary>
    public int Difficulty { get; set; }                   // the roll's DC when it is 1–20; anything else falls back to DefaultDifficulty (see Dc)
    public List<SceneChoice> Choices { get; set; } = new();       // a scenario template's decision tree — the story taps through real options before dealing anything (rate 0 / "endTree" options are the ends)
    public List<SceneChoice> OptionsFor(string? id, Func<SceneChoice, bool>? offered = null)
    {
        // Typed and custom scenes have no Choices, so they never offer options however many picks
        // are stored.
        if (!Scripted) return new();
        // The null-forgiving id is passed straight to GetValueOrDefault, so a null id here throws
        // from the dictionary rather than meaning "no picks".
        var p = Picks.GetValueOrDefault(id!);
        // With no picks the opening Choices are offered; if the pick list no longer maps to a full
        // path (a stale or unknown option id), an empty list is returned rather than a guess at a
        // nearby branch.
        var offering = p is { Count: > 0 } ? SceneChoice.Path(Choices, p) is { } path && path.Count > 0 && path.Count == p.Count ? path[^1].Choices : new() : Choices;
        // The filter applies only to the options already chosen above; an empty offering stays
        // empty.
        return offered != null ? offering.Where(offered).ToList() : offering;
    }   // the tap set they're on — the options below the last pick on their path, or the opening options when nothing is picked yet
    /// <summary>
    /// Each id's list is ordered oldest pick first, the order that SceneChoice.Path walks to find
    /// the current options.
    /// </summary>
    public Dictionary<string, List<string>> Picks { get; set; } = new();    // per participant id: the option ids they've tapped, in order (the single @you/no-@you case files under "you")
    /// <summary>
    /// Starts at 1, so a scene plays a single round unless a template option extends it.
    /// </summary>
    public int Rounds { get; set; } = 1;                  // rounds the scene plays — 1 by default, or a template's option ending in extendedEvent (Day 4 of its adjacent day when set, else same day); tapped scenes only
    /// <summary>
    /// Kept in step with Past: when Round is 3, Past should hold two rounds.
    /// </summary>
    public int Round { get; set; } = 1;                   // the round being played right now (1-based; Round - 1 rounds have been played and laid down in Past)
    public List<SceneRound> Past { get; set; } = new();           // the rounds already played: each one's prompt, everyone's intent, and each one's happening
    [System.Text.Json.Serialization.JsonIgnore]
    public string Opening => Past.Count > 0 ? Past[0].Prompt : Description;                 // the situation as the first round framed it (the scene record always carries round 1's words)
    public Dictionary<string, SceneRoll> Rolls { get; set; } = new();       // per participant: the read the dice read off the d20 + skill modifier roll for this round/event (word/lean/ring, d20/mod/total)
    public string SchemeId { get; set; } = "";            // schemeSeed — which scheme-template this event grew one of (they group under it on the grimoire screen); the seed's own tally runs until the third event agrees or is dropped
    /// <summary>Each participant's dice roll for THEIR OWN pick mid-round each tapped scene (tapped custom plays only) — hidden from the narrator and scheme carrying, used for reward tiers; absent for the round's intent-based participants and every typed play.</summary>
    public Dictionary<string, Dictionary<string, SceneRoll>> PickRolls { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasScene => !string.IsNullOrEmpty(Description);   // the scene is written yet (an omen day's premise is made up first)
    /// <summary>Whether the night waits on this scene: not once nobody is left in it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool WantsAttention => ParticipantIds.Count > 0;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Extended => Rounds > 1 && !Scripted;               // the scene plays round by round (a custom play's ✨, or a tapped template's extension that earned effort)
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Scripted => Choices.Count > 0;                     // an event from a scenario template — a fixed tap-through story with a known number of endings (also the "this is the grader's scene" check: custom events have no options)
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AllIntentsIn => ParticipantIds.All(Intents.ContainsKey);    // every participant's turn is filed — the scene can ink
    [System.Text.Json.Serialization.JsonIgnore]
    public int Dc => Difficulty < 1 || Difficulty > 20 ? DefaultDifficulty : Difficulty;   // the roll's DC — Difficulty when it is 1–20, else the default 10

    public string? TrailOf(string id)                             // that participant's picks end to end, oldest first — each past round's intents are kept, then the current round's
    {
        // Past rounds come first, then the current round's intent. Missing entries are dropped by
        // OfType<string>, so a participant who skipped round 2 of three gets "a Then: c" rather
        // than a gap.
        var parts = Past.Select(r => r.Intents.GetValueOrDefault(id)).Append(Intents.GetValueOrDefault(id)).OfType<string>().ToList();
        // Null, not an empty string, when the participant filed nothing in any round, so callers
        // can fall back.
        return parts.Count > 0 ? string.Join(" Then: ", parts) : null;
    }
    /// <summary>
    /// Only a shared scene reads per-person trails; otherwise every id gets the same
    /// PlayerResponse, even an NPC's.
    /// </summary>
    public string? ResponseOf(string id) => Shared ? TrailOf(id) : PlayerResponse;   // shared: that person's own trail; otherwise the player's words
    public bool Involves(string id)                               // anyone the scene or plan names: its organizer, an invitee, a participant or someone it involved
        => OrganizerId == id || Invites.Any(i => i.UserId == id) || ParticipantIds.Contains(id) || InvolvedUserIds.Contains(id);
    public string Story(Func<string, string> handle, bool rolls = true)     // the scene's rounds played, in order ("Round 1: … @x (word): '…'. What happened: …"); rolls:false leaves the dice words out
        => string.Concat(Past.Select((r, i) => $" Round {i + 1}: {r.Prompt} " + string.Concat(r.Intents.Select(kv => $"{(rolls && r.Rolls.TryGetValue(kv.Key, out var rv) ? "@" + handle(kv.Key) + " (" + rv.Word + ")" : "@" + handle(kv.Key))}: \"{kv.Value}\". ")) + $"What happened: {r.Happened}"));
    public string? OutcomeFor(string id)                          // shared: that participant's own happening, falling back to the scene's; otherwise the scene's
        => Shared ? Outcomes.GetValueOrDefault(id)?.Text ?? Outcome : Outcome;
    public long? FollowersFor(string id)                          // the happening's follower effect per participant
        => Shared ? Outcomes.GetValueOrDefault(id)?.FollowerChange : FollowerChange;
}

/// <summary>One visible scheduled scene in the player's calendar, possibly another account's reply.</summary>
public class CalendarEntry
{
    public int Day { get; set; }
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Note { get; set; } = "";
    public List<string> For { get; set; } = new();
    public string By { get; set; } = "";
    /// <summary>
    /// An empty For list means everyone sees the entry, and a null viewer sees every entry.
    /// </summary>
    public bool SeenBy(string? viewerId) => For.Count == 0 || viewerId == null || For.Contains(viewerId);
}

/// <summary>An NPC-created event the player can witness: the whole room and score, on the calendar like a DM; its games filed before the scene's time; a tap for the result.</summary>
public class ScheduledScene
{
    public int Day { get; set; }
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";                // the premise (sent later than the event)
    public string PlaceId { get; set; } = "";
    public List<string> PeopleIds { get; set; } = new();
    public bool Unseen { get; set; }
}

/// <summary>A scheduled event an NPC will report on at its scene time: a treat on Saturday (the whole town's down the well), a weak spot in the pop idol lesson…</summary>
public class SpectatorEvent
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N")[..10];
    public int Day { get; set; }
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Goal { get; set; } = "";
    public string PlaceId { get; set; } = "";
    public List<string> PeopleIds { get; set; } = new();
}

/// <summary>The result of a dealt happening as it concerned one participant: its own happening (the write-up), the
/// follower change it caused, and any relationship lines that turned on it (for a multi-participant scene)
/// — stored per account id, and the plain fields below are for one-participant events, the seed's own record.
/// A scheme vote-scene sets the player's <see cref="Achieved"/> itself (the roll, the pick and the others' own words decide it then, never the narrator).</summary>
public class SceneOutcome
{
    public long FollowerChange { get; set; }
    public List<string> RelationshipNotes { get; set; } = new();
    public string Text { get; set; } = "";                        // this participant's own happening (a multi-participant scene's per-person consequence)
    public bool? Achieved { get; set; }                           // a vote scene sets this when the player's scheme realises or falls apart
}

/// <summary>A bookmarked app location, as `(Title, Path)` — bookmarked from the address bar (☆), opened from the
/// round button below the bookmark icon (the action moment's toolbox — chronicle, inbox, references, grimoire,
/// cast, calendar, dark web, bookmarks). "/u/:handle" NPC profiles bookmark like any other path; profiles the
/// player has already visited get a face on the round button (character-beat kinds collapse to its still).</summary>
public class Bookmark
{
    public string Title { get; set; } = "";
    public string Path { get; set; } = "/";
}

/// <summary>A private chat between the player and an NPC (player/custom2, character/follow/join reasoning),
/// or between two characters (char/char, char/joinChar/
/// notifyCharacter — characterChat on both sides). One character message a day per chat.</summary>
public class CharacterChat
{
    public string FromId { get; set; } = "";      // "you" or an NPC id ("" old saves — read that as the player)
    public string ToId { get; set; } = "";        // any other account id — the player, or an NPC
    public int Day { get; set; }
    public string HelpObjective { get; set; } = "";   // the player's own helpObjective (joining only)
    public DateTime? At { get; set; }
    public List<ChatLine> Lines { get; set; } = new();     // newest last — the whole conversation so far
    public bool? HelpAnswer { get; set; }                 // bestFriends/carry/scheme: did the NPC help?
    public bool? JoinAnswer { get; set; }                 // joining: would they let the player in?
}

/// <summary>One message in a character chat — who said it and what.</summary>
public class ChatLine
{
    public string UserId { get; set; } = "";              // whoever said this line — "you" or an NPC id
    public string Text { get; set; } = "";
}

/// <summary>One participant of a day event: their own reply once answered, and what else they want kept straight (relationship memory lines).</summary>
public class EventInvite
{
    public string UserId { get; set; } = "";              // "you" or an NPC id
    public bool? Accepted { get; set; }                   // null until they answer
    public string Reply { get; set; } = "";               // their own words back (and the player's words, once they answer)
}

/// <summary>The world's shared lore, seeded once at world generation and used to ground every
/// grown account. Same setting for every player of this world.</summary>
public class World
{
    public string Name { get; set; } = "";       // the town or region
    public string Theme { get; set; } = "";      // broad premise, e.g. "advertising agency", "small town mystery"
    public string Setting { get; set; } = "";    // time, place, era, defining features
    public string Tone { get; set; } = "";       // genre feel — playbooks key off this
    public string Situation { get; set; } = "";  // where things stand as the game starts — a living moment with a fault line
    public List<string> Trending { get; set; } = new();  // current hot topics
    public string Lore { get; set; } = "";       // 2–3 sentences of backdrop
}
