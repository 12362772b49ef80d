using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Brinobex.Game;

public partial class GameService
{
    // A position in a circle seats one helper: whoever is on a scheme keeps it, then the most loyal;
    // the others lose it and stop helping with the goal if they no longer may.
    internal static void OneSeatPerPosition(GameState g)
    {
        // Each holder of a position is paired with the leader it is held for. A group with more
        // than one member means two people share the same seat in the same circle. ToList takes a
        // snapshot because the loop below removes entries from Positions.
        foreach (var seat in g.Users.Values.Where(u => u.Positions.Count > 0)
            .SelectMany(u => u.Positions.Select(p => (p.Key, p.Value, User: u)))
            .GroupBy(x => (Leader: x.Key, x.Value))
            .Where(x => x.Count() > 1).ToList())
        {
            // OrderByDescending on a bool puts true first, so anyone already on a scheme keeps the
            // seat ahead of someone more loyal.
            var keep = seat.Select(x => x.User)
                .OrderByDescending(u => OnAScheme(g, u.Id)).ThenByDescending(u => LoyaltyOf(u, seat.Key.Leader)).First();
            foreach (var member in seat.Select(x => x.User).Where(u => u != keep))
            {
                member.Positions.Remove(seat.Key.Leader);
                member.Missions.Remove(seat.Key.Leader);
                member.MissionTargets.Remove(seat.Key.Leader);
                // A member is only dropped from the goal's helpers once they can no longer help
                // without the position.
                if (!CanHelpWithGoal(g, member, seat.Key.Leader))
                {
                    var target = g.ActiveMilestoneOf(seat.Key.Leader);
                    if (target != null)
                        foreach (var obj in target.Objectives) obj.Helpers.Remove(member.Id);
                }
            }
        }
    }

    /// <summary>One person's side of a contest: a player or a character still on Brinobex, with their
    /// progress, followers, name and mind; null for anyone gone or unknown.</summary>
    private static Side? SideOf(GameState g, string id)
    {
        if (g.PlayerById(id) is { Left: false } p)
            return new Side(p.Id, p.Handle, p.Name, p, p.Followers, p.Reputation, p, null, p);
        return g.Users.TryGetValue(id, out var u) && !u.Left
            ? new Side(u.Id, u.Handle, u.Name, StatsFor(u), u.FollowerCount, u.Reputation, null, u, u)
            : null;
    }

    /// <summary>A draw between 0 and 1 for the rolls schemes and missions make.</summary>
    private double SchemeDice() => _rng.NextDouble();

    /// <summary>The scheme with this id, running or over; null when there is none.</summary>
    internal static Scheme? SchemeById(GameState g, string id) => g.SchemeList.FirstOrDefault(s => s.Id == id);

    /// <summary>Whether someone is carrying out a running scheme, their own or a leader's.</summary>
    public static bool OnAScheme(GameState g, string id) => g.SchemeList.Any(s => s.Running && s.AgentId == id);

    /// <summary>Whether someone may run schemes at all: they need a circle or a goal of their own.</summary>
    internal static bool CanLeadSchemes(GameState g, string id) =>
        g.CircleOf(id).Any() || g.ActiveMilestoneOf(id) != null;

    /// <summary>Whether a member of someone's circle may help with their goal: where schemes are on
    /// and helping needs a position, only with a position in that circle.</summary>
    public static bool CanHelpWithGoal(GameState g, NpcUser u, string ownerId) =>
        !(g.SchemesNow && g.HelpNeedsPosition) || u.Positions.ContainsKey(ownerId);

    /// <summary>The members of a leader's circle holding a position there.</summary>
    internal static IEnumerable<NpcUser> InPosition(GameState g, string leaderId, string position) =>
        g.CircleOf(leaderId).Where(u => u.Positions.GetValueOrDefault(leaderId) == position);

    /// <summary>Whoever holds a position in a leader's circle, or null when it is vacant.</summary>
    internal static NpcUser? HolderOf(GameState g, string leaderId, string position) =>
        InPosition(g, leaderId, position).FirstOrDefault();

