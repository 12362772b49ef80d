using System.Text;

namespace Brinobex.Game;

public static partial class Prompts
{
    /// <summary>A milestone with its objectives and how far they've got.</summary>
    public static string MilestoneBlock(Milestone m, bool credited = false)
    {
        var sb = new StringBuilder($"MILESTONE: \"{m.Title}\" - {m.Description}\nOBJECTIVES:\n");
        for (int i = 0; i < m.Objectives.Count; i++)
        {
            var o = m.Objectives[i];
            // A note is appended only when non-empty. This avoids a dangling "; " inside the
            // brackets.
            sb.AppendLine($"  {i + 1}. {o.Text} [progress {o.Progress}%{(o.Note.Length > 0 ? "; " + o.Note : "")}]");
            if (o.Backers.Count > 0)
            {
                // Only the four most recent backers are named, and the rest are counted. For
                // example, six backers list the last four, then "and 2 more before them".
                var agreed = string.Join(", ", o.Backers.TakeLast(4).Select(b => $"@{b.Handle} (day {b.Day})"));
                // Backed is given as a floor. That way the model never scores the objective below
                // what its backers already secured.
                sb.AppendLine($"     Agreed to help with it when asked: {agreed}{(o.Backers.Count > 4 ? $" and {o.Backers.Count - 4} more before them" : "")}. " +
                    $"Their backing is real progress on it: it stands at no less than {o.Backed}%.");
            }
            // Earlier credits are listed only when the review passes an evidence sheet. This
            // matches the CreditedRule, which is added under the same condition.
            if (credited && o.Evidence.Count > 0) sb.AppendLine("     Already credited to it on earlier days (it still counts):\n" + CreditedLines(o));
        }
        return sb.ToString();
    }

