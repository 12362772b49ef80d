using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

/// <summary>
/// All of the game's rules and logic.
/// </summary>
public partial class GameService
{
    public const int BioLength = 160;

    internal const long CallNews = 100;

    private bool _levellingUp;

    private int _scenarioSteps;

    public const int MaxStorySlots = 200;

    public const int SlotsPerChapter = 3;

    private readonly LlmClient _llm;
    private readonly SaveStore _saves;
    private readonly ILogger<GameService> _log;
    private readonly SettingsStore _settings;

    private readonly Brinobex.Game.Compute.ComputePool _pool;

    internal const string OnlyHostMakesWorlds = "Only the host can create worlds.";

    private Timer? _awayTimer;
    private int _characterTurnsUnderWay;

    private int? _heldForCharactersOn;

    private const int MaxNewIdleContentPerDay = 30;

    private int _idleDay;

    private int _idleCount;

    private const int NewcomerBatch = 4;

    private bool _refillingCandidates;

    private bool _askingAi;

    public const int MaxInvites = 4;

    internal const int AllyTurnsPerDay = 2;

    public const int MaxFacts = 30;

    public const int MaxOpenPromises = 15;

    public const int PromiseKeptOpinion = 5;
    public const int PromiseBrokenOpinion = -10;

    public const int MaxMemories = 200;

    public const int MaxExchanges = 20;

    public const int MaxCharacterSlots = 8;

    public const long CountLimit = 1_000_000_000_000_000L;

    private const double FollowerSoftCap = 100_000;

    public const int MaxLevel = 100;
    public const int MaxStat = 40;
    private const int MaxBankedStatPoints = 30;

    private Brinobex.Game.Dedicated.ServerStore? _serverStore;

    private Task? _building;
    private DateTime? _firstReadyAt;
    private DateTime? _wonSeenAt;
    private string? _wonWorld;
    private bool _forceNext;

    public const string ShareAiFirst = "Share your AI with this game to play: keep Brinobex running on your PC or phone, connected to this game.";

    private const int MaxLobbyChat = 200;

    public const int StartLoyalty = 70;
    public const int LoyaltyGraceDays = 3;
    public const int LoyaltyFromMessages = 5;
    public const int LoyaltyFromScene = 8;
    public const int LoyaltyFromHelping = 1;
    public const int LoyaltyPromiseKept = 5;
    public const int LoyaltyPromiseBroken = -10;
    public const int WaveringBelow = 25;
    public const int OpenBelow = 40;

    internal const int RumourAfterGain = 20;
    public const double SecretChance = 0.3;
    public const double CaughtChance = 0.06;
    public const double GuardCatch = 0.12;

    public const int SpareNamesLow = 4;

    private const string LetPass = "lets the moment pass";

    public const int OpinionNotesKept = 3;
    public const int StartingCast = 12;
    public const int MaxWorldsOwnAtStart = 10;
    public const int MaxCharacterPicturesPerDay = 3;
    public const int MaxWorldPicturesPerDay = 30;
    public const int MaxPlansAhead = 3;
    public const int PlanAheadDays = 30;
    public const int MaxProperties = 6;
    public const int FadeAfterDays = 3;
    internal const double MisreadAtOne = 15;
    public const int AskAgainAfterDays = 2;
    internal const int RepostCommentMax = 280;
    internal const int RepostPraised = 2;
    internal const int RepostMocked = -6;

    public const int MaxScenarios = 3;

    private const int MaxDesignRounds = 4;

    private bool _scenarioPosting;

    public const int SchemeDailyGain = 5;

    public const double PromoterDailyShare = 0.004;

    public const double PromoterDailyBase = 10;

    public const int SchemeSceneOdds = 3;

    public const int SchemeSceneEvery = 4;
    public const int SchemeCritMiss = 10;

    public const double SchemeCritWithoutDice = 0.15;

    public const double ExposeOnCrit = 0.6;

    public const double ExposeOnLanding = 0.15;

    public const double ExposeIfWatched = 0.25;
    public const int PositionGiven = 6;
    public const int PositionTaken = -8;
    public const int OfferDays = 3;

    public const int SideStaysInChance = 40;

    public const int SideHauntsDrawn = 3;

    private const int AutopilotMaxFailures = 3;