    /// <summary>
    /// Gives a member a position in a leader's circle, or takes theirs away when
    /// <paramref name="position"/> is empty. One person holds each position, so whoever held it
    /// loses it; a holder busy on a scheme keeps it, and then nothing changes and false comes back.
    /// Someone given a position is glad of it, someone who loses one upset.
    /// </summary>
    internal static bool SetPositionOf(GameState g, NpcUser member, string leaderId, string position)
    {
        var had = member.Positions.GetValueOrDefault(leaderId);
        if (position.Length == 0)
        {
            if (had != null) Unseat(g, member, leaderId);
            return true;
        }
        if (had == position) return true;
        if (HolderOf(g, leaderId, position) is { } holder)
        {
            if (OnAScheme(g, holder.Id)) return false;
            Unseat(g, holder, leaderId);
        }
        member.Positions[leaderId] = position;
        // A mission and target from another position no longer fit.
        member.Missions.Remove(leaderId);
        member.MissionTargets.Remove(leaderId);
        if (had == null) ChangeOpinion(g, member, leaderId, PositionGiven, "gave me a position in their circle");
        return true;
    }

    /// <summary>Takes a member's position in a leader's circle away, with its mission, and their help
    /// with the leader's goal once they may no longer give it.</summary>
    private static void Unseat(GameState g, NpcUser member, string leaderId)
    {
        member.Positions.Remove(leaderId);
        member.Missions.Remove(leaderId);
        member.MissionTargets.Remove(leaderId);
        ChangeOpinion(g, member, leaderId, PositionTaken, "took my position in their circle away");
        if (!CanHelpWithGoal(g, member, leaderId) && g.ActiveMilestoneOf(leaderId) is { } goal)
            foreach (var obj in goal.Objectives) obj.Helpers.Remove(member.Id);
    }

    // Someone is guarded when a schemer of theirs is on the guard mission and not away on a scheme.
    internal static bool Guarded(GameState g, string personId) => GuardsOf(g, personId).Any();
    internal static List<NpcUser> GuardsOf(GameState g, string leaderId) =>
        InPosition(g, leaderId, "schemer")
            .Where(m => MissionOf(m, leaderId) == "guard" && !OnAScheme(g, m.Id)).ToList();

    // A holder's mission for a leader: the chosen one if it fits their position, else the position's default.
    internal static string MissionOf(NpcUser member, string leaderId)
    {
        var pos = member.Positions.GetValueOrDefault(leaderId);
        if (pos == null) return "";
        // A scheme kind, or a mission belonging to another position, falls back to the position's
        // default mission. This means a stale choice left over after a position change is ignored.
        var m = SchemeKinds.MissionOf(member.Missions.GetValueOrDefault(leaderId));
        return m != null && !m.IsScheme && m.Position == pos ? m.Key : SchemeKinds.DefaultMission(pos);
    }

    // The last day a bar on this scheme against this target still holds, if any.
    internal static int? BarredUntil(GameState g, string leaderId, string targetId, string kind) =>
        g.SchemeBars.Where(b => b.LeaderId == leaderId && b.TargetId == targetId
            && b.Kind == kind && b.UntilDay > g.Day).Max(b => (int?)b.UntilDay);

    // A scheme's DC: a base of 10 moved by who the target and the leader are, clamped to 3..19.
    internal static int SchemeDc(GameState g, Scheme s) => SchemeDc(g, s.Kind, s.LeaderId, s.AgentId, s.TargetId, out _);

