using System.Text;

namespace Brinobex.Game;

/// <summary>Prompt building: the shared world text, who the user is, what they remember, and the per-call
/// output shape (each call asks for just the parts of the shared world it can change, never the whole JSON).</summary>
public static partial class Prompts
{
    /// <summary>The group-chat prompts: an NPC writing its turn in a room, seeing it through its own memory:
    /// who is in it with it, its read on each of them, what it remembers of the other groups it has been in,
    /// and the turn shape.</summary>
    public static string GroupMemberSystem(GameState g, GroupChat chat, NpcUser m, Player me)
    {
        var b = new StringBuilder();
        b.AppendLine($"Role-play a character in a social-media game set in {g.World.Name}.").Append(WorldText(g.World));
        b.AppendLine(m.IsMain
            ? $"You are @{m.Handle} ({m.Name}). Bio: {m.Bio}\nPersonality: {m.Personality}\nYour storyline: {m.Storyline}"
            : $"You are @{m.Handle} ({m.Name}), an ordinary user. Bio: {m.Bio}");
        if (m.IsMain) b.Append(WhereLine(g, m.Id));
        b.Append(GoalBlock(g, m, "YOUR MILESTONE"))
            .Append(FactsBlock(m, "FACTS YOU HOLD AS TRUE (lasting canon)", int.MaxValue))
            .Append(PromisesBlock(m, "YOUR COMMITMENTS (promises and agreements - people will hold you to these)", int.MaxValue, 3))
            .Append(OwnPropertiesBlock(g, m.Id))
            .Append(CharacterHistory.RecentLife(g, m, 3));
        if (me != null) b.Append(KnownPropertiesBlock(g, m, [me.Id]));
        // With a player present, memories are picked by relevance to that player's handle. Without
        // one, the most recent entries are used as they stand.
        var mem = me != null ? m.RecallFor(me.Handle, More(6)) : m.Memories.TakeLast(More(6)).ToList();
        if (mem.Count > 0) b.AppendLine("What you remember lately: " + string.Join("; ", mem));
        b.Append(GroupRecall(g, m, 4, [chat]));
        b.AppendLine($"THE OTHERS IN THE GROUP \"{chat.Name}\" (as you know them):");
        // The speaker is left out of its own list. Ids that are neither a player nor a user are
        // dropped silently, as are users who have Left.
        foreach (var id in chat.CurrentIds.Where(id => id != m.Id))
        {
            var p = g.PlayerById(id);
            if (p != null)
            {
                // Players get the numeric relationship as well as the word, so the model sees both
                // scales.
                b.AppendLine($"- @{p.Handle} ({p.Name}) [a player]: you feel {RelationshipWord(m.RelationshipWith(p.Id))} toward them ({m.RelationshipWith(p.Id)}).");
                foreach (var e in m.ExchangesWith(p.Handle).TakeLast(More(2))) b.AppendLine("    on the timeline: " + e);
            }
            else if (g.Users.TryGetValue(id, out var o) && !o.Left)
            {
                b.AppendLine($"- @{o.Handle} ({o.Name}){(o.IsMain ? " [main character]" : "")}: {Clip(o.Bio, 100)}");
                // NPC members are described through this character's memories of them, not through
                // a relationship score.
                foreach (var mm in m.MemoriesAbout(o.Handle).TakeLast(More(2))) b.AppendLine("    you remember: " + mm);
            }
        }
        b.AppendLine("You are in a private group chat. Everyone in it reads every message. You only know what you were " +
                     "told or saw: things you know privately (your DMs, other groups, your secrets and commitments) stay " +
                     "private unless you deliberately choose to share them - think about who is in the room. You never " +
                     "write for anyone else. Never invent a shared memory: if something comes up that you can't see, look " +
                     "it up (see lookup) rather than guess.");
        b.Append(JsonRule);
        return b.ToString();
    }

