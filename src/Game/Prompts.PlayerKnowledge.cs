/*
 * Builds the prompt texts the game sends to its AI model for five situations: a main character
 * answering another character's DM, a character answering the player's DM, the end-of-day event,
 * the AI Search box and the goal discussion. Each method appends context blocks to a StringBuilder
 * and then the instructions that name the JSON fields the answer must hold. PlayerKnowledge
 * gathers what the player could know, and both AiSearch and GoalDiscussion start from its text,
 * with the inner flag deciding whether private chronicle entries are shown. The two DM prompts
 * take an optional lookupQuery: without it they offer a lookup field, and with it they add the
 * found history and tell the model it has already looked.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

public static partial class Prompts
{
    /// <summary>
    /// Prompt for character u answering character `from` in their private thread; u is the speaker
    /// throughout, so "you" in the text always means u.
    /// </summary>
    public static string CharacterDmTurn(
        GameState g, NpcUser u, NpcUser from, string? lookupQuery = null)
    {
        var b = new StringBuilder();
        // The world state, u's scenario and u's scenario abilities come before the recall block
        // and the conversation, so the thread is the last context the model reads before the
        // instructions.
        b.Append(WorldStateBlock(g)).Append(ScenarioBlock(g, u.Id)).Append(ScenarioAbilities(g, u.Id));
        var thread = CharacterDms.CharacterThread(g, u.Id, from.Id);
        // Only the tail of the thread, sized by More(PlacesListed), is printed; the elements
        // deconstruct as (senderId, text, day), as the loop below shows.
        var conversation = thread.TakeLast(More(PlacesListed)).ToList();
        // Only @from's trailing run of lines (everything after this character's last reply),
        // oldest first; it seeds the recall search.
        var recent = string.Join(" ", thread.AsEnumerable().Reverse()
            .TakeWhile(m => m.senderId == from.Id).Select(m => m.text).Reverse());
        // The texts of the printed lines feed the predicate handed to RecallBlock and LookupBlock;
        // it matches history entries from a "chat:" source whose text ends with ": " plus a
        // printed line, e.g. an entry "@kai: see you at eight" matches the shown line "see you at
        // eight". If the conversation is empty, no entry matches.
        var shownLines = conversation.Select(m => m.text).ToHashSet();
        // The recall query is `recent`; when u already sent the last message, TakeWhile stops at
        // once and `recent` is an empty string.
        b.Append(CharacterHistory.RecallBlock(g, u, recent, 5,
            e => e.Source.StartsWith("chat:") && shownLines.Any(line => e.Text.EndsWith(": " + line))));
        // The lookup block appears only when a lookup query is passed in, and it uses the same
        // matching predicate as the recall block.
        if (lookupQuery is not null)
            b.Append(CharacterHistory.LookupBlock(g, u, lookupQuery, "YOU",
                e => e.Source.StartsWith("chat:") && shownLines.Any(line => e.Text.EndsWith(": " + line))));
        // Each line shows its day and is labelled "you" for u's own lines or @handle for the other
        // character's.
        b.AppendLine($"YOUR PRIVATE MESSAGES WITH @{from.Handle} ({from.Name}):");
        foreach (var (sender, said, day) in conversation)
            b.AppendLine($"  day {day} {(sender == u.Id ? "you" : "@" + from.Handle)}: {said}");
        b.AppendLine();
        b.AppendLine($"Answer @{from.Handle}'s last message. Return JSON with:");
        // Without a lookupQuery, the model may answer with search words only and leave every other
        // field empty; once a lookupQuery is set, the wording tells it the lookup is done and not
        // to ask again.
        b.AppendLine(lookupQuery is null
            ? "- lookup: usually empty. If @" + from.Handle + " refers to something that matters and you can't find it in " +
              "anything above (an old conversation, a secret, a promise, an event, a person), put 2-6 search words " +
              "here and leave every other field empty: you'll be shown what you find in your own history, then you reply."
            : "- lookup: empty (you've already looked)");
        // Unlike DmTurn, an empty reply is allowed here and means the message stays unanswered.
        b.AppendLine("- reply: your answer (empty: you leave it unanswered for now)");
        // The relationship range here is -5..5, narrower than the -8..8 offered for the player's
        // DMs in DmTurn.
        b.AppendLine($"- relationshipDelta: integer -5..5, how this exchange changed how you feel about @{from.Handle} (0 if it didn't)");
        b.AppendLine($"- memory: a short note (under 15 words) of anything worth remembering from this, naming them as @{from.Handle}, or empty");
        // u's own handle is added at the end so the model knows which handle to use for facts
        // about itself.
        b.AppendLine("- factChanges: edits to a character's lasting FACTS - canon worth keeping forever, e.g. " +
                     "preferences the player revealed (\"Mina likes ice cream\"), relationships (\"@kai is my best friend\"), promises, secrets shared, important things that happened. " +
                     "Each item: handle (whose facts), op (\"add\", \"update\" or \"remove\"), index (the fact's number, for update/remove), text (for add/update). " +
                     "Write each fact as a short sentence that names who it is about, using handles (\"@makoto loves strawberry ice cream\", \"@makoto and @junpei had a falling out\"), never a bare \"loves ice cream\". " +
                     "Only add genuinely lasting, specific things - not moods or small talk. Update a fact when it changes (\"@kai is my best friend\" -> \"@kai betrayed me; we no longer speak\"), remove it when it stops being true. " +
                     "Don't duplicate an existing fact. Usually this list is empty. (Use your own handle, " + u.Handle + ".)");
        // Promise updates refer to items by their number in a character's list, so the model must
        // use the numbering it was shown.
        b.AppendLine("- promises: commitments made in THIS exchange that someone should be held to later - by the " +
                     "character (\"I'll bring the cake on Friday\", \"I'll keep your secret\") or by the person they're " +
                     "talking to (\"@x promised to vote for me\"). Each item: handle (the character whose list it goes " +
                     "in), by (handle of who promised), to (handle of who it was promised to), text (what exactly, " +
                     "short and specific, with when if said). Only real commitments, not vague intentions. Usually " +
                     "empty. promiseUpdates: commitments from a character's numbered list that this exchange settled: " +
                     "handle, number, status (\"kept\", \"broken\" or \"cancelled\"). Usually empty. (Use your own " +
                     "handle, " + u.Handle + ", as handle.)");
        // The latest chat record from `from` to u carries a help decision taken before this
        // prompt; it is used only when HelpAnswer is set and the last printed line is from `from`,
        // meaning the request is still unanswered.
        var lastChat = g.CharacterChats.LastOrDefault(c => c.ToId == u.Id && c.FromId == from.Id);
        // The model is told to voice the decision, not make it, and on YES not to list the
        // commitment again under promises, since it is already noted.
        if (lastChat?.HelpAnswer is { } helpAnswer
            && conversation.Count > 0 && conversation[^1].senderId == from.Id)
            b.AppendLine($"THEIR LAST MESSAGE ASKS FOR YOUR HELP with something they're working toward: " +
                         $"\"{Clip(lastChat.HelpObjective, 200)}\". " +
                         (helpAnswer
                             ? "YOU'VE DECIDED: YES. You'll help, and you mean it: say what you'll actually do, in a way " +
                               "that fits who you are. Your commitment is already noted: don't add it to promises again."
                             : "YOU'VE DECIDED: NO, not now. Give your real reason the way you'd put it.") +
                         " Answer them (reply must not be empty), and don't change the decision.");
        // The same latest record is checked again for a JoinAnswer; if both answers are set, both
        // instructions are appended one after the other.
        if (g.CharacterChats.LastOrDefault(c => c.ToId == u.Id && c.FromId == from.Id) is { JoinAnswer: { } joinAnswer }
            && conversation.Count > 0 && conversation[^1].senderId == from.Id)
            b.AppendLine($"THEIR LAST MESSAGE ASKS YOU TO JOIN @{from.Handle}'S INNER CIRCLE. " +
                         (g.JoinAttempts.LastOrDefault(a => a.ById == from.Id && a.Handle == u.Handle)?.Why is { Length: > 0 } why
                             ? $"HOW YOU SEE THEM: {why} " : "") +
                         (joinAnswer
                             ? "YOU'VE DECIDED: YES. You're in: say so in a way that fits who you are."
                             : "YOU'VE DECIDED: NO, not now. Give your real reason the way you'd put it.") +
                         " Answer them (reply must not be empty), and don't change the decision.");
        // The result ends with the decision lines, or with the promises rule when no decision
        // applies.
        return b.ToString();
    }

    /// <summary>
    /// Prompt for character u replying to the player in DM thread t; the pictures flag only changes
    /// the wording of the two picture fields at the end.
    /// </summary>
    public static string DmTurn(GameState g, Player me, NpcUser u, DmThread t, string? lookupQuery = null,
        bool pictures = false)
    {
        var b = new StringBuilder();
        // Besides u's scenario, the context includes the player, the other players and the
        // player's four most recent posts, so the reply can refer to what the player has posted.
        b.Append(WorldStateBlock(g)).Append(PlayerBlock(me, g)).Append(OtherPlayersBlock(g, me))
         .Append(PlayerRecentPosts(g, me, 4)).Append(ScenarioBlock(g, u.Id)).Append(ScenarioAbilities(g, u.Id));
        // The conversation is cut to the same More(PlacesListed) tail used in CharacterDmTurn.
        var conversation = t.Messages.TakeLast(More(PlacesListed)).ToList();
        // Recall is seeded by LatestFromPlayer(t), and SkipDmShown is built from the printed tail
        // so history can be compared with lines already on screen.
        b.Append(CharacterHistory.RecallBlock(g, u, LatestFromPlayer(t), 5, SkipDmShown(me, conversation)));
        if (lookupQuery is not null)
            b.Append(CharacterHistory.LookupBlock(g, u, lookupQuery, "YOU", SkipDmShown(me, conversation)));
        b.AppendLine("CONVERSATION SO FAR:");
        // The player's lines carry their handle, and u's lines carry u's handle marked "(you)".
        foreach (var m in conversation)
            b.AppendLine($"{(m.FromPlayer ? "@" + me.Handle : "@" + u.Handle + " (you)")}: {m.Said}");
        b.AppendLine();
        b.AppendLine("Reply to the player's last message. Return JSON with:");
        // The same two-pass lookup wording as CharacterDmTurn, except that it speaks of "the
        // player".
        b.AppendLine(lookupQuery is null
            ? "- lookup: usually empty. If the player refers to something that matters and you can't find it in " +
              "anything above (an old conversation, a secret, a promise, an event, a person), put 2-6 search words " +
              "here and leave every other field empty: you'll be shown what you find in your own history, then you reply."
            : "- lookup: empty (you've already looked)");
        // Unlike CharacterDmTurn, the reply has no empty option here.
        b.AppendLine("- reply: your DM reply");
        b.AppendLine("- relationshipDelta: integer -8..8, how this exchange changed how you feel about the player (0 if neutral)");
        b.AppendLine($"- memory: a short note (under 15 words) of anything worth remembering from this exchange, naming them as @{me.Handle}, or empty");
        // This factChanges text adds a last sentence telling the model to record lasting things
        // the player reveals as facts.
        b.AppendLine("- factChanges: edits to a character's lasting FACTS - canon worth keeping forever, e.g. " +
                     "preferences the player revealed (\"Mina likes ice cream\"), relationships (\"@kai is my best friend\"), promises, secrets shared, important things that happened. " +
                     "Each item: handle (whose facts), op (\"add\", \"update\" or \"remove\"), index (the fact's number, for update/remove), text (for add/update). " +
                     "Write each fact as a short sentence that names who it is about, using handles (\"@makoto loves strawberry ice cream\", \"@makoto and @junpei had a falling out\"), never a bare \"loves ice cream\". " +
                     "Only add genuinely lasting, specific things - not moods or small talk. Update a fact when it changes (\"@kai is my best friend\" -> \"@kai betrayed me; we no longer speak\"), remove it when it stops being true. " +
                     "Don't duplicate an existing fact. Usually this list is empty. (Use your own handle, " + u.Handle + ". If the player tells you something lasting about themselves or others, add it as a fact.)");
        b.AppendLine("- promises: commitments made in THIS exchange that someone should be held to later - by the " +
                     "character (\"I'll bring the cake on Friday\", \"I'll keep your secret\") or by the person they're " +
                     "talking to (\"@x promised to vote for me\"). Each item: handle (the character whose list it goes " +
                     "in), by (handle of who promised), to (handle of who it was promised to), text (what exactly, " +
                     "short and specific, with when if said). Only real commitments, not vague intentions. Usually " +
                     "empty. promiseUpdates: commitments from a character's numbered list that this exchange settled: " +
                     "handle, number, status (\"kept\", \"broken\" or \"cancelled\"). Usually empty. (Use your own " +
                     "handle, " + u.Handle + ", as handle.)");
        // The public post is limited to 280 characters, and whether u shares secrets is left to
        // u's personality.
        b.AppendLine("- publicPost: usually empty. If this conversation gives you something you'd genuinely share on " +
                     "your own public timeline - news or a scoop (if you're a reporter or a gossip), a reaction, a " +
                     "vent, a boast, a cryptic hint - write that post (under 280 chars, in your voice). Respect your " +
                     "personality and what the player would expect: trustworthy people keep secrets they were told in " +
                     "confidence; gossips and journalists may not.");
        // Both picture fields take their wording from PictureRule with the same flag; only the
        // thing the picture goes with differs.
        b.AppendLine("- picture: " + PictureRule(pictures, "with your reply"));
        b.AppendLine("- publicPostPicture: " + PictureRule(pictures, "with that public post"));
        return b.ToString();
    }

    /// <summary>
    /// Prompt for the end-of-day event that happens to the player off the app, built from today's
    /// posts, recent scenes, where the player is and the current goal.
    /// </summary>
    public static string EventGen(GameState g, Player me)
    {
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g)).Append(PlayerBlock(me, g)).Append(OtherPlayersBlock(g, me))
         .Append(MainCharactersBlock(g, me));
        // Only the player's own posts from the current day are listed, each cut to 120 characters
        // and joined with " | ".
        var todaysPosts = g.Posts.Where(p => p.AuthorId == me.Id && p.Day == g.Day).Select(p => p.Said).ToList();
        if (todaysPosts.Count > 0) b.AppendLine("THE PLAYER'S POSTS TODAY: " + string.Join(" | ", todaysPosts.Select(t => Clip(t, 120))));
        // The titles of the last three resolved, unplanned scenes are listed so the model avoids
        // repeating them.
        var prev = g.ScenesOf(me.Id).Where(e => e.Resolved && !e.Planned).TakeLast(3).Select(e => e.Title).ToList();
        if (prev.Count > 0) b.AppendLine("PREVIOUS EVENTS (don't repeat): " + string.Join("; ", prev));
        // The location line is added only when Whereabouts returns a non-empty string; a null
        // result also fails the pattern.
        var where = Whereabouts(g, me.Id);
        if (where is { Length: > 0 }) b.AppendLine($"WHERE THE PLAYER IS AS NIGHT FALLS: {where}.");
        // Today's event may involve the player's current goal.
        if (g.ActiveMilestoneOf(me.Id) is { } goal)
            b.AppendLine($"THE PLAYER'S CURRENT GOAL: \"{goal.Title}\" ({string.Join("; ", goal.Objectives.Select(o => $"{o.Text} [{o.Progress}%]"))}). The event may (not must) create an opportunity or obstacle related to it.");
        b.AppendLine();
        b.AppendLine("The day is ending. Create a random real-life (off-app) EVENT that happens to the player, rooted in today's happenings. It can be awkward, funny, dramatic, romantic, dangerous or an opportunity. Often it involves one of the main characters, sometimes a stranger or a world event. Write it in second person and end with a question like 'What do you do?'.");
        // The difficulty scale comes right after the event instruction and before the JSON field
        // list.
        b.Append(DifficultyScale(g));
        // OppositionField and EventPlaceField are spliced into the field list just before the
        // closing period.
        b.AppendLine($"Return JSON with: title (short), description (3-5 sentences), involvedHandles (handles of main characters involved, may be empty){OppositionField(g)}{EventPlaceField(g, me.Id)}.");
        return b.ToString();
    }

    /// <summary>
    /// The AI's side of the AI Search box: the same quick picture of a player's
    /// own world, asked a question in plain words instead of a search term. The
    /// strict version (inner = false) only knows what the player could know; the
    /// friendlier one (inner = true) also sees events the story has not
    /// disclosed.
    /// </summary>
    public static string AiSearch(GameState g, Player me, string question, bool inner)
    {
        // The answer is built on the player's full knowledge block, so the inner flag controls
        // both this base and the wording of the instruction below.
        var b = new StringBuilder(PlayerKnowledge(g, me, inner));
        // The other people the question mentions, with their latest words, so the
        // answer is about THEIR side and not only a profile.
        foreach (var u in g.Players.Values.Where(p => p.Id != me.Id)
                     .Select(p => (Id: p.Id, Handle: p.Handle, Name: p.Name))
                     .Concat(g.Users.Values.Select(u => (Id: u.Id, Handle: u.Handle, Name: u.Name)))
                     .Where(x => question.Contains("@" + x.Handle, StringComparison.OrdinalIgnoreCase)
                         || (x.Name.Length >= 3 && question.Contains(x.Name, StringComparison.OrdinalIgnoreCase))
                         || (x.Name.Split(' ')[0] is { Length: >= 3 } first
                             && Regex.IsMatch(question, @"\b" + Regex.Escape(first) + @"\b", RegexOptions.IgnoreCase)))
                     .Take(3).ToList())
        {
            // People reach this loop if the question contains their @handle, their full name of at
            // least three letters, or the first word of their name (three letters or more) as a
            // whole word, all ignoring case. For example, "is Mina angry?" matches "Mina Sato"
            // through "Mina". Other players are tested before users, and only the first three
            // matches are kept.
            var id = u.Id;
            // A person's last six non-system posts are listed, each cut to 160 characters and
            // marked when it is a reply.
            var posts = g.Posts.Where(p => p.AuthorId == id && !p.IsSystem).TakeLast(6).ToList();
            // A matched person with no posts still gets a line, so the model knows they are silent
            // rather than missing.
            b.AppendLine(posts.Count == 0
                ? $"@{u.Handle} HASN'T POSTED ANYTHING."
                : $"@{u.Handle}'S LATEST POSTS:\n" + string.Join("\n", posts
                    .Select(p => $"- day {p.Day}{(p.ReplyToId is not null ? " (a reply)" : "")}: {Clip(p.Said, 160)}")));
        }
        // The question is inserted between quotes exactly as given.
        b.AppendLine($"THE PLAYER ASKS: \"{question}\""); b.AppendLine();
        // With inner off, an extra sentence keeps the model to what the player could reasonably
        // know; with inner on, that sentence is left out.
        b.AppendLine("You are Brinobex's helpful in-game assistant. Answer the player's question using ONLY the " +
            "information above - never invent people, events or secrets. " +
            (inner ? "" : "You don't know anyone's private thoughts, secret plans or private conversations, only " +
                        "what the player could reasonably know. ") +
            "If the information isn't there, say so and suggest how the player could find out (who to DM, what to " +
            "post, which page to check). Be concise and practical: 1-6 short sentences or a short bulleted list " +
            "(lines starting with \"- \"). Refer to people as @handle and topics as #hashtag so they become links. " +
            "You may use **bold** for key names. Speak to the player as \"you\".");
        b.AppendLine("Return JSON with: answer.");
        return b.ToString();
    }

    /// <summary>
    /// The goal discussion: the AI game master talks it over with the player
    /// against a digest of the last few days, may raise progress only where the
    /// record shows something happened, and may complete or set aside the goal.
    /// A goal already ruled on today gets answers to questions instead.
    /// </summary>
    public static string GoalDiscussion(GameState g, Player me, Milestone m, IReadOnlyList<(bool Player, string Text)> chat, string message, bool inner)
    {
        // The record, the goal and the chat are appended after the player's knowledge block, so
        // the model judges claims against all of them.
        var b = new StringBuilder(PlayerKnowledge(g, me, inner));
        b.AppendLine("THE RECORD OF THE LAST FEW DAYS:");
        // Up to four days are summarised, from Day-3 to today but never before day 1: on day 2
        // that is days 1 and 2, and on day 10 it is days 7 through 10.
        for (int d = Math.Max(1, g.Day - 3); d <= g.Day; d++)
            b.AppendLine($"Day {d}:").Append(DayDigest(g, me, d));
        b.AppendLine();
        // Here MilestoneBlock receives g.EvidenceJudging, whereas PlayerKnowledge passes false for
        // the player's current goal.
        b.Append("THE GOAL UNDER DISCUSSION (set ").Append($"on day {m.CreatedDay}) - ").Append(MilestoneBlock(m, g.EvidenceJudging));
        b.AppendLine();
        // Only the last ten turns of the chat are shown, each cut to 400 characters and labelled
        // PLAYER or YOU.
        if (chat.Count > 0)
        {
            b.AppendLine("THE CONVERSATION SO FAR:");
            foreach (var (player, text) in chat.TakeLast(10))
                b.AppendLine((player ? "PLAYER: " : "YOU: ") + Clip(text, 400));
        }
        b.AppendLine($"PLAYER NOW SAYS: \"{message}\""); b.AppendLine();
        // Once the goal has been ruled on today, the prompt returns early with fixed JSON values
        // (verdict info, no changes, status active), so nothing can change until the next day.
        if (GameService.GoalRuledToday(g, m))
        {
            // One ruling a day: afterwards the discussion answers questions
            // (what counts, what it would take) and changes nothing.
            b.AppendLine("You are the game master who sets and judges the player's goals. You have ALREADY RULED " +
                         "on this goal today, and you rule once a day: nothing about it changes until tomorrow, " +
                         "whatever the player says now. Answer their questions honestly from the record above: what " +
                         "an objective means, what would count toward it (who to DM, what to post, what to plan), " +
                         "where it stands and why. If they argue their case again, say kindly that you'll look again " +
                         "tomorrow.");
            b.AppendLine("Return JSON with: reply (2-6 sentences to the player, refer to people as @handle), verdict (\"info\"), objectiveChanges (empty), status (\"active\"), reason (empty).");
            return b.ToString();
        }
        // With AbandonOnly the verdict can be to abandon, never to complete.
        var canComplete = g.GoalTalk != GoalTalk.AbandonOnly;
        // This is the path when no ruling has been made today, where the model may change
        // progress, wording or status.
        b.AppendLine("You are the game master who sets and judges the player's goals. The player is discussing this goal " +
            "with you: they may say they have already done things, argue an objective is impossible or unfair, ask for it " +
            "to be changed, or just ask what it means. Be fair and honest, not a pushover:");
        b.AppendLine("- CHECK every claim against the record above. Raise an objective's progress only for things the " +
            "record shows happened (or that clearly follow from it). If the player claims something the record doesn't " +
            "show, say so plainly and tell them what would count (who to DM, what to post, what to plan).");
        b.AppendLine("- If an objective really is impossible or no longer makes sense (someone left, the story moved on, " +
            "it contradicts what happened), you may reword it into an achievable one that serves the same story " +
            "(newText); it keeps the progress it has. Don't reword objectives just because the player would prefer " +
            "something easier.");
        // The status instruction depends on canComplete: with AbandonOnly, "completed" is never
        // offered, and the model is told to raise progress and leave completion to the nightly
        // review.
        b.AppendLine(canComplete
            ? "- status \"completed\" only if, with the record, the objectives are essentially achieved; \"bypassed\" only " +
              "if the whole goal has become impossible or pointless (a new goal will replace it); otherwise \"active\"."
            : "- You can't complete the goal here: in this world only the review at the end of each day does that. If " +
              "the objectives look achieved, raise their progress and tell the player it will be judged tonight. " +
              "status \"bypassed\" only if the whole goal has become impossible or pointless (a new goal will replace it); " +
              "otherwise \"active\".");
        // Progress is kept monotonic in both the rule and the JSON field description, which
        // repeats "never lower than it is now".
        b.AppendLine("- Progress never goes down: each objective keeps the progress it has. Give the same number if " +
            "nothing moved it forward (or if things went badly), or a higher one if something did. Never give a lower " +
            "number than it has now, and never write a note saying it slipped back.");
        b.AppendLine("- You may disagree. Explain your reasoning briefly and in character as a friendly but firm game master.");
        // A new progress value must not be lower than the current one, and newText left empty
        // keeps the objective's wording.
        b.AppendLine("Return JSON with: reply (2-6 sentences to the player, refer to people as @handle), verdict (\"agree\", \"partly\", \"disagree\" or \"info\"), objectiveChanges (only objectives you change: number, progress 0-100 (the new value, never lower than it is now), newText (the reworded objective, or empty to keep it), note (one short sentence on where it stands)), status, reason (one sentence; empty if still active).");
        return b.ToString();
    }

    /// <summary>Everything the player could reasonably know, as plain text.
    /// Shared by the goal discussion and the AI Search box. <c>inner</c> is what
    /// the player is allowed to see of the hidden world: with it on, chronicle
    /// entries the story has not disclosed are included too.</summary>
    public static string PlayerKnowledge(GameState g, Player me, bool inner)
    {
        // Sections are appended in a fixed order: world, state, player, goals, circle and main
        // characters, other people, DMs, chronicle, tonight's plans, then posts.
        var b = new StringBuilder();
        // A main character as the player knows them: personality, storyline, feelings, memories.
        void Profile(NpcUser u) => b.Append(MainCharacterLine(g, u, me.Id, me.Handle, "the player"));
        // The world's name and theme open the text, followed by its description from WorldText.
        b.AppendLine($"WORLD: {g.World.Name} ({g.World.Theme}).").Append(WorldText(g.World));
        b.Append(WorldStateBlock(g)).Append(PlayerBlock(me, g)).Append(OtherPlayersBlock(g, me));
        // The current goal appears only when one is active, and the goal history follows in every
        // case.
        if (g.ActiveMilestoneOf(me.Id) is { } curMilestone)
            b.Append("THE PLAYER'S CURRENT ").Append(MilestoneBlock(curMilestone, false));
        b.Append(MilestoneHistory(g, me));
        // With NoCircles, `mine` is empty, so every main character falls into `others` below.
        var mine = g.NoCircles ? new List<NpcUser>() : g.CircleOf(me.Id).ToList();
        // The player's own circle; the other main characters follow, labelled apart.
        if (!g.NoCircles)
        {
            // Without circles, this heading is skipped entirely rather than printed as "nobody
            // yet".
            b.AppendLine(mine.Count > 0 ? "THE PLAYER'S CIRCLE (main characters):" : "THE PLAYER'S CIRCLE: nobody yet.");
            foreach (var u in mine) Profile(u);
        }
        var others = g.MainCharacters.Where(u => !mine.Contains(u)).ToList();
        // In multiplayer with circles, the other main characters get one short line each with
        // their bio cut to 80 characters; in every other case each one gets a full profile.
        if (g.Multiplayer && !g.NoCircles)
        {
            // In a multiplayer game with circles the other main characters are
            // listed briefly on one line.
            if (others.Count > 0)
                b.AppendLine("OTHER MAIN CHARACTERS (other players' circles, and the world's own): " +
                    string.Join("; ", others.Select(u => $"@{u.Handle} ({u.Name}): {Clip(u.Bio, 80)}")));
        }
        else if (others.Count > 0)
        {
            b.AppendLine(g.NoCircles
                ? "MAIN CHARACTERS (the world's own):"
                : "OTHER MAIN CHARACTERS (the world's own and their people, not the player's):");
            foreach (var u in others) Profile(u);
        }
        // Characters who have left are listed by the strings GoneFromBrinobex returns.
        var gone = GoneFromBrinobex(g);
        if (gone.Count > 0)
            b.AppendLine("LEFT BRINOBEX: " + string.Join(", ", gone));
        // The heading for candidates depends on NoCircles: without circles the host brings them
        // in, otherwise the player can meet them.
        if (g.Candidates.Count > 0)
            b.AppendLine((g.NoCircles
                ? "PEOPLE WAITING IN THE WINGS (the host can bring them into the story from the Characters page): "
                : "PEOPLE THE PLAYER CAN STILL MEET (Characters page): ") +
                string.Join("; ", g.Candidates.Select(c => $"@{c.Handle} ({c.Name}): {Clip(c.Bio, 80)}")));
        // The relationship table: the people who hold a standing with the player.
        bool InTable(string id) => g.Users.TryGetValue(id, out var x) && x.Relationships.ContainsKey(me.Id);
        // People met outside the relationship table (they follow the player), capped at 15 and
        // clipped to 60 chars each.
        var others2 = g.Users.Values.Where(u => u.Follows(me.Id) && !InTable(u.Id)).Take(15).ToList();
        // These are users who follow the player but hold no relationship entry for the player, at
        // most the first 15 in dictionary order.
        if (others2.Count > 0)
            b.AppendLine("OTHER PEOPLE THE PLAYER HAS INTERACTED WITH: " +
                string.Join("; ", others2.Select(u => $"@{u.Handle} ({u.Name}): {Clip(u.Bio, 60)}")));
        // DM threads count only when the other party holds a relationship entry for the player;
        // the eight with the newest last message come first, each showing its last four messages
        // cut to 90 characters.
        var threads = me.Dms.Values.Where(t => InTable(t.UserId)).OrderByDescending(t => t.Messages[^1].At).Take(8).ToList();
        if (threads.Count > 0)
        {
            b.AppendLine("RECENT DMs WITH THE PLAYER:");
            foreach (var t in threads)
                b.AppendLine($"- with @{HandleOf(g, t.UserId)}: " + string.Join(" / ", t.Messages.TakeLast(4).Select(x => (x.FromPlayer ? "player: " : "them: ") + Clip(x.Said, 90))));
        }
        // TakeLast runs before the privacy filter, so with inner off, if 10 of the last 25 entries
        // are private, only 15 are shown and older public entries are not pulled in to replace
        // them.
        var chron = g.Chronicle.TakeLast(25).Where(c => inner || !GameService.IsPrivate(c.Text)).ToList();
        if (chron.Count > 0)
            b.AppendLine("WHAT HAS HAPPENED (most recent last):\n" + string.Join("\n", chron.Select(c => $"- Day {c.Day}: {Clip(c.Text, 200)}")));
        // The player's plan is shown by its topic only.
        if (me.Plan is { } plan)
            b.AppendLine($"THE PLAYER'S PLAN TONIGHT: {plan.Topic}");
        // Invitations are unresolved character plans that involve the player but don't yet list
        // them as a participant; a place name is added when the map has a named place for the
        // plan.
        var invitations = g.CharacterPlans.Where(e => e.Involves(me.Id) && !e.Resolved && !e.ParticipantIds.Contains(me.Id)).ToList();
        if (invitations.Count > 0)
            b.AppendLine("INVITATIONS FOR TONIGHT: " + string.Join("; ", invitations.Select(e => $"\"{e.Title}\"" + (g.Map?.Place(e.PlaceId)?.Name is { Length: > 0 } pl ? $" at {pl}" : ""))));
        // The player's recent posts and the main characters'.
        var mains = (g.Multiplayer && !g.NoCircles ? g.CircleOf(me.Id) : g.MainCharacters)
            .Select(u => u.Id).ToHashSet();
        // Other players' posts are always included, along with either the player's circle
        // (multiplayer with circles) or all main characters.
        mains.UnionWith(g.Players.Values.Where(p => p.Id != me.Id).Select(p => p.Id));
        // The combined feed keeps only the last PlacesListed posts, each cut to 120 characters;
        // the player's own posts are labelled "the player" instead of a handle.
        var post = g.Posts.Where(p => p.AuthorId == me.Id || mains.Contains(p.AuthorId)).TakeLast(PlacesListed).ToList();
        if (post.Count > 0)
            b.AppendLine((g.Multiplayer && !g.NoCircles
                ? "RECENT POSTS BY THE PLAYER AND THEIR CIRCLE:\n"
                : "RECENT POSTS BY THE PLAYER AND THE MAIN CHARACTERS:\n") +
                string.Join("\n", post.Select(p => p.AuthorId == me.Id
                    ? $"- the player, day {p.Day}{(p.ReplyToId is null ? "" : " (a reply)")}: {Clip(p.Said, 120)}"
                    : $"- @{HandleOf(g, p.AuthorId)}, day {p.Day}{(p.ReplyToId is null ? "" : " (a reply)")}: {Clip(p.Said, 120)}")));
        // The closing blank line separates this block from whatever the caller appends next.
        b.AppendLine();
        return b.ToString();
    }
}