    /// <summary>
    /// Works out a scheme's DC along with the reasons to show for it.
    /// </summary>
    private static int SchemeDc(GameState g, string kindKey, string leaderId, string agentId, string targetId,
        out List<string> why)
    {
        why = [];
        var rules = LevelRules.Of(g);
        var kind = SchemeKinds.Of(kindKey);
        var leader = SideOf(g, leaderId);
        // An unknown kind or an absent leader gives the neutral DC of 10 with no reasons.
        if (kind == null || leader == null) return 10;

        double dc = PromoterDailyBase;
        if (kind.Key == "winover")
        {
            // Winning someone over: how they feel about you and how well known you both are
            if (g.Users.TryGetValue(targetId, out var target))
            {
                int rel = target.RelationshipWith(leaderId);
                // This uses integer division, so the relationship only counts in whole steps of
                // MisreadAtOne.
                dc -= rel / MisreadAtOne;
                why.Add(rel >= 20 ? "they like you already" : rel <= -10 ? "they don't think much of you"
                    : "they barely know you");
                // Fame is compared on a log scale, so ten times the followers shifts the DC by
                // one. The +20 keeps a zero count from dividing by zero or taking the log of zero,
                // and the clamp holds the shift to ±2. For example, 1980 against 0 followers gives
                // log10(2000/20) = 2.
                double ratio = Math.Clamp(Math.Log10((leader.Followers + 20.0) / (target.FollowerCount + 20.0)), -2, 2);
                dc -= ratio;
                if (ratio > 0.5) why.Add("you're far better known than them");
            }
            else
                why.Add("they're your own idea: your watcher has to find them first");
            dc -= leader.Reputation / 25.0;
            if (leader.Reputation >= MaxOpenPromises) why.Add("your good name helps");
            else if (leader.Reputation <= -15) why.Add("your name puts people off");
        }
        else
        {
            // Against someone: their resilience, good name, fame and guards weigh in
            if (kind.Targeted && SideOf(g, targetId) is { } victim)
            {
                // The stat is reduced by one so that a value of 1 adds nothing to the DC.
                var resilience = Eff(victim.Stats, victim.Stats.Stats.Resilience) - 1;
                dc += SecretChance * resilience;
                if (resilience >= 3) why.Add($"their {rules.Name(StatKind.Resilience)} makes them hard to shake");
                dc += victim.Reputation / 25.0;
                if (victim.Reputation >= MaxOpenPromises) why.Add("they're well liked");
                else if (victim.Reputation <= -15) why.Add("their name is already poor");

                // This is the same log ratio with the sides reversed and weighted by 1.5, so a
                // target better known than the leader raises the DC by up to 3.
                var ratio = Math.Clamp(Math.Log10((victim.Followers + 20.0) / (leader.Followers + 20.0)), -2, 2);
                dc += 1.5 * ratio;
                why.Add(ratio > 0.7 ? "they're far better known than you" : ratio > 0.2 ? "they're better known than you"
                    : ratio < -0.7 ? "you're far better known than them" : ratio < -0.2 ? "you're better known than them"
                    : "you're about as well known as each other");

                if (Guarded(g, victim.Id)) { dc += 2; why.Add("someone guards them"); }
                if (kind.Position == "schemer"
                    && g.Secrets.Any(x => x.LeaderId == leaderId && x.TargetId == victim.Id && g.Day - x.Day <= 30))
                { dc -= 2; why.Add("you've dug up things about them"); }

                // Poaching: how loyal they are to the circle they're in
                if (kind.Key == "poach" && victim.U is { } vu && g.CircleLoyalty
                    && vu.CircleOf.Any(c => c != leaderId))
                {
                    int loy = vu.CircleOf.Where(c => c != leaderId).Max(c => LoyaltyOf(vu, c));
                    // Loyalty of 50 is neutral. Each 12.5 points above or below moves the DC by
                    // one, so 100 adds 4 and 0 takes off 4. The highest loyalty among the victim's
                    // other circles is the one that counts.
                    dc += (loy - 50) / 12.5;
                    why.Add(loy >= StartLoyalty ? "they're loyal where they are"
                        : loy < 40 ? "their loyalty where they are is thin" : "their loyalty where they are is middling");
                }
            }
        }

        // The leader's own influence, then whether they go alone or how loyal their agent is
        double ownInfluence = Eff(leader.Stats, leader.Stats.Stats.Influence) - 1;
        dc -= ExposeIfWatched * ownInfluence;
        if (ownInfluence >= 3) why.Add($"your {rules.Name(StatKind.Influence)} helps");
        if (agentId == leaderId)
        {
            dc += 1;
            why.Add("you're doing it alone");
        }
        else if (g.CircleLoyalty && g.Users.TryGetValue(agentId, out var agent))
        {
            int loy = LoyaltyOf(agent, leaderId);
            // An agent's loyalty moves the DC at half the rate used for poaching: 100 takes off 2
            // and 0 adds 2.
            dc -= (loy - 50) / 25.0;
            if (loy >= 80) why.Add("your agent is devoted to you");
            else if (loy < 40) why.Add("your agent's loyalty is thin (they might talk)");
        }

        // Rounds to the nearest whole number first, then clamps to 3..19 so no scheme is ever
        // certain or impossible on the DC alone; a raw 2.4 becomes 3, a raw 21 becomes 19.
        return (int)Math.Clamp(Math.Round(dc), 3, 19);
    }