    /// <summary>The earlier days' evidence for an objective, credited night by night with how much it added.</summary>
    internal static string CreditedLines(MilestoneObjective o)
    {
        var lines = new List<string>();
        foreach (var byDay in o.Evidence.GroupBy(e => e.Day))
        {
            // The first non-null Added in a day's group decides its layout. If one exists, the day
            // gets a single header with the gain, and every item from that day is listed under it.
            // If none exists, `is int` fails and each item gets its own dated line with no gain.
            if (byDay.Select(e => e.Added).FirstOrDefault(a => a is not null) is int added)
                lines.Add($"       - day {byDay.Key} ({(added > 0 ? $"+{added}% that night, from {(byDay.Count() == 1 ? "this" : "all of these together")}" : "+0% that night: credited, but it didn't rise")}):");
            else { lines.AddRange(byDay.Select(e => $"       - day {e.Day}, {e.KindWord}: {e.Text}")); continue; }
            lines.AddRange(byDay.Select(e => $"           {e.KindWord}: {e.Text}"));
        }
        return string.Join("\n", lines);
    }

    /// <summary>Recent milestones of the race (for variety): of this player's, and what the others achieved.</summary>
    public static string MilestoneHistory(GameState g, Player me) => MilestoneHistory(g, me.Id);

    /// <summary>Recent milestones of this goal's owner, and what the others in the race achieved.</summary>
    public static string MilestoneHistory(GameState g, string ownerId)
    {
        var sb = new StringBuilder();
        // Only resolved milestones count here, either achieved or given up. The four taken are the
        // last ones in the order MilestonesOf returns.
        var mine = g.MilestonesOf(ownerId).Where(m => m.Status is not MilestoneStatus.Active).TakeLast(4).ToList();
        if (mine.Count > 0)
            sb.AppendLine($"{OwnerCaps(g, ownerId)}'S PAST MILESTONES: " + string.Join(" | ", mine.Select(m =>
                $"\"{m.Title}\" ({(m.Status == MilestoneStatus.Completed ? "achieved" : "given up")}: {Clip(m.Reason ?? "", 80)})")));
        // Others are listed only for completed milestones, never for ones given up, capped at the
        // last five in list order.
        var others = g.Milestones.Where(m => m.OwnerId != ownerId && m.Status == MilestoneStatus.Completed).TakeLast(5).ToList();
        if (others.Count > 0)
            sb.AppendLine("ACHIEVED BY OTHERS: " + string.Join(" | ", others.Select(m => $"@{HandleOf(g, m.OwnerId)} achieved \"{m.Title}\" (day {m.ResolvedDay})")));
        return sb.ToString();
    }

    /// <summary>What the other main characters in the race are currently after: kept secret from each other.</summary>
    public static string RivalGoals(GameState g, string ownerId)
    {
        // Only owners for which GameService.IsMilestoneOwner returns true appear here, and the
        // asking owner is excluded.
        var rivals = g.Milestones.Where(m => m.Status == MilestoneStatus.Active && m.OwnerId != ownerId && GameService.IsMilestoneOwner(g, m.OwnerId))
            .ToList();
        // With no rivals this returns an empty string. Otherwise it returns one line ending in a
        // newline, so it can be appended directly.
        return rivals.Count == 0 ? "" : $"WHAT EVERYONE ELSE IN THE RACE IS AFTER (secret from each other): " + string.Join(" | ", rivals.Select(m =>
            $"@{HandleOf(g, m.OwnerId)}{(g.IsPlayer(m.OwnerId) ? " (player)" : "")}: \"{m.Title}\"")) + "\n";
    }

    private static string OwnerWho(GameState g, string ownerId) => g.IsPlayer(ownerId) ? "the player" : "@" + HandleOf(g, ownerId);

    private static string OwnerCaps(GameState g, string ownerId) => g.IsPlayer(ownerId) ? "THE PLAYER" : "@" + HandleOf(g, ownerId);

    // The character a goal's owner actually is: a player with the others around them, or a main character with
    // the world they belong to, the bio, what they remember, and how they feel about each player.
    private static string MilestoneOwnerBlock(GameState g, string ownerId)
    {
        // A player owner gets the player blocks. Any other id is looked up among the world's
        // users.
        if (g.PlayerById(ownerId) is { } pl)
            return PlayerBlock(pl, g) + OtherPlayersBlock(g, pl) + MainCharactersBlock(g, pl); // a player in the set, with the others their counterparts
        if (g.Users.TryGetValue(ownerId, out var u))
        {
            var sb = new StringBuilder();
            sb.AppendLine($"THE CHARACTER: @{u.Handle} ({u.Name}), a main character of {g.World.Name}: an NPC player in the same race as the players. " +
                $"Bio: {u.Bio}\nPersonality: {u.Personality}\nStoryline: {u.Storyline}");
            sb.Append(FactsBlock(u, "WHAT THEY HOLD AS TRUE", 10));
            if (u.Memories.Count > 0) sb.AppendLine("What they remember lately: " + string.Join("; ", u.Memories.TakeLast(6)));
            // Players who have left are skipped, so the character's feelings are given only toward
            // players still in the set.
            foreach (var other in g.Players.Values.Where(p => !p.Left)) // how they feel about each player in the set
                sb.AppendLine($"How they feel about the player @{other.Handle}: {u.RelationshipWith(other.Id)} ({RelationshipWord(u.RelationshipWith(other.Id))}).");
            return sb.ToString();
        }
        // An id that is neither a player nor a user contributes nothing to the prompt.
        return "";
    }

    private static string OwnerRecentPosts(GameState g, string ownerId, int count)
    {
        var posts = g.Posts.Where(p => p.AuthorId == ownerId).TakeLast(count).ToList();
        return posts.Count == 0 ? "" : $"{OwnerCaps(g, ownerId)}'S RECENT PUBLIC POSTS: " + string.Join(" | ", posts.Select(p => $"\"{Clip(p.Said, 160)}\"")) + "\n";
    }

    public static string NewMilestone(GameState g, string ownerId, Milestone? previous)
    {
        var who = OwnerWho(g, ownerId);
        var theirs = g.IsPlayer(ownerId) ? "the player's" : "@" + HandleOf(g, ownerId) + "'s";
        var sb = new StringBuilder();
        sb.Append(WorldStateBlock(g)).Append(MilestoneOwnerBlock(g, ownerId)).Append(MilestoneHistory(g, ownerId)).Append(RivalGoals(g, ownerId))
          .Append(OwnerRecentPosts(g, ownerId, 5)).Append(ScenarioBlock(g, ownerId));
        // Chronicle entries containing "held privately" are dropped. They stay out of what the
        // model sees as public history.
        var recent = g.Chronicle.Where(c => !c.Text.Contains("held privately"))
            .TakeLast(8).Select(c => $"Day {c.Day}: {Clip(c.Text, 160)}").ToList();
        if (recent.Count > 0) sb.AppendLine("RECENTLY:\n" + string.Join("\n", recent));
        // A previous milestone is always described as achieved or given up. Any status other than
        // Completed reads as given up.
        if (previous is not null) sb.AppendLine($"The previous milestone \"{previous.Title}\" was {(previous.Status == MilestoneStatus.Completed ? "achieved" : "given up")}: {previous.Reason}");
        sb.AppendLine();
        sb.Append(ScenarioGoalBlock(g, ownerId));
        sb.AppendLine($"Set {theirs} next MILESTONE: a significant storyline goal that grows out of the ongoing story, the social-media buzz and who they are, whose achievement would genuinely change this world (power shifting, someone rising, falling, leaving or arriving, a secret out, a mystery solved, a relationship transformed, a rival beaten, a dream realised - whatever fits the setting and its tone, including dark outcomes if the world is dark).");
        // The scenario's moves are offered only while some scenario has started and is not over.
        sb.AppendLine($"It must be achievable through what {who} can do on and around Brinobex: posting, replying, DMs, group chats, planning nights out and choices in night scenes{(g.Scenarios.Any(r => r.Started && !r.Over) ? ", and the scenario's moves" : "")}. It needs a clear finish line - a moment when it is unmistakably done.");
        sb.AppendLine($"It's {(g.IsPlayer(ownerId) ? "this player's" : theirs)} own goal: everyone in the race (the players and the world's own main characters) is a rival trying to win with a goal of their own. Make it personal to them and different from the others' (it may cross paths or clash with someone else's, as a rival or an ally).");
        sb.AppendLine(MilestoneShape);
        return sb.ToString();
    }

    /// <summary>One day's story for a player.</summary>
    public static string DayDigest(GameState g, Player me, int day) => DayDigest(g, me.Id, day);

    /// <summary>One day's story for an owner: theirs, and what the others did toward them and in front of them.</summary>
    public static string DayDigest(GameState g, string ownerId, int day, EvidenceSheet? ev = null)
    {
        var me = g.PlayerById(ownerId);
        var handle = HandleOf(g, ownerId);
        var who = OwnerWho(g, ownerId);
        var cap = OwnerCaps(g, ownerId);
        var sb = new StringBuilder();
        // Their own day's activity
        var ownPosts = g.Posts.Where(p => p.AuthorId == ownerId && p.Day == day).TakeLast(PlacesListed).ToList();
        if (ownPosts.Count > 0) sb.AppendLine($"{cap} POSTED: " + string.Join(" | ", ownPosts.Select(p => $"\"{Clip(p.Said, 200)}\"{(p.ReplyToId is not null ? " (as a reply)" : "")}")));
        // Only posts by others that mention the owner that day count, and at most the last six.
        var aboutThem = g.Posts.Where(p => p.AuthorId != ownerId && p.Day == day && NpcUser.Mentions(p.Text, handle)).TakeLast(6).ToList();
        if (aboutThem.Count > 0) sb.AppendLine($"OTHERS POSTED ABOUT {cap}: " + string.Join(" | ", aboutThem.Select(p => $"@{HandleOf(g, p.AuthorId)} \"{Clip(p.Said, 150)}\"")));
        // What the world's other main characters posted that day.
        var mains = g.MainCharacters.Where(u => u.Id != ownerId).Select(u => u.Id).ToHashSet();
        var mainPosts = g.Posts.Where(p => p.Day == day && mains.Contains(p.AuthorId)).TakeLast(8).ToList();
        if (mainPosts.Count > 0) sb.AppendLine("OTHER MAIN CHARACTERS POSTED: " + string.Join(" | ", mainPosts.Select(p => $"@{HandleOf(g, p.AuthorId)} \"{Clip(p.Said, 160)}\"")));
        // DMs that day: a player's own threads, or each player's thread with a main character; the last ten lines of each.
        var dms = me is not null
            ? me.Dms.Values.Where(t => t.Day == day).Select(t => (Other: t.UserId, Lines: t.Lines))
            : g.Players.Values.Where(p => p.Id != ownerId).Select(p => (Other: p.Id, Lines: p.Dms.TryGetValue(ownerId, out var t) && t.Day == day ? t.Lines.Select(l => (!l.Item1, l.Item2)).ToList() : new List<(bool, string)>()));
        foreach (var (other, lines) in dms.Where(t => t.Lines.Count > 0))
        {
            // Item1 true is the owner's line, so it takes the owner's handle. Otherwise the line
            // is from the other party.
            var trail = string.Join(" / ", lines.TakeLast(10).Select(l => $"@{(l.Item1 ? handle : HandleOf(g, other))}: {Clip(l.Item2, 170)}"));
            sb.AppendLine($"DMs BETWEEN @{handle} AND @{HandleOf(g, other)}: {Prefaced("dm", trail)}{trail}");
        }
        // Their private chats with the world's own main characters: who reached them, and what the owner said themselves.
        foreach (var chat in CharacterDms.CharacterConversations(g, ownerId, null).Where(c => c.Day == day).TakeLast(4))
        {
            var trail = string.Join(" / ", chat.Lines.Select(l => $"@{(l.UserId == ownerId ? handle : HandleOf(g, l.UserId))}: {Clip(l.Text, 170)}"));
            sb.AppendLine($"PRIVATE CHAT @{HandleOf(g, chat.FromId)} -> @{HandleOf(g, chat.ToId)}: {Prefaced("chat", trail)}{trail}");
        }
        // Group chats they're in that had messages today (and the contents, so a week-long thread can move them)
        foreach (var grp in g.Groups.Where(gr => gr.CurrentIds.Contains(ownerId) && gr.Messages.Any(m => m.Day == day)))
        {
            var trail = string.Join(" / ", grp.Messages.Where(m => m.Day == day).TakeLast(8).Select(m => $"@{HandleOf(g, m.AuthorId)}{(m.To.Count > 0 ? " (whispering to " + string.Join(", ", m.To.Select(t => "@" + HandleOf(g, t))) + ")" : "")}: {Clip(m.Text, 150)}"));
            sb.AppendLine($"IN THE GROUP \"{grp.Name}\": {Prefaced("group", "in \"" + grp.Name + "\": " + trail)}{trail}");
        }
        // Scenes from that day: what they chose in it, how it turned out, and how it turned out for them if that differs.
        foreach (var s in g.PastScenes.Concat(g.Scenes).Where(s => s.Day == day))
        {
            // A scene with earlier past steps allows a longer choice trail, 900 characters instead
            // of 400. The owner's own outcome is added only when it is non-empty and differs from
            // the shared outcome, so the same text isn't repeated.
            var night = $"\"{Clip(s.Title, 60)}\"{(s.TrailOf(ownerId) is { } chose ? $" - {who} chose: {Clip(chose, s.Past.Count > 0 ? 900 : 400)}" : "")}{(s.Outcome is { Length: > 0 } o ? $" - outcome: {Clip(o, 400)}" : "")}{(s.Outcomes.TryGetValue(ownerId, out var out2) && out2.Text is { Length: > 0 } t && t != s.Outcome ? $" - for {who}: {Clip(t, 400)}" : "")}";
            // A planned scene with no organizer is attributed to the host.
            sb.AppendLine($"THAT NIGHT ({(s.Planned ? "@" + HandleOf(g, s.OrganizerId ?? g.HostId) + "'s plan" : "an event")}): " + Prefaced("night", night) + night);
        }
        // The characters' plans from that day, with how they turned out.
        foreach (var s in g.CharacterPlans.Concat(g.PastPlans).Where(s => s.Day == day))
        {
            var plan = $"\"{Clip(s.Topic ?? "", 120)}\"{(s.Outcome is { Length: > 0 } o ? $" - {Clip(o, 160)}" : "")}";
            sb.AppendLine("THEIR PLAN THAT NIGHT: " + Prefaced("plan", plan) + plan);
        }
        // World events the player could have witnessed (any resident's posts or scenes)
        var noteworthy = g.Chronicle.Where(c => c.Day == day && !c.Text.Contains("held privately"))
            .Select(c => Clip(c.Text, 260)).ToList();
        if (noteworthy.Count > 0) sb.AppendLine("WHAT HAPPENED IN THE WORLD:\n" + string.Join("\n", noteworthy.Select(l => $"  - {Off99(l)}")));
        // What their circle and the scenario did that day.
        sb.Append(CircleDayBlock(g, ownerId, day, ev));
        sb.Append(ScenarioDayBlock(g, ownerId, day, ev));
        // The quiet-day line appears only when nothing at all was appended. That includes the
        // circle and scenario blocks, so an empty result from those alone still yields it.
        return sb.Length == 0 ? $"A quiet day: {who} did nothing notable.\n" : sb.ToString();

        // An item's evidence tag ("[E3] ") when the day is reviewed with an evidence sheet, else nothing.
        string? Prefaced(string kind, string text) => ev?.Tag(kind, text);

        // A line of what happened in the world, tagged as evidence kept behind the scenes: the
        // chronicle holds more than the owner could have seen.
        string Off99(string line) => ev?.Tag("event", line, behindTheScenes: true) + line;
    }

    /// <summary>The day-review prompt for one owner's milestone: progress on each objective, and its status.</summary>
    public static string MilestoneReview(GameState g, string ownerId, Milestone m, int day, EvidenceSheet? ev = null)
    {
        var who = OwnerWho(g, ownerId);
        var sb = new StringBuilder();
        // The owner's context comes before the milestone, and the day comes after it. The judging
        // rules below then refer back to both.
        sb.Append(WorldStateBlock(g)).Append(MilestoneOwnerBlock(g, ownerId)).Append(ScenarioBlock(g, ownerId));
        sb.AppendLine();
        // Credited history is shown only in reviews that carry evidence. Plain reviews show the
        // bare objectives.
        sb.Append(MilestoneBlock(m, credited: ev is not null));
        sb.AppendLine();
        sb.AppendLine($"DAY {day} IN REVIEW (what {who} did, and what happened around them):");
        sb.Append(DayDigest(g, ownerId, day, ev));
        sb.AppendLine();
        sb.AppendLine($"Judge, fairly and strictly, whether today moved {who} toward each objective (progress only goes up when " +
            $"something actually happened that serves it; words and intentions alone don't count). What their circle actually did toward an objective counts as theirs. ");
        sb.AppendLine(ChoiceRule);
        sb.AppendLine(ProgressScale);
        sb.AppendLine(OnlyUpRule);
        if (ev is not null) sb.AppendLine(CreditedRule);
        sb.AppendLine("Then decide the milestone's status:");
        sb.AppendLine("- \"completed\" only when the objectives are essentially achieved (the story has clearly reached the milestone's outcome);");
        sb.AppendLine("- \"bypassed\" if it has become impossible or irrelevant (e.g. the person to befriend is now a sworn enemy, or the story moved elsewhere);");
        // Keeping the milestone active should be the usual result. Without this line a single good
        // day tends to be scored as completion.
        sb.AppendLine("- otherwise \"active\". Milestones normally take several days: most reviews should keep it active and just record progress. Don't resolve it early just because some progress was made.");
        // Evidence tags are requested only when an evidence sheet exists. Without one, the day's
        // items carry no tags to cite. completedBy is fixed as empty because the goal belongs to
        // its owner alone.
        sb.AppendLine($"Return JSON with: objectiveUpdates (one per objective: number, progress 0-100, note: one short sentence on where it stands{(ev is not null ? $", evidence: the tags of the items in DAY {day} IN REVIEW that moved it today, e.g. [\"E2\", \"E5\"]; empty if none" : "")}), status, reason (one sentence; empty if still active), completedBy (always empty: the milestone is {(g.IsPlayer(ownerId) ? "this player's" : "@" + HandleOf(g, ownerId) + "'s")} own).");
        // A non-empty CHIRP_FORCE_MILESTONE environment variable makes every review demand that
        // status. The value is inserted as given, without checking it is one of the three
        // statuses.
        if (Environment.GetEnvironmentVariable("CHIRP_FORCE_MILESTONE") is { Length: > 0 } forced) sb.AppendLine($"(For this review, the status must be \"{forced}\"; give a plausible reason.)");
        sb.Append(ReviewPropertiesBlock(g, ownerId, OwnerCaps(g, ownerId)));
        // Rumours, when they're on: a hint from an onlooker at what the owner seems to be up to.
        if (g.Rumours) sb.AppendLine($"Also rumour: if today really moved {who} closer, one short post (under 200 characters) that an ordinary user who noticed something might make: " +
            $"a hint at what @{HandleOf(g, ownerId)} seems to be up to, naming them, without spelling out the goal or its objectives. Empty if nothing today was worth noticing.");
        return sb.ToString();
    }
}