    /// <summary>The speaker's turn in a group chat: the world, what it recalls from its own history, the
    /// conversation as it has seen it, then the reply shape (with lookup on the first call, without once it has
    /// looked) with the parts of the shared world it can change.</summary>
    public static string GroupMemberTurn(GameState g, GroupChat chat, NpcUser m, Player me,
        string lookupQuery = null, bool pictures = false)
    {
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        if (me != null) b.Append(PlayerBlock(me, g)).Append(OtherPlayersBlock(g, me));
        // Only players are collected here. This list feeds the "never write for" warning, so NPC
        // members are not named in it.
        var others = chat.CurrentIds.Select(g.PlayerById).Where(x => x != null).ToList();
        // The member list uses CurrentIds, so it includes the speaker itself.
        b.AppendLine($"THE PRIVATE GROUP CHAT \"{chat.Name}\", run by @{HandleOf(g, chat.OwnerId)}. In it: " +
            string.Join(", ", chat.CurrentIds.Select(id => "@" + HandleOf(g, id))) + ".");
        // what this character has already seen: its turns replay as its own words
        var shown = chat.VisibleTo(m.Id).TakeLast(More(24)).ToList();
        // With nothing shown, the cutoff is DateTime.MaxValue, so every remembered item counts as
        // older than the excerpt. Otherwise recall and lookup only take what happened before the
        // first replayed message, which keeps them from repeating lines already in the transcript.
        var shownFrom = shown.FirstOrDefault()?.At ?? DateTime.MaxValue;
        // The recall query is the last three spoken lines joined by spaces. System notices and
        // null lines are skipped so that join/leave notices don't steer the search.
        var recent = string.Join(" ", shown.Where(x => x.Said != null).TakeLast(3).Select(x => x.Said));
        // The filter passes only items older than the excerpt, for the same reason as the cutoff
        // above.
        b.Append(CharacterHistory.RecallBlock(g, m, recent, 4, old => old.At < shownFrom));
        // what the speaker is asking after may be older than the excerpt: search its memory from before it
        if (lookupQuery != null)
            b.Append(CharacterHistory.LookupBlock(g, m, lookupQuery, "YOU", old => old.At < shownFrom));
        b.AppendLine("THE CONVERSATION AS YOU'VE SEEN IT (oldest first; lines starting with · say who joined or left):");
        foreach (var x in shown)
            b.AppendLine(x.System ? "· " + x.Said
                : x.AuthorId == m.Id ? $"@{m.Handle} (you): {x.Said}"
                : $"@{HandleOf(g, x.AuthorId)}: {x.Said}");
        // The "latest message" hint ignores system notices. It is left out when the speaker wrote
        // last or nothing has been said.
        var last = shown.LastOrDefault(x => !x.System);
        b.AppendLine();
        b.AppendLine("It's your moment in the chat" + (last != null && last.AuthorId != m.Id
            ? $" (the latest message is from @{HandleOf(g, last.AuthorId)})" : "") +
            ". Decide what YOU do: answer, react to someone, joke, disagree, take a side, scheme, make or keep a " +
            "promise - or stay quiet if it doesn't concern you or others already said it. Don't repeat what someone " +
            "just said. Stay in character, chat style, 1-2 sentences.");
        b.AppendLine("Return JSON with:");
        // Lookup is offered only on the first call. Once a lookupQuery is passed in, the model is
        // told it has already looked, which keeps it from looking up endlessly.
        b.AppendLine(lookupQuery == null
            ? "- lookup: usually empty. If something that matters comes up that you can't find in anything above (an " +
              "old conversation, a secret, a promise, an event, a person), put 2-6 search words here and leave the " +
              "other fields empty: you'll be shown what you find in your own history, then you answer."
            : "- lookup: empty (you've already looked)");
        b.AppendLine($"- message: what you write in the group now, or empty to stay quiet" +
            (others.Count > 0 ? $" (never write for {string.Join(", ", others.Select(p => "@" + p.Handle))})" : ""));
        // Without a player there is nobody to feel about, so the delta is fixed at 0.
        b.AppendLine(me != null ? $"- relationshipDelta: integer -6..6, how this changed how you feel about @{me.Handle} (0 if neutral)" : "- relationshipDelta: 0");
        b.AppendLine("- memory: a short note (under 15 words) of anything worth remembering from this, naming people by @handle, or empty");
        b.AppendLine("- factChanges: edits to a character's lasting FACTS - canon worth keeping forever, e.g. preferences the player revealed (\"Mina likes ice cream\"), relationships (\"@kai is my best friend\"), promises, secrets shared, important things that happened. Each item: " +
            "handle (whose facts), op (\"add\", \"update\" or \"remove\"), index (the fact's number, for update/remove), text (for add/update). Write each fact as a short sentence that names who it is about, using handles (\"@makoto loves strawberry ice cream\", \"@makoto and @junpei had a falling out\"), never a bare \"loves ice cream\". " +
            "Only add genuinely lasting, specific things - not moods or small talk. Update a fact when it changes (\"@kai is my best friend\" -> \"@kai betrayed me; we no longer speak\"), remove it when it stops being true. Don't duplicate an existing fact. Usually this list is empty. (Only your own facts: handle " + m.Handle + ".)");
        b.AppendLine("- promises: commitments made in THIS exchange that someone should be held to later - by the character (\"I'll bring the cake on Friday\", \"I'll keep your secret\") or by the person they're talking to (\"@x promised to vote for me\"). " +
            "Each item: handle (the character whose list it goes in), by (handle of who promised), to (handle of who it was promised to), text (what exactly, short and specific, with when if said). Only real commitments, not vague intentions. Usually empty. " +
            "promiseUpdates: commitments from a character's numbered list that this exchange settled: handle, number, status (\"kept\", \"broken\" or \"cancelled\"). Usually empty. (Use your own handle, " + m.Handle + ", as handle.)");
        b.AppendLine("- publicPost: usually empty; a post for your own public timeline prompted by this chat, only if it truly fits you (and you'd say it in public)");
        b.AppendLine("- picture: " + PictureRule(pictures, "with your message"));
        b.AppendLine("- publicPostPicture: " + PictureRule(pictures, "with that public post"));
        return b.ToString();
    }