    /// <summary>
    /// What a scheme would look like: its chance a night, its DC and the reasons, or why it can't be started.
    /// If the agent isn't the leader, either of them can carry a night.
    /// </summary>
    internal static SchemeOffer OfferFor(GameState g, string leaderId, string agentId, string kindKey,
        string targetId)
    {
        // A null target is treated as empty so that the Length checks below cannot throw.
        targetId ??= "";
        var kind = SchemeKinds.Of(kindKey);
        var leader = SideOf(g, leaderId);
        var agent = SideOf(g, agentId);
        string? why = null;
        if (!g.SchemesNow) why = "Schemes are off here.";
        else if (kind == null) why = "There's no such scheme.";
        else if (leader == null) why = "You can't scheme now.";
        else if (!CanLeadSchemes(g, leaderId)) why = "Only someone with a circle or a goal of their own runs schemes.";
        else if (agent == null) why = "They aren't here.";
        else if (agentId != leaderId
                 && (agent.U == null || !agent.U.CircleOf.Contains(leaderId)))
            why = "They aren't in your circle.";
        else if (agentId != leaderId
                 && agent.U!.Positions.GetValueOrDefault(leaderId) != kind.Position)
            why = $"Give them the {SchemeKinds.PositionName(kind.Position)} position first.";
        else if (g.SchemeList.Any(s => s.Running && s.LeaderId == leaderId))
            why = "You already have a scheme running: one at a time.";
        else if (OnAScheme(g, agentId))
            why = agentId == leaderId ? "You're already working on a scheme yourself." : "They're already on a scheme.";
        else switch (kind.Key)
        {
            case "winover":
                if (!g.Recruiting) why = "Only the story brings people into circles here.";
                else if (targetId.Length == 0) why = "Choose someone.";
                else if (g.MadeUp.Any(x => x.Person.Id == targetId))
                {
                    // A made-up person can only be chosen by its owner. Any other leader gets the
                    // same message as when nobody was chosen.
                    if (!g.MadeUp.Any(x => x.Person.Id == targetId && x.OwnerId == leaderId)) why = "Choose someone.";
                }
                else if (WinOverBlock(g, leaderId, targetId, null) is { } block) why = block;
                // The bar check only runs if nothing above has already blocked the scheme.
                if (why == null && BarredUntil(g, leaderId, targetId, kind.Key) is { } barred)
                    why = $"That fell apart badly before: you can try again in {barred - g.Day} day{(barred - g.Day == 1 ? "" : "s")}.";
                break;
            // Any targeted kind other than winover lands here. An untargeted kind falls through
            // with no target checks.
            case var _ when kind.Targeted:
                var victim = SideOf(g, targetId);
                if (victim == null) why = "Choose someone still on Brinobex.";
                else if (victim.Id == leaderId || victim.Id == agentId) why = "Not against yourself.";
                else if (victim.U != null && victim.U.CircleOf.Contains(leaderId)) why = "They're in your own circle.";
                else if (agent.U != null && agent.U.CircleOf.Contains(victim.Id)) why = "Your agent is in their circle too.";
                else if (kind.Key == "poach" && (victim.U == null || !victim.U.CircleOf.Any(c => c != leaderId)))
                    why = "Poaching is for someone in another circle.";
                else if (kind.Key == "poach" && (!g.Recruiting || victim.U!.CircleOf.Where(c => c != leaderId)
                             .All(victim.U.LockedIn.Contains)))
                    why = "The story keeps them where they are.";
                else if (BarredUntil(g, leaderId, victim.Id, kind.Key) is { } benched)
                    why = benched == int.MaxValue
                        ? "That fell apart badly before: you can never try it on them again."
                        : $"That fell apart badly before: you can try again in {benched - g.Day} day{(benched - g.Day == 1 ? "" : "s")}.";
                else if (kind.Key == "uncover" && UncoverLeft(g, leaderId, victim.Id) == 0)
                    why = g.ActiveMilestoneOf(victim.Id)?.Objectives is { Count: > 0 }
                        ? "You've found out all you can of what they're working towards."
                        : "There's nothing they're working towards that you could find out.";
                break;
        }

        // When blocked, the result still carries a reason. The DC is only computed when kind,
        // leader and agent all exist, since SchemeDc and NightBonus need them.
        if (kind == null || leader == null || agent == null)
            return new SchemeOffer(0, 10, [], why ?? "You can't scheme now.");
        int dc = SchemeDc(g, kind.Key, leaderId, agentId, targetId, out var reasons);
        double ownChance = SceneRoll.Chance(NightBonus(agent.Stats, kind.Stat), dc);
        double guarded = agentId == leaderId ? 0
            : SceneRoll.Chance(NightBonus(leader.Stats, kind.Stat), dc);
        var rules = LevelRules.Of(g);
        // The reason is checked against the agent's bonus only, even when the leader's roll also
        // counts.
        if (NightBonus(agent.Stats, kind.Stat) >= 2)
            reasons.Insert(0, (agentId == leaderId ? "your" : "your agent's") + " " + rules.Name(kind.Stat) + " helps");
        // With an agent, a night succeeds if either roll succeeds, so the chance is one minus both
        // failing: 0.4 and 0.5 give 1 - 0.6*0.5 = 0.7. Alone, the second chance is 0, which leaves
        // the agent's own chance.
        return new SchemeOffer(1 - (1 - ownChance) * (1 - guarded), dc, reasons, why);
    }

