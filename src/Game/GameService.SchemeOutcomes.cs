/*
 * Settles schemes from start to finish: it schedules hidden night scenes for them, turns played
 * scenes into progress or collapse, applies a landed scheme's effect by kind, and exposes the
 * people behind them. SchemeNightfall adds an unseen shared scene tagged with the scheme's id, and
 * SchemeSceneSettled reads that scene's dice or outcomes to call Move or EndScheme. SchemeLand
 * applies a kind's effect, ends the scheme, gives the leader XP and may pass it to MaybeExpose,
 * which rolls and calls Expose. Expose sets a flag, so each scheme is exposed at most once. The
 * win-over and uncover helpers check the shared RecruitOffers, GoalReveals and SchemeList, so
 * offers and reveals are not duplicated.
 */
using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public partial class GameService
{
    // The target learns who was behind the scheme. The leader's name comes out too when the
    // caller says so, and always for solo schemes.
    private void Expose(GameState g, Scheme s, bool leaderNamed, string how)
    {
        // Returns early if the scheme was already exposed or its target no longer resolves to a
        // side, so repeated calls do nothing and nobody gone is told.
        if (s.Exposed || SideOf(g, s.TargetId) is not { } target)
            return;
        s.Exposed = true;
        s.LeaderNamed = leaderNamed || s.Solo;
        // Falls back to the raw kind key when SchemeKinds doesn't know it.
        string kind = SchemeKinds.Of(s.Kind)?.Name.ToLowerInvariant() ?? s.Kind;
        // Two handles appear only for a non-solo scheme with the leader named; otherwise only the
        // agent's handle is given.
        string who = s.LeaderNamed && !s.Solo
            ? $"@{Prompts.HandleOf(g, s.AgentId)}, for @{Prompts.HandleOf(g, s.LeaderId)},"
            : "@" + Prompts.HandleOf(g, s.AgentId);
        string notice = $"🕵 You found out {who} has been scheming against you ({kind}): {how}.";
        if (target.P is { } tp)
            tp.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, UserId = g.Users.ContainsKey(s.AgentId) ? s.AgentId : null, Text = notice });
        if (target.U is { } tu)
            Remember(tu, $"Day {g.Day}: I found out {who} was scheming against me ({kind}).", 220);
        ChangeOpinion(g, target.Mind, s.AgentId, -15, "was scheming against me");
        // The agent always costs 15 opinion; the leader costs a further 10 only when named and
        // distinct from the agent.
        if (s.LeaderNamed && !s.Solo) ChangeOpinion(g, target.Mind, s.LeaderId, -10, "set someone scheming against me");
        if (s.LeaderNamed && SideOf(g, s.LeaderId) is { } leader)
        {
            // The base -5 goes through NameChange with the leader's stats. The result is applied
            // to the player or the character side and clamped to -100..MaxLevel.
            int adjustedRep = NameChange(g, leader.Stats, -5);
            if (leader.P is { } lp) lp.Reputation = Math.Clamp(lp.Reputation + adjustedRep, -100, MaxLevel);
            if (leader.U is { } lu) lu.Reputation = Math.Clamp(lu.Reputation + adjustedRep, -100, MaxLevel);
        }
        Step(g, s, "Exposed: " + how + ".");
        // The leader learns whether their own name came out, so they know if the target blames
        // them.
        TellLeader(g, s, $"🕵 Your scheme ({SchemeAbout(g, s)}) was found out: {how}."
            + (s.LeaderNamed ? " They know you were behind it." : " Your name was kept out of it."));
    }

    // Rolls for the scheme being found out; a watched target and a disloyal agent raise the chance.
    private void MaybeExpose(GameState g, Scheme s, double chance, string how)
    {
        if (Guarded(g, s.TargetId)) chance += ExposeIfWatched;
        if (!s.Solo && g.CircleLoyalty && g.Users.TryGetValue(s.AgentId, out var plotter))
            chance += Math.Max(0, 40 - LoyaltyOf(plotter, s.LeaderId)) / 100.0;
        // Schemes with no target are never exposed. When exposed, the leader is named always for
        // solo schemes. Under circle loyalty with a known agent, the leader is named if the
        // agent's loyalty is below 55; otherwise on a coin flip.
        if (s.TargetId.Length > 0 && SchemeDice() < chance)
            Expose(g, s, leaderNamed: s.Solo || (g.CircleLoyalty && g.Users.TryGetValue(s.AgentId, out var agent) ? LoyaltyOf(agent, s.LeaderId) < 55 : SchemeDice() < 0.5), how);
    }

    // A scheme that reached its goal: applies what its kind does to the target and rewards the leader.
    internal void SchemeLand(GameState g, Scheme s)
    {
        var kind = SchemeKinds.Of(s.Kind);
        var leader = SideOf(g, s.LeaderId);
        var agent = SideOf(g, s.AgentId);
        var target = SideOf(g, s.TargetId);
        // A win-over target may be a custom candidate with no side, so a missing target doesn't
        // call off that kind. Any other missing party hands the scheme to CalledOffIfGone with no
        // effect applied.
        if (leader is null || agent is null || kind.Targeted && target is null && kind.Key != "winover")
        {
            CalledOffIfGone(g, s);
            return;
        }
        string result;
        switch (kind.Key)
        {
            case "smear":
            {
                // With 10,000 followers and a multiplier of 1.0, the loss is 800 + 5 = 805. The +5
                // makes small accounts lose something, and Math.Min keeps the loss within what
                // they have.
                long lost = Math.Min(target.Followers, SafeCount(target.Followers * 0.08 * ResilienceMult(target.Stats, target.Stats.Stats.Resilience) + 5.0));
                int name = NameChange(g, target.Stats, -8);
                LoseFollowers(target, lost);
                AddName(target, name);
                TellTarget(g, target, $"🗞 Someone has been spreading things about you: -{lost:N0} followers, and your name has taken a knock.",
                    "Someone has been spreading things about me; I lost followers over it.");
                result = $"It landed: @{target.Handle} lost {lost:N0} followers and some of their name.";
                // Only a smear queues a public rumour post.
                QueueSchemeTrace(g, s);
                break;
            }
            case "turn":
            {
                int swayed = 0;
                // Everyone who still holds opinions hears it (main characters and players still
                // here) except the target themselves.
                var hearers = g.MainCharacters.Cast<IOpinions>()
                    .Concat<IOpinions>(g.Players.Values.Where(p => !p.Left))
                    .Where(o => !ReferenceEquals(o, target.Mind))
                    .ToList();
                foreach (var o in hearers)
                {
                    // Integer division ties the drop to how much they like the agent. An opinion
                    // of 60 gives -(4+3) = -7, and -40 gives -(4-2) = -2. Only changes that
                    // actually moved an opinion count as swayed.
                    if (ChangeOpinion(g, o, target.Id, -(4 + o.OpinionOf(s.AgentId) / 20), "heard things about them") != 0)
                        swayed++;
                }
                TellTarget(g, target, "🗞 People seem to have cooled on you lately, and you can't tell why.", "People have cooled on me lately; I can't tell why.");
                result = $"It landed: {swayed} {(swayed == 1 ? "person thinks" : "people think")} worse of @{target.Handle} now.";
                break;
            }
            case "poach":
            {
                var them = target.U;
                // Loyalty to each other circle member drops by 30, but only under circle loyalty;
                // opinion drops by 10 either way. The leader is left out of both cuts.
                foreach (var id in them.CircleOf.Where(id => id != s.LeaderId).ToList())
                {
                    if (g.CircleLoyalty)
                        them.Loyalty[id] = Math.Clamp(LoyaltyOf(them, id) - 30, 0, MaxLevel);
                    ChangeOpinion(g, them, id, -10, "I've been hearing things about them");
                }
                ChangeOpinion(g, them, s.LeaderId, 15, "they've been good to me lately");
                Remember(them, $"Day {g.Day}: I've been won round to @{leader.Handle} lately; I'd hear them out.", 200);
                // Poaching only softens the target; the leader still has to ask them to join.
                result = "It landed: @" + them.Handle + " has cooled on their circle and would hear you out. Ask them to join.";
                break;
            }
            case "uncover":
                result = RevealPiece(g, s, target);
                break;
            case "winover":
            {
                // A custom candidate travels in Candidate with an empty UserId. ById is empty for
                // solo schemes. The offer lapses after OfferDays, and the agent's Charisma and Wit
                // set its bonus stats.
                var offer = new RecruitOffer
                {
                    ForId = s.LeaderId,
                    UserId = s.Custom is null ? s.TargetId : "",
                    Candidate = s.Custom,
                    How = "winover",
                    ById = s.Solo ? "" : s.AgentId,
                    Day = g.Day,
                    UntilDay = g.Day + OfferDays,
                    ExtraStats = FinderStats(agent.Stats),
                };
                g.RecruitOffers.Add(offer);
                string who = s.Custom?.Name ?? "@" + Prompts.HandleOf(g, s.TargetId);
                if (s.Custom is null && g.Users.TryGetValue(s.TargetId, out var won))
                    Remember(won, $"Day {g.Day}: I've come round to @{leader.Handle}; I'd join their circle if they asked.", 200);
                result = $"It landed: {who} would join you now. They'll wait until day {offer.UntilDay}.";
                break;
            }
            default:
            {
                if (!g.SchemesDriveOut)
                {
                    // In worlds where nobody is driven out, the target takes a heavier 20%
                    // follower loss and a -15 base name hit instead of a chance to quit.
                    long lost = Math.Min(target.Followers, SafeCount(target.Followers * 0.2 * ResilienceMult(target.Stats, target.Stats.Stats.Resilience)));
                    LoseFollowers(target, lost);
                    AddName(target, NameChange(g, target.Stats, -15));
                    TellTarget(g, target, $"🗞 You've been hounded hard lately: -{lost:N0} followers and a battered name.",
                        "I've been hounded hard lately; it cost me followers and my name.");
                    result = $"It landed: @{target.Handle} was hounded hard (-{lost:N0} followers) but this world doesn't drive people out.";
                    break;
                }
                double stay = DriveStayChance(target);
                double roll = SchemeDice();
                // The target holds on when the roll falls below their stay chance, and then loses
                // only 10% of followers.
                if (roll < stay)
                {
                    long lost = Math.Min(target.Followers, SafeCount(target.Followers * 0.1 * ResilienceMult(target.Stats, target.Stats.Stats.Resilience)));
                    LoseFollowers(target, lost);
                    TellTarget(g, target, $"🗞 You were hounded until you nearly quit Brinobex, but you held on ({Math.Round(stay * 100)}% chance to, rolled {Math.Round(roll * 100)}). It cost you {lost:N0} followers.",
                        "I was hounded until I nearly quit Brinobex, but I held on.");
                    result = $"It landed, but @{target.Handle} held on ({Math.Round(stay * 100)}% chance to) and stays on Brinobex.";
                }
                else
                {
                    result = "It landed: @" + target.Handle + " has quit Brinobex.";
                    // A player side is written out through the player path first; the character
                    // path is used only when there is no player.
                    if (target.P is not null)
                        WritePlayerOut(g, target.P, "hounded off Brinobex");
                    else if (target.U is not null)
                        WriteCharacterOut(g, target.U, "@" + target.Handle + " was hounded off Brinobex");
                }
                break;
            }
        }
        // Every branch ends here. The scheme is closed as landed, the leader is told, a background
        // agent remembers it and the leader gains 20 XP.
        EndScheme(g, s, "landed", result);
        TellLeader(g, s, "🕵 Your scheme (" + SchemeAbout(g, s) + "): " + result);
        if (!s.Solo && g.Users.TryGetValue(s.AgentId, out var plotter))
            Remember(plotter, $"Day {g.Day}: the scheme @{leader.Handle} set me on came off. {result}", 220);
        if (leader.P is not null)
            GainXp(leader.P, 0L, 20.0, false);
        else if (leader.U is not null)
            CharacterXp(g, leader.U, 0L, 20.0, false);
        // Only targeted kinds other than winover can come out on landing, and only if the target
        // still resolves to a side after the effect.
        if (kind.Targeted && kind.Key != "winover" && target is not null && SideOf(g, target.Id) is not null)
            MaybeExpose(g, s, ExposeOnLanding, "word got round once it was done");
    }

    // Extra stats a won-over recruit brings, from the finder's Charisma and Wit.
    internal static int FinderStats(IProgress finder) =>
        Math.Max(0, (int)Math.Round((Eff(finder, finder.Stats.Charisma) + Eff(finder, finder.Stats.Wit) - 2.0) / 2.0));

    // Why a user can't be won over by this leader, or null if they can.
    internal static string? WinOverBlock(GameState g, string leaderId, string userId, string? skipScheme = null)
    {
        // Checks run in order and the first reason found is returned. skipScheme lets a running
        // win-over stop blocking its own target.
        if (!g.Users.TryGetValue(userId, out var u) || u.Left)
            return "They aren't on Brinobex.";
        if (u.IsMain || u.CircleOf.Count > 0)
            return "They're already part of the story.";
        if (g.Candidates.Any(c => SameHandle(c.Handle, u.Handle)))
            return "They're already waiting to be met.";
        if (g.RecruitOffers.Any(o => o.UserId == u.Id))
            return "They're already waiting to join someone.";
        if (BarredUntil(g, leaderId, u.Id, "offer").HasValue)
            return "They gave up on you before.";
        if (g.SchemeList.Any(s => s.Running && s.Kind == "winover" && s.TargetId == u.Id && s.Id != skipScheme))
            return "Someone is already working on them.";
        return null;
    }

    /// <summary>
    /// Candidates who pass WinOverBlock, ordered by how much they like the leader, then by follower
    /// count.
    /// </summary>
    internal static IEnumerable<NpcUser> WinOverPool(GameState g, string leaderId) => g.Users.Values
        .Where(u => !u.IsMain && !u.Left && WinOverBlock(g, leaderId, u.Id) is null)
        .OrderByDescending(u => u.RelationshipWith(leaderId))
        .ThenByDescending(u => u.FollowerCount);

    // How many pieces of the target's current goal this leader can still uncover: the goal itself
    // once, and up to half of its objectives.
    internal static int UncoverLeft(GameState g, string leaderId, string targetId)
    {
        // Piece -1 is the goal's title; non-negative pieces index objectives. Half rounds up, so 5
        // objectives allow 3. With the title known and 1 objective found, 0 + (3-1) = 2 remain.
        var m = g.ActiveMilestoneOf(targetId);
        if (m?.Objectives is not { Count: > 0 })
            return 0;
        var reveals = g.GoalReveals.Where(r => r.LeaderId == leaderId && r.TargetId == targetId && r.MilestoneId == m.Id).ToList();
        int half = (m.Objectives.Count + 1) / 2;
        return (reveals.Any(r => r.Piece < 0) ? 0 : 1) + Math.Max(0, half - reveals.Count(r => r.Piece >= 0));
    }

    private string RevealPiece(GameState g, Scheme s, Side t)
    {
        var m = g.ActiveMilestoneOf(t.Id);
        // Checking UncoverLeft first ensures the open list below has at least one entry.
        if (m?.Objectives is not { Count: > 0 } || UncoverLeft(g, s.LeaderId, t.Id) == 0)
            return "It landed, but there was nothing more to find out about @" + t.Handle + "'s goal.";
        var known = g.GoalReveals
            .Where(r => r.LeaderId == s.LeaderId && r.TargetId == t.Id && r.MilestoneId == m.Id)
            .Select(r => r.Piece)
            .ToHashSet();
        var open = new List<int>();
        // The title stays open until found, and objectives stay open only while fewer than half
        // are known.
        if (!known.Contains(-1))
            open.Add(-1);
        if (known.Count(p => p >= 0) < (m.Objectives.Count + 1) / 2)
            open.AddRange(Enumerable.Range(0, m.Objectives.Count).Where(i => !known.Contains(i)));
        // The index is capped at the last entry so a roll at the very top can't run past the list.
        int piece = open[Math.Min(open.Count - 1, (int)(SchemeDice() * open.Count))];
        g.GoalReveals.Add(new GoalReveal { LeaderId = s.LeaderId, TargetId = t.Id, MilestoneId = m.Id, Piece = piece, Day = g.Day });
        string found = piece < 0
            ? $"what @{t.Handle} is working towards: \"{Prompts.Clip(m.Title, 100)}\""
            : $"one of the things @{t.Handle} is working on: \"{Prompts.Clip(m.Objectives[piece].Text, 140)}\"";
        // Only a background leader keeps a memory; a player leader learns it through the returned
        // text.
        if (g.Users.TryGetValue(s.LeaderId, out var leader))
            Remember(leader, $"Day {g.Day}: I found out {found}.", 220);
        return "It landed: you found out " + found + ".";
    }

    // The chance a hounded target stays on, from Resilience and reputation.
    private static double DriveStayChance(Side t) =>
        Math.Clamp(0.35 + 0.04 * (Eff(t.Stats, t.Stats.Stats.Resilience) - 1.0) + t.Reputation / 200.0, 0.1, 0.9);

    private static void LoseFollowers(Side t, long lost)
    {
        // A player side takes the loss through AddFollowers and stops there; a character's count
        // is floored at 0.
        if (t.P is not null)
        {
            AddFollowers(t.P, -lost);
            return;
        }
        if (t.U is not null)
            t.U.FollowerCount = Math.Max(0L, t.U.FollowerCount - lost);
    }

    private static void AddName(Side t, int delta)
    {
        // As with followers, a player side wins over a character side and the result is clamped to
        // -100..MaxLevel.
        if (t.P is not null)
        {
            t.P.Reputation = Math.Clamp(t.P.Reputation + delta, -100, MaxLevel);
            return;
        }
        if (t.U is not null)
            t.U.Reputation = Math.Clamp(t.U.Reputation + delta, -100, MaxLevel);
    }

    // A player target gets a notice, a character target a memory.
    private static void TellTarget(GameState g, Side t, string notice, string memory)
    {
        // Unlike the helpers above there is no early return, so a side with both parts gets both
        // the notice and the memory.
        if (t.P is not null)
            t.P.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, Text = notice });
        if (t.U is not null)
            Remember(t.U, $"Day {g.Day}: {memory}", 200);
    }

    private void WriteCharacterOut(GameState g, NpcUser u, string reason)
    {
        // Already-gone characters are left alone, so writing someone out twice has no further
        // effect.
        if (u.Left)
            return;
        u.Left = true;
        u.LeftReason = Prompts.Clip(reason, 200);
        // Their plans are called off and their goal ended before anyone is told, so later steps
        // see them as gone.
        CallOffPlansOf(g, u.Id);
        EndMilestoneOf(g, u, g.Day, "Left Brinobex: " + u.LeftReason);
        foreach (var main in g.MainCharacters)
            Remember(main, $"Day {g.Day}: {u.LeftReason}", 200);
        foreach (var player in g.Players.Values.Where(p => !p.Left))
            player.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, UserId = u.Id, Text = $"👋 {u.Name} (@{u.Handle}) has left Brinobex." });
        Chronicle(g, $"@{u.Handle} ({u.Name}) left Brinobex: {u.LeftReason}", null);
    }

    // Has the model write a rumour post about a landed smear, posted by a background character.
    private void QueueSchemeTrace(GameState g, Scheme s)
    {
        // Both prompts are built now from the current state; only the model call runs later.
        string system = Prompts.SystemNarrator(g.World);
        string prompt = Prompts.SchemeTrace(g, s);
        Enqueue("Rumours are going round…", async () =>
        {
            var post = await _llm.ChatJsonAsync<GenPost>(system, prompt, default);
            // The result is dropped if the game was replaced while waiting or the model returned
            // no text.
            if (!ReferenceEquals(State, g) || string.IsNullOrWhiteSpace(post.Text))
                return;
            lock (Sync)
            {
                var poster = FindUser(g, post.Handle);
                // The post must come from a background character, so anything attributed to a main
                // character or a player is discarded.
                if (poster is { IsMain: true } || g.Players.Values.Any(p => SameHandle(post.Handle ?? "", p.Handle)))
                    return;
                AddNpcPost(g, post, null, null);
            }
            // Notify runs after the lock is released.
            Notify();
        }, ex => _log.LogWarning(ex, "Couldn't write a scheme's rumour post"), null);
    }

    // Each nightfall a running scheme whose people are all free tonight gets a hidden shared scene:
    // always after four quiet days, otherwise two nights in three.
    internal void SchemeNightfall(GameState g, ISet<string> sittingOut)
    {
        if (!g.SchemesNow)
            return;
        foreach (var scheme in g.SchemeList.Where(s => s.Running).ToList())
        {
            // Schemes started today or later get no scene tonight.
            if (CalledOffIfGone(g, scheme) || scheme.StartDay >= g.Day)
                continue;
            var cast = scheme.Solo
                ? new List<string> { scheme.LeaderId }
                : new List<string> { scheme.LeaderId, scheme.AgentId };
            // Everyone in the cast must be free tonight and not already claimed, or the scheme
            // waits.
            if (cast.Any(id => !InTonight(g, id, sittingOut) || ClaimedTonight(g, id, null)))
                continue;
            // Within the quiet-day window a scene happens only when the dice come in under
            // 1/SchemeSceneOdds.
            if (g.Day - scheme.LastSceneDay < SchemeSceneEvery && SchemeDice() >= 1.0 / SchemeSceneOdds)
                continue;
            // Recording the day restarts the quiet-day count.
            scheme.LastSceneDay = g.Day;
            var kind = SchemeKinds.Of(scheme.Kind);
            g.Scenes.Add(new DayEvent
            {
                Shared = true,
                Day = g.Day,
                ParticipantIds = cast,
                SchemeId = scheme.Id,
                Unseen = true,
                Difficulty = SchemeDc(g, scheme),
                Goal = kind.Key == "winover" ? "bring " + (scheme.Custom?.Name ?? "@" + Prompts.HandleOf(g, scheme.TargetId)) + " round"
                    : kind.Targeted ? "move the scheme against @" + Prompts.HandleOf(g, scheme.TargetId) + " forward without being found out"
                    : "move the campaign forward",
                Notes = Prompts.SchemeNotes(g, scheme),
            });
        }
    }

    // Whether someone in a scene did anything in it rather than let the moment pass.
    private static bool TookPart(DayEvent scene, string id) => !Passed(scene, id);

    // Someone's dice in a scene, round by round: null for a round they had none. The rolls for
    // their own picks are left out, as they never carry a scheme.
    private static IEnumerable<SceneRoll?> SceneRollsOf(DayEvent scene, string id) =>
        scene.Past.Select(r => r.Rolls.GetValueOrDefault(id)).Append(scene.Rolls.GetValueOrDefault(id));

    // Whether the scene's outcome for someone reached its goal.
    private static bool WentTheirWay(DayEvent scene, string id) =>
        scene.Outcomes.GetValueOrDefault(id)?.Achieved == true;

    // A scheme's scene has been played: a success moves it on, a miss sets it back, and a bad
    // miss ends it, bars the target for a while and may expose it.
    internal void SchemeSceneSettled(GameState g, DayEvent scene)
    {
        // Scenes for no scheme, or for one that has already ended, are ignored.
        if (scene.SchemeId.Length == 0 || SchemeById(g, scene.SchemeId) is not { Running: true } scheme)
            return;
        var kind = SchemeKinds.Of(scheme.Kind);
        var acting = scene.ParticipantIds.Where(id => TookPart(scene, id)).ToList();
        // If nobody acted, progress stays where it is and only a step is logged.
        if (acting.Count == 0)
        {
            Step(g, scheme, "A night for it came and went, and nobody moved it on.");
            return;
        }
        bool won, botched;
        int margin = 0;
        int missedBy = 0;
        if (g.NightRolls && !scene.Scripted)
        {
            // A scene counts as won if any acting participant's roll succeeded, and the margin is
            // the best success over its DC. missedBy is the smallest miss. It is a botch if any
            // roll was a natural 1 or missed by at least SchemeCritMiss. With no rolls at all the
            // scene is neither won nor botched, and missedBy 0 gives the minimum loss.
            var rolls = acting.SelectMany(id => SceneRollsOf(scene, id)).OfType<SceneRoll>().ToList();
            won = rolls.Any(r => r.Success);
            margin = won ? rolls.Where(r => r.Success).Max(r => r.TotalIn(r.Used) - r.Dc) : 0;
            missedBy = won || rolls.Count == 0 ? 0 : rolls.Min(r => r.MissedBy);
            botched = !won && rolls.Count > 0 && rolls.Any(r => r.Die == 1 || r.MissedBy >= SchemeCritMiss);
        }
        else
        {
            // Without dice, outcomes decide the scene, a botch has a flat chance, and the fixed
            // miss of 5 gives a loss of 15.
            won = acting.Any(id => WentTheirWay(scene, id));
            botched = !won && SchemeDice() < SchemeCritWithoutDice;
            missedBy = 5;
        }
        string night = scene.Title.Length > 0 ? "\"" + Prompts.Clip(scene.Title, 50) + "\"" : "the night";
        if (won)
        {
            // Margin 2 gives 21, and margin 5 or more caps at 30 before Pace. With Pace 1.5 and
            // margin 0, 22.5 rounds to 22.
            int gain = (int)Math.Round(Math.Clamp(15 + 3 * margin, 15, 30) * kind.Pace);
            Move(g, scheme, gain, night + " went its way.");
            TellLeader(g, scheme, $"🕵 Your scheme ({SchemeAbout(g, scheme)}): {night} went its way (+{gain}%, now {scheme.Progress}%).");
            return;
        }
        if (!botched)
        {
            // A miss of 3 costs 13%; the loss stays between 10% and 20%.
            int loss = Math.Clamp(10 + missedBy, 10, 20);
            Move(g, scheme, -loss, night + " went against it.");
            TellLeader(g, scheme, $"🕵 Your scheme ({SchemeAbout(g, scheme)}): {night} went against it (-{loss}%, now {scheme.Progress}%).");
            return;
        }
        // CoolDays of int.MaxValue means a permanent bar, and checking it first keeps Day +
        // CoolDays from overflowing.
        int until = kind.CoolDays == int.MaxValue ? int.MaxValue : g.Day + kind.CoolDays;
        if (scheme.TargetId.Length > 0)
            g.SchemeBars.Add(new SchemeBar { LeaderId = scheme.LeaderId, TargetId = scheme.TargetId, Kind = scheme.Kind, UntilDay = until });
        EndScheme(g, scheme, "failed", night + " went badly wrong: the scheme fell apart.");
        string who = scheme.Custom?.Name ?? "@" + Prompts.HandleOf(g, scheme.TargetId);
        string bar = scheme.TargetId.Length == 0 ? ""
            : until == int.MaxValue ? " You can never try that on " + who + " again."
            : $" You can't try that on {who} again for {kind.CoolDays} days.";
        TellLeader(g, scheme, $"🕵 Your scheme ({SchemeAbout(g, scheme)}) fell apart: {night} went badly wrong.{bar}");
        if (!scheme.Solo && g.Users.TryGetValue(scheme.AgentId, out var agent))
            Remember(agent, $"Day {g.Day}: the scheme @{Prompts.HandleOf(g, scheme.LeaderId)} set me on fell apart.", 200);
        // Collapse is the other exposure roll, using its own base chance.
        MaybeExpose(g, scheme, ExposeOnCrit, "it fell apart in a way that pointed back");
    }
}