    private int _autopilotFailures;
    private string? _pausedForWin;

    private const int MaxJournal = 120;

    private const int TrendMovers = 6;
    private bool _explainingTrends;

    public const string ChirpHost = "microblog.example";

    private const string Tlds = "com|net|org|news|info|io|co|uk|gov|edu|app|blog|tv|me|biz|online|site|xyz|press|media|today|world|city|town|shop|store|club|live|local|us|ca|au|nz|ie|de|fr|es|it|nl|jp|tech|ai|dev|wiki|page|gg|fm|int|mil|zone|space|social|chat|forum|guide|travel|life|network|agency|studio|art|music|game|games|bank|law|health|science";

    public const int MaxPagePictures = 3;

    private GameState? _spareNamesFor;

    /// <summary>Whether someone may go into a place: per-place exceptions first, then a locked area, then the place's own lock.</summary>
    internal static bool CanEnter(GameState g, string id, Place place)
    {
        var map = g.Map;
        if (map == null) return true;
        // Explicit exceptions, either way round (see SetAccess): everyone, or certain ones.
        if (map.Access.TryGetValue(place.Id, out var own))
        {
            if (own.Denied.Contains(id)) return false;
            if (own.Allowed.Contains(id)) return true;
            // An exception that covers everyone ends the check here and overrides both area and
            // place locks. Per-person denials and allowances have been checked before it, so they
            // still win.
            if (own.Everyone is { } whole) return whole;
        }
        var area = map.MapOf(place.Id);
        // A locked area keeps out anyone its own open-to list does not match, even if the place
        // itself is unlocked.
        if (area != null
            && area.Locked                                // ...a locked area keeps everyone out...
            && !OpenToMatches(g, id, area.OpenTo))        // ...unless someone's times let them in.
            return false;
        return !place.Locked
            || OpenToMatches(g, id, place.OpenTo);
    }

    /// <summary>Whether the place lies in a locked area.</summary>
    internal static bool OnLockedMap(GameState g, Place place)
    {
        var area = g.Map?.MapOf(place.Id);
        return area != null && area.Locked;
    }

    /// <summary>Whether someone knows the place: they may go in, or they are there.</summary>
    internal static bool Knows(GameState g, string id, Place place)
        => CanEnter(g, id, place)
            || g.Map?.People.TryGetValue(id, out var seen) == true
               && seen.PlaceId == place.Id;

    /// <summary>Whether the place keeps anyone out: someone denied, an exception closing it to everyone, or else a lock on it or its area.</summary>
    internal static bool Restricted(GameState g, Place place)
    {
        var own = g.Map?.Access.GetValueOrDefault(place.Id);
        if (own is { Denied.Count: > 0 }) return true;
        // When an everyone exception is set it alone decides, so a place opened to everyone counts
        // as unrestricted even if it is locked.
        return own?.Everyone is { } everyone
            ? !everyone
            : place.Locked || OnLockedMap(g, place);
    }

    /// <summary>Whether the place is private or restricted.</summary>
    internal static bool Secret(GameState g, Place place)
        => place.Private || Restricted(g, place);

    /// <summary>Whether an open-to list lets someone in: "players", a status key they hold, a scenario role they play, or their handle.</summary>
    internal static bool OpenToMatches(GameState g, string id, List<string> openTo)
    {
        // An empty list matches no one, so a locked place with no open-to list stays shut to all.
        if (openTo.Count == 0) return false;
        var me = g.PlayerById(id);
        var myHandle = me?.Handle ?? g.Users.GetValueOrDefault(id)?.Handle ?? "";
        foreach (var raw in openTo)
        {
            var entry = (raw ?? "").Trim();
            if (entry.Length == 0) continue;
            // "players" is anyone playing this world, whoever they are in it.
            if (entry == "players"
                ? me is null
                : IsStatusKey(entry)
                ? KeyHeld(g, id, entry) is null
                : entry.StartsWith("role:")
                ? !g.Scenarios.Any(r => r.People.TryGetValue(id, out var person)
                                       && !person.Out
                                       && person.Role == ScenarioEngine.Slug(entry[5..]))
                : !SameHandle(PackHandle(g, entry.TrimStart('@')), myHandle)
                  && PlayedBy(g, entry.TrimStart('@'))?.Id != id) continue;
            return true;
        }
        return false;
    }