    /// <summary>What a character remembers of the group chats it has been in: what was said, by whom and where,
    /// limited to what it saw while it was there.</summary>
    public static string GroupRecall(GameState g, NpcUser u, int lines = 4, IReadOnlyList<GroupChat> exclude = null)
    {
        // Every group the character was ever in counts, including ones it has left, except those
        // in exclude, which is the current chat when called from GroupMemberSystem. Messages are
        // merged across groups by time and only the last More(lines) are kept overall, not per
        // group.
        var all = g.Groups
            .Where(c => c.WasEverMember(u.Id) && (exclude == null || !exclude.Contains(c)))
            .SelectMany(c => c.VisibleTo(u.Id).Where(m => !m.System).Select(m => (c, m)))
            .OrderBy(x => x.m.At).TakeLast(More(lines)).ToList();
        // With nothing to recall, an empty string comes back so that no empty heading reaches the
        // prompt.
        return all.Count == 0
            ? ""
            : "FROM GROUP CHATS YOU WERE IN (you only know what was said while you were there):\n" +
                string.Join("\n", all.Select(x =>
                    $"- in \"{x.c.Name}\"{(x.c.IsMember(u.Id) ? "" : " (you're no longer in it)")}: " +
                    $"@{HandleOf(g, x.m.AuthorId)}: {Clip(x.m.Said, 120)}")) + "\n";
    }

    /// <summary>Which of this character's groups are still there for it to talk in: at most four, the most
    /// recently active first.</summary>
    public static List<GroupChat> CharacterGroups(GameState g, NpcUser u) =>
        g.Groups.Where(c => c.IsMember(u.Id))
            .OrderByDescending(c => c.Messages.LastOrDefault()?.At ?? c.CreatedAt)
            .Take(4).ToList();

    /// <summary>Who's on top on Brinobex: the players and in-world characters by followers, with this one's
    /// rank and how much it has gained or lost today.</summary>
    public static string InfluenceBlock(GameState g, string selfId, long followers)
    {
        // Players and NPCs that have not left share one board ordered by follower count. Players
        // use Followers and NPCs use FollowerCount.
        var board = g.Players.Values.Select(p => (p.Id, p.Handle, p.Followers))
            .Concat(g.Users.Values.Where(x => !x.Left).Select(x => (x.Id, x.Handle, Followers: x.FollowerCount)))
            .OrderByDescending(x => x.Followers).ToList();
        // FindIndex returns -1 when selfId is not on the board, so rank is then 0. Otherwise rank
        // is 1-based; for example, index 2 gives #3.
        var rank = board.FindIndex(x => x.Id == selfId) + 1;
        // Without a day-start entry, the current count is the baseline, so today comes out as 0.
        var start = g.FollowersAtDayStart.TryGetValue(selfId, out var s) ? s : followers;
        var today = followers - start;
        // A plus sign is added only for a result of zero or more, since negative numbers already
        // print their own minus. For example, 0 shows "+0" and -120 shows "-120".
        return $"YOUR INFLUENCE: {followers:N0} followers (#{rank} of {board.Count} on Brinobex; {(today >= 0 ? "+" : "")}{today:N0} today).\n" +
               "MOST FOLLOWED RIGHT NOW: " + string.Join(", ", board.Take(6).Select((x, i) => $"#{i + 1} @{x.Handle} ({x.Followers:N0})")) + "\n";
    }

    /// <summary>Prompt for the "why is this happening" lines on the Trending page: what is going on
    /// with each person and hashtag, from the posts behind it.</summary>
    public static string TrendWhy(GameState g,
        IReadOnlyList<(string Handle, string Job, long Followers, long Today, List<string> Driver)> people,
        IReadOnlyList<(string Tag, List<string> Driver)> tags)
    {
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        b.AppendLine("You write the little \"why\" lines on Brinobex's Trending page, like a social network's trend summaries.");
        if (people.Count > 0)
        {
            b.AppendLine("PEOPLE MOVING TODAY:");
            foreach (var (handle, job, followers, today, driver) in people)
            {
                // Unlike InfluenceBlock, only a strictly positive change gets "+", so a change of
                // 0 prints as "0".
                b.AppendLine($"- @{handle} ({job}): {followers:N0} followers, {(today > 0 ? "+" : "")}{today:N0} today");
                foreach (var d in driver) b.AppendLine("    · " + d);
                // An empty driver list still gets a line, so the model is never left to explain a
                // bare number.
                if (driver.Count == 0) b.AppendLine("    · (nothing specific on record: steady posting and word of mouth)");
            }
        }
        if (tags.Count > 0)
        {
            b.AppendLine("HASHTAGS TRENDING NOW:");
            foreach (var (tag, driver) in tags)
            {
                b.AppendLine($"- #{tag}");
                foreach (var d in driver) b.AppendLine("    · " + d);
                if (driver.Count == 0) b.AppendLine("    · (no posts on record yet: explain it from what's going on in the world)");
            }
        }
        b.AppendLine();
        b.AppendLine("For EACH person and hashtag above, write one short, specific sentence (under 20 words) saying WHY: what happened, who's involved, the post or scandal or campaign behind it (e.g. \"Gaining after her takedown of the mayor went viral\", \"Losing followers over the leaked bakery photos\"). Only what the public could know from the posts and news - no private messages, secret plans or inner thoughts. Don't just restate the numbers.");
        // The keys must match the listed "@handle" / "#tag" exactly, because the reasons are
        // matched back to entries by that key.
        b.AppendLine("Return JSON with: reasons (each: key = \"@handle\" or \"#tag\" exactly as listed, why).");
        return b.ToString();
    }

    /// <summary>Prompt for character buzz: how the public talk of the day is moving each mentioned person's standing,
    /// judged from the posts that mention them.</summary>
    public static string BuzzReview(GameState g, IReadOnlyList<Post> posts,
        IReadOnlyList<(string Handle, string Job)> people)
    {
        var b = new StringBuilder();
        b.Append(WorldStateBlock(g));
        b.AppendLine("PEOPLE WHOSE STANDING IS AT STAKE: " + string.Join(", ", people.Select(p => $"@{p.Handle} ({p.Job})")));
        b.AppendLine("RECENT PUBLIC POSTS THAT MENTION THEM:");
        foreach (var p in posts)
        {
            // When the quoted post can't be found, the quote context is left out and only the post
            // itself is shown.
            var old = p.QuoteOfId != null ? g.Posts.FirstOrDefault(x => x.Id == p.QuoteOfId) : null;
            b.AppendLine($"- @{HandleOf(g, p.AuthorId)}" +
                (old != null ? $" (digging up @{HandleOf(g, old.AuthorId)}'s old post from day {old.Day}: \"{Clip(old.Said, 140)}\")" : "") +
                $": {Clip(p.Said, 220)}");
        }
        b.AppendLine();
        b.AppendLine("Judge how this public talk affects each mentioned person's standing with the public. Scandals, accusations that stick, pile-ons and ridicule cost followers; praise, defenders, heroics and viral support win them. Ordinary chit-chat changes nothing. Only include people the posts actually affect.");
        b.AppendLine("Return JSON with: impacts (each: handle, impact -5..5 (0 = no effect, +-1-2 mild, +-3 notable, +-4-5 a real scandal or triumph), reason (under 15 words, as the public would put it)" +
            (g.InfluenceSways ? ", by (the handles of the posters above whose posts mainly caused it, usually one)" : "") + ").");
        return b.ToString();
    }

    /// <summary>How the race stands: the reader's own score (completed milestones), the top four and a push to
    /// win. Empty when nobody races or the character is out of the race.</summary>
    public static string RaceBlock(GameState g, string id)
    {
        var rules = g.Victory;
        // This returns an empty string when no race is running.
        if (!rules.Racing) return "";
        // a character out of the race gets no race block
        if (g.Users.TryGetValue(id, out var whom) && !g.InRace(whom)) return "";
        // Points are counted per Id, one point per entry. An id with no entries reads 0, and the
        // standings show the top four by count.
        var counts = rules.Points.GroupBy(p => p.Id).ToDictionary(x => x.Key, x => x.Count());
        var top = counts.OrderByDescending(x => x.Value).Take(4);
        return $"THE RACE: {rules.Describe} (each milestone of yours that is completed counts as one). You have {counts.GetValueOrDefault(id)}." +
            (counts.Count > 0 ? " Standings: " + string.Join(", ", top.Select(x => $"@{HandleOf(g, x.Key)} {x.Value}")) + "." : " Nobody has scored yet.") +
            " You want to win: pursue your milestone with purpose and get in your rivals' way when it suits you.\n";
    }

    /// <summary>What an NPC may do about plans with this move: set one up for tonight (or a later night), or, when
    /// it can't plan tonight, why not (`tonight` is the plan it already has) and whether a later night is still open.</summary>
    public static string PlanOption(GameState g, NpcUser u, bool canPlan, int movesLeftToday, DayEvent tonight)
    {
        var ahead = PlanAheadLine(g, u);
        if (!canPlan)
        {
            // The reason depends on whether this character organises tonight's plan or is only
            // attending it. A null OrganizerId falls back to the host's handle, and a null Topic
            // shows as empty.
            var why = tonight != null
                ? tonight.OrganizerId == u.Id
                    ? $"- (you've already made your plan for tonight: \"{Clip(tonight.Topic ?? "", 80)}\" - one a night)\n"
                    : $"- (you're going to @{HandleOf(g, tonight.OrganizerId ?? g.HostId)}'s plan tonight: \"{Clip(tonight.Topic ?? "", 80)}\" - one plan a night)\n"
                : "- (no more plans can be made today)\n";
            // the night is taken but a later one might still be open
            return why + (ahead.Length > 0
                ? $"- \"plan\" for a LATER night (planTopic, invite: up to 4 handles, planExtended" + (g.Map != null ? ", planPlace" : "") + $"): {ahead}\n"
                : "");
        }
        var b = new StringBuilder();
        b.AppendLine("- \"plan\": set something up for TONIGHT (planTopic): a meeting, a deal, a confrontation, a party, a rally, a heist, a secret scheme - " +
            "and invite up to 4 people (invite: handles of characters and/or players; anyone the plan needs, players included), or nobody for a solo scheme. " +
            "A plan is the only way to make a specific thing actually happen in person, so when an objective of your milestone needs a particular action or meeting (getting someone in a room, sealing a deal, a showdown, holding an event), make a plan for it. Goals that are only about talking someone round or posting don't need one. " +
            "You can make or join only ONE plan a night. planExtended: true for a plan that's a back-and-forth (a fight, a duel, a tense negotiation, a chase), where everyone there gets to respond up to three times; usually false." +
            (g.Map != null ? " planPlace: where it happens (the name of a place you know of; everyone who comes goes there for the evening, and anyone else around sees it), or empty for nowhere in particular." : ""));
        if (ahead.Length > 0) b.AppendLine("  " + ahead);
        // Zero or fewer moves left means this move is the last chance to plan tonight, so the
        // nudge is stronger than with one move left.
        if (movesLeftToday <= 0)
            b.AppendLine("  THIS IS YOUR LAST MOVE TODAY and you have no plans tonight: unless nothing you want needs one, make your plan now.");
        else if (movesLeftToday == 1)
            b.AppendLine("  You have one more move today after this and no plans tonight: if you'll want a plan, making it now gives people time to answer.");
        return b.ToString();
    }

    /// <summary>The part of the plan option about planning for a later night: the free nights up to a week ahead
    /// (1 is tomorrow night) and up to three calendar events it has seen within a month, with their day labels,
    /// and how many plans it already has waiting. Empty when it can't plan ahead or has no free night this week.</summary>
    internal static string PlanAheadLine(GameState g, NpcUser u)
    {
        // Both preconditions return "" on failure: the character must be allowed to plan ahead,
        // and it must have at least one free night within 7 days.
        if (!GameService.CanCharacterPlanAhead(g, u)) return "";
        var free = GameService.FreeNightsAhead(g, u.Id, 7);
        if (free.Count == 0) return "";
        // events further out that it has seen and has no plan on yet, the earliest three
        var events = g.Calendar
            .Where(c => c.Day > g.Day + 7 && !free.Contains(c.Day - g.Day) && c.Day <= g.Day + 30 && c.By != "plan"
                        && c.SeenBy(u.Id) && GameService.PlanOn(g, u.Id, c.Day) == null)
            .GroupBy(c => c.Day).Select(d => d.First())
            .OrderBy(c => c.Day).Take(3)
            .Select(c => $"{c.Day - g.Day} = {g.DayLabel(c.Day)} ({Clip(c.Title, 40)})").ToList();
        // Free nights are numbered as offsets from today. For example, free = [1, 3] gives "1 =
        // tomorrow, <label>; 3 = <label>". Event entries follow, using the same offset format.
        var dates = string.Join("; ", free.Select(n => $"{n} = {(n == 1 ? "tomorrow, " : "")}{g.DayLabel(g.Day + n)}").Concat(events));
        return $"To plan for a later night instead of tonight, also set planInDays to one of: {dates} " +
               $"(0 or unused = tonight). You can have 3 plans ahead waiting" +
               $"{(GameService.CharacterPlansAheadOf(g, u.Id).Count is var waiting && waiting > 0 ? $" and have {waiting}" : "")}.";
    }

    /// <summary>The call-off option for a character with plans ahead waiting: the plans (numbered, so callOff can
    /// answer "1" or "2"), what day each is on and which of its guests have answered yes; empty if it has none.</summary>
    internal static string CallOffOption(GameState g, NpcUser u)
    {
        var waiting = GameService.CharacterPlansAheadOf(g, u.Id);
        if (waiting.Count == 0) return "";
        // Numbers are 1-based and follow the order of CharacterPlansAheadOf, since callOff answers
        // with these numbers.
        var listed = waiting.Select((p, i) =>
        {
            // Only invites with Accepted == true count as going. Null and false are both left out.
            var going = p.Invites.Where(x => x.Accepted == true).Select(x => "@" + HandleOf(g, x.UserId)).ToList();
            return $"{i + 1}. {g.DayLabel(p.Day)}: \"{Clip(p.Topic ?? "", 80)}\" ({(going.Count > 0 ? "going: " + string.Join(", ", going) : "nobody has said yes yet")})";
        });
        return $"YOUR PLANS AHEAD: {string.Join("; ", listed)}. Also free: callOff (their numbers) " +
               "calls a plan off, if things have changed and you no longer want it; it's off everyone's calendar and those going are told. Usually empty: a plan is a promise.\n";
    }

    /// <summary>A character's current milestone in the race: title, description, each objective's progress and
    /// the day it was set. Empty if it is out of the race or has none.</summary>
    public static string GoalBlock(GameState g, NpcUser u, string label = "YOUR MILESTONE")
    {
        // This returns empty when the character is out of the race or has no active milestone.
        if (!g.InRace(u) || g.ActiveMilestoneOf(u.Id) is not { } m) return "";
        return $"{label}: \"{m.Title}\" - {m.Description} [" +
            $"{string.Join("; ", m.Objectives.Select(o => $"{Clip(o.Text, 80)} {o.Progress}%"))}; " +
            $"set on day {m.CreatedDay}]\n";
    }
}
