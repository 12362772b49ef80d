using System.Text;
using System.Text.Json;

namespace Brinobex.Game;

/// <summary>
/// Prompt construction: the system instructions and the per-round context each model call
/// is given (the talker, the whole party, the question of the round). Pure text building.
/// </summary>
public static partial class Prompts
{
    /// <summary>
    /// The circle milestones this character is helping with, as (owner, milestone, objective
    /// index): an objective they've been asked onto, or, for a character out of the race whose
    /// owner is free, the least advanced unfinished objective.
    /// </summary>
    internal static List<(string OwnerId, Milestone Goal, int Index)> HelpingWith(GameState g, NpcUser u)
    {
        var result = new List<(string OwnerId, Milestone Goal, int Index)>();
        foreach (var ownerId in u.CircleOf)
        {
            var goal = g.ActiveMilestoneOf(ownerId);
            // A goal with no objectives is skipped because every caller indexes Objectives with
            // the returned index.
            if (goal == null || goal.Objectives.Count == 0) continue;
            if (!GameService.CanHelpWithGoal(g, u, ownerId)) continue;
            // The first objective listing this character as a helper wins; any later objective
            // they are also on is not reported for this owner.
            var asked = goal.Objectives.FindIndex(o => o.Helpers.Contains(u.Id));
            // Fallback only for a character out of the race whose owner is Free and who wasn't
            // asked onto any objective. Ties on Progress keep list order, since OrderBy is stable,
            // so with progresses 40, 10, 10 the second objective (index 1) is chosen. If every
            // objective is at 100 the result stays -1 and nothing is added.
            if (asked < 0 && !g.InRace(u) && g.Users.TryGetValue(ownerId, out var owner) && owner.Free)
                // not asked onto anything: help with the owner's least advanced unfinished objective
                asked = goal.Objectives
                    .Select((o, k) => (o, k))
                    .Where(x => x.o.Progress < 100)
                    .OrderBy(x => x.o.Progress)
                    .Select(x => x.k)
                    .DefaultIfEmpty(-1)
                    .First();
            // At most one entry per circle owner, in CircleOf order.
            if (asked >= 0) result.Add((ownerId, goal, asked));
        }
        return result;
    }