    /// <summary>Whether an open-to entry is a "status:…" key.</summary>
    internal static bool IsStatusKey(string openTo)
        => (openTo ?? "").Trim().StartsWith("status:", StringComparison.OrdinalIgnoreCase);

    /// <summary>What someone holds that a "status:…" key names: a property with that tag, or whose text contains its words.</summary>
    internal static PersonProperty? KeyHeld(GameState g, string id, string key)
    {
        // Drops the 7-character "status:" prefix. IsStatusKey matches it case-insensitively, so
        // the length is the same whatever the case.
        var words = key.Trim()[7..].Trim();
        if (words.Length == 0 || !g.Properties.TryGetValue(id, out var held)) return null;
        var tag = ScenarioEngine.Slug(words);
        // A tag match is tried only when the property has a tag. A text match is a loose,
        // case-insensitive substring check on the key's words.
        return held.FirstOrDefault(p => p.Tag.Length > 0 && string.Equals(p.Tag, tag, StringComparison.OrdinalIgnoreCase)
                                        || p.Text.Contains(words, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The map's places that a "status:…" key opens, on the place itself or on its locked area.</summary>
    private static List<Place> KeyedPlaces(GameState g)
        => g.Map is { } map
            ? map.Maps.SelectMany(m => m.Places.Where(p => p.Locked && p.OpenTo.Any(IsStatusKey)
                                                           || m.Locked && m.OpenTo.Any(IsStatusKey))).ToList()
            : [];

    /// <summary>The keyed places someone may go into now, so a change to what they hold can be caught by comparing.</summary>
    internal static HashSet<string>? KeyedAccess(GameState g, string id)
    {
        var keyed = KeyedPlaces(g);
        // Null means the map has no keyed places, and StatusKeysChanged then returns without doing
        // anything.
        return keyed.Count > 0 ? keyed.Where(p => CanEnter(g, id, p)).Select(p => p.Id).ToHashSet() : null;
    }

    /// <summary>Compares someone's keyed places with <paramref name="before"/>: tells them of each one newly open to them, and sends them out of one they may no longer stay in.</summary>
    internal static void StatusKeysChanged(GameState g, string id, HashSet<string>? before)
    {
        var map = g.Map;
        if (before == null || map == null || !Located(g, id)) return;
        foreach (var place in KeyedPlaces(g))
        {
            var canEnter = CanEnter(g, id, place);
            // Only places whose access flipped since the snapshot are handled, so calling this
            // with no change does nothing.
            if (canEnter == before.Contains(place.Id)) continue;
            var keys = place.OpenTo.Concat(map.MapOf(place.Id)?.OpenTo ?? []).Where(IsStatusKey).ToList();
            if (canEnter)
            {
                // Hidden properties are not named as the reason, so the notice does not reveal a
                // hidden status.
                var held = keys.Select(k => KeyHeld(g, id, k)).FirstOrDefault(p => p != null && !p.Hidden);
                var area = map.MapOf(place.Id);
                var where = place.Name + (area != null && map.Maps.Count > 1 ? " (" + area.Name + ")" : "");
                var why = held != null ? " (" + held.Text + ")" : "";
                if (g.Users.TryGetValue(id, out var user))
                    Remember(user, $"Day {g.Day}: I can go to {where} now{why}.", BioLength);
                else if (g.PlayerById(id) is { } player)
                    player.Notices.Add(new() { Day = g.Day, Kind = NoticeKind.System,
                        Text = $"🔓 You can go to {where} now{why}." });
            }
            else if (map.People.GetValueOrDefault(id)?.PlaceId == place.Id)
                SendOut(g, place, keys.Count > 0 ? "without " + KeyName(g, keys[0]) : null);
        }
    }

    /// <summary>What a "status:…" key is called: the visible text a running scenario gives that status, else the key's words with the underscores out.</summary>
    private static string KeyName(GameState g, string key)
    {
        var words = key.Trim()[7..].Trim();
        var tag = ScenarioEngine.Slug(words);
        var owned = g.Scenarios.SelectMany(r => r.Spec.Statuses).FirstOrDefault(s => s.Id == tag);
        if (owned != null && owned.Visibility != "hidden")
            return owned.Text.Length > 0 ? owned.Text : words.Replace('_', ' ');
        return words.Replace('_', ' ');
    }

    /// <summary>Opens or closes a place to the people named, or to everyone when none are. Closing sends out whoever may no longer stay; opening tells those newly let in.</summary>
    internal static void SetAccess(GameState g, Place place, bool open, IEnumerable<string>? people)
    {
        var map = g.Map;
        if (map == null) return;
        var living = g.Players.Values.Where(p => !p.Left).Select(p => p.Id)
                      .Concat(g.MainCharacters.Select(u => u.Id)).ToList();
        // Taken before the change, so that only people newly let in are told afterwards.
        var before = living.Where(id => !CanEnter(g, id, place)).ToList();
        // Creates the access entry on first use and stores it in the map.
        var own = map.Access.GetValueOrDefault(place.Id) ?? (map.Access[place.Id] = new());
        if (people == null)
        {
            // Everyone at once, which makes any names before it pointless.
            own.Everyone = open;
            own.Allowed.Clear();
            own.Denied.Clear();
        }
        else
            foreach (var id in people.Distinct())
                if (open) { own.Denied.Remove(id); own.Allowed.Add(id); }
                else { own.Allowed.Remove(id); own.Denied.Add(id); }
        if (!open) { SendOut(g, place); return; }   // everyone still standing here on the other side of a new bolt moves too
        foreach (var id in before.Where(id => CanEnter(g, id, place)))
        {
            var where = place.Name + (map.Maps.Count > 1 && map.MapOf(place.Id) is { } area
                ? " (" + area.Name + ")" : "");
            if (g.Users.TryGetValue(id, out var user))
                Remember(user, $"Day {g.Day}: I can go to {where} now.", BioLength);
            else if (g.PlayerById(id) is { } player)
                player.Notices.Add(new() { Day = g.Day, Kind = NoticeKind.System,
                    Text = "🔓 You can go to " + where + " now." });
        }
    }

    /// <summary>Moves everyone at the place who may no longer be there to a fallback place, and tells them why.</summary>
    internal static void SendOut(GameState g, Place place, string? reason = null)
    {
        var map = g.Map;
        if (map == null) return;
        // ToList takes a snapshot because PlaceId changes inside the loop. Someone with no
        // fallback place is left where they are.
        foreach (var id in PeopleAt(g, place.Id).Where(id => !CanEnter(g, id, place)).ToList())
        {
            var to = FallbackPlace(g, id, except: place);
            if (to == null) continue;
            map.People[id].PlaceId = to.Id;
            var because = reason == null || reason.Length == 0 ? "" : " " + reason;
            var note = $"Day {g.Day}: I couldn't stay at {place.Name} any longer{because}, so I went back to {to.Name}.";
            if (g.Users.TryGetValue(id, out var user))
                Remember(user, note, 200);
            else if (g.PlayerById(id) is { } player)
                player.Notices.Add(new() { Day = g.Day, Kind = NoticeKind.System,
                    Text = $"🔒 You can't stay at {place.Name} any longer{because}: you're back at {to.Name}." });
        }
    }

    /// <summary>Where someone goes once shut out of a place: their home if they may go there, else a home they may enter, else the first place on the start map or anywhere else they may enter.</summary>
    internal static Place? FallbackPlace(GameState g, string id, Place? except = null)
    {
        var map = g.Map;
        if (map == null) return null;
        if (map.People.TryGetValue(id, out var seen)
            && map.Place(seen.HomeId) is { } home && !ReferenceEquals(home, except) && CanEnter(g, id, home))
            return home;
        var homes = map.Homes.Where(p => !ReferenceEquals(p, except) && CanEnter(g, id, p)).ToList();
        // StableIndex spreads people across the homes and gives each person the same home every
        // time.
        if (homes.Count > 0) return homes[StableIndex(id, homes.Count)];
        // The start map's places are tried first. A place can appear twice in the list, which only
        // repeats a check.
        return (map.StartMap?.Places ?? []).Concat(map.AllPlaces).FirstOrDefault(p => !ReferenceEquals(p, except) && CanEnter(g, id, p));
    }

    /// <summary>Opens or closes a named place to everyone, or to the people a scenario command names.</summary>
    internal static void AccessEffect(GameState g, ScenarioCommand c)
    {
        var place = NamedPlace(g, c.Key);
        if (place == null) return;
        // "everyone" sets the exception for all and ignores any subjects.
        if (c.Text == "everyone") { SetAccess(g, place, c.Kind == "unlock", null); return; }
        var who = c.Subjects.ToList();
        if (c.Gather.Length > 0) who.AddRange(GatherTeam(g, c.Gather, c.Subjects));
        if (c.Title == "players") who.AddRange(g.Players.Values.Where(p => !p.Left).Select(p => p.Id));
        else if (c.Title.Length > 0) who.AddRange(GatherNamed(g, c.Title.TrimStart('@')));
        // Duplicates and people who have left are removed. An empty list does nothing, because
        // passing null would mean everyone.
        who = who.Distinct().Where(id => StillInWorld(g, id)).ToList();
        if (who.Count > 0) SetAccess(g, place, c.Kind == "unlock", who);
    }

    /// <summary>Replaces the random roll for asking for help, when set.</summary>
    internal Func<double>? HelpRoll { get; set; }

    public bool AsksForHelp
    {
        get { lock (Sync) return State is { AskForHelp: true }; }
    }

    /// <summary>What a character would say if the current player asked them for help with one of their objectives; null when asking isn't possible.</summary>
    public HelpOffer? HelpOfferFor(string userId, int objective)
    {
        lock (Sync)
        {
            if (State is not { AskForHelp: true } g
                || CurrentPlayer is not { Left: false } me
                || g.ActiveMilestoneOf(me.Id) is not { } milestone)
                return null;
            if (!g.Users.TryGetValue(userId, out var u) || u.Left
                || objective < 0 || objective >= milestone.Objectives.Count)
                return null;
            return OfferOf(g, me, u, milestone.Objectives[objective]);
        }
    }

    /// <summary>
    /// Charisma goes in with 1 taken off the effective value, so the base charisma level adds
    /// nothing to the score. Having met counts as any DM message in either direction, or any memory
    /// the character has of the asker's handle.
    /// </summary>
    internal static HelpOffer OfferOf(GameState g, Player me, NpcUser u, MilestoneObjective o)
        => OfferOf(g, new Asker(me.Id, me.Followers, me.Reputation, Eff(me, me.Stats.Charisma) - 1,
                me.Dms.TryGetValue(u.Id, out var thread) && thread.Messages.Count > 0 || u.MemoriesAbout(me.Handle).Any(),
                HelpCooldown(g, me.HelpRefusals, u.Id)),
            u, o);

    /// <summary>
    /// A character asking a character uses the same scoring as a player. The DM history comes from
    /// the character-to-character thread instead of a player thread.
    /// </summary>
    internal static HelpOffer OfferOf(GameState g, NpcUser asker, NpcUser u, MilestoneObjective o)
    {
        var stats = StatsFor(asker);
        return OfferOf(g, new Asker(asker.Id, asker.FollowerCount, asker.Reputation, Eff(stats, stats.Stats.Charisma) - 1,
                CharacterDms.CharacterThread(g, asker.Id, u.Id).Count > 0 || u.MemoriesAbout(asker.Handle).Any(),
                HelpCooldown(g, asker.HelpRefusals, u.Id)),
            u, o);
    }

    /// <summary>The odds that someone agrees to help, the points their help adds, the reasons behind the odds, and why asking is blocked, if it is.</summary>
    private static HelpOffer OfferOf(GameState g, Asker me, NpcUser u, MilestoneObjective o)
    {
        var opinion = u.RelationshipWith(me.Id);
        // Above zero the asker is better known than the one asked.
        var fame = Math.Clamp(Math.Log10((me.Followers + 20d) / (u.FollowerCount + 20d)), -2, 2);
        var met = me.Met;
        var racing = g.Victory.Racing && g.InRace(u);
        var charisma = me.Charisma;
        var (likeWeight, fameWeight) = Values(u.Id);
        // The base score of -1.1 keeps a stranger of middling charisma, with no opinion and equal
        // fame, well under even odds. Each term moves the logistic below. likeWeight and
        // fameWeight differ per character, so the same asker can fare differently with two people.
        var score = -1.1 + 0.14 * charisma + likeWeight * opinion / 35d + fameWeight * fame
                    + me.Reputation / 150d + (met ? 0.4 : 0) - (racing ? 0.7 : 0);
        // Logistic of the score, clamped so that no ask is ever certain or hopeless. A score of 0
        // gives 50%, a score of 2 gives about 88%, and very low scores still give 3%.
        var odds = Math.Clamp(1 / (1 + Math.Exp(-score)), 0.03, 0.95);
        // Asking someone better known is worth more. At fame -1.5 the value is 10 + 6*1.5 = 19,
        // and at fame 2 it is 10 - 6 = 4. The person asked being a main character adds 3.
        var worth = 10 + 6 * Math.Clamp(-fame, -1, 1.5) + (u.IsMain ? 3 : 0);
        // Help can only carry an objective to 80. The higher of real progress and backed progress
        // counts, so backing that is already promised uses up the room.
        var left = Math.Max(0, MilestoneObjective.MaxBacked - Math.Max(o.Progress, o.Backed));
        // Each earlier backer cuts the gain by a factor of 0.6, with a floor of 2 that is then
        // capped by the room left. Worth 10 with two backers gives round(3.6) = 4, and room of 1
        // gives 1.
        var gain = Math.Min(left, Math.Max(2, (int)Math.Round(worth * Math.Pow(0.6, o.Backers.Count))));
        var rules = LevelRules.Of(g);
        var reasons = new List<string>();
        if (charisma >= 0.5) reasons.Add("your " + rules.Name(StatKind.Charisma) + " helps");
        reasons.Add(!met ? "you've never dealt with each other"
            : opinion >= 15 ? "they like you"
            : opinion <= -15 ? "they don't like you"
            : "they've no strong feelings about you");
        reasons.Add(fame switch
        {
            < -1 => "they're far better known than you (hard to win, worth a lot)",
            < -0.3 => "they're better known than you (harder to win, worth more)",
            < 0.3 => "you're about as well known as each other",
            < 1 => "you're better known than them (easier to win, worth less)",
            _ => "you're far better known than them (easy to win, worth little)",
        });
        if (me.Reputation <= -15) reasons.Add("your name counts against you");
        else if (me.Reputation >= 15) reasons.Add("your name counts for you");
        if (racing) reasons.Add("they're racing you");
        if (o.Backers.Count > 0) reasons.Add("each further person on an objective adds less");
        // The order sets which single reason is shown. A circle member is pointed to the free
        // route before any check on backing, room or cooldown.
        var blocked = u.CircleOf.Contains(me.Id) ? "They're in your circle: ask them from the Goals page, it's free."
            : o.Backers.Any(b => b.UserId == u.Id) ? "They're already helping with this one."
            : left <= 0 ? "Asking can't take an objective past 80%: the rest has to be done."
            : me.Cooldown > 0 ? $"They said no. You can ask again in {me.Cooldown} day{(me.Cooldown == 1 ? "" : "s")}."
            : null;
        return new HelpOffer(odds, gain, reasons, blocked);
    }

    /// <summary>Days left before someone who said no may be asked again.</summary>
    private static int HelpCooldown(GameState g, Dictionary<string, int> refusals, string id)
        => refusals.TryGetValue(id, out var day) ? Math.Max(0, day + 2 - g.Day) : 0;

    /// <summary>Records an agreed helper on an objective, adds their gain, and has them promise it.</summary>
    private void HelpWon(GameState g, MilestoneObjective o, NpcUser helper, string askerHandle, int gain)
    {
        o.Backers.Add(new() { UserId = helper.Id, Handle = helper.Handle, Gain = gain, Day = g.Day });
        // Progress is clamped to MaxLevel, which is used here as the 100% ceiling. OfferOf already
        // caps the gain at the room below 80.
        o.Progress = Math.Clamp(o.Progress + gain, 0, MaxLevel);
        helper.Promises.Add(new() { Day = g.Day, By = helper.Handle, To = askerHandle,
            Text = "help @" + askerHandle + " with: " + Prompts.Clip(o.Text, 150) });
        // Too many open promises: the oldest lapse.
        var open = Prompts.OpenPromises(helper);
        // OpenPromises is taken to be oldest first, so this loop lapses the oldest ones. When the
        // count is at or under MaxOpenPromises the loop does not run.
        for (var i = 0; i < open.Count - MaxOpenPromises; i++)
        {
            open[i].Status = "lapsed";
            open[i].ResolvedDay = g.Day;
        }
        Remember(helper, $"Day {g.Day}: @{askerHandle} asked for my help with \"{Prompts.Clip(o.Text, MaxLevel)}\". I said yes.", 200);
    }

    /// <summary>A character in the race asks someone, on their turn, for help with one of their objectives.</summary>
    internal bool CharacterAskHelp(GameState g, NpcUser u, CharacterTurnResult r, string text)
    {
        if (!g.AskForHelp || !g.InRace(u)) return false;
        var milestone = g.ActiveMilestoneOf(u.Id);
        if (milestone == null) return false;
        // r.Objective is 1-based. Out of range, including 0, picks the least advanced objective
        // that still has room below 80.
        var objective = r.Objective >= 1 && r.Objective <= milestone.Objectives.Count
            ? milestone.Objectives[r.Objective - 1]
            : milestone.Objectives.Where(o => Math.Max(o.Progress, o.Backed) < MilestoneObjective.MaxBacked).OrderBy(o => o.Progress).FirstOrDefault();
        if (objective == null) return false;
        var note = text.Length > 0 ? text : "Would you help me with this? " + objective.Text;
        // Someone played by a person gets a DM, to answer later.
        if (g.Players.Values.FirstOrDefault(p => SameHandle(r.Target, p.Handle)) is { Left: false } person)
        {
            // A player target only gets a DM they answer themselves, so with no text there is
            // nothing to send and the turn fails. No odds are rolled for players.
            if (text.Length == 0) return false;
            var thread = Thread(person, u.Id);
            thread.Messages.Add(new() { Day = CurrentDay, Text = note });
            thread.Unread = true;
            person.Notices.Add(new() { Day = CurrentDay, Kind = NoticeKind.Dm, UserId = u.Id, Text = "New message from " + u.Name });
            return true;
        }
        var helper = FindUser(g, r.Target);
        if (helper == null || helper.Left || helper.Id == u.Id) return false;
        var offer = OfferOf(g, u, helper, objective);
        if (offer.Blocked != null) return false;
        // HelpRoll replaces the random draw when it is set, so tests can force a yes or a no.
        var yes = (HelpRoll?.Invoke() ?? _rng.NextDouble()) < offer.Odds;
        // The ask is kept as a DM between the two, with the answer beside it.
        var chat = CharacterDms.AddCharacterDm(g, u.Id, helper.Id, note);
        chat.HelpAnswer = yes;
        chat.HelpObjective = objective.Text;
        var what = Prompts.Clip(objective.Text, MaxLevel);
        if (yes)
        {
            HelpWon(g, objective, helper, u.Handle, offer.Gain);
            Remember(u, $"Day {g.Day}: I asked @{helper.Handle} for help with \"{what}\". They said yes.", 200);
            ChangeOpinion(g, u, helper, PromiseKeptOpinion, "agreed to help with my goal");
        }
        else
        {
            // Records the refusal day that HelpCooldown reads, keyed by the one who refused.
            u.HelpRefusals[helper.Id] = g.Day;
            Remember(helper, $"Day {g.Day}: @{u.Handle} asked for my help with \"{what}\". I said no.", 200);
            Remember(u, $"Day {g.Day}: I asked @{helper.Handle} for help with \"{what}\". They said no.", 200);
            ChangeOpinion(g, u, helper, -3, "turned me down when I asked for help");
        }
        Chronicle(g, $"@{u.Handle} privately asked @{helper.Handle} for help with \"{what}\": @{helper.Handle} said {(yes ? "yes" : "no")}");
        _log.LogInformation("@{Handle} asked @{Other} for help with an objective: {Answer} ({Odds:P0}, +{Gain}%)", u.Handle, helper.Handle, yes ? "yes" : "no", offer.Odds, yes ? offer.Gain : 0);
        // Queued after the answer is stored on the DM, so the reply can see HelpAnswer.
        QueueCharacterDmReply(g, u.Id, helper.Id);
        return true;
    }
}
