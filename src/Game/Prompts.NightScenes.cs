/*
 * Builds the plain-text prompts a generator receives through the night: the night's events for a
 * list of people, one moment inside a plan, which stat each attempt turns on, the dice results to
 * write to, and what a non-player character does or chooses. Each prompt reads the GameState and
 * is assembled top to bottom in a StringBuilder, closing with the JSON fields the reply must hold.
 * Blocks tied to game options (difficulty, opposition, calendar dates, places) come out empty when
 * the option is off, and the JSON request then leaves out the matching field. SceneIntent and
 * SceneChoice share one context built by IntentContext, and helpers turn ids into names and
 * handles, clip text, and pull the spoken words out of a reply.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

public static partial class Prompts
{
    /// <summary>
    /// Bands are uneven at the ends: -60 or lower is hostile, -59..-25 dislikes, -24..-6 wary,
    /// -5..5 neutral, 6..24 friendly, 25..59 close, and only 60 or more devoted.
    /// </summary>
    public static string RelationshipWord(int r) =>
        r <= -60 ? "hostile" : r <= -25 ? "dislikes you" : r < -5 ? "wary" : r <= 5 ? "neutral" : r < 25 ? "friendly" : r < 60 ? "close" : "devoted";

    /// <summary>
    /// Players are looked up before the Users dictionary, so an id in both resolves to the player's
    /// name; an id in neither gives "someone", so the prompt never shows an empty name.
    /// </summary>
    public static string NameOf(GameState g, string id) =>
        g.PlayerById(id) is {} p ? p.Name : g.Users.TryGetValue(id, out var u) ? u.Name : "someone";

    /// <summary>
    /// Same lookup order as NameOf, with "unknown" as the fallback handle.
    /// </summary>
    public static string HandleOf(GameState g, string authorId) =>
        g.PlayerById(authorId) is {} p ? p.Handle : g.Users.TryGetValue(authorId, out var u) ? u.Handle : "unknown";

    /// <summary>A handle as it is written in text: "@kai", whether or not it came with the @.</summary>
    public static string Handle(string handle) => "@" + (handle ?? "").Trim().TrimStart('@');

    /// <summary>
    /// Turn a generated reply into its words. A reply that came back as structured JSON gives the
    /// words of the named speaker, or else the first words in it; a reply that ran on into printed
    /// JSON is cut before it.
    /// </summary>
    public static string CleanGenerated(string? s) => CleanGenerated(s, null);

    public static string CleanGenerated(string? s, string? speaker)
    {
        // A null reply is treated as empty, so every later step works on a string.
        s = (s ?? "").Trim();
        // Only a reply that looks structured is searched for speaker and words pairs; pairs whose
        // unescaped words are empty are dropped.
        if (StructureStart.IsMatch(s))
        {
            var said = SpokenLine.Matches(s)
                .Select(x => (who: x.Groups["who"].Value.Trim().TrimStart('@'), words: Unescape(x.Groups["said"].Value)))
                .Where(x => x.words.Length > 0).ToList();
            if (said.Count > 0)
            {
                var who = (speaker ?? "").Trim().TrimStart('@');
                // An empty speaker never matches, and when nothing matches, FirstOrDefault yields
                // a default tuple whose words are null, so the ?? falls back to the first pair's
                // words.
                return said.FirstOrDefault(x => who.Length > 0
                    && x.who.Equals(who, StringComparison.OrdinalIgnoreCase)).words ?? said[0].words;
            }
        }
        // Runs as well when the structured search found no words. The text is cut only when
        // printed JSON starts after position 0, so a reply that is nothing but such text is kept
        // whole instead of becoming empty.
        var printed = JsonLeak.Match(s);
        if (printed.Success && printed.Index > 0) s = s[..printed.Index].TrimEnd();
        // Strips trailing backslashes, commas and spaces left where a quoted value or the cut
        // ended.
        return s.TrimEnd('\\', ',', ' ').Trim();
    }

    /// <summary>A value read out of a reply still carries its own escapes.</summary>
    private static string Unescape(string s) =>
        s.Replace("\\n", " ").Replace("\\\"", "\"").Replace("\\\\", "\\").Trim().TrimEnd('\\').Trim();

    /// <summary>
    /// The result can be one character longer than n because of the ellipsis: Clip("abcdef", 3)
    /// gives "abc…". Null gives "".
    /// </summary>
    public static string Clip(string? s, int n) => string.IsNullOrEmpty(s) || s.Length <= n ? s ?? "" : s[..n] + "…";

    /// <summary>
    /// Adds what is true about the person now to their entry, but only when both the entry and the
    /// property list are non-empty; otherwise the bare entry is returned.
    /// </summary>
    private static string SceneMember(GameState g, string id)
    {
        var line = SceneMemberOnly(g, id);
        if (line.Length > 0) { var truth = PropertyList(g, id); if (truth.Length > 0) return line + "    true about them now: " + truth + "\n"; }
        return SceneMemberOnly(g, id);
    }

    /// <summary>
    /// Gives one person's entry for a prompt. A player's entry shows stats, milestone, up to three
    /// of today's posts and their last two resolved unplanned scenes; a user's entry adds
    /// personality, storyline and goal only for a main character. An id found in neither gives "".
    /// </summary>
    private static string SceneMemberOnly(GameState g, string id)
    {
        if (g.PlayerById(id) is {} p)
        {
            var milestone = g.ActiveMilestoneOf(p.Id) is {} m ? $"\n    their milestone: \"{m.Title}\" - {Clip(m.Description, 140)}" : "";
            // TakeLast keeps the latest three of today's posts in the order Posts holds them.
            var posted = g.Posts.Where(x => x.AuthorId == p.Id && x.Day == g.Day).TakeLast(3).Select(x => Clip(x.Said, 90)).ToList();
            // Earlier nights are listed so the generator can avoid repeating them.
            var recent = g.ScenesOf(p.Id).Where(e => e.Resolved && !e.Planned).TakeLast(2).Select(e => e.Title).ToList();
            return $"- @{p.Handle} ({p.Name}) [PLAYER]: {Clip(p.Bio, 100)} Followers {p.Followers:N0}, reputation {p.Reputation}, {LevelRules.Of(g).Line(p.Stats, StatKind.Charisma, StatKind.Wit, StatKind.Empathy)}.{milestone}"
                + (posted.Count > 0 ? "\n    posted today: " + string.Join(" | ", posted) : "")
                + (recent.Count > 0 ? "\n    recent nights (don't repeat): " + string.Join("; ", recent) : "") + "\n";
        }
        if (g.Users.TryGetValue(id, out var u))
        {
            return $"- @{u.Handle} ({u.Name}){(u.IsMain ? " [main character]" : "")}: {Clip(u.Bio, 100)}"
                + (u.IsMain ? " Personality: " + Clip(u.Personality, 140) + " Storyline: " + Clip(u.Storyline, 140) : "") + "\n"
                + (u.IsMain ? GoalBlock(g, u, "    their milestone") : "");
        }
        return "";
    }

    /// <summary>
    /// Lays out the world, today's chronicle, each person who needs an event, places, plans already
    /// made and known users, then the instructions, the calendar, the difficulty scale and the JSON
    /// shape.
    /// </summary>
    public static string NightEvents(GameState g, IReadOnlyList<string> people, IReadOnlyList<DayEvent> plans, int day)
    {
        var sb = new StringBuilder();
        sb.Append(WorldStateBlock(g));
        // Only chronicle entries of the given day are used, at most PlacesListed of the latest,
        // each clipped to 200 characters.
        var days = g.Chronicle.Where(c => c.Day == day).TakeLast(PlacesListed).Select(c => "- " + Clip(c.Text, 200)).ToList();
        if (days.Count > 0) sb.AppendLine($"WHAT HAPPENED TODAY (day {day}):\n{string.Join("\n", days)}");
        sb.AppendLine("PEOPLE WHO EACH NEED AN EVENT TONIGHT:");
        foreach (var id in people) sb.Append(SceneMember(g, id));
        // Kept in a variable because whether it is empty also decides at the end whether a place
        // field is asked for.
        var halls = NightWhereabouts(g, people);
        sb.Append(halls);
        // A plan without an organizer is credited to the host.
        if (plans.Count > 0) sb.AppendLine("PLANS ALREADY MADE FOR TONIGHT (separate; don't repeat them): "
            + string.Join(" | ", plans.Select(p => $"@{HandleOf(g, p.OrganizerId ?? g.HostId)}: \"{Clip(p.Topic ?? "", 80)}\" with " + string.Join(", ", p.ParticipantIds.Select(x => "@" + HandleOf(g, x))))));
        sb.Append(KnownUsers(g, 8));
        // Decided before the text is written so the calendarDates field is requested only when the
        // story may add a date.
        var story = StoryMayAddDate(g);
        sb.AppendLine();
        sb.AppendLine("The day is ending. Create tonight's END-OF-DAY EVENTS: random real-life (off-app) happenings rooted in today's events and everyone's storylines - awkward, funny, dramatic, romantic, dangerous, or an opportunity. EVERY person listed above must be in exactly ONE event. Put people together when their stories collide (rivals cornered in the same lift, allies stumbling onto the same secret, a player and a character whose goals clash); otherwise give them one of their own. An event may also involve side characters (extras). Each description sets the scene for everyone in it, naming people by @handle, and ends on a moment where each of them must decide what to do. An event may (not must) create an opportunity or an obstacle for someone's milestone. Don't decide what the participants do.");
        // The hook sentence is added only when at least one listed person has a property.
        if (people.Any(id => g.PropertiesOf(id).Count > 0))
            sb.AppendLine("What's true about someone is a hook: a night may bring a way to deal with it (a doctor, a buyer, a debt called in, someone after what they have) or make it bite.");
        // Calendar entries are matched on g.Day, not on the day argument used for the chronicle
        // above.
        var dates = g.Calendar.Where(c => c.Day == g.Day).ToList();
        if (dates.Count > 0) sb.AppendLine("TODAY ON THE CALENDAR: " + string.Join("; ", dates.Select(c => c.Title + (c.For.Count > 0 ? " (for " + string.Join(", ", c.For.Select(id => "@" + HandleOf(g, id))) + ")" : "")))
            + ". Tonight's events should grow out of it for the people it concerns.");
        sb.Append(DifficultyScale(g));
        // The JSON shape grows with the options: opposition and difficulty from OppositionField,
        // place only when places were listed, calendarDates only when StoryMayAddDate allowed it.
        sb.AppendLine("Return JSON with: events (each: title (short), description (3-5 sentences), participants (handles from the list above, without @), extras (side characters' handles, may be empty)"
            + OppositionField(g) + (halls.Length > 0 ? ", place (the name of one of the places above where it happens; empty only for something private or nowhere in particular)" : "")
            + ")" + (story ? ", calendarDates (USUALLY EMPTY; at most one, and only when the story has truly set something up for a later date: a dance, an election, a trial, a deadline. Each: inDays (2-30), title (short), for (handles of the only people who know about it; empty = everyone))" : "") + ".");
        return sb.ToString();
    }

    /// <summary>Whether tonight's story may put a date up for later in the same reply: only where
    /// the game has agreed, not too recently, and without the calendar already full.</summary>
    public static bool StoryMayAddDate(GameState g) => g.StoryDates
        && (g.LastStoryDate == 0 || g.Day - g.LastStoryDate >= StoryDateGap)
        && g.Calendar.Count(c => c.By is "story" or "scene" && c.Day >= g.Day) < 3;

    /// <summary>The hidden opposition and difficulty a generator writes with each moment, each only
    /// where the game uses it. Empty where neither applies.</summary>
    internal static string OppositionField(GameState g) =>
        (g.NightPushback ? ", opposition (hidden from everyone in it: 1-2 sentences on what or who stands in the way tonight and what they will do or want, whatever the people in it try (a rival's agenda, a guard who won't be moved, a crowd that turns, bad timing, a lie that's waiting to be found out). It's decided now, before anyone acts, and it should make the night winnable but not free)" : "") + DifficultyField(g);

    /// <summary>The difficulty a generator sets for a moment it writes: only where the rules in
    /// use roll dice at all, there being nothing for a number to say where they don't.</summary>
    /// <param name="of">what the number is for: this moment, or one named elsewhere.</param>
    internal static string DifficultyField(GameState g, string of = "this moment") =>
        !g.NightRolls ? "" : ", difficulty (" + Difficulty.Replace("{0}", of) + ")";

    /// <summary>The chance of a check, as a rounded whole percentage.</summary>
    internal static int ChancePct(int bonus, int dc) => (int)Math.Round(SceneRoll.Chance(bonus, dc) * 100);

    /// <summary>What each difficulty band means, and the chance of a check at its middle for an
    /// ordinary person (+0) and a practised one (+3). Nothing where the rules in use don't roll.</summary>
    internal static string DifficultyScale(GameState g)
    {
        // Empty when the game doesn't roll, which keeps the scale in step with DifficultyField
        // asking for no difficulty.
        if (!g.NightRolls) return "";
        var s = new StringBuilder("THE DIFFICULTY SCALE (an ordinary person's chance / someone at their best in the stat it turns on):\n");
        foreach (var (lo, hi, t, means, e) in DifficultyBands)
        {
            // The middle rounds up: a band of 13-16 gives (13+16+1)/2 = 15, and 10-12 gives 11.
            var mid = (lo + hi + 1) / 2;
            // Each band shows the rounded chance at its middle for OrdinaryBonus and for
            // StrongBonus, so the generator sees what a number means in odds.
            s.Append($"- {lo}-{hi} {t}: {means} (e.g. {e}). About {ChancePct(OrdinaryBonus, mid)}% / {ChancePct(StrongBonus, mid)}%.\n");
        }
        s.Append("Use the whole scale. Hard and desperate moments should happen: whenever a rival, a danger or a secret is really at stake, 13 or more is right, and a hard moment still leaves anyone a real chance. Don't settle in the middle out of caution.\n");
        return s.ToString();
    }

    /// <summary>The bands, one short line for somewhere that prompt's text is already settled.</summary>
    internal static string DifficultyBandsLine() =>
        string.Join(", ", DifficultyBands.Select(b => $"{b.Item1}-{b.Item2} {b.Item3}")) + "; hard and desperate scenes should happen";

    /// <summary>The stats an attempt can turn on, each with what it covers.</summary>
    private static string WhichStat(GameState g)
    {
        // Stat names come from the rules in use, so the list shows the names that game uses.
        var names = LevelRules.Of(g);
        string Line(StatKind k, string means) => names.Name(k) + " (" + names.Means(k, means, withAdds: false) + ")";
        // Five stats are offered, the same set NightStats asks the reply to pick from.
        return "WHICH STAT: " + string.Join("; ", [Line(StatKind.Charisma, "winning people over, charm, persuasion, presence"),
            Line(StatKind.Wit, "cleverness, quick thinking, a trick, a plan"),
            Line(StatKind.Empathy, "reading people, comfort, sensing what's really going on"),
            Line(StatKind.Influence, "using their name, their reach, a crowd, leverage"),
            Line(StatKind.Resilience, "enduring, taking a hit, keeping their nerve, physical strain")]) + ".";
    }

    /// <summary>
    /// Asks for one stat per id before any dice are rolled, using each person's stated intent in
    /// this scene.
    /// </summary>
    public static string NightStats(GameState g, DayEvent scene, IReadOnlyList<string> ids)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"TONIGHT: {scene.Title}. {Clip(scene.Description, 600)}");
        sb.AppendLine("WHAT EACH OF THEM ATTEMPTS:");
        // An id with no intent shows as an empty quote rather than being left out.
        foreach (var id in ids) sb.AppendLine($"- @{HandleOf(g, id)}: \"{Clip(scene.Intents.GetValueOrDefault(id) ?? "", 400)}\"");
        sb.AppendLine();
        sb.AppendLine("You are the game master. Before anything is rolled, say which ONE stat each attempt turns on. Pick by what they DO.");
        sb.AppendLine(WhichStat(g));
        sb.AppendLine("Return JSON with: stats (one per person above: handle, stat - one of charisma, wit, empathy, influence or resilience).");
        return sb.ToString();
    }

    /// <summary>Whether any roll in a scene left its stat open, to be named afterwards.</summary>
    internal static bool AsksStats(DayEvent scene) => scene.Rolls.Values.Any(r => r.StatOpen);

    /// <summary>The dice results for everyone in a scene, for the reply to be written to; empty
    /// where nothing was rolled.</summary>
    internal static string RollsBlock(GameState g, DayEvent scene)
    {
        // No rolls gives "", so callers can append the block without a check.
        if (scene.Rolls.Count == 0) return "";
        var names = LevelRules.Of(g);
        var sb = new StringBuilder("THE DICE (you are the game master; the game has rolled for each of them, and these results are final: write to them):\n");
        // Walks ParticipantIds, so a roll kept for someone not listed as a participant is never
        // shown.
        foreach (var id in scene.ParticipantIds)
            if (scene.Rolls.TryGetValue(id, out var r))
            {
                // Success is checked first; ShruggedOff only changes the wording of a miss.
                var also = r.Success ? "SUCCEEDS" : r.ShruggedOff ? "FAILS, but only just, and they take it in stride (it costs them little)" : "FAILS";
                // A roll whose stat was left open is written as succeeding or failing "whichever
                // stat it is", with no stat named.
                sb.AppendLine($"- @{HandleOf(g, id)}: " + (r.StatOpen ? $"{also} whichever stat it is" : $"{also} (on their {names.Called(r.Used)})"));
            }
        // The stat list and the request to name one are added only when some roll left its stat
        // open.
        if (AsksStats(scene))
            sb.AppendLine(WhichStat(g) + " For each person marked \"whichever stat it is\", name the one stat what they DO turns on.");
        sb.AppendLine("SUCCEEDS: what they attempt comes off as well as it plausibly could. FAILS: it doesn't come off (what stands in the way, bad luck, their own misstep), though it needn't ruin them. The dice say how a plausible attempt goes, never that an impossible one works: something beyond what that person could do in this world still fails. Where two of them can't both get their way, one who succeeds prevails over one who fails.");
        return sb.ToString();
    }

    /// <summary>The odds this person has in this moment, by stat, and, where resilience cushions a
    /// miss, how far a miss is shrugged off. Empty where there are no odds to give.</summary>
    internal static string ChancesLine(GameState g, DayEvent scene, string id)
    {
        // NightChances returning null means there are no odds to give, and the line is then empty.
        var chances = GameService.NightChances(g, scene, id);
        if (chances is null) return "";
        var names = LevelRules.Of(g);
        // Each stat with its chance as a whole percentage, as in "Charisma 65%".
        var odds = string.Join(", ", chances.Select(c => $"{names.Name(c.Item1)} {c.Item2:P0}"));
        // Grit counts only when the game lets resilience cushion a miss and a roller is found for
        // the person; otherwise it is 0 and no clause is added.
        var grit = g.ResilienceCushions ? GameService.RollerOf(g, id) is {} r ? GameService.GritOf(r) : 0 : 0;
        return odds + (grit > 0 ? $" (a miss by up to {grit} is shrugged off)" : "");
    }

    /// <summary>
    /// Shows the plan, where it is, who is there and who is also involved, then asks for one moment
    /// everyone must answer.
    /// </summary>
    public static string PlanScene(GameState g, DayEvent plan)
    {
        var sb = new StringBuilder();
        sb.Append(WorldStateBlock(g));
        sb.AppendLine($"TONIGHT'S PLAN, made by @{HandleOf(g, plan.OrganizerId ?? g.HostId)}: \"{plan.Topic}\"");
        sb.Append(SceneWhere(g, plan));
        sb.AppendLine("THERE (they each decide what they do):");
        foreach (var id in plan.ParticipantIds) sb.Append(SceneMember(g, id));
        if (plan.InvolvedUserIds.Count > 0) { sb.AppendLine("ALSO THERE:"); foreach (var id in plan.InvolvedUserIds) sb.Append(SceneMember(g, id)); }
        // Invites not accepted include those still unanswered (Accepted null), not only refusals.
        var maybe = plan.Invites.Where(i => !(i.Accepted ?? false)).Select(i => "@" + HandleOf(g, i.UserId)).ToList();
        if (maybe.Count > 0) sb.AppendLine("INVITED BUT NOT COMING (could still turn up, rarely): " + string.Join(", ", maybe));
        sb.AppendLine();
        sb.AppendLine("The plan is now happening. Write ONE specific moment during it that everyone there must respond to - something someone does or says (a confession, an argument, a clue found, a rival crashing it, a deal on the table, a secret slipping out...), shaped by their personalities, storylines, goals and feelings about each other. Name people by @handle, set the scene vividly, and end where each of them must decide what to do. Don't decide what they do.");
        sb.Append(DifficultyScale(g));
        // No place field is asked for here, unlike NightEvents.
        sb.AppendLine("Return JSON with: title (short), description (3-5 sentences), involvedHandles (anyone there who's part of the moment)" + OppositionField(g) + ".");
        return sb.ToString();
    }

    /// <summary>
    /// Adds the character's odds, when there are any, to the shared context and asks what they
    /// attempt.
    /// </summary>
    public static string SceneIntent(GameState g, NpcUser u, DayEvent scene)
    {
        var sb = IntentContext(g, u, scene);
        // ChancesLine gives "" where there are no odds, so the dice sentence is skipped.
        var odds = ChancesLine(g, scene, u.Id);
        if (odds?.Length > 0)
            sb.AppendLine("THE DICE: whatever you attempt is rolled for, on whichever of your stats it turns on. Your chances here, by stat: " + odds + ". Playing to your strengths is likelier to come off; a sound, plausible move is worth more than a reckless one either way.");
        // Character honesty, not maximising fairness or welfare: real characters push their own interests.
        sb.AppendLine("What do YOU do? Decide in character - honestly, for your own reasons and your milestone - not what would be nicest for anyone else. You decide only your own actions and words, not how others react or how it ends.");
        // The reply is an intent in the character's own words, which NightStats later shows as
        // what each one attempts.
        sb.AppendLine("Return JSON with: intent (1-3 sentences, first person: what you say and do).");
        return sb.ToString();
    }

    /// <summary>
    /// A scene that offers its people simple named options, and asks which one this person takes.
    /// The dice, not this answer, say how it comes off.
    /// </summary>
    public static string SceneChoice(GameState g, NpcUser u, DayEvent scene, List<SceneChoice> options)
    {
        // Earlier picks are replayed with their outcomes so the character chooses knowing what
        // already happened; someone with no picks gets an empty path.
        var sb = IntentContext(g, u, scene);
        var path = Brinobex.Game.SceneChoice.Path(scene.Choices, scene.Picks.GetValueOrDefault(u.Id) ?? []);
        foreach (var c in path) sb.AppendLine($"YOU CHOSE: {c.Text}. WHAT HAPPENED: {c.Outcome}");
        if (path.Count > 0) sb.AppendLine();
        sb.AppendLine("YOUR OPTIONS (you can only do one of these):");
        var names = LevelRules.Of(g);
        // Options are numbered from 1, and the reply's choice is that number.
        foreach (var (c, i) in options.Select((c, i) => (c, i + 1)))
        {
            // The chance is shown only when ChoiceChance gives a stat and a chance for this
            // option.
            sb.AppendLine($"{i}. {c.Text}" + (GameService.ChoiceChance(g, u.Id, c) is var (stat, chance)
                ? $" (rolled on your {names.Name(stat)}: {chance:P0} that it comes off)" : ""));
        }
        sb.AppendLine();
        sb.AppendLine("Which do YOU do? Choose in character - honestly, for your own reasons and your milestone - not what would be nicest for anyone else.");
        sb.AppendLine("Return JSON with: choice (the option's number).");
        return sb.ToString();
    }

    /// <summary>The moments of a scene already played out and the one now; empty in its first
    /// round.</summary>
    private static string EarlierRounds(GameState g, DayEvent scene) => scene.Past.Count == 0 ? ""
        : "EARLIER IN THIS SCENE (it's already been played out this far: keep to it):" + scene.Story(id => HandleOf(g, id), true) + "\n"
        + $"THE MOMENT NOW (round {scene.Round} of at most {scene.Rounds}): {scene.Description}\n";

    /// <summary>Who is in the moment and how they feel about it, shared by a reply and an ask
    /// which need the same context to answer.</summary>
    private static StringBuilder IntentContext(GameState g, NpcUser u, DayEvent scene)
    {
        // Order of the shared context: the world, who the character is, their scenario, milestone,
        // race, facts, commitments, properties and memories, then where the scene is and who else
        // is in it.
        var sb = new StringBuilder();
        sb.Append(WorldStateBlock(g));
        sb.AppendLine($"You are @{u.Handle} ({u.Name}). Bio: {u.Bio}\nPersonality: {u.Personality}\nYour storyline: {u.Storyline}");
        sb.AppendLine("You have your own ambitions and act for your own reasons.");
        sb.Append(ScenarioBlock(g, u.Id));
        sb.Append(MilestoneTurnBlock(g, u)).Append(RaceBlock(g, u.Id));
        // Commitments are read with int.MaxValue and 3 as their limits.
        sb.Append(FactsBlock(u, "FACTS YOU HOLD AS TRUE (lasting canon)", PlacesListed)).Append(PromisesBlock(u, "YOUR COMMITMENTS (promises and agreements - people will hold you to these)", int.MaxValue, 3)).Append(OwnPropertiesBlock(g, u.Id));
        // Only the most recent memories are listed, as many as More(6) allows.
        if (u.Memories.Count > 0) sb.AppendLine("Things you remember: " + string.Join("; ", u.Memories.TakeLast(More(6))));
        sb.Append(SceneWhere(g, scene));
        // Notes are background for the character only, clipped to 800 characters.
        if (scene.Notes.Length > 0) sb.AppendLine("WHAT YOU KNOW ABOUT THIS KIND OF MOMENT (background; never quote it): " + Clip(scene.Notes, 800));
        // Participants and involved users together, without the character itself and with each id
        // once.
        var others = scene.ParticipantIds.Concat(scene.InvolvedUserIds).Where(id => id != u.Id).Distinct().ToList();
        sb.Append(KnownPropertiesBlock(g, u, others));
        // A player gets a relationship word with its number; a user gets this character's opinion
        // of them and the first fact or recent memory that mentions their @handle.
        foreach (var id in others)
            if (g.PlayerById(id) is {} p) sb.AppendLine($"@{p.Handle} ({p.Name}) is here. You feel {RelationshipWord(u.RelationshipWith(p.Id))} about them ({u.RelationshipWith(p.Id)}).");
            else if (g.Users.TryGetValue(id, out var o)) sb.AppendLine($"@{o.Handle} ({o.Name}) is here.{OpinionOf(u, o.Id, 2)}" +
                (u.Facts.Concat(u.Memories.TakeLast(10)).FirstOrDefault(f => f.Contains("@" + o.Handle, StringComparison.OrdinalIgnoreCase)) is {} k ? " What you know: " + Clip(k, 140) : ""));
        sb.AppendLine();
        var opening = scene.Opening;
        // A planned scene names its organizer and topic before the title; the opening is used
        // rather than the current description, which the SO FAR block gives.
        sb.AppendLine(scene.Planned ? $"TONIGHT: @{HandleOf(g, scene.OrganizerId ?? g.HostId)}'s plan, \"{scene.Topic}\". {scene.Title}: {opening}" : $"TONIGHT: {scene.Title}. {opening}");
        // The story so far and the current round appear only once a round has been played.
        if (scene.Past.Count > 0)
        {
            sb.AppendLine("SO FAR:" + scene.Story(id => HandleOf(g, id), false));
            sb.AppendLine($"NOW (round {scene.Round} of at most {scene.Rounds}): {scene.Description}");
        }
        sb.AppendLine();
        // The builder is returned still open so each caller can append its own ask and JSON shape.
        return sb;
    }
}