    /// <summary>The circle's milestones and what each one currently needs from this character.</summary>
    private static string HelpingLines(GameState g, NpcUser u)
    {
        var sb = new StringBuilder();
        // Each entry's index is either a FindIndex hit or a position in the same list, so
        // Objectives[index] stays within bounds.
        foreach (var (ownerId, goal, index) in HelpingWith(g, u))
        {
            var obj = goal.Objectives[index];
            sb.AppendLine(
                $"@{HandleOf(g, ownerId)} is working toward \"{goal.Title}\" and {(g.IsPlayer(ownerId) ? "asked you to help with" : "needs you on")}: " +
                $"\"{obj.Text}\" (it stands at {obj.Progress}%). When it fits, use your turn to actually do your part: " +
                "talk to the right person, post about it, set something up. What you do toward it counts for them. " +
                "Keep it to yourself unless sharing it helps.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The circle loyalty block: how loyal this character feels to each circle member,
    /// and who's drifting from them. Both halves are gated by the "Circle loyalty" switch.
    /// </summary>
    public static string CircleLoyaltyLines(GameState g, NpcUser u)
    {
        if (!g.CircleLoyalty) return "";
        var sb = new StringBuilder();
        // Members this character is locked in with are left out; only loyalty toward the remaining
        // circles is reported.
        foreach (var ownerId in u.CircleOf.Where(o => !u.LockedIn.Contains(o)))
        {
            var score = GameService.LoyaltyOf(u, ownerId);
            var word = GameService.LoyaltyWord(score);
            sb.AppendLine(
                $"YOUR LOYALTY TO @{HandleOf(g, ownerId)}'S CIRCLE: {word}. " +
                (score >= 40
                    ? "You still feel part of it."
                    : "You've hardly heard from them lately and feel pushed to the edge of it: it shows in how you talk to them, and you'd listen if someone else wanted you close."));
        }
        // The drifting half is shown only when this character is Free, and it skips members locked
        // in to them.
        if (u.Free)
        {
            var drifting = g.CircleOf(u.Id)
                .Where(m => !m.LockedIn.Contains(u.Id))
                .Select(m => (M: m, Score: GameService.LoyaltyOf(m, u.Id)))
                .Where(x => x.Score < 40)
                .ToList();
            if (drifting.Count > 0)
                sb.AppendLine("PEOPLE IN YOUR CIRCLE WHO ARE DRIFTING FROM YOU (a message or a plan together would bring them back): " +
                              string.Join(", ", drifting.Select(x => $"@{x.M.Handle} ({GameService.LoyaltyWord(x.Score)})")));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The inner-circle block for a character out of the race: whose side they're on (circle
    /// owners still in the game) and what those owners currently need from them.
    /// </summary>
    public static string AllyBlock(GameState g, NpcUser u)
    {
        var owners = u.CircleOf.Where(id =>
        {
            var player = g.PlayerById(id);
            // An owner counts if they are a player who hasn't left, or a main NPC who hasn't left.
            // Any other circle member is ignored, and with no such owner the whole block is empty.
            return (player != null && !player.Left) || (g.Users.TryGetValue(id, out var owner) && owner.IsMain && !owner.Left);
        }).ToList();
        if (owners.Count == 0) return "";
        var sb = new StringBuilder();
        sb.AppendLine("YOU'RE IN THE INNER CIRCLE OF " + string.Join(" and ", owners.Select(id => "@" + HandleOf(g, id))) +
                      ": on their side. You have no milestone of your own; you win when they do. You're still yourself, with your own life, opinions and storyline, and you help as yourself (how hard depends on how you feel about them).");
        var helping = HelpingLines(g, u);
        // The fallback text ends in its own newline to match the AppendLine output of
        // HelpingLines.
        sb.Append(helping.Length > 0 ? helping : "Nobody has asked you for anything specific: live your life, and back them up when it comes up.\n");
        return sb.ToString();
    }

    /// <summary>What an owner's circle did today, for that owner's night review (a player owner included): their NPC friends.</summary>
    internal static string CircleDayBlock(GameState g, string ownerId, int day, EvidenceSheet ev = null)
    {
        var sb = new StringBuilder();
        var m = g.ActiveMilestoneOf(ownerId);
        foreach (var u in g.CircleOf(ownerId))
        {
            // A private conversation of theirs: who with, and what was said.
            string CircleConversationLine(CharacterChat c) =>
                $"talked privately with @{HandleOf(g, c.FromId == u.Id ? c.ToId : c.FromId)}: " +
                Clip(string.Join(" / ", c.Lines.Select(l => $"@{HandleOf(g, l.UserId)}: {l.Text}")), 200);
            var lines = new List<string>();
            lines.AddRange(g.Posts.Where(p => p.Day == day && p.AuthorId == u.Id).TakeLast(4)
                .Select(p => "posted \"" + Clip(p.Said, 150) + "\""));
            // Conversations use Day >= day, unlike posts, which use Day == day, so this still
            // covers today when called for a past day.
            lines.AddRange(CharacterDms.CharacterConversations(g, u.Id)
                .Where(c => c.Day >= day).TakeLast(3).Select(CircleConversationLine));
            // Day > 0 excludes plans with no day set. Plans from earlier days up to today are
            // included as well, not only today's.
            lines.AddRange(g.CharacterPlans.Concat(g.PastPlans)
                .Where(p => p.Day > 0 && p.Day <= day && p.OrganizerId == u.Id)
                .Select(p => "set up \"" + Clip(p.Topic ?? "", 100) + "\"" + ((p.Outcome?.Length ?? 0) > 0 ? " - " + Clip(p.Outcome!, 200) : "")));
            if (lines.Count == 0) continue;
            // The objective number shown is only the one for this owner's active milestone; help
            // on anything else reads as plain "in their circle". The index is shown 1-based.
            var h = m == null ? -1 : HelpingWith(g, u).Where(x => x.Goal == m).Select(x => x.Index).DefaultIfEmpty(-1).First();
            var text = string.Join(" | ", lines);
            // The evidence tag, when present, is placed before the same text it records; a null
            // sheet adds nothing.
            sb.AppendLine($"- @{u.Handle} ({(h >= 0 ? $"asked to help with objective {h + 1}" : "in their circle")}): " +
                          ev?.Tag("circle", "@" + u.Handle + ": " + text) + text);
        }
        // Members with no activity were skipped, so an empty circle day yields an empty string
        // rather than a bare header.
        return sb.Length > 0 ? "WHAT THEIR CIRCLE DID (people on their side: what they did toward an objective counts as the owner's own progress):\n" + sb : "";
    }

    /// <summary>The "this turn" focus line, every third turn: the character's least advanced unfinished objective.</summary>
    public static string FocusBlock(GameState g, NpcUser u)
    {
        // TurnsUsed is read only when it was recorded today; any older count is stale.
        int turn = u.TurnsDay == g.Day ? u.TurnsUsed : 1;
        var m = g.RivalsFocus && g.InRace(u) ? g.ActiveMilestoneOf(u.Id) : null;
        // (turn - 1) % 3 == 0 fires on turns 1, 4, 7 and so on. A character whose TurnsDay is not
        // today counts as turn 1, so they get the focus line on their first turn of the day.
        if (m == null || (turn - 1) % 3 != 0) return "";
        // Same pick as the HelpingWith fallback: lowest Progress below 100, first in list order on
        // a tie. A fully finished milestone gives no line.
        var obj = m.Objectives.Where(o => o.Progress < 100).OrderBy(o => o.Progress).FirstOrDefault();
        if (obj == null) return "";
        return $"THIS TURN: take a real, concrete step toward \"{Clip(obj.Text, 140)}\" ({obj.Progress}% so far): do the thing, message the person who matters, " +
               "post what needs posting, or set it up for tonight. Not just talk about it.\n";
    }

    /// <summary>How one character sees another in prompts: relationship number plus its recent reasons.</summary>
    public static string OpinionOf(NpcUser u, string otherId, int reasons = 2)
    {
        var rel = u.RelationshipWith(otherId);
        // Returns nothing only when the score is 0 and there are no notes at all. A neutral score
        // that has notes still gets a line.
        if (rel == 0 && !u.OpinionNotes.ContainsKey(otherId)) return "";
        var notes = u.OpinionNotes.TryGetValue(otherId, out var n) && n.Count > 0
            ? "; lately: " + string.Join(", ", n.TakeLast(reasons).Select(x => Clip(x, reasons > 1 ? 100 : 60)))
            : "";
        return $" You feel {RelationshipWord(rel)} toward them ({rel}{notes}).";
    }

    /// <summary>
    /// The "ask for help" tool block, shown while asking is turned on and the character is
    /// pushing their own milestone: who's already helping, and who said no recently (don't
    /// ask them again yet).
    /// </summary>
    public static string AskHelpOption(GameState g, NpcUser u)
    {
        if (!g.AskForHelp || !g.InRace(u)) return "";
        var m = g.ActiveMilestoneOf(u.Id);
        // The block is hidden once every objective has reached 80 by Progress or Backed, whichever
        // is higher. That matches the 80% ceiling promised in the text below.
        if (m == null || !m.Objectives.Any(o => Math.Max(o.Progress, o.Backed) < MilestoneObjective.MaxBacked)) return "";
        // Distinct runs before TakeLast, so the list shows up to six different backers, taken from
        // the end of the objective order.
        var already = m.Objectives.SelectMany(o => o.Backers).Select(b => "@" + b.Handle).Distinct()
            .TakeLast(6).ToList();
        // A refusal blocks re-asking while its day + 2 > today, so a refusal on day 5 is listed on
        // days 5 and 6 and drops off on day 7.
        var refused = u.HelpRefusals.Where(r => r.Value + 2 > g.Day)
            .Take(6).Select(r => "@" + HandleOf(g, r.Key)).ToList();
        return "- \"ask_help\": ask someone to help with one of YOUR MILESTONE's objectives (target = their handle, objective = its number, text = what you say to them, in your voice). " +
               "They decide for themselves: likelier if they like you, have dealt with you, or you're the bigger name; someone better known than you is harder to win and worth more. " +
               $"A yes moves that objective at once (asking can take one to {80}%, no further), and each person helps with an objective once. Not for people in your own circle: they're already with you." +
               (already.Count > 0 ? " Already helping: " + string.Join(", ", already) + "." : "") +
               (refused.Count > 0 ? " Said no lately (don't ask them again yet): " + string.Join(", ", refused) + "." : "") + "\n";
    }

    /// <summary>
    /// A character's milestone block for their turn: their mission, how long it's run, what
    /// else they've been pursuing, and whose milestones they're helping with.
    /// </summary>
    public static string MilestoneTurnBlock(GameState g, NpcUser u)
    {
        if (!g.InRace(u))
        {
            // out of the race: on a circle owner's side instead
            return AllyBlock(g, u);
        }
        var sb = new StringBuilder();
        var m = g.ActiveMilestoneOf(u.Id);
        if (m != null)
        {
            sb.Append("YOUR ").Append(MilestoneBlock(m));
            sb.AppendLine("This milestone is your own goal, judged each night from what you actually did that day - not from what you say. Use your turns to move its objectives forward: do the thing, persuade the person, make it public, seize the chance.");
            // Six or more days after creation (created on day 3, nudged from day 9 on), the prompt
            // pushes for a decisive move.
            if (g.Day - m.CreatedDay >= 6)
                sb.AppendLine($"It has dragged on since day {m.CreatedDay}: make a decisive move, or change your approach.");
        }
        else
        {
            sb.AppendLine("YOUR MILESTONE: none right now (your next one is being decided). Act on your storyline meanwhile.");
        }
        // Only finished or abandoned milestones, at most the three most recent; any status other
        // than Completed is worded as "given up".
        var past = g.MilestonesOf(u.Id).Where(x => x.Status != MilestoneStatus.Active).TakeLast(3).ToList();
        if (past.Count > 0)
            sb.AppendLine("YOUR PAST MILESTONES: " + string.Join(" | ", past.Select(x =>
                $"\"{x.Title}\" ({(x.Status == MilestoneStatus.Completed ? "achieved" : "given up")}{((x.Reason?.Length ?? 0) > 0 ? ": " + Clip(x.Reason!, 80) : "")})")));
        sb.Append(HelpingLines(g, u));
        return sb.ToString();
    }

    /// <summary>Characters deciding whether to accept a real invitation from another character.</summary>
    public static string CharacterInviteResponses(GameState g, DayEvent plan, NpcUser organizer, List<NpcUser> invitees)
    {
        var sb = new StringBuilder();
        sb.Append(WorldStateBlock(g));
        // A plan dated today or earlier counts as tonight. Otherwise the gap in days is spelled
        // out, singular for exactly 1.
        sb.AppendLine(plan.Day <= g.Day
            ? $"@{organizer.Handle} ({organizer.Name}; {Clip(organizer.Personality, 120)}) is planning this for TONIGHT{GameService.AtPlace(g, plan)} and has invited people: \"{plan.Topic}\""
            : $"@{organizer.Handle} ({organizer.Name}; {Clip(organizer.Personality, 120)}) is planning this for {g.DayLong(plan.Day).ToUpperInvariant()}, {plan.Day - g.Day} day{(plan.Day - g.Day == 1 ? "" : "s")} from now (not tonight){GameService.AtPlace(g, plan)}, and has invited people: \"{plan.Topic}\"");
        sb.AppendLine("INVITEES:");
        foreach (var u in invitees)
        {
            sb.AppendLine($"- @{u.Handle} ({u.Name}){(u.IsMain ? " [main character]" : "")}. Bio: {Clip(u.Bio, 100)}" +
                          (u.IsMain ? $" Personality: {Clip(u.Personality, 120)}" : ""));
            // This is a plain case-insensitive substring match on the handle, so a longer handle
            // that contains it also matches.
            var knows = u.Facts.Concat(u.Memories.TakeLast(3)).Where(f => f.Contains(organizer.Handle, StringComparison.OrdinalIgnoreCase)).ToList();
            if (knows.Count > 0) sb.AppendLine("  What they know about @" + organizer.Handle + ": " + string.Join(" | ", knows));
            sb.Append(GoalBlock(g, u, "  Their own milestone (does this plan help or hurt it?)"));
        }
        sb.AppendLine();
        sb.AppendLine($"Decide for EACH invitee, honestly and in character, whether they accept @{organizer.Handle}'s invitation (based on the plan, their personality, and how they feel about @{organizer.Handle}). Not everyone says yes.");
        sb.AppendLine("Return JSON with: responses (one per invitee: handle, accept (true/false), reply (1 sentence answer)).");
        return sb.ToString();
    }

    /// <summary>
    /// A character following up a public exchange with the player by direct message: the
    /// world, the player, the DM thread so far, what the character recalls, the exchange
    /// itself, and the JSON shape of the answer.
    /// </summary>
    public static string FollowUpDm(GameState g, Player me, NpcUser u, Post playerPost, DmThread thread = null)
    {
        var sb = new StringBuilder();
        sb.Append(WorldStateBlock(g))
            .Append(PlayerBlock(me, g))
            .Append(OtherPlayersBlock(g, me))
            .Append(PlayerRecentPosts(g, me, 4))
            .Append(ScenarioBlock(g, u.Id))
            .Append(ScenarioAbilities(g, u.Id));
        // Without a thread no history is shown, and the recall filter below then skips nothing.
        var shown = thread != null ? thread.Messages.TakeLast(More(8)).ToList() : new List<DirectMessage>();
        if (shown.Count > 0)
        {
            sb.AppendLine("YOUR DM CONVERSATION WITH THEM SO FAR (latest last - don't repeat yourself, carry it on):");
            foreach (var x in shown)
                sb.AppendLine((x.FromPlayer ? "@" + me.Handle : "@" + u.Handle + " (you)") + ": " + x.Said);
        }
        // What the character remembers, recalled on the player's post, leaving out the DM lines shown above.
        sb.Append(CharacterHistory.RecallBlock(g, u, playerPost.Said, 4, SkipDmShown(me, shown), null));
        sb.AppendLine($"\nYou just had a public exchange with the player around their post: \"{Clip(playerPost.Said, 240)}\".");
        sb.Append(ThreadAboveBlock(g, playerPost, 200));
        sb.AppendLine("You decide to follow up privately by direct message - continue the conversation, ask something, tease, confide, warn, flirt or confront them, whatever fits your personality and your relationship. Reference the exchange specifically.");
        sb.AppendLine(
            "Return JSON with: message (your DM, 1-2 sentences, chat style), memory (under 15 words: what you want to remember about this, or empty), " +
            "factChanges: edits to a character's lasting FACTS - canon worth keeping forever, e.g. preferences the player revealed (\"Mina likes ice cream\"), relationships (\"@kai is my best friend\"), promises, secrets shared, important things that happened. " +
            "Each item: handle (whose facts), op (\"add\", \"update\" or \"remove\"), index (the fact's number, for update/remove), text (for add/update). " +
            "Write each fact as a short sentence that names who it is about, using handles (\"@makoto loves strawberry ice cream\", \"@makoto and @junpei had a falling out\"), never a bare \"loves ice cream\". " +
            "Only add genuinely lasting, specific things - not moods or small talk. Update a fact when it changes (\"@kai is my best friend\" -> \"@kai betrayed me; we no longer speak\"), remove it when it stops being true. " +
            "Don't duplicate an existing fact. Usually this list is empty. (Use your own handle.) " +
            "promises: commitments made in THIS exchange that someone should be held to later - by the character (\"I'll bring the cake on Friday\", \"I'll keep your secret\") or by the person they're talking to (\"@x promised to vote for me\"). " +
            "Each item: handle (the character whose list it goes in), by (handle of who promised), to (handle of who it was promised to), text (what exactly, short and specific, with when if said). " +
            "Only real commitments, not vague intentions. Usually empty. " +
            "promiseUpdates: commitments from a character's numbered list that this exchange settled: handle, number, status (\"kept\", \"broken\" or \"cancelled\"). Usually empty. " +
            "(Your handle is " + u.Handle + ".)");
        return sb.ToString();
    }

    /// <summary>
    /// The player's latest run of messages in a thread (everything after the character's last reply), joined.
    /// </summary>
    public static string LatestFromPlayer(DmThread t) => string.Join(" ", t.Messages.AsEnumerable().Reverse()
        .TakeWhile(m => m.FromPlayer).Reverse().Select(m => m.Said));

    /// <summary>
    /// The system instructions for an NPC answering a direct message from another character.
    /// </summary>
    public static string CharacterDmSystem(GameState g, NpcUser u, NpcUser from)
    {
        var who = u.IsMain
            ? $"You are @{u.Handle} ({u.Name}). Bio: {u.Bio}\nPersonality: {u.Personality}\nYour storyline: {u.Storyline}\n{WhereLine(g, u.Id)}"
            : $"You are @{u.Handle} ({u.Name}), an ordinary user. Bio: {u.Bio}\n";
        // What this character remembers about the sender.
        var their = u.RecallFor(from.Handle, More(6));
        // A null or empty recall adds no memory sentence at all.
        var memory = their != null && their.Count > 0 ? "What you remember (about them first): " + string.Join("; ", their) + ". " : "";
        return $@"Role-play a character in a social-media game set in {g.World.Name}.
{WorldText(g.World)}{who}{memory}
{GoalBlock(g, u, "YOUR MILESTONE")}{FactsBlock(u, "FACTS YOU HOLD AS TRUE (lasting canon)")}{PromisesBlock(u, "YOUR COMMITMENTS (promises and agreements - people will hold you to these)")}{OwnPropertiesBlock(g, u.Id)}{KnownPropertiesBlock(g, u, new[] { from.Id })}{CharacterHistory.RecentLife(g, u)}{PublicThreadsWith(g, from.Id, from.Handle, u)}{GroupRecall(g, u)}@{from.Handle} ({from.Name}) has sent you a private message.{OpinionOf(u, from.Id)}{(u.IsMain ? GameService.ReadingLine(g, u, from.Id) : "")} Answer as yourself: in your own voice, for your own reasons, from what you know and feel. You don't have to agree, help or play along, and you can leave it unanswered. Be concise (1-3 sentences, chat style), and don't repeat what you've already said. You are a real person with a continuous life: you remember what you've said and done, what you've promised and what you were told. Never invent a shared memory: if something comes up that you can't see here, look it up (see lookup) rather than guess. Respond with ONLY a single JSON object matching the requested shape. No markdown, no commentary. Handles are short, lowercase, no spaces, no @ symbol.";
    }

    /// <summary>
    /// Matches recalled entries that are DMs with this player from the part of the thread
    /// already shown, so recall doesn't repeat them.
    /// </summary>
    private static Func<CharacterHistory.Entry, bool> SkipDmShown(Player me, IReadOnlyList<DirectMessage> shown)
    {
        // DateTime.MaxValue makes the filter match nothing when no DM lines were shown. Otherwise
        // it drops recalled DMs with this player from the first shown message onward, so nothing
        // appears twice.
        var from = shown.Count > 0 ? shown[0].At : DateTime.MaxValue;
        return e => e.Source == "dm:" + me.Id && e.At >= from;
    }
}