    // --- A scheme ---------------------------------------------------------

    /// Starts a scheme if the offer allows it; returns null when it's blocked.
    internal Scheme? StartScheme(GameState g, string leaderId, string agentId, string kindKey, string targetId)
    {
        // All rules for starting live in OfferFor, so this method cannot start anything the offer
        // would refuse.
        var offer = OfferFor(g, leaderId, agentId, kindKey, targetId);
        if (offer.Blocked != null) return null;
        var kind = SchemeKinds.Of(kindKey)!;
        var s = new Scheme
        {
            Kind = kind.Key, LeaderId = leaderId, AgentId = agentId,
            TargetId = kind.Targeted ? targetId : "", StartDay = g.Day, LastSceneDay = g.Day
        };
        // A made-up person of the leader's becomes the scheme's target
        var created = g.MadeUp.FirstOrDefault(x => x.Person.Id == s.TargetId && x.OwnerId == leaderId);
        // The made-up person moves out of the pool and into the scheme. EndScheme returns it
        // unless the scheme landed.
        if (created != null) { g.MadeUp.Remove(created); s.Custom = created.Person; }
        g.SchemeList.Add(s);
        string about = SchemeAbout(g, s);
        Step(g, s, $"Started: {about} ({(Math.Round(offer.Chance * 100))}% a night goes its way).", 0);
        TellLeader(g, s, $"🕵 Scheme started: {about}.");
        if (!s.Solo && g.Users.TryGetValue(agentId, out var helper))
            Remember(helper, $"Day {g.Day}: @{Prompts.HandleOf(g, leaderId)} set me on a scheme: {about}. I'm keeping it quiet.", 220);
        _log.LogInformation("Scheme: @{Leader} started {Kind} via @{Agent} on {Target} ({Chance:P0}, DC {Dc})",
            Prompts.HandleOf(g, leaderId), kind.Key, Prompts.HandleOf(g, agentId), targetId, offer.Chance, offer.Dc);
        return s;
    }

    internal static string SchemeAbout(GameState g, Scheme s)
    {
        string what = SchemeKinds.Of(s.Kind)?.Name.ToLowerInvariant() ?? s.Kind;
        string target = s.Custom != null ? " " + s.Custom.Name
            : s.TargetId.Length > 0 ? $" @{Prompts.HandleOf(g, s.TargetId)}" : "";
        return what + target + (s.Solo ? " (alone)" : $", carried out by @{Prompts.HandleOf(g, s.AgentId)}");
    }

    private static void Step(GameState g, Scheme s, string text, int change = 0)
    {
        s.Steps.Add(new SchemeStep { Day = g.Day, Text = text, Change = change });
        // Only the last 40 steps are kept, with the oldest dropped first.
        if (s.Steps.Count > 40) s.Steps.RemoveRange(0, s.Steps.Count - 40);
    }

