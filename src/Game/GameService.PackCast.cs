using Brinobex.Game.Packs;

namespace Brinobex.Game;

public sealed partial class GameService
{
    private void PackAccessEffects(GameState g, List<ScenarioEffect> effects, string actorId, string targetId)
    {
        foreach (var e in effects.Where(e => ScenarioEngine.NoScenarioKinds.Contains(e.Kind)))
        {
            // Chance 0 or 100 and up means always; anything between is a percent roll, so 30
            // passes on rolls 0..29.
            if (e.Chance is > 0 and < 100 && _rng.Next(100) >= e.Chance) continue;
            if (e.Kind == "story_dates")
            {
                SetStoryDates(g, e.Value == 1);
                continue;
            }
            if (e.Kind == "set_home" && e.Handle.Length > 0)
            {
                // A new central story: people named by handle change their home too.
                StoryHome(g, new ScenarioCommand("set_home", actorId, new(), targetId, e.Handle, e.Text, 0, "", false) { At = e.At });
                continue;
            }
            // "everyone" with no circle and no handle is the broad case: the target list stays
            // empty and the effect is told "everyone" instead.
            var all = e.Who == "everyone" && e.Circle.Length == 0 && e.Handle.Length == 0;
            // Built fresh per effect so a player who left, or a character added by an earlier
            // effect, is seen.
            var every = g.Players.Values.Where(p => !p.Left).Select(p => p.Id)
                .Concat(g.MainCharacters.Select(u => u.Id)).ToList();
            // OfType<string> drops a null actor or target, so "both" with no target becomes just
            // the actor.
            var who = all ? new List<string>() : (e.Who switch
            {
                "actor" => [actorId],
                "target" => [targetId],
                "both" => [actorId, targetId],
                "everyone" => every.ToArray(),
                "others" => every.Where(id => id != actorId).ToArray(),
                _ => Array.Empty<string>()
            }).OfType<string>().ToList();
            // A circle may name handles too, besides the actor, the target and the players.
            var gather = string.Join(",", e.Circle.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x switch
                {
                    "actor" => actorId is null ? "" : "id:" + actorId,
                    "target" => targetId is null ? "" : "id:" + targetId,
                    "players" => "players",
                    _ => "@" + x.TrimStart('@')
                })
                .Where(x => x.Length > 0));
            // Only set_home without a handle gets here; in the broad case it is given every
            // present player and main character as an explicit list.
            if (e.Kind == "set_home") StoryHome(g, new("set_home", actorId, all ? every : who, targetId, "", e.Text, 0, "", false) { At = e.At });
            else AccessEffect(g, new(e.Kind, actorId, who, targetId, e.Handle, all ? "everyone" : "", 0, e.At, false) { Gather = gather });
        }
    }

    /// <summary>
    /// An empty scenario id means the first run; a named one that no run matches gives null.
    /// </summary>
    private static ScenarioRun? PackRun(GameState g, string scenario) => scenario.Length > 0
        ? g.Scenarios.FirstOrDefault(r => r.Spec.Id == scenario)
        : g.Scenarios.FirstOrDefault();

    /// <summary>Character joins bring due pack characters into the world: NPCs for the
    /// village, extras for the story.</summary>
    private void PackArrivals(GameState g)
    {
        var pack = g.Pack;
        if (pack is null) return;
        var changed = false;
        // ToList snapshots the due entries so they can be removed from Arrivals inside the loop.
        foreach (var c in pack.Arrivals.Where(c => c.ArrivesDay <= g.Day).ToList())
        {
            // Removed before the checks, so a due arrival skipped for being played or already main
            // is gone for good, not retried tomorrow.
            pack.Arrivals.Remove(c);
            var existing = PackUser(g, c.Handle);
            if (PlayedBy(g, c.Handle) is not null) continue; // someone is playing them
            if (existing is not null && existing.IsMain) continue;
            // A present, non-main account of the same handle is passed on as the origin; one that
            // has left is not.
            var origin = existing is not null && !existing.Left ? existing.Handle : null;
            var cand = PackCandidate(g, c, origin);
            var npc = AddFreeMainCharacter(g, cand);
            if (c.FirstPost.Length > 0)
                AddNpcPost(g, new GenPost { Handle = npc.Handle, Name = npc.Name, Bio = npc.Bio, Text = c.FirstPost });
            EnsureMilestone(g, npc.Id);
            changed = true;
        }
        foreach (var c in pack.SideArrivals.Where(c => c.ArrivesDay <= g.Day).ToList())
        {
            pack.SideArrivals.Remove(c);
            if (PlayedBy(g, c.Handle) is not null) continue;
            var npc = PackSideCharacter(g, c);
            if (c.FirstPost.Length > 0)
                AddNpcPost(g, new GenPost { Handle = npc.Handle, Name = npc.Name, Bio = npc.Bio, Text = c.FirstPost });
            changed = true;
        }
        // Syncing, stats and relationships run only once, after all arrivals, and only when
        // someone actually came.
        if (!changed) return;
        SyncScenarioPeople(g);
        PackStartingStats(g);
        PackRelationships(g);
    }

    /// <summary>Pack relationships: a pair of characters are seeded with the same history
    /// both ways; only what involves the player is spoken by holding the relationship.</summary>
    private void PackRelationships(GameState g)
    {
        if (g.Pack is not { Relationships.Count: > 0 } pack) return;
        // Pairs written in both directions each carry their own note, so the mirrored copy is only
        // added for one-way entries.
        var hasReverse = pack.Relationships.Select(x => (x.From, x.To)).ToHashSet();
        // Iterates a copy because handled entries are removed; entries whose people are not here
        // yet stay for a later arrival.
        foreach (var x in pack.Relationships.ToList())
        {
            var note = x.Note.Length > 0 ? x.Note : Prompts.RelationshipWord(x.Value);
            // Someone the player is: how the player holds the claimed character.
            if (PlayedBy(g, x.From) is { } mine)
            {
                var otherId = PlayedBy(g, x.To)?.Id ?? PackUser(g, x.To)?.Id;
                // A "player" entry with no one found is still consumed here, and sets no opinion,
                // since the player speaks for themselves.
                if (otherId is not null || x.To == "player")
                {
                    // An entry pointing at the player's own character sets nothing but is still
                    // removed.
                    if (otherId is not null && otherId != mine.Id)
                    {
                        mine.SetOpinion(otherId, x.Value);
                        mine.OpinionNotes[otherId] = [Prompts.Clip(note, 90)];
                    }
                    pack.Relationships.Remove(x);
                }
                continue;
            }
            // A pair of characters who are both in town: the same history both ways —
            // cast by name elsewhere is how a character recognizes the other — with the
            // note serving as both of their histories of each other.
            if (PackUser(g, x.From) is not { } from) continue;
            if (PlayedBy(g, x.To) is { } them)
            {
                from.SetRelationship(them.Id, x.Value);
                Remember(from, "How I feel about @" + them.Handle + ": " + note, 200);
            }
            else if (x.To == "player")
            {
                // Applies to every player, including ones who left; the entry is then removed, so
                // players who join later get nothing from it.
                foreach (var p in g.Players.Values)
                {
                    from.SetRelationship(p.Id, x.Value);
                    Remember(from, "How I feel about @" + p.Handle + ": " + note, 200);
                }
            }
            else
            {
                if (PackUser(g, x.To) is not { } to) continue;
                var fact = "@" + to.Handle + " and I: " + note;
                if (!from.Facts.Contains(fact)) from.Facts.Add(fact);
                // Only one-way entries are mirrored; a pair listed both ways gets its own note
                // from each entry.
                var reverse = !hasReverse.Contains((x.To, x.From));
                if (reverse)
                {
                    var back = "@" + from.Handle + " and I: " + note;
                    if (!to.Facts.Contains(back)) to.Facts.Add(back);
                }
                // Notes are the character's own words; never storage terms.
                from.SetRelationship(to.Id, x.Value); from.OpinionNotes[to.Id] = [Prompts.Clip(note, 90)];
                // The mirrored relationship never overwrites one the other character already
                // holds.
                if (reverse && !to.Relationships.ContainsKey(from.Id))
                { to.SetRelationship(from.Id, x.Value); to.OpinionNotes[from.Id] = [Prompts.Clip(note, 90)]; }
            }
            pack.Relationships.Remove(x);
        }
    }

    /// <summary>A character a player may pick: handle, name, bio and picture, and whether
    /// they are already in the world.</summary>
    public sealed record PlayableCharacter(string Handle, string Name, string Bio, string Picture, bool InWorld);

    /// <summary>The characters a player of this town can pick from, in their order.</summary>
    public List<PlayableCharacter> PlayableCharacters()
    {
        lock (Sync)
        {
            if (State is not { Pack: { } pack } g) return [];
            // Keeps pack order; InWorld is always false in the lobby, even when the character
            // already exists.
            return pack.Playable.Where(c => Claimable(g, c)).Select(c => new PlayableCharacter(
                c.Handle, c.Name, c.Bio, c.Picture,
                !g.Lobby && PackUser(g, c.Handle) is not null)).ToList();
        }
    }

    /// <summary>A town's character can't be taken once their account has left the world.</summary>
    private static bool Claimable(GameState g, PackCharacter c)
        => PackUser(g, c.Handle) is not { Left: true };

    /// <summary>The pack keep: each playing player's handle, kept by the game.</summary>
    private static string? PlayerKey(GameState g, string playerId)
        => g.Pack?.PlayerKeys.GetValueOrDefault(playerId);

    /// <summary>Who a town identity is played by here, if anyone: a person's untouched
    /// handle there is the character's (a changed identity has no claim), and the player
    /// whose prefs key is that handle now is that person.</summary>
    private static Player? PlayedBy(GameState g, string packHandle)
    {
        // With no player keys yet no one can be playing anyone, so this short-circuits without
        // resolving the handle.
        if (g.Pack is not { } pack || pack.PlayerKeys.Count == 0) return null;
        // "player" is the person reading, whoever they are.
        if (packHandle == "player") return null;
        // Pack handles are mapped to the in-world handle first; a player whose handle changed
        // since keeps the key value, not the new handle.
        var handle = PackHandle(g, packHandle);
        foreach (var (playerId, key) in pack.PlayerKeys)
            if (key == handle) return g.PlayerById(playerId);
        return null;
    }

    /// <summary>A host asked to play a character they'd cast out of the pack.</summary>

    private static void HostPlaysAs(GameState g, Player me, PackCharacter c)
    {
        var pack = g.Pack!;
        pack.Playable.Remove(c);
        // Cleared first so UniqueHandle does not count the host's own current handle as taken.
        me.Handle = "";  // never collides with the character's own handle
        me.Handle = UniqueHandle(g, c.Handle);
        // "Newcomer" counts as an unset name and is replaced.
        if (me.Name.Length == 0 || me.Name == "Newcomer") me.Name = c.Name;
        if (me.Bio.Length == 0) me.Bio = Prompts.Clip(c.Bio, BioLength);
        if (me.Appearance.Length == 0) me.Appearance = c.Appearance;
        if (c.Picture.Length > 0) g.AvatarImages[me.AvatarSeed] = c.Picture;
        NotePackHandle(g, c.Handle, me.Handle);
        // The key is the handle just given, which PlayedBy later matches against.
        pack.PlayerKeys[me.Id] = me.Handle;
    }

    /// <summary>A visitor taking a character who's already in the world only claims the
    /// player they are speaking through: their prefs key identifies them, so the player
    /// they become is bound to that name, and visitors who didn't log in as that player
    /// can't steal them. A character never played before is cast like any new player.</summary>
    private bool ClaimPackCharacter(GameState g, Player me, string packHandle)
    {
        if (g.Pack is not { } pack) return false;
        // Fails when the character is not offered, was already taken (removed from Playable), or
        // their account has left.
        if (pack.Playable.FirstOrDefault(d => SameHandle(d.Handle, packHandle)) is not { } c
            || !Claimable(g, c))
            return false;
        pack.Playable.Remove(c);
        me.Name = c.Name;
        me.Bio = Prompts.Clip(c.Bio, BioLength);
        me.Appearance = c.Appearance;
        if (PackUser(g, c.Handle) is { } npc)
        {
            // The player's id becomes the character's, and the machines they lend follow it.
            var before = me.Id;
            TakeOver(g, me, npc, g.Lobby);
            foreach (var w in _pool.Workers.Where(w => w.PlayerId == before)) w.PlayerId = me.Id;
        }
        else
        {
            // Cast before the character joined the world: the name is held, so nothing
            // else may take it.
            var sheet = PackHandle(g, c.Handle);
            // Not yet arrived: the character steps out of every queue.
            pack.MainQueue.RemoveAll(x => SameHandle(x.Handle, c.Handle));
            // Removing from every queue stops PackArrivals later spawning an NPC copy of a
            // character a player now is.
            pack.Arrivals.RemoveAll(x => SameHandle(x.Handle, c.Handle));
            pack.SideArrivals.RemoveAll(x => SameHandle(x.Handle, c.Handle));
            // A waiting candidate sheet lends its id as the avatar seed, so the prepared face
            // carries over.
            if (g.Candidates.FirstOrDefault(x => x.Handle == sheet) is { } cand)
            {
                g.Candidates.Remove(cand);
                me.AvatarSeed = cand.Id;
            }
            else if (c.Picture.Length > 0)
                g.AvatarImages[me.AvatarSeed] = c.Picture;
            me.Handle = UniqueHandle(g, sheet);
            NotePackHandle(g, c.Handle, me.Handle);
        }
        // Bound for both paths, so PlayedBy finds this player by the handle they now hold.
        pack.PlayerKeys[me.Id] = me.Handle;
        return true;
    }

    /// <summary>The player takes over a character already in the world: its handle, name,
    /// life and face, with its bio and appearance when it has them.</summary>
    internal static void TakeOver(GameState g, Player me, NpcUser npc, bool lobby = false)
    {
        // The player takes the NPC's id, so posts, DMs and relationships keyed by that id now
        // point at the player.
        me.Id = npc.Id;
        me.Handle = npc.Handle;
        me.Name = npc.Name;
        if (npc.Bio.Length > 0) me.Bio = Prompts.Clip(npc.Bio, BioLength);
        if (npc.Appearance.Length > 0) me.Appearance = npc.Appearance;
        me.AvatarSeed = npc.AvatarSeed;
        // Followers never drop: the larger of the two counts is kept.
        me.Followers = Math.Max(me.Followers, npc.FollowerCount);
        g.Users.Remove(npc.Id);
        g.Candidates.RemoveAll(c => c.Handle == npc.Handle);
        // Other characters drop the id from their circles, since it now belongs to a player.
        foreach (var other in g.Users.Values.Where(u => u.Id != npc.Id && u.CircleOf.Contains(npc.Id)).ToList())
            LeaveCircle(other, npc.Id);
        // In the scenarios they are a person the player is — their place follows the
        // player now, not the character's last step.
        foreach (var run in g.Scenarios)
            if (run.People.TryGetValue(npc.Id, out var person)) person.IsPlayer = true;
        // The character's own plans go with it, and their lines come off the calendar.
        foreach (var gone in g.CharacterPlans.Where(e => e.OrganizerId == npc.Id))
            g.Calendar.RemoveAll(e => e.By == "plan" && e.Note == gone.Id);
        g.CharacterPlans.RemoveAll(e => e.OrganizerId == npc.Id);
        foreach (var ev in g.CharacterPlans.Concat(g.Players.Values.SelectMany(p => p.PlansAhead.Append(p.Plan)).OfType<DayEvent>()))
            ev.Invites.RemoveAll(i => i.UserId == npc.Id);
        foreach (var sc in g.Scenes.Where(s => s.ParticipantIds.Contains(npc.Id) || s.InvolvedUserIds.Contains(npc.Id)))
        { sc.ParticipantIds.Remove(npc.Id); sc.InvolvedUserIds.Remove(npc.Id); sc.Intents.Remove(npc.Id); }
        g.Scenes.RemoveAll(s => s.ParticipantIds.Count == 0 && s.InvolvedUserIds.Count == 0);
        // Each player's DM thread with the NPC becomes the taker's thread with that player;
        // messages are copied with `with`, not shared.
        foreach (var p in g.Players.Values)
            if (p.Dms.TryGetValue(npc.Id, out var thread))
                me.Dms[p.Id] = new DmThread { UserId = p.Id, Messages = thread.Messages.Select(m => m with { }).ToList() };

        // In the lobby the world hasn't started: the NPC's posts are deleted and no memories or
        // notice are handed over.
        if (lobby) { var theirs = g.Posts.Where(p => p.AuthorId == npc.Id).Select(p => p.Id).ToHashSet(); g.Posts.RemoveAll(p => theirs.Contains(p.Id)); return; }

        // Everything they knew or felt is what the player knows now.
        foreach (var (targetId, value) in npc.Relationships.Where(r => r.Key != me.Id))
            me.SetOpinion(targetId, value);
        // Note lists are copied so later edits to the player's notes leave the NPC's lists
        // untouched.
        foreach (var (targetId, notes) in npc.OpinionNotes.Where(n => n.Key != me.Id))
            me.OpinionNotes[targetId] = notes.ToList();
        var facts = new List<string>();
        if (npc.Storyline.Length > 0) facts.Add("Your story so far: " + Prompts.Clip(npc.Storyline, 300));
        // Only the last 8 facts, 6 unfulfilled promises and 6 memories go into the notice, to keep
        // it short.
        if (npc.Facts.Count > 0) facts.Add("What you know: " + string.Join(" · ", npc.Facts.TakeLast(8)));
        var owe = Prompts.OpenPromises(npc);
        if (owe.Count > 0) facts.Add("What you've promised: " + string.Join(" · ", owe.TakeLast(6).Select(p => p.Text)));
        if (npc.Memories.Count > 0) facts.Add("Lately: " + string.Join(" · ", npc.Memories.TakeLast(6)));
        me.Notices.Add(new Notice
        {
            Day = g.Day,
            Kind = NoticeKind.System,
            Text = $"You're @{npc.Handle} now: you take over from the AI."
                   + (facts.Count > 0 ? " " + string.Join(" ", facts) : "")
        });
    }
}
