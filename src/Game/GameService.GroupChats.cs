using System.Globalization;
using System.Text.RegularExpressions;
using Brinobex.Game.Compute;

namespace Brinobex.Game;

public partial class GameService
{
    // =============================================================
    // Group chats
    //

    /// <summary>A new group, started from an invite list.</summary>
    private GroupChat? StartGroup(GameState g, string ownerId, string name, IEnumerable<string> memberIds)
    {
        // The owner is dropped from the invite list because they are added separately below, and
        // the cap of 24 invitees plus the owner matches the limit of 25 that AddToGroup enforces.
        var members = memberIds.Where(id => id != ownerId && IsReachable(g, id)).Distinct().Take(GroupChat.MaxMembers - 1).ToList();
        // An invite list that is empty or names nobody reachable starts no group, so callers must
        // handle null.
        if (members.Count == 0) return null;

        var now = DateTime.UtcNow;
        var chat = new GroupChat
        {
            Name = Prompts.Clip(string.IsNullOrWhiteSpace(name)
                ? string.Join(", ", new[] { ownerId }.Concat(members).Select(id => FirstName(g, id)))
                : Prompts.CleanGenerated(name), 60),
            OwnerId = ownerId,
            CreatedDay = g.Day,
            CreatedAt = now,
        };
        // The owner is added first, with the same JoinedAt as the invitees, so ties in the
        // hand-over order fall back to list order and the owner comes first.
        chat.Members.Add(new GroupMembership { Id = ownerId, JoinedAt = now, JoinedDay = g.Day });
        foreach (var id in members) chat.Members.Add(new GroupMembership { Id = id, JoinedAt = now, JoinedDay = g.Day });
        g.Groups.Add(chat);

        // This is a system line, so it marks nobody unread; invitees learn about the group through
        // the notices below instead.
        SystemLine(g, chat, $"@{Prompts.HandleOf(g, ownerId)} started \"{chat.Name}\" with {string.Join(", ", members.Select(id => "@" + Prompts.HandleOf(g, id)))}");
        foreach (var pl in members.Select(g.PlayerById).Where(p => p is not null))
            pl!.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Dm, Text = $"👥 @{Prompts.HandleOf(g, ownerId)} added you to the group \"{chat.Name}\"" });
        return chat;
    }

    /// <summary>Add someone. Only the owner adds, and only someone still in the game (see IsReachable).</summary>
    private bool AddToGroup(GameState g, GroupChat chat, string byId, string memberId)
    {
        // Refusing existing members keeps a person from holding two current memberships, which the
        // single First lookup in RemoveFromGroup relies on.
        if (chat.OwnerId != byId || chat.IsMember(memberId) || !IsReachable(g, memberId) || chat.Current.Count() >= GroupChat.MaxMembers) return false;
        chat.Members.Add(new GroupMembership { Id = memberId, JoinedAt = DateTime.UtcNow, JoinedDay = g.Day });
        SystemLine(g, chat, $"@{Prompts.HandleOf(g, byId)} added @{Prompts.HandleOf(g, memberId)}");
        var target = g.PlayerById(memberId);
        if (target is not null) target.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Dm, Text = $"👥 @{Prompts.HandleOf(g, byId)} added you to \"{chat.Name}\"" });
        return true;
    }

    /// <summary>Leave, or be removed by the owner. The owner leaving hands the group on to the longest-standing member.</summary>
    private bool RemoveFromGroup(GameState g, GroupChat chat, string byId, string memberId, bool kicked)
    {
        if (!chat.IsMember(memberId)) return false;
        // A kick needs the owner acting on someone other than themselves; owners leave through the
        // non-kick path.
        if (kicked && (chat.OwnerId != byId || memberId == byId)) return false; // only the owner kicks, and not themselves
        if (!kicked && byId != memberId) return false; // people leave for themselves

        SystemLine(g, chat, kicked ? $"@{Prompts.HandleOf(g, byId)} removed @{Prompts.HandleOf(g, memberId)}" : $"@{Prompts.HandleOf(g, memberId)} left");
        // The membership is stamped with LeftAt rather than removed, so chat.Current no longer
        // includes it afterwards, and the ownership hand-over below picks only from those still
        // present.
        var left = chat.Current.First(m => m.Id == memberId);
        left.LeftAt = DateTime.UtcNow;
        left.HowLeft = kicked ? "kicked" : "left";
        // A removed member must not keep an unread badge for a group they can no longer open.
        chat.UnreadBy.Remove(memberId);
        if (kicked && g.PlayerById(memberId) is Player removedPlayer)
            removedPlayer.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Dm, Text = $"👥 @{Prompts.HandleOf(g, byId)} removed you from \"{chat.Name}\"" });
        if (kicked && g.Users.TryGetValue(memberId, out var kickedUser))
            Remember(kickedUser, $"Day {g.Day}: @{Prompts.HandleOf(g, byId)} kicked me out of the group \"{chat.Name}\"", BioLength);

        if (chat.OwnerId == memberId)
        {
            // This runs after the leaver's LeftAt is set, so the owner can't pick themselves. If
            // nobody is left, OwnerId keeps pointing at the departed owner.
            var next = chat.Current.OrderBy(m => m.JoinedAt).FirstOrDefault();
            if (next is not null)
            {
                chat.OwnerId = next.Id;
                SystemLine(g, chat, $"@{Prompts.HandleOf(g, next.Id)} now runs the group");
                if (g.PlayerById(next.Id) is Player nextPlayer)
                    nextPlayer.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.Dm, Text = $"👥 You now run \"{chat.Name}\"" });
            }
        }
        return true;
    }

    /// <summary>Post a message; it waits in each other member's group badge until they open it.</summary>
    private void AddGroupMessage(GameState g, GroupChat chat, string authorId, string text, DateTime? at = null, Picture? picture = null)
    {
        chat.Messages.Add(new GroupMessage { AuthorId = authorId, Text = text, Day = g.Day, At = at ?? DateTime.UtcNow, Picture = picture });
        // Only human players get an unread mark, and never the author. Characters learn of
        // messages through reply turns instead.
        foreach (var id in chat.CurrentIds.Where(id => id != authorId && g.IsPlayer(id))) chat.UnreadBy.Add(id);
    }

    /// <summary>A line that is the group's own (someone joining or dropping out), not spoken by anyone. Nobody is notified over these.</summary>
    private static void SystemLine(GameState g, GroupChat chat, string text)
        => chat.Messages.Add(new GroupMessage { Text = text, Day = g.Day, System = true });

    /// <summary>Whether any of the members is a character rather than a human player.</summary>
    private static bool HasCharacters(GameState g, GroupChat chat)
        => chat.CurrentIds.Any(id => g.Users.TryGetValue(id, out var u) && !u.Left);

    /// <summary>Whether a group has a character in it; always true outside multiplayer.</summary>
    public bool GroupHasCharacters(string groupId)
    {
        lock (Sync)
        {
            var g = State;
            // In single-player this always answers true, even for an unknown groupId. In
            // multiplayer, a missing group counts as having no characters.
            return g is not null && (!g.Multiplayer || g.Groups.FirstOrDefault(c => c.Id == groupId) is { } chat && HasCharacters(g, chat));
        }
    }

    /// <summary>Whether someone is still around to be added: a player or character who hasn't left.</summary>
    private static bool IsReachable(GameState g, string id) =>
        g.PlayerById(id) is { Left: false } || g.Users.TryGetValue(id, out var u) && !u.Left;

    /// <summary>A member's first name, for naming a new group after its members.</summary>
    private static string FirstName(GameState g, string id)
    {
        var name = g.PlayerById(id)?.Name ?? (g.Users.TryGetValue(id, out var u) ? u.Name : "?");
        return name.Split(' ')[0];
    }

    /// <summary>
    /// Which members of a group answer it, picked without asking the model: those the last
    /// message names (by handle, or by a first name of three letters or more), then the owner,
    /// then the most recent speakers, then at random. Whoever wrote last doesn't answer themselves.
    /// </summary>
    private List<string> PickGroupResponders(GameState g, GroupChat chat, int max)
    {
        var chars = chat.CurrentIds.Where(id => g.Users.TryGetValue(id, out var u) && !u.Left).ToList();
        var last = chat.Messages.LastOrDefault(m => !m.System);
        var text = last?.Text ?? "";
        var recent = chat.Messages.Where(m => !m.System).TakeLast(8).Select(m => m.AuthorId).Reverse().ToList();

        // The last author is dropped before sorting, so with a single character who just spoke,
        // nobody is picked.
        return chars.Where(id => id != last?.AuthorId)
            .OrderByDescending(id =>
            {
                var u = g.Users[id];
                var first = u.Name.Split(' ')[0];
                // Only first names of three letters or more count, so short names like "Al" don't
                // match common words. The word boundary keeps "Sam" from matching inside "Samuel".
                return NpcUser.Mentions(text, u.Handle) || (first.Length >= 3 && Regex.IsMatch(text, $@"\b{Regex.Escape(first)}\b", RegexOptions.IgnoreCase));
            })
            .ThenByDescending(id => id == chat.OwnerId)
            .ThenBy(id => recent.IndexOf(id) is var i && i < 0 ? int.MaxValue : i)
            .ThenBy(_ => _rng.Next())
            .Take(max)
            .ToList();
    }

    /// <summary>The pending group-reply turns, as work for the scheduler, skipping any group already typing or busy.</summary>
    private IEnumerable<IdleTask> GroupReplyTasks(GameState g, Func<string, bool> free)
    {
        List<GroupChat> due;
        lock (Sync)
        {
            // Due ids for groups that no longer exist would otherwise stay in the set for ever.
            _groupReplyDue.RemoveWhere(id => g.Groups.All(c => c.Id != id)); // groups since deleted and emptied
            due = g.Groups.Where(c => _groupReplyDue.Contains(c.Id) && !c.Typing && free("group:" + c.Id)).ToList();
        }
        foreach (var chat in due)
        {
            var gid = chat.Id;
            yield return new IdleTask("group:" + gid, $"\"{chat.Name}\" is buzzing", 1, async ct =>
            {
                lock (Sync)
                {
                    // This is checked again at run time because the task may have been queued
                    // before another path started typing or took the due mark. Remove returning
                    // false means someone else claimed it.
                    if (chat.Typing || !_groupReplyDue.Remove(gid)) return;
                    chat.Typing = true;
                }
                try
                {
                    await RunGroupTurnAsync(gid, null, ct);
                }
                catch (OperationCanceledException)
                {
                    // Putting the id back keeps a cancelled turn due. It is rethrown so the
                    // scheduler sees the cancellation.
                    lock (Sync) _groupReplyDue.Add(gid); // the turn was refused, not answered: it stays due for a later day
                    throw;
                }
                finally
                {
                    lock (Sync) chat.Typing = false;
                }
            }, true, WorkLoad.Hard);
        }
    }

    /// <summary>Carries out a character's group action: posting, starting, inviting, kicking or leaving.</summary>
    private bool CharacterGroupAction(GameState g, NpcUser u, string action, CharacterTurnResult r, string text, IReadOnlyList<GroupChat> groups)
    {
        // A character who has a single group in view gets that group whatever name the model gave.
        GroupChat? ChatNamed() => groups.FirstOrDefault(c => c.Name.Equals(r.Group, StringComparison.OrdinalIgnoreCase) || groups.Count == 1);
        // Characters are matched by self-name or mention, but players only by self-name, so a
        // loose mention never resolves to a player.
        string? Person(string? raw) =>
            !string.IsNullOrWhiteSpace(raw) && g.Users.Values.FirstOrDefault(x => NpcUser.IsSelf(raw, x.Name, x.Handle) || NpcUser.Mentions(raw, x.Name, x.Handle)) is NpcUser who ? who.Id :
            !string.IsNullOrWhiteSpace(raw) && g.Players.Values.FirstOrDefault(x => NpcUser.IsSelf(raw, x.Name, x.Handle)) is Player pl ? pl.Id : null;

        switch (action)
        {
            case "group_message":
            {
                if (text.Length == 0) return false;
                var chat = ChatNamed();
                if (chat is null) return false;
                var picture = Attach(g, u, ref text, r.Picture);
                AddGroupMessage(g, chat, u.Id, text, picture: picture);
                // A reply is only triggered when a player is present. The chance of one comes from
                // ExposeOnCrit.
                if (chat.CurrentIds.Any(m => g.IsPlayer(m)) && _rng.NextDouble() < ExposeOnCrit)
                {
                    if (_settings.Llm.IdleActivity) _groupReplyDue.Add(chat.Id);
                    else
                    {
                        chat.Typing = true;
                        var gid = chat.Id;
                        // The clear-typing callback is passed so the queued turn can reset Typing
                        // even if it never runs.
                        Enqueue($"\"{chat.Name}\" is buzzing", () => RunGroupTurnAsync(gid, null, default), _ => chat.Typing = false, null);
                    }
                }
                return true;
            }

            case "create_group":
                // Names that resolve to nobody are dropped silently. If none resolve, StartGroup
                // returns null and the action fails.
                var invited = r.Invite.Select(Person).Where(id => id is not null).Select(id => id!).ToList();
                var started = StartGroup(g, u.Id, r.GroupName, invited);
                if (started is null) return false;
                if (text.Length > 0)
                    AddGroupMessage(g, started, u.Id, text);
                Chronicle(g, $"@{u.Handle} privately started a group chat \"{started.Name}\" with {string.Join(", ", started.CurrentIds.Where(m => m != u.Id).Select(m => "@" + Prompts.HandleOf(g, m)))}");
                return true;

            case "group_invite":
                var invitee = ChatNamed();
                if (invitee is null) return false;
                var toAdd = Person(r.Target);
                if (toAdd is null) return false;
                return AddToGroup(g, invitee, u.Id, toAdd);

            case "group_kick":
                var kickGroup = ChatNamed();
                if (kickGroup is null) return false;
                var kicked = Person(r.Target);
                if (kicked is null) return false;
                if (!RemoveFromGroup(g, kickGroup, u.Id, kicked, kicked: true)) return false;
                Chronicle(g, $"@{u.Handle} privately kicked @{Prompts.HandleOf(g, kicked)} out of \"{kickGroup.Name}\"");
                return true;

            case "group_leave":
                var left = ChatNamed();
                if (left is null) return false;
                // The parting message is posted before removal, while the character is still a
                // member and the message can reach the others.
                if (text.Length > 0)
                    AddGroupMessage(g, left, u.Id, text);
                return RemoveFromGroup(g, left, u.Id, u.Id, kicked: false);
        }
        return false;
    }

    public bool Watching { get { lock (Sync) return CurrentPlayer is { Left: true }; } }

    /// <summary>True when there are players and every one of them has left.</summary>
    private static bool EveryoneLeft(GameState g) => g.Players.Count > 0 && g.Players.Values.All(p => p.Left);

    /// <summary>Marks someone gone, tells their characters and the other players, and chronicles it. Idempotent.</summary>
    private void WritePlayerOut(GameState g, Player p, string? reason)
    {
        // Returning early makes repeat calls harmless, and it also means the notices and the
        // chronicle entry go out once only.
        if (p.Left) return;
        p.Left = true;
        p.LeftReason = Prompts.Clip(Prompts.CleanGenerated(reason ?? ""), 200);
        p.LeftDay = g.Day;
        // Settling runs before the notices because it reads p.Left, which was set just above.
        SettleLeftPlayer(g, p);
        var why = p.LeftReason.Length > 0 ? $": {p.LeftReason}" : ".";
        p.Notices.Add(new Notice
        {
            Day = g.Day,
            Kind = NoticeKind.System,
            Text = p.Id == g.HostId
                ? $"👋 You've left Brinobex{why} You're still the host: you now watch the whole world as a spectator, and the game carries on for everyone."
                : $"👋 You've left Brinobex{why} You can still watch the world, but you can't post, message or make plans any more."
        });
        foreach (var other in g.Players.Values.Where(o => o != p))
            other.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, UserId = p.Id, Text = $"👋 {p.Name} (@{p.Handle}) has left Brinobex{why}" });
        Chronicle(g, $"@{p.Handle} ({p.Name}) left Brinobex{why}");
        // The main characters are the ones who'd notice, and the ones likeliest to miss them.
        foreach (var n in g.MainCharacters)
            Remember(n, $"Day {g.Day}: @{p.Handle} left Brinobex{why}", 200);
    }

    /// <summary>
    /// Keeps a tonight that's waiting only on someone who's just left from being left
    /// hanging: their unanswered invites settle as refusals, and a night that now has
    /// nobody in it anywhere gets to pass.
    /// </summary>
    private static void SettleLeftPlayer(GameState g, Player p)
    {
        // This only acts on players already marked as left, so calling it for someone still
        // playing does nothing.
        if (!p.Left) return;
        p.ReadyForNight = true;
        if (p.Plan is { } plan)
            foreach (var i in plan.Invites.Where(i => i.Accepted is null))
                i.Accepted = false;
        p.Plan = null;
        // Their invites to tonight's plans that they haven't already turned down:
        // politely called off, exactly as if they'd left at the door.
        foreach (var x in g.CharacterPlans.Where(x => x.Day == g.Day).Concat(g.Players.Values.Select(x => x.Plan).OfType<DayEvent>()))
            foreach (var i in x.Invites.Where(i => i.UserId == p.Id && i.Accepted != false))
            {
                i.Accepted = false;
                i.Reply = "(left Brinobex)";
            }
        // A night waiting on this player is released so the other players aren't held up.
        if (AnyEventPending(g) && !p.NightDone)
            LetNightPass(g, p, null);
        p.EventPending = false;
        CallOffPlansOf(g, p.Id);
    }

    /// <summary>
    /// Someone has left the game for good: their own standing plans (people cancel
    /// those), and the callbacks other people had pencilled the departed in as
    /// attending, which settle as refusals. plans are dated ahead now, so removal
    /// has to take its diary entry with it, and every day that had it as attending
    /// gets redrawn.
    /// </summary>
    internal static void CallOffPlansOf(GameState g, string id)
    {
        var name = g.PlayerById(id) is { } gone ? $"{gone.Name} (@{gone.Handle})" : g.Users.TryGetValue(id, out var u) ? $"{u.Name} (@{u.Handle})" : "Someone";
        void CalledOff(DayEvent plan, string day) =>
            Chronicle(g, $"{name}'s \"{plan.Title}\" ({day}) is off: they've left Brinobex");
        if (g.PlayerById(id) is { } who)
            foreach (var plan in who.PlansAhead.ToList())
            {
                who.PlansAhead.Remove(plan);
                // Calendar entries made for a plan carry the plan's id in Note, so deleting the
                // plan takes its diary entry with it.
                g.Calendar.RemoveAll(e => e.By == "plan" && e.Note == plan.Id);
                CalledOff(plan, g.DayLabel(plan.Day));
            }
        // Only today's and future plans are cancelled. Past ones stay as they were.
        foreach (var plan in g.CharacterPlans.Where(x => x.OrganizerId == id && x.Day >= g.Day).ToList())
        {
            g.CharacterPlans.Remove(plan);
            g.Calendar.RemoveAll(e => e.By == "plan" && e.Note == plan.Id);
            CalledOff(plan, plan.Day == g.Day ? "Tonight" : g.DayLabel(plan.Day));
        }
        foreach (var p in g.Players.Values)
            foreach (var plan in p.PlansAhead.Concat([p.Plan!]).Where(x => x is not null))
                if (plan.Invites.FirstOrDefault(i => i.UserId == id && i.Accepted is null) is { } i)
                {
                    i.Accepted = false;
                    i.Reply = "(left Brinobex)";
                    // The calendar is only resynced for future plans. Tonight's plan has no diary
                    // entry of its own.
                    if (p.PlansAhead.Contains(plan)) SyncPlanCalendar(g, plan, p.Id); // the diary entry goes
                }
        foreach (var plan in g.CharacterPlans.Where(x => x.Day >= g.Day))
            foreach (var i in plan.Invites.Where(i => i.UserId == id && i.Accepted is null))
            {
                i.Accepted = false;
                i.Reply = "(left Brinobex)";
                // Today's plans need no redraw. Future ones are redrawn for their organiser.
                if (plan.Day > g.Day && plan.OrganizerId is not null) SyncPlanCalendar(g, plan, plan.OrganizerId); // and theirs comes down
            }
    }

    /// <summary>Whether this player is lending their AI through a connected worker.</summary>
    public bool IsSharingAi(string playerId) => _pool.Workers.Any(w => w.PlayerId == playerId && w.LendsAi && w.Connected);

    // internal until settings returns to this page
    internal bool CountGuestsAsLending { get; set; }

    public Lending LendingOf(string? playerId, bool host = false)
    {
        if (playerId is null || host) return Lending.NotNeeded;
        lock (Sync)
        {
            var g = State;
            // Lending is never asked of single-player games or of the host.
            if (g is null || !g.Multiplayer || playerId == g.HostId) return Lending.NotNeeded;
            // a lending offer made in the same breath as signing in: the ping may outlast the page
            var p = (g.PlayerById(playerId) ?? g.Arriving.FirstOrDefault(a => a.Id == playerId));
            if (p is null || p.Left) return Lending.NotNeeded;
        }
        // This runs outside Sync. The pool is read without the game lock.
        if (CountGuestsAsLending || IsSharingAi(playerId)) return Lending.Sharing;

        // not sharing yet (or only just switched off): the room draws it as "connecting", rather than flickering through not-sharing
        var since = _worldLendGraceFrom;
        // The later of the world-wide and the per-player grace start wins, so either one can
        // extend the window.
        lock (_lendGraceFrom) if (_lendGraceFrom.TryGetValue(playerId, out var mine) && mine > since) since = mine;
        return DateTime.UtcNow - since < LendGrace ? Lending.Connecting : Lending.NotSharing;
    }

    // internal until settings returns to this page
    internal void StartLendGrace(string playerId)
    {
        lock (_lendGraceFrom) _lendGraceFrom[playerId] = DateTime.UtcNow;
        RedrawAfterGrace();
    }

    /// <summary>Opens the grace window for every player at once.</summary>
    private void StartWorldLendGrace()
    {
        _worldLendGraceFrom = DateTime.UtcNow;
        RedrawAfterGrace();
    }

    /// <summary>
    /// The redraw waits one second past the grace window, so the state has moved from connecting to
    /// not-sharing by the time it is drawn.
    /// </summary>
    private void RedrawAfterGrace() => Task.Delay(LendGrace + TimeSpan.FromSeconds(1)).ContinueWith(_ => Notify(), TaskScheduler.Default);

    /// <summary>Whoever has just stopped lending gets a grace window before they count as not sharing.</summary>
    private void OnHelpersChanged()
    {
        var sharing = _pool.Workers.Where(w => w.PlayerId is not null && w.LendsAi && w.Connected).Select(w => w.PlayerId!).ToHashSet();
        List<string> eased;
        lock (_lendGraceFrom)
        {
            // Only players who were sharing and have stopped get a grace window. Newly sharing
            // players need none.
            eased = _sharingNow.Except(sharing).ToList();
            _sharingNow = sharing;
        }
        foreach (var id in eased) StartLendGrace(id);
        Notify();
    }

    /// <summary>Lobby chat, shown on the lobby and carried into the game afterwards. Enough to agree on a world.</summary>
    public void LobbySay(string text, bool host = false)
    {
        // A null text is treated as empty, and empty text posts nothing.
        text = Prompts.Clip((text ?? "").Trim(), 400);
        if (text.Length == 0) return;
        lock (Sync)
        {
            var g = State;
            if (g is null || !g.Lobby) return;
            // host is true for the navbar's lobby (the host's account), where CurrentPlayer is for the player's own page,
            // which may be a guest's or so the host is signed in as themselves (and so likely a player too).
            if (CurrentPlayer is { } p) g.LobbyChat.Add(new LobbyMessage { PlayerId = p.Id, Name = p.Name, Text = text });
            else if (host) g.LobbyChat.Add(new LobbyMessage { PlayerId = "host", Name = "Host", Text = text });
            else return;
            // The chat is capped at 200 messages. Each post over the cap drops the oldest message,
            // so at most one is removed per post.
            if (g.LobbyChat.Count > MaxLobbyChat) g.LobbyChat.RemoveAt(0);
        }
        Notify();
    }
}