    private static void TellLeader(GameState g, Scheme s, string text)
    {
        var leader = g.PlayerById(s.LeaderId);
        // A player who has left gets no notice. Falling through, the NPC branch only applies if
        // the leader id is also an NPC's.
        if (leader != null && !leader.Left)
        {
            leader.Notices.Add(new Notice { Day = g.Day, Kind = NoticeKind.System, Text = text });
            return;
        }
        // An NPC leader keeps it in memory instead
        if (g.Users.TryGetValue(s.LeaderId, out var npcLeader) && !npcLeader.Left)
            Remember(npcLeader, $"Day {g.Day}: {text.Replace("🕵 ", "")}", 220);
    }

    private static void Move(GameState g, Scheme s, int change, string text)
    {
        int from = s.Progress;
        s.Progress = Math.Clamp(s.Progress + change, 0, MaxLevel);
        // The step records the change after clamping, so a move at the cap logs 0 rather than the
        // attempted change.
        Step(g, s, text, s.Progress - from);
    }

    private static void EndScheme(GameState g, Scheme s, string status, string why)
    {
        s.Status = status;
        Step(g, s, why, 0);
        // A made-up target goes back to its owner unless the scheme landed
        if (s.Custom != null && status != "landed" && g.MadeUp.All(x => x.Person.Id != s.Custom.Id))
            g.MadeUp.Add(new MadeUpPerson { OwnerId = s.LeaderId, Person = s.Custom });
        // At most 300 finished schemes are kept. Each end removes the earliest finished one once
        // that limit is passed.
        if (g.SchemeList.Count(x => !x.Running) > 300)
            g.SchemeList.Remove(g.SchemeList.First(x => !x.Running));
    }

    /// Ends a scheme whose leader, agent, agent's position or target is gone.
    private static bool CalledOffIfGone(GameState g, Scheme s)
    {
        var kind = SchemeKinds.Of(s.Kind);
        var agent = s.Solo ? null : g.Users.GetValueOrDefault(s.AgentId);
        string? why =
            kind == null ? "Called off." :
            SideOf(g, s.LeaderId) == null ? "Called off: its leader is gone." :
            SideOf(g, s.AgentId) == null ? "Called off: whoever was carrying it out is gone." :
            !s.Solo && (agent == null || !agent.CircleOf.Contains(s.LeaderId)) ? "Called off: the agent left the circle." :
            !s.Solo && agent!.Positions.GetValueOrDefault(s.LeaderId) != kind.Position
                ? "Called off: the agent was given another position." :
            kind.Key == "winover" ?
                (s.Custom != null ? null
                    : WinOverBlock(g, s.LeaderId, s.TargetId, s.Id) is { } blocked
                        ? "Called off: " + blocked.TrimEnd('.') + "." : null) :
            kind.Targeted && SideOf(g, s.TargetId) == null ? "Called off: the target is gone from Brinobex." :
            null;
        if (why == null) return false;
        EndScheme(g, s, "ended", why);
        TellLeader(g, s, $"🕵 Your scheme ({SchemeAbout(g, s)}) is over. {why}");
        return true;
    }

    /// Called off by the leader: against a target, it bars trying the same on them again for a while.
    internal static bool CallOffScheme(GameState g, Scheme s)
    {
        if (!s.Running) return false;
        var kind = SchemeKinds.Of(s.Kind);
        string cost = "";
        if (kind != null && s.TargetId.Length > 0)
        {
            // int.MaxValue means a permanent bar. Adding days to it would overflow, so it is kept
            // as is.
            int until = kind.CoolDays == int.MaxValue ? int.MaxValue : g.Day + kind.CoolDays;
            g.SchemeBars.Add(new SchemeBar { LeaderId = s.LeaderId, TargetId = s.TargetId, Kind = s.Kind,
                UntilDay = until });
            string who = s.Custom?.Name ?? $"@{Prompts.HandleOf(g, s.TargetId)}";
            cost = until == int.MaxValue
                ? $" You can never try that on {who} again."
                : $" You can't try that on {who} again for {kind.CoolDays} days.";
        }
        // The summary is built before EndScheme, but both are read from the same scheme.
        string about = SchemeAbout(g, s);
        EndScheme(g, s, "ended", "Called off.");
        TellLeader(g, s, $"🕵 You called off your scheme ({about}).{cost}");
        if (!s.Solo && g.Users.TryGetValue(s.AgentId, out var agent) && !agent.Left)
            Remember(agent, $"Day {g.Day}: @{Prompts.HandleOf(g, s.LeaderId)} called off the scheme they'd set me on.", 200);
        return true;
    }

