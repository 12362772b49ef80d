/*
 * Seeds and changes circle membership for people who come from a game's pack, and adds two
 * helpers: one summarises a character's turn, the other weighs how much one person's word about
 * another counts. PackStartingCircle and PackGroupLeaders fill circles at the start.
 * StoryCircleMove applies joins, leaves, releases and mode changes; it finds its subjects through
 * Named and its owners through Owners. BringIn takes a pack person off the pack's waiting lists
 * before reusing or creating their NpcUser. PutInCircle joins a character to an owner, sets mode
 * and lock, notifies the owner and records a memory. Sway, StrongestSway and SwayHeard score a
 * speaker's reach against a subject's and report the outcome.
 */
using Brinobex.Game.Packs;

namespace Brinobex.Game;

public partial class GameService
{
    /// <summary>
    /// Builds the one-line account of a character's turn; acted says whether the move came off, and
    /// who is only used to match a recruit against that character's join attempt.
    /// </summary>
    private static string TurnSummary(GameState g, CharacterTurnResult r, string text, bool acted, NpcUser? who = null)
    {
        // A null action becomes empty and so lands on "Lay low" below.
        var action = (r.Action ?? "").Trim().ToLowerInvariant();
        // Empty text gives an empty said, so lines like "Posted" carry no quote.
        var said = text.Length > 0 ? $": \"{Prompts.Clip(text, BioLength)}\"" : "";
        // A leading '@' is stripped and one added back, so "ann" and "@ann" both give " @ann".
        var target = !string.IsNullOrEmpty(r.Target) ? $" @{r.Target.TrimStart('@')}" : "";
        var line = action switch
        {
            "post" => $"Posted{said}",
            "reply" => $"Replied{said}",
            "repost" => $"Reposted a post{said}",
            "revisit" => $"Dug up an old post{said}",
            "dm_player" or "dm_character" => $"Messaged{target}{(said is ""
                ? r.Conversation.FirstOrDefault() is { } first ? $": \"{Prompts.Clip(first.Text, BioLength)}\"" : "" : said)}",
            "ask_help" => $"Asked{target} for help with their goal{said}",
            "recruit" when acted && who is not null &&
                g.JoinAttempts.LastOrDefault(a => a.Handle == who.Handle) is { } attempt
                && attempt.Day == g.Day && SameHandle(r.Target, attempt.Handle)
                => $"Asked @{attempt.Handle} to join their circle ({JoinRollLine(attempt.Odds, attempt.Roll, attempt.Accepted)}){said}",
            "recruit" => $"Brought{target} into their circle" +
                (r.Conversation.FirstOrDefault() is { } dmr ? $": \"{Prompts.Clip(dmr.Text, BioLength)}\"" : said),
            "release" => $"Let{target} go from their circle{said}",
            "plan" => $"Made plans for {(r.PlanInDays > 0 ? g.DayLabel(g.Day + r.PlanInDays) : "tonight")}: " +
                      $"\"{Prompts.Clip(r.PlanTopic, 100)}\"" +
                      (r.Invite.Count > 0 ? $" with {string.Join(", ", r.Invite.Select(Prompts.Handle))}" : ""),
            "scenario" => $"{(r.ScenarioAction is { Length: > 0 } a ? char.ToUpperInvariant(a[0]) + a[1..].Replace('_', ' ') : "Scenario move")}{target}",
            "none" or "" => "Lay low",
            _ => $"{char.ToUpperInvariant(action[0])}{action[1..].Replace('_', ' ')}{target}{said}",
        };
        // No-op turns never get the suffix, even when acted is false.
        if (!acted && action is not ("none" or ""))
            line += " (didn't come off)";
        return line;
    }

    // -------- circles that live in packs --------

    /// <summary>The pack person the player plays, if any.</summary>
    private static PackCharacter? PlaysPackPerson(GameState g, Player p)
    {
        // Without a player key or a loaded pack there is nobody to match.
        var me = PlayerKey(g, p.Id);
        if (me is null || g.Pack is not { } pg) return null;
        // Pack handles go through PackHandle before comparing, so they are matched in the same
        // form as the player's key.
        return pg.Circle.FirstOrDefault(c => SameHandle(PackHandle(g, c.Handle), me));
    }


    /// <summary>
    /// The pack's people who start in a player's circle: the members of the group of the
    /// person the player plays, and anyone marked as starting in the circle.
    /// </summary>
    private void PackStartingCircle(GameState g, Player p)
    {
        // Does nothing when there is no pack or no pack circle, when circles are off, or when the
        // player has left.
        if (g.Pack is not { } pg || pg.Circle is not { Count: > 0 } || g.NoCircles || p.Left) return;
        var pickedAs = PlaysPackPerson(g, p);
        foreach (var c in pg.Circle)
        {
            // The group must be non-empty; otherwise a player whose person has no group would pull
            // in every groupless person.
            var byGroup = pickedAs is { Group.Length: > 0 } && c.Group == pickedAs.Group;
            // The person the player plays is never put in their own circle.
            if (ReferenceEquals(c, pickedAs) || !(c.StartsInCircle || byGroup)) continue;
            // Someone already playing this person keeps them out of the circle.
            if (PlayedBy(g, c.Handle) is not null) continue;
            // BringIn gives null for someone who left, and then they are skipped.
            if (BringIn(g, c, free: false) is not { } u) continue;
            if (!u.CircleOf.Contains(p.Id))
                PutInCircle(g, u, p.Id, c.Locked, c.CircleMode.Length > 0 ? c.CircleMode : byGroup ? "ally" : "");
        }
    }

    /// <summary>
    /// A pack group has a leader, and the group's members join the leader's circle from the start.
    /// </summary>
    private void PackGroupLeaders(GameState g)
    {
        if (g.Pack is not { Circle.Count: > 0 } pg || g.NoCircles) return;
        foreach (var group in pg.Circle.Where(c => c.Group.Length > 0).GroupBy(c => c.Group).ToList())
        {
            // If any member of a group is played, the whole group is left alone, leader included.
            if (group.Any(c => PlayedBy(g, c.Handle) is not null)) continue; // they are on the stage now
            var lead = group.FirstOrDefault(c => c.Leader);
            // A group with no member marked Leader gets no shared circle.
            if (lead is null) continue;
            // The leader comes in free, so they can own a circle through Owners; members below
            // come in as ordinary main characters.
            if (BringIn(g, lead, true) is not { } leader) continue;
            EnsureMilestone(g, leader.Id);
            foreach (var member in group.Where(c => !ReferenceEquals(c, lead)))
            {
                if (BringIn(g, member, false) is not { } mem) continue;
                if (!mem.CircleOf.Contains(leader.Id))
                    PutInCircle(g, mem, leader.Id, member.Locked, member.CircleMode.Length > 0 ? member.CircleMode : "ally");
            }
        }
    }

    /// <summary>
    /// Brings a pack person into the game as a main character, or makes one already present
    /// main (and free if asked). Takes them out of the pack's waiting lists.
    /// </summary>
    private NpcUser? BringIn(GameState g, PackCharacter c, bool free)
    {
        if (g.Pack is not { } pg) return null;
        // A person is taken off every waiting list first, even when the call then returns null
        // because they left.
        pg.MainQueue.Remove(c); pg.Arrivals.Remove(c); pg.Reserved.Remove(c);
        pg.ReservedSide.Remove(c);
        if (PackUser(g, c.Handle) is { } existing)
        {
            if (existing.Left) return null; // they left the account
            // The pack's circle mode is copied only when an existing side character is promoted to
            // main, not onto someone already main.
            if (!existing.IsMain)
            {
                existing.IsMain = true;
                if (c.CircleMode.Length > 0) existing.CircleMode = c.CircleMode;
            }
            if (free && !existing.Free) existing.Free = true;
            return existing;
        }
        var h = PackHandle(g, c.Handle);
        // An existing candidate with the pack handle is reused; otherwise one is built from the
        // pack entry.
        var cand = g.Candidates.FirstOrDefault(x => SameHandle(x.Handle, h)) ?? PackCandidate(g, c);
        // On the free path the candidate is passed to AddFreeMainCharacter as it is; the other
        // path takes it out of Candidates before creating the character.
        if (free) return AddFreeMainCharacter(g, cand);
        g.Candidates.Remove(cand);
        return NewMainCharacter(g, cand);
    }

    /// <summary>
    /// Puts a character in an owner's circle, locked in if asked and with the given mode,
    /// and tells the owner.
    /// </summary>
    private void PutInCircle(GameState g, NpcUser u, string ownerId, bool locked, string mode)
    {
        JoinCircle(g, u, ownerId);
        // Any mode other than "full" or "ally", including "", leaves the character's current mode
        // untouched.
        if (mode is "full" or "ally") u.CircleMode = mode;
        if (locked) u.LockedIn.Add(ownerId);
        var owner = g.PlayerById(ownerId);
        // Only a player owner is followed and notified; a free character owning the circle gets
        // neither.
        if (owner is not null) u.FollowsPlayers.Add(owner.Id);
        Remember(u, $"Day {g.Day}: I'm part of @{Prompts.HandleOf(g, ownerId)}'s inner circle now", BioLength);
        owner?.Notices.Add(new Notice
        {
            Day = CurrentDay, Kind = NoticeKind.Follow, UserId = u.Id,
            Text = $"★ {u.Name} (@{u.Handle}) is in your circle{(locked ? " (the story keeps them with you for now)" : "")}."
        });
        EnsureMilestone(g, u.Id);
    }

    /// <summary>
    /// Applies a story move of the given kind to the people named by id in people and by handle in
    /// handle; resolving a handle through Named can itself bring a pack person into play.
    /// </summary>
    internal void StoryCircleMove(GameState g, string kind, IReadOnlyList<string> people,
        string handle, string owners, string mode, bool locked)
    {
        // Ids that are not NpcUsers, such as player ids or unknown ids, are dropped.
        var subject = people.Select(id => g.Users.GetValueOrDefault(id)).OfType<NpcUser>().ToList();
        foreach (var h in Handles(handle))
        {
            if (Named(g, h, kind) is { } named) subject.Add(named);
        }
        // An arrival only registers milestones and refreshes relationships; owners, mode and lock
        // are ignored.
        if (kind == "arrive")
        {
            foreach (var u in subject) EnsureMilestone(g, u.Id);
            PackRelationships(g);
            SyncScenarioPeople(g); return;
        }
        var members = Owners(g, owners);
        // Distinct because someone can be named both by id and by handle; anyone who left is
        // skipped.
        foreach (var u in subject.Where(u => !u.Left).Distinct())
        {
            switch (kind)
            {
                case "join_circle":
                    // Nobody is put in their own circle, and existing memberships are not
                    // re-announced.
                    foreach (var o in members.Where(o => o != u.Id && !u.CircleOf.Contains(o)))
                        PutInCircle(g, u, o, locked, mode);
                    // A locked join also locks the subject into circles they were already in among
                    // these owners.
                    if (locked)
                        foreach (var o in members.Where(u.CircleOf.Contains)) u.LockedIn.Add(o);
                    break;
                case "leave_circle":
                    // With no owners given the subject leaves every circle; owners given but
                    // resolving to nobody leaves none.
                    var left = owners.Length > 0
                        ? members.Where(u.CircleOf.Contains).ToList()
                        : u.CircleOf.ToList();
                    foreach (var o in left)
                    {
                        LeaveCircle(u, o);
                        Remember(u, $"Day {g.Day}: I left @{Prompts.HandleOf(g, o)}'s inner circle", BioLength);
                        g.PlayerById(o)?.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.System,
                            UserId = u.Id, Text = u.Name + " has left your circle." });
                    }
                    break;
                case "release_circle":
                    // Same rule for locks: no owners releases every lock, otherwise only locks
                    // held by the named owners.
                    var released = owners.Length > 0
                        ? members.Where(u.LockedIn.Contains).ToList()
                        : u.LockedIn.ToList();
                    foreach (var o in released)
                    {
                        u.LockedIn.Remove(o);
                        g.PlayerById(o)?.Notices.Add(new Notice { Day = CurrentDay, Kind = NoticeKind.System,
                            UserId = u.Id, Text = u.Name + " is with you by choice now: an ordinary member of your circle, using a slot." });
                    }
                    // "default" clears the mode back to ""; any other value leaves it as it was.
                    if (mode is "full" or "ally")
                    {
                        u.CircleMode = mode;
                    }
                    else if (mode == "default")
                    {
                        u.CircleMode = "";
                    }

                    break;
                case "make_full":
                case "make_ally":
                    u.CircleMode = kind == "make_full" ? "full" : "ally";
                    break;
            }
            EnsureMilestone(g, u.Id);
        }
        SyncScenarioPeople(g);
    }

    /// <summary>Names out of comma-separated lists, trimmed and without repeats.</summary>
    internal static IEnumerable<string> Handles(string list) =>
        list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(h => h.Length > 0).Distinct();

    /// <summary>
    /// Resolves a story handle to a character for the given kind, bringing pack people into play
    /// where the kind calls for it; returns null when nobody fits.
    /// </summary>
    internal NpcUser? Named(GameState g, string handle, string kind)
    {
        // A side person the pack holds back: joining a circle brings them in as a main
        // character; arriving or meeting brings them in as a side character with their
        // opening post.
        if (g.Pack?.ReservedSide.FirstOrDefault(c => SameHandle(c.Handle, handle)) is { } reserved)
        {
            // BringIn also takes them off ReservedSide, so this path needs no removal of its own.
            if (kind == "join_circle") return BringIn(g, reserved, free: false);
            // Any other kind leaves the reserved side person waiting.
            if (kind is not ("arrive" or "meet")) return null;
            // Removed here by hand because this path makes a side character without going through
            // BringIn.
            g.Pack.ReservedSide.Remove(reserved);
            var who = PackSideCharacter(g, reserved);
            if (reserved.FirstPost.Length > 0)
                AddNpcPost(g, new GenPost { Handle = who.Handle, Name = who.Name, Bio = who.Bio, Text = reserved.FirstPost });
            PackRelationships(g);
            return who;
        }
        if (kind == "meet")
        {
            // A meeting reuses anyone present; otherwise only the Reserved list is searched, and
            // the person comes in free.
            if (PackUser(g, handle) is { Left: false } existing) return existing;
            var c = g.Pack?.Reserved.FirstOrDefault(c => SameHandle(c.Handle, handle));
            if (c is null) return null;
            var made = BringIn(g, c, true);
            if (made is not null) { EnsureMilestone(g, made.Id); PackRelationships(g); }
            return made;
        }
        // The lists are searched in this order, so a handle on more than one list resolves to the
        // earliest.
        var person = g.Pack?.Reserved.FirstOrDefault(c => SameHandle(c.Handle, handle))
                     ?? g.Pack?.Circle.FirstOrDefault(c => SameHandle(c.Handle, handle))
                     ?? g.Pack?.MainQueue.FirstOrDefault(c => SameHandle(c.Handle, handle))
                     ?? g.Pack?.Arrivals.FirstOrDefault(c => SameHandle(c.Handle, handle));
        // Someone already present stays as they are, unless they arrive as a pack person who
        // is not a main character yet.
        if (PackUser(g, handle) is { Left: false } already) return
            kind == "arrive" && !already.IsMain && person is not null ? BringIn(g, person, true) : already;
        // Kinds such as leave_circle never create anyone; they act only on people already present.
        if (kind is not ("join_circle" or "arrive")) return null;
        // An arrival comes in free; a circle join comes in as an ordinary main character.
        if (person is not null) return BringIn(g, person, kind == "arrive");
        if (g.Candidates.FirstOrDefault(c => SameHandle(c.Handle, PackHandle(g, handle))) is { } cand)
            return kind == "arrive" ? AddFreeMainCharacter(g, cand) : RemoveAndCreate(g, cand);
        return null;
    }

    private NpcUser RemoveAndCreate(GameState g, CharacterCandidate cand)
    {
        g.Candidates.Remove(cand);
        return NewMainCharacter(g, cand);
    }

    /// <summary>
    /// Owner ids named in the account: "players" for everyone, otherwise comma-separated
    /// "id:x" or "@handle". Anyone no longer playing opens no circle.
    /// </summary>
    private static List<string> Owners(GameState g, string owners)
    {
        // Tokens that are not "players", "id:..." or "@..." are ignored.
        var ids = new List<string>();
        foreach (var raw in owners.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (raw == "players")
                ids.AddRange(g.Players.Values.Where(p => !p.Left).Select(p => p.Id));
            else if (raw.StartsWith("id:"))
            {
                var id = raw[3..];
                // Not a player still playing: only a free character still present can own a circle.
                if (g.PlayerById(id) is not { Left: false })
                {
                    // An id that is neither a player still playing nor a free character still
                    // present is dropped.
                    if (g.Users.GetValueOrDefault(id) is not { Free: true, Left: false }) continue;
                }
                ids.Add(id);
            }
            else if (raw.StartsWith('@'))
            {
                // A handle matches a player still playing first, and only then a free character
                // still present.
                var need = PackHandle(g, raw[1..]);
                if (g.Players.Values.FirstOrDefault(p => SameHandle(p.Handle, need) && !p.Left) is { } p)
                    ids.Add(p.Id);
                else if (FindUser(g, need) is { Free: true } u && !u.Left)
                    ids.Add(u.Id);
            }
        }
        // Distinct so that "players,@ann" does not list ann twice.
        return ids.Distinct().ToList();
    }

    /// <summary>How much a speaker's word about someone counts: their influence, scaled by their reach next to the subject's.</summary>
    internal static double Sway(IProgress speaker, long speakerFollowers, long subjectFollowers) =>
        StatMult(speaker, speaker.Stats.Influence, 0.15)
        * Math.Max(0.5, 1 + ExposeIfWatched * Math.Log2((speakerFollowers + 100.0) / (subjectFollowers + 100.0)));

    /// <summary>A speaker's progress, followers and handle, whether a player or a character says it.</summary>
    private static (IProgress Me, long Followers, string Handle)? Speaker(GameState g, string id)
    {
        // Players are checked first, so an id known as a player is never read as a character.
        if (g.PlayerById(id) is { } p) return (p, p.Followers, p.Handle);
        if (g.Users.TryGetValue(id, out var u)) return (StatsFor(u), u.FollowerCount, u.Handle);
        return null;
    }

    /// <summary>The strongest <see cref="Sway"/> among the named people who are also among the authors.</summary>
    internal static (string Speaker, double Sway)? StrongestSway(GameState g, IEnumerable<string> named,
        IReadOnlySet<string> authors, string subjectId, long subjectFollowers)
    {
        (string Speaker, double Sway)? best = null;
        // Handles are deduplicated before lookup; a null handle is treated as "" and fails to
        // resolve.
        foreach (var c in named.Distinct())
        {
            var id = IdForHandle(g, c ?? "");
            // The subject never sways themselves, and only people among the authors count.
            if (id is null || id == subjectId || !authors.Contains(id)) continue;
            // Anyone who left is skipped, whether player or character.
            if (g.PlayerById(id) is { Left: true } || g.Users.GetValueOrDefault(id) is { Left: true }) continue;
            if (Speaker(g, id) is not { } s) continue;
            var sway = Sway(s.Me, s.Followers, subjectFollowers);
            // Strictly greater, so on a tie the first speaker found is kept.
            if (best is null || sway > best.Value.Sway) best = (id, sway);
        }
        return best;
    }

    private static void SwayHeard(GameState g, string speakerId, string subjectHandle,
        double sway, int name, long followers)
    {
        // The format strings always show a sign: reputation 3 gives "+3", -2 gives "-2" and 0
        // gives "0"; 1500 followers gives "+1,500".
        var move = $"their reputation {name:+0;-0;0}, {followers:+#,0;-#,0;0} followers";
        // A player speaker gets a notice and a main character gets a memory; a side character gets
        // nothing.
        if (g.PlayerById(speakerId) is { } speaker)
        {
            speaker.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Relationship,
                Text = $"🗣 Your words about @{subjectHandle} carried (your reach next to theirs: x{sway:0.0}): {move}." });
        }
        else if (g.Users.TryGetValue(speakerId, out var sayer) && sayer.IsMain)
        {
            Remember(sayer, $"Day {g.Day}: what I said about @{subjectHandle} carried: {move}", 200);
        }
    }
}
