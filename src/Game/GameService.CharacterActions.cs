using Brinobex.Game.Packs;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public partial class GameService
{
    // ---------- character-run actions ----------

    /// <summary>Brings the target of a character's turn into the leader's free circle: a candidate becomes a
    /// main character, an existing user joins straight away, is asked, or is fleshed out first.</summary>
    private bool RecruitToFreeCircle(GameState g, NpcUser leader, CharacterTurnResult r, string text)
    {
        if (FreeCircleSlotsLeft(g, leader) <= 0) return false;

        // Whether the person asked gets to answer, or the invitation always lands.
        bool fixedCircle = CharacterAsksToJoin(g, leader);
        // A candidate that has no account yet.
        var candidate = g.Candidates.FirstOrDefault(c => SameHandle(r.Target, c.Handle));
        // Only a candidate whose handle has no account yet is turned into a new main character; if
        // the handle already names a user, that user is recruited instead below.
        if (candidate is not null && FindUser(g, r.Target) is null)
        {
            if (RecruitBlock(g, leader.Id, leader.Handle, candidate.Id, candidate.Handle) is not null)
                return false;
            if (fixedCircle)
            {
                // The same cooldown and odds as asking someone who already has an account.
                if (CharacterJoinCooldown(g, leader, candidate.Id) > 0) return false;
                var sizing = SizeUp(g, leader, null, candidate);
                double roll = RollToJoin();
                // A roll strictly below the odds is a yes, so odds of 0 never succeed and odds of
                // 1 always do.
                bool yes = roll < sizing.Odds;
                RecordJoinAttempt(g, leader.Id, candidate.Handle, candidate.Name, sizing, roll, yes);
                _log.LogInformation("@{Handle} asked {Name} to join their circle: {Answer} ({Odds:P0})",
                    leader.Handle, candidate.Name, yes ? "yes" : "no", sizing.Odds);
                if (!yes)
                {
                    // Refusals are keyed by candidate id; CharacterJoinCooldown reads them to stop
                    // a second ask the same day.
                    leader.JoinRefusals[candidate.Id] = g.Day;
                    Remember(leader, $"Day {g.Day}: I asked {candidate.Name} (@{candidate.Handle}) to join my inner circle. They said no.", BioLength);
                    Chronicle(g, $"@{leader.Handle} asked {candidate.Name}, new in town, to join their circle; they said no.");
                    // A refused ask still used the turn, so this returns true although nobody
                    // joined.
                    return true;
                }
            }
            // The candidate is taken off the list before the account is made, so the same
            // candidate cannot be recruited twice.
            g.Candidates.Remove(candidate);
            JoinFreeCircle(g, leader, NewMainCharacter(g, candidate), g.Day);
            return true;
        }

        var target = FindUser(g, r.Target);
        // int.MaxValue is passed so that only eligibility decides; the number of free slots was
        // already checked at the top.
        if (target is null || !Recruitable(g, leader, int.MaxValue).Contains(target))
            return false;
        if (fixedCircle)
            return AskIntoFreeCircle(g, leader, target, r, text);

        // The conversation that brought them in is kept as a chat between the two of them.
        var chat = new CharacterChat
        {
            Day = g.Day, FromId = leader.Id, ToId = target.Id, At = DateTime.UtcNow,
        };
        // At most six non-blank lines of the conversation are kept; a line counts as the target's
        // only when its handle matches the target, and every other line is credited to the leader.
        foreach (var l in r.Conversation.Where(l => !string.IsNullOrWhiteSpace(l.Text)).Take(6))
            chat.Lines.Add(new() { UserId = SameHandle(l.Handle, target.Handle) ? target.Id : leader.Id, Text = Prompts.CleanGenerated(l.Text) });
        // With no usable conversation, the character's own text stands in as a single line from
        // the leader.
        if (chat.Lines.Count == 0 && text.Length > 0)
            chat.Lines.Add(new() { UserId = leader.Id, Text = text });
        if (chat.Lines.Count > 0)
        {
            g.CharacterChats.Add(chat);
            // The chat log is capped at 20000 entries by dropping the oldest one each time it
            // grows past that.
            if (g.CharacterChats.Count > CharacterDms.MaxMessages)
                g.CharacterChats.RemoveAt(0);
        }

        // Someone who already has a personality and a storyline joins with nothing to flesh out.
        if (!string.IsNullOrWhiteSpace(target.Personality) && !string.IsNullOrWhiteSpace(target.Storyline))
        {
            JoinFreeCircle(g, leader, target, g.Day);
            return true;
        }

        // Marks the target as being drawn in until the fleshing-out finishes; the failure callback
        // and the finally in FleshOutRecruitAsync both clear it.
        _recruiting[target.Id] = leader.Id;
        // Ids are captured rather than the users, because FleshOutRecruitAsync looks both up again
        // under the lock after its await.
        string lid = leader.Id, tid = target.Id;
        Enqueue($"{target.Name} is being drawn into @{leader.Handle}'s circle…",
            () => FleshOutRecruitAsync(g, lid, tid),
            _ => { lock (Sync) _recruiting.Remove(tid); });
        return true;
    }

    /// <summary>
    /// Asks an existing user to join the leader's circle in a private message. The answer is rolled against
    /// the sized-up odds; a yes brings them in (fleshing them out first if needed), a no is remembered by
    /// both and blocks the same ask for the day. Either way the target replies to the message.
    /// </summary>
    private bool AskIntoFreeCircle(GameState g, NpcUser leader, NpcUser target, CharacterTurnResult r, string text)
    {
        var sizing = SizeUp(g, leader, target, null);
        double roll = RollToJoin();
        bool yes = roll < sizing.Odds;

        // The line the character wrote, or else the leader's side of the conversation.
        string message = text.Length > 0 ? text
            : string.Join(" ", r.Conversation.Where(l => !string.IsNullOrWhiteSpace(l.Text) && !SameHandle(l.Handle, target.Handle)).Take(3).Select(l => Prompts.CleanGenerated(l.Text)));
        // An empty ask would make an empty private message, so a fixed line is used instead.
        if (message.Length == 0)
            message = "Would you join my inner circle?";
        var chat = CharacterDms.AddCharacterDm(g, leader.Id, target.Id, message);
        // The answer is stored on the message so the target's queued reply can match the rolled
        // outcome.
        chat.JoinAnswer = yes;
        RecordJoinAttempt(g, leader.Id, target.Handle, target.Name, sizing, roll, yes);
        _log.LogInformation("@{Handle} asked @{Other} to join their circle: {Answer} ({Odds:P0})",
            leader.Handle, target.Handle, yes ? "yes" : "no", sizing.Odds);

        if (yes)
        {
            if (!string.IsNullOrWhiteSpace(target.Personality) && !string.IsNullOrWhiteSpace(target.Storyline))
            {
                JoinFreeCircle(g, leader, target, g.Day);
            }
            else
            {
                _recruiting[target.Id] = leader.Id;
                string lid = leader.Id, tid = target.Id;
                Enqueue($"{target.Name} is being drawn into @{leader.Handle}'s circle…",
                    () => FleshOutRecruitAsync(g, lid, tid),
                    _ => { lock (Sync) _recruiting.Remove(tid); });
            }
        }
        else
        {
            // The same ask is refused without another roll for the rest of the day.
            leader.JoinRefusals[target.Id] = g.Day;
            Remember(target, $"Day {g.Day}: @{leader.Handle} asked me to join their inner circle. I said no.", BioLength);
            Remember(leader, $"Day {g.Day}: I asked @{target.Handle} to join my inner circle. They said no.", BioLength);
            Chronicle(g, $"@{leader.Handle} privately asked @{target.Handle} to join their circle: @{target.Handle} said no.");
        }
        // The reply is queued on both branches, so a refusal still gets an answer in the private
        // chat.
        QueueCharacterDmReply(g, leader.Id, target.Id);
        return true;
    }

    /// <summary>Has the narrator write a personality, storyline, appearance and bio for someone being
    /// recruited, fills in whatever they lack, and then brings them into the leader's circle.</summary>
    private async Task FleshOutRecruitAsync(GameState g, string leaderId, string targetId)
    {
        string sys, user;
        lock (Sync)
        {
            sys = Prompts.SystemNarrator(g.World);
            user = Prompts.RecruitCharacter(g, g.Users[leaderId], g.Users[targetId]);
        }
        CharacterGenResult r;
        try { r = await _llm.ChatJsonAsync<CharacterGenResult>(sys, user); }
        finally { lock (Sync) _recruiting.Remove(targetId); }
        // Another game may have been loaded while the narrator was writing; the generated
        // character then belongs to a state no longer shown, so it is dropped unsaved.
        if (!ReferenceEquals(State, g))
            return;

        lock (Sync)
        {
            var leader = g.Users[leaderId];
            var target = g.Users[targetId];
            // The await released the lock, so everything checked before the call is checked again:
            // either side may have left, or the target may already be in this circle.
            if (target.Left || leader.Left || target.CircleOf.Contains(leaderId))
                return; // left meanwhile
            if (FreeCircleSlotsLeft(g, leader) <= 0)
                return; // filled up in the meantime

            // What is already filled in stands.
            var c = r.Character;
            // Only blank fields are filled, so anything written earlier stands; the bio is the one
            // exception and is replaced whenever the narrator wrote one.
            if (string.IsNullOrWhiteSpace(target.Personality)) target.Personality = Prompts.CleanGenerated(c.Personality);
            if (string.IsNullOrWhiteSpace(target.Storyline)) target.Storyline = Prompts.CleanGenerated(c.Storyline);
            if (string.IsNullOrWhiteSpace(target.Appearance)) target.Appearance = Prompts.CleanGenerated(c.Appearance);
            if (!string.IsNullOrWhiteSpace(c.Bio)) target.Bio = Prompts.CleanGenerated(c.Bio);
            // Max keeps a larger existing count; the random floor is 300 to 1999, because Next's
            // upper bound is exclusive.
            target.FollowerCount = Math.Max(target.FollowerCount, _rng.Next(300, 2000));
            JoinFreeCircle(g, leader, target, g.Day);
        }
        SaveQuietly();
        Notify();
    }

    /// <summary>Moves someone into a leader's inner circle, and records it in both their memories and in
    /// the chronicle.</summary>
    private void JoinFreeCircle(GameState g, NpcUser leader, NpcUser u, int day)
    {
        // IsMain is read before JoinCircle, which may change it; the chronicle uses the earlier
        // value to say whether they just became a main character.
        bool wasMain = u.IsMain;
        JoinCircle(g, u, leader.Id);
        RecruitedAway(g, u, leader.Id);
        Remember(u, $"Day {day}: @{leader.Handle} brought me into their inner circle", BioLength);
        Remember(leader, $"Day {day}: I brought @{u.Handle} into my inner circle", BioLength);
        Chronicle(g, wasMain
            ? $"@{leader.Handle} brought @{u.Handle} ({u.Name}) into their circle too."
            : $"@{leader.Handle} brought @{u.Handle} ({u.Name}) into their circle; they're one of the story's main characters now.", day);
        EnsureMilestone(g, u.Id);
    }

    /// <summary>Takes a member out of a free circle's leader's circle, quoting the leader's words in the
    /// member's memory and in the chronicle.</summary>
    private bool ReleaseFromFreeCircle(GameState g, NpcUser leader, string handle, string text)
    {
        // Only a free-circle leader can release someone, and only a member of that leader's own
        // circle.
        if (!leader.Free || FindUser(g, handle) is not { } u || !u.CircleOf.Contains(leader.Id))
            return false;
        LeaveCircle(u, leader.Id);
        // The leader's words are clipped to MaxJournal before being quoted in the memory and the
        // chronicle.
        var why = text.Length > 0 ? $": \"{Prompts.Clip(text, MaxJournal)}\"" : "";
        Remember(u, $"Day {g.Day}: @{leader.Handle} pushed me out of their inner circle{why}", 200);
        Remember(leader, $"Day {g.Day}: I let @{u.Handle} go from my inner circle", BioLength);
        Chronicle(g, $"@{leader.Handle} let @{u.Handle} ({u.Name}) go from their circle{(u.IsMain ? "" : "; they're a side character again")}{why}.");
        return true;
    }

    /// <summary>A leader being gone is the end of their circle too: every member is let go, and recruits
    /// still being fleshed out for them are dropped.</summary>
    private void ReleaseCircleOf(GameState g, NpcUser leader, int day)
    {
        // ToList takes a snapshot first, because LeaveCircle changes the CircleOf sets this query
        // reads.
        foreach (var u in g.Users.Values.Where(u => u.CircleOf.Contains(leader.Id)).ToList())
        {
            LeaveCircle(u, leader.Id);
            // Members who have left the game get no memory of it.
            if (!u.Left) Remember(u, $"Day {day}: @{leader.Handle} is gone, and with them the circle I was part of", 200);
        }
        // Dropping the mark for a pending recruit does not cancel the queued job, which checks
        // membership and slots again when it finishes.
        foreach (var result in _recruiting.Where(kv => kv.Value == leader.Id).Select(kv => kv.Key).ToList())
            _recruiting.Remove(result);
    }

    /// <summary>A short note on the circle someone runs and the circles they are in.</summary>
    public static string CircleNote(GameState g, NpcUser u)
    {
        var bits = new List<string>();
        if (u.Free)
        {
            var members = g.CircleOf(u.Id).Count();
            if (members > 0) bits.Add($"runs a circle of {members}");
        }
        // Someone can be in several circles at once; their leaders are joined with " & ".
        if (u.CircleOf.Count > 0)
            bits.Add("in " + string.Join(" & ", u.CircleOf.Select(id => "@" + Prompts.HandleOf(g, id))) + "'s circle");
        return string.Join(" · ", bits);
    }

    /// <summary>Turns a candidate into a main character account with their personality, storyline and
    /// appearance.</summary>
    private NpcUser NewMainCharacter(GameState g, CharacterCandidate c)
    {
        var u = NamedUser(g, c.Handle, c.Name, c.Bio);
        u.IsMain = true;
        u.AvatarSeed = c.Id;
        u.Personality = c.Personality;
        u.Storyline = c.Storyline;
        u.Appearance = c.Appearance;
        u.Custom = c.Custom;
        if (c.CircleMode.Length > 0) u.CircleMode = c.CircleMode;
        u.FollowerCount = Math.Max(u.FollowerCount, _rng.Next(300, 5000));
        return u;
    }

    // ---------- a player gathering people into the frame ----------

    /// <summary>Turns a gather tag's tokens into the people brought to a scene: "players" is every player
    /// still in the game, "player" the players among the people (or those given), "people"/"them" the people
    /// themselves, "id:" an id, "team:"/"role:" whoever holds that role in a running scenario, and anything
    /// else a handle or name. Everyone named brings their circle team along; whoever is excluded or no longer
    /// in the world is left out.</summary>
    internal static List<string> GatherTeam(GameState g, string? gather, IReadOnlyList<string> people, IReadOnlyList<string>? players = null, IReadOnlyList<string>? except = null)
    {
        var ids = new List<string>();
        // Role holders are added as they are, without their circle teams.
        var roles = new List<string>();
        foreach (var raw in (gather ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Keywords and names may carry a leading @, but the id: test below looks at the
            // untrimmed token.
            var token = raw.TrimStart('@');
            if (token == "players")
                ids.AddRange(g.Players.Values.Where(p => !p.Left).Select(p => p.Id));
            else if (token == "player")
                ids.AddRange(players ?? people.Where(g.IsPlayer).ToList());
            else if (token is "people" or "them")
                ids.AddRange(people);
            else if (raw.StartsWith("id:"))
                ids.Add(raw.Substring(3));
            else if (RoleHolders(g, token) is { } teams)
                roles.AddRange(teams);
            else
                ids.AddRange(GatherNamed(g, token));
        }
        // Everyone named comes with their circle team.
        var team = new List<string>();
        // The first Distinct keeps a person named twice from being expanded into their circle team
        // twice.
        foreach (var id in ids.Distinct().Where(id => StillInWorld(g, id)))
            team.AddRange(CircleTeam(g, id));
        team.AddRange(roles);
        // The last Distinct merges role holders with anyone already brought in through a circle;
        // exclusions are applied only here, at the end.
        return team.Distinct().Where(id => StillInWorld(g, id) && !Excluded(g, id, except)).ToList();
    }

    /// <summary>Whoever, in a started scenario that is not over, is still in it and holds the role named by a
    /// `role:` token, or belongs to the team named by a `team:` token. Null for any other token.</summary>
    private static List<string>? RoleHolders(GameState g, string token)
    {
        var team = token.StartsWith("team:");
        if (!team && !token.StartsWith("role:")) return null;
        // "team:" and "role:" are both five characters long, so one slice works for either prefix.
        var want = ScenarioEngine.Slug(token[5..]);
        return g.Scenarios.Where(r => r.Started && !r.Over)
            .SelectMany(r => r.People.Values.Where(p => !p.Out && (team ? ScenarioRun.TeamOf(r.RoleOf(p.Id)) == want : p.Role == want)).Select(p => p.Id))
            .Distinct().ToList();
    }

    /// <summary>Whether someone is ruled out by the exceptions: a `team:` entry excludes everyone on that
    /// team, and the other entries are matched against the person.</summary>
    internal static bool Excluded(GameState g, string id, IReadOnlyList<string>? except)
    {
        if (except is not { Count: > 0 })
            return false;
        foreach (var raw in except)
        {
            var name = (raw ?? "").Trim();
            // RoleHolders never returns null for a team: token, so the null-forgiving operator
            // holds here.
            if (name.StartsWith("team:") && RoleHolders(g, name)!.Contains(id))
                return true;
        }
        return OpenToMatches(g, id, except.Where(x => !(x ?? "").Trim().StartsWith("team:")).ToList());
    }

    /// <summary>Whoever a gather name or handle picks out: the player playing that character, a player by
    /// handle, or a pack user. A pack group's name brings whoever is playing one of its characters, else its
    /// leader, else every member still in the world.</summary>
    private static IEnumerable<string> GatherNamed(GameState g, string handle)
    {
        if (handle.Length == 0) yield break;
        // Lookup order decides ties: the player playing that character wins, then a player by
        // handle, then a pack user, and only then a group name.
        if (PlayedBy(g, handle) is { Left: false } p) { yield return p.Id; yield break; }
        if (g.Players.Values.FirstOrDefault(p => !p.Left && SameHandle(p.Handle, handle)) is { } named) { yield return named.Id; yield break; }
        if (PackUser(g, handle) is { Left: false } u) { yield return u.Id; yield break; }
        if (g.Pack is not { } pack) yield break;
        var circle = pack.Circle.Concat(pack.Reserved).Where(c => c.Group.Length > 0 && SameHandle(c.Group, handle)).ToList();
        if (circle.Count == 0) yield break;
        // A group brings its playing player if there is one, else its leader's account; each
        // member is brought only when neither exists.
        var person = circle.Select(c => PlayedBy(g, c.Handle)).FirstOrDefault(p => p is { Left: false })?.Id
            ?? (circle.FirstOrDefault(c => c.Leader) is { } leadPc && PackUser(g, leadPc.Handle) is { Left: false } lu ? lu.Id : null);
        if (person is not null) { yield return person; yield break; }
        foreach (var c in circle)
            if (PackUser(g, c.Handle) is { Left: false } cu) yield return cu.Id;
    }

    /// <summary>The people someone brings along: a player or someone leading a circle comes as themselves,
    /// a circle member brings the leaders of their circles instead, and anyone else comes alone.</summary>
    internal static List<string> CircleTeam(GameState g, string id)
    {
        var team = new List<string>();
        void Add(string x) { if (!team.Contains(x)) team.Add(x); }
        bool NpcInWorld(string x) => StillInWorld(g, x);

        // A player, or someone who still leads at least one member who has not left, always comes
        // as themselves, even when they also belong to someone else's circle.
        if (g.IsPlayer(id) || g.CircleOf(id).Any(u => !u.Left)) Add(id);
        else if (g.Users.GetValueOrDefault(id) is { } user
            && user.CircleOf.Where(NpcInWorld).ToList() is { Count: > 0 } circle)
        {
            // A circle member comes as the leaders of their circles, not as themselves; leaders no
            // longer in the world are skipped, and if none are left the member comes alone.
            foreach (var other in circle) Add(other);
        }
        else Add(id);
        return team.Distinct().ToList();
    }

    /// <summary>Whoever of the team is free and is not already in a planned scene at another place.</summary>
    internal static List<string> GatherFree(GameState g, IEnumerable<string> team, Func<string, bool> free, string placeId)
        => team.Where(free).Where(id => !g.Scenes.Any(s => s.Planned && s.ParticipantIds.Contains(id) && s.PlaceId.Length > 0 && s.PlaceId != placeId)).ToList();

    /// <summary>Moves everyone in a scene to its place, with the scene's title unless the scene is
    /// unseen.</summary>
    internal static void GatherTo(GameState g, DayEvent scene)
    {
        if (g.Map?.Place(scene.PlaceId) is not { } place)
            return;
        foreach (var id in scene.ParticipantIds)
            MoveTo(g, id, place, scene.Unseen ? null : scene.Title);
    }

    // ---------- group chats ----------

    /// <summary>Marks a group chat as due a reply from its characters.</summary>
    internal void GroupReplyDue(string groupId)
    {
        lock (Sync) _groupReplyDue.Add(groupId);
    }

    /// <summary>The group chats the signed-in player has ever been in, the most recently active first.</summary>
    public List<GroupChat> Groups()
    {
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { } me) return [];
            return g.Groups.Where(c => c.WasEverMember(me.Id))
                .OrderByDescending(c => c.VisibleTo(me.Id).LastOrDefault()?.At ?? c.CreatedAt)
                .ToList();
        }
    }

    public GroupChat? GetGroup(string id)
    {
        lock (Sync) return State?.Groups.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>The messages in a group chat that the player can see.</summary>
    public List<GroupMessage> GroupMessages(string id)
    {
        lock (Sync)
        {
            if (State?.Groups.FirstOrDefault(c => c.Id == id) is not { } g || CurrentPlayer is not { } me)
                return [];
            return g.VisibleTo(me.Id).ToList();
        }
    }

    /// <summary>The player's group chats with something new in them.</summary>
    public int UnreadGroups
    {
        // This reads State without a null check, so it assumes a game is loaded whenever there is
        // a current player.
        get { lock (Sync) return CurrentPlayer is { } me ? State.Groups.Count(c => c.UnreadBy.Contains(me.Id)) : 0; }
    }

    public void MarkGroupRead(string id)
    {
        lock (Sync)
        {
            if (CurrentPlayer is { } me)
                State.Groups.FirstOrDefault(c => c.Id == id)?.UnreadBy.Remove(me.Id);
        }
        Notify();
    }

    /// <summary>Starts a group chat with these people, the player in it. Returns null when there is no game,
    /// the player has left, or no group could be started.</summary>
    public GroupChat? CreateGroup(string name, IEnumerable<string> memberIds)
    {
        // These checks happen outside the lock; StartGroup runs inside it, and the save and notify
        // happen only after it is released.
        if (State is not { } g || CurrentPlayer is not { Left: false } me) return null;
        GroupChat? c;
        lock (Sync) c = StartGroup(g, me.Id, name, memberIds);
        if (c is not null) { SaveQuietly(); Notify(); }
        return c;
    }

    public bool InviteToGroup(string groupId, string memberId) =>
        GroupChange(groupId, (g, c, me) => AddToGroup(g, c, me.Id, memberId));

    public bool KickFromGroup(string groupId, string memberId) =>
        GroupChange(groupId, (g, c, me) => RemoveFromGroup(g, c, me.Id, memberId, kicked: true));

    public bool LeaveGroup(string groupId) =>
        GroupChange(groupId, (g, c, me) => RemoveFromGroup(g, c, me.Id, me.Id, kicked: false));

    private bool GroupChange(string groupId, Func<GameState, GroupChat, Player, bool> change)
    {
        bool done;
        lock (Sync)
        {
            if (State is not { } g || CurrentPlayer is not { Left: false } me
                || g.Groups.FirstOrDefault(c => c.Id == groupId) is not { } c)
                return false;
            // The change runs inside the lock; saving and notifying wait until it is released, and
            // happen only when something changed.
            done = change(g, c, me);
        }
        if (done) { SaveQuietly(); Notify(); }
        return done;
    }

    /// <summary>The player's line in a group chat. When the group has characters in it, they are queued to
    /// reply.</summary>
    public void SendGroupMessage(string groupId, string text, PictureDraft? picture = null)
    {
        text ??= "";
        if (State is not { } g ||
            (string.IsNullOrWhiteSpace(text) && (picture?.IsEmpty ?? true)) ||
            CurrentPlayer is not { Left: false } me)
            return;

        bool toPack;
        bool offStory;
        lock (Sync)
        {
            // While the characters are still typing, new messages from the player are ignored, so
            // a group has only one reply in progress at a time.
            if (g.Groups.FirstOrDefault(c => c.Id == groupId) is not { } group || group.Typing
                || !group.IsMember(me.Id))
                return;

            toPack = HasCharacters(g, group);

            // A group with no characters in a multiplayer game is just between players: it needs no turn
            // and counts as no action.
            offStory = !toPack && g.Multiplayer;

            // Messages that need a turn are refused when the player has no action left; an
            // off-story message is always allowed.
            if (!offStory && !CanAct) return;

            var pic = MakePicture(g, picture, me.Id);
            // The trimmed text is tested again because MakePicture may return no picture even when
            // a draft was given.
            if (text.Trim().Length == 0 && pic is null) return;

            AddGroupMessage(g, group, me.Id, text.Trim(), picture: pic);
            // Clearing the due mark keeps the queued reply below from being run a second time.
            if (toPack) { group.Typing = true; _groupReplyDue.Remove(groupId); }
            if (!offStory) CountAction(me);
        }
        // Off-story messages skip the queue and AfterAction, since they counted as no action.
        if (offStory) { SaveQuietly(); Notify(); return; }

        Notify();
        if (toPack)
        {
            var pid = me.Id;
            EnqueueFor(pid, "Waiting for the group to reply",
                () => RunGroupTurnAsync(groupId, pid, default),
                _ => { lock (Sync) State.Groups.FirstOrDefault(c => c.Id == groupId)?.Typing = false; SaveQuietly(); Notify(); });
        }
        AfterAction(me);
    }
}