    /// What calling a scheme off would cost, as a phrase; empty when it costs nothing.
    public static string CallOffCost(GameState g, Scheme s)
    {
        var kind = SchemeKinds.Of(s.Kind);
        if (kind == null || s.TargetId.Length == 0) return "";
        string who = s.Custom?.Name ?? $"@{Prompts.HandleOf(g, s.TargetId)}";
        return kind.CoolDays == int.MaxValue
            ? $"you can never try it on {who} again"
            : $"you can't try it on {who} again for {kind.CoolDays} days";
    }

    /// Moves running schemes on by a day: a disloyal agent may sell the leader out, and a scheme
    /// that reaches the end lands. Then positions and missions in circles are settled.
    internal void SchemesAtDawn(GameState g, int ended)
    {
        foreach (var s in g.SchemeList.Where(s => s.Running).ToList())
        {
            // Schemes whose people are gone are ended even when schemes are off. Only progress is
            // paused.
            if (CalledOffIfGone(g, s)) continue;
            if (!g.SchemesNow) continue;
            var kind = SchemeKinds.Of(s.Kind)!;
            // A disloyal agent may tip the target off
            if (kind.Targeted && kind.Key != "winover" && !s.Solo && g.CircleLoyalty
                && g.Users.TryGetValue(s.AgentId, out var sold)
                && LoyaltyOf(sold, s.LeaderId) < 40
                && SchemeDice() < (40 - LoyaltyOf(sold, s.LeaderId)) / 200.0)
            {
                Expose(g, s, true, $"@{sold.Handle} tipped them off");
                EndScheme(g, s, "failed", $"@{sold.Handle} tipped the target off.");
                TellLeader(g, s, $"🕵 @{sold.Handle} sold you out: they told @{Prompts.HandleOf(g, s.TargetId)} about your scheme.");
                Remember(sold, $"Day {g.Day}: I told @{Prompts.HandleOf(g, s.TargetId)} what @{Prompts.HandleOf(g, s.LeaderId)} had me doing.", 200);
                continue;
            }
            // The scheme takes up a turn of the agent's day
            if (g.Users.TryGetValue(s.AgentId, out var executor) && executor.TurnsDay != g.Day)
            { executor.TurnsDay = g.Day; executor.TurnsUsed = 1; }
            // No progress is made on the day a scheme starts. From the next day it moves 5 times
            // Pace, rounded.
            if (s.StartDay < g.Day)
                Move(g, s, (int)Math.Round(SchemeDailyGain * kind.Pace), "A day's quiet work on it.");
            if (s.Progress >= MaxLevel) SchemeLand(g, s);
        }

        // NPC leaders fill empty positions in their circles
        AutoWatchers(g);

        MissionsAtDawn(g);
    }

    private static void AutoWatchers(GameState g)
    {
        if (!g.SchemesNow) return;
        foreach (var leader in g.MainCharacters.Where(u => !u.Left).ToList())
        {
            var circle = g.CircleOf(leader.Id).ToList();
            // A watcher is only given when the circle has none.
            if (circle.Count >= 2 && circle.All(m => m.Positions.GetValueOrDefault(leader.Id) != "watcher"))
            {
                // A circle of two or more gets a watcher: its most loyal free member
                var pick = circle.Where(m => !m.Positions.ContainsKey(leader.Id) && !OnAScheme(g, m.Id))
                    .OrderByDescending(m => LoyaltyOf(m, leader.Id)).FirstOrDefault();
                // If every member already holds a position or is on a scheme, the circle stays
                // without a watcher.
                if (pick != null) SetPositionOf(g, pick, leader.Id, "watcher");
            }
            // Where helping needs a position, free members take the open ones, most loyal first
            if (!g.HelpNeedsPosition) continue;
            foreach (var m in circle.Where(m => !m.Positions.ContainsKey(leader.Id) && !OnAScheme(g, m.Id))
                         .OrderByDescending(m => LoyaltyOf(m, leader.Id)).ToList())
            {
                // Positions are filled in the order SchemeKinds.Positions lists them. The loop
                // stops once none are open.
                string? free = SchemeKinds.Positions.FirstOrDefault(p => HolderOf(g, leader.Id, p) == null);
                if (free == null) break;
                SetPositionOf(g, m, leader.Id, free);
            }
        }
    }
}
