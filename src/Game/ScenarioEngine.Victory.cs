
namespace Brinobex.Game;

public static partial class ScenarioEngine
{
    // ---- the condition DSL --------------------------------------------------------

    // One evaluation of a spec's conditions, against one person. Everything a condition can ask about is
    // here; nothing it cannot ask about is.
    private sealed partial class Ctx
    {
        // Does <paramref name="p"/> meet every condition? Anyone may be nobody: an effect may act on
        // nobody at all, and then actor or target is null.
        private bool Passes(ScenarioCondition c, ScenarioPerson p, ScenarioPerson? actor, ScenarioPerson? target)
        {
            if (c.Side is { } side && p.Side != side) return false;
            if (c.Handle.Length > 0 && !HandlesIn(c.Handle).Any(h => IsHandle(p, h))) return false;
            if (c.NotHandle.Length > 0 && HandlesIn(c.NotHandle).Any(h => IsHandle(p, h))) return false;
            if (c.Role.Length > 0 && p.Role != c.Role) return false;
            if (c.NotRole.Length > 0 && p.Role == c.NotRole) return false;
            if (c.Status.Length > 0)
            {
                var (status, value) = StatusCheck(run.Spec, c.Status);
                if (!world.HasStatus(p.Id, status, value)) return false;
            }
            if (c.NotStatus.Length > 0)
            {
                var (status, value) = StatusCheck(run.Spec, c.NotStatus);
                if (world.HasStatus(p.Id, status, value)) return false;
            }
            // IsAt may answer null when the world cannot tell; only a definite false fails here,
            // and only a definite true fails NotAt below.
            if (c.At.Length > 0 && world.IsAt(p.Id, WhereIn(c.At, p, actor, target)) is false) return false;
            if (c.NotAt.Length > 0 && world.IsAt(p.Id, WhereIn(c.NotAt, p, actor, target)) is true) return false;

            // A door his status lets him into. A world that cannot tell answers nothing, and the
            // condition then simply passes.
            if (c.CanEnter.Length > 0 && world.CanEnter(p.Id, c.CanEnter) is false) return false;
            if (c.CannotEnter.Length > 0 && world.CanEnter(p.Id, c.CannotEnter) is true) return false;

            // With no stat named, the person has met every condition checked above.
            if (c.Stat.Length == 0) return true;
            // The other party is the actor or target that is not this person, so a pair stat is
            // read between the two of them.
            var value2 = c.Previous
                ? PreviousValue(run, world, p, c.Stat, OtherFor(p, actor, target)?.Id)
                : Value(run, world, p, c.Stat, OtherFor(p, actor, target)?.Id);
            var stat = run.Spec.Stats.FirstOrDefault(s => s.Id == c.Stat);
            return c.Op switch
            {
                // The highest stat left in the community; only those sharing its group may equal it.
                "top" => value2 >= c.Value
                         && run.Living.All(x => ReferenceEquals(x, p)
                             || stat is not null && ShareGroup(run, stat, x) is { } g && g == ShareGroup(run, stat, p)
                             || Value(run, world, x, c.Stat) < value2),
                _ => Compare(value2, c.Op, c.Value)
            };
        }

        // A handle goes through the world first, and is then compared without regard to case.
        private bool IsHandle(ScenarioPerson p, string handle) =>
            string.Equals(p.Handle, CleanHandle(world.Handle(handle)), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any operator not listed falls back to &gt;=, so an empty or unknown op reads as "at
        /// least".
        /// </summary>
        private static bool Compare(int v, string op, int value) => op switch
        {
            "<=" => v <= value,
            ">" => v > value,
            "<" => v < value,
            "==" => v == value,
            "!=" => v != value,
            _ => v >= value,
        };

        private string Render(string text, ScenarioPerson? actor, ScenarioPerson? target, ScenarioPerson? who = null, ScenarioStat? stat = null)
        {
            // Null or empty text renders as empty, and no placeholders are filled.
            if (string.IsNullOrEmpty(text)) return "";
            // {role}, {value} and {other} follow the first of who, target and actor that is set.
            var subject = who ?? target ?? actor;
            var statName = stat?.Name ?? "";
            var valueText = "";
            if (subject is not null && stat is not null)
                valueText = Value(run, world, subject, stat.Id, OtherFor(subject, actor, target)?.Id).ToString();
            var other = subject is not null ? OtherFor(subject, actor, target) : null;
            return text
                .Replace("{actor}", Handle(actor))
                .Replace("{target}", Handle(target))
                .Replace("{who}", Handle(who ?? target))
                .Replace("{other}", Handle(other))
                .Replace("{role}", subject is null ? "" : run.RoleOf(subject.Id)?.Name ?? "nobody in particular")
                .Replace("{stat}", statName)
                .Replace("{value}", valueText)
                .Replace("{text}", PostText is null ? "" : Prompts.Clip(PostText, 200));
        }
        /// <summary>
        /// Stands in "someone" for a missing person, so a placeholder never renders empty.
        /// </summary>
        internal static string Handle(ScenarioPerson? p) => p is null ? "someone" : "@" + p.Handle;

        // Has someone won the run by the spec's victory rule? Declares the winner and answers true once
        // the run is over.
        public bool CheckVictory(int? endedDay = null)
        {
            // A run already declared stays over, so a winner is never posted twice.
            if (run.Over) return true;
            var v = run.Spec.Victory;
            var living = run.Living.ToList();
            string? winnerId = null, winnerName = null;
            // A victory stat shared by a team (and not a pair stat) is won by the team rather than by
            // one person.
            var teamStat = run.Spec.Stats.FirstOrDefault(s => s.Id == v.Stat) is { Shared: "team", Pair: false } shared
                ? shared
                : null;

            (string Id, string Name) WinnerFor(ScenarioPerson p) =>
                teamStat is not null && !p.Side && ScenarioRun.TeamOf(run.RoleOf(p.Id)) is { Length: > 0 } team
                    ? ("team:" + team, TeamName(run.Spec, team))
                    : (p.Id, p.Name);

            switch (v.Kind)
            {
                case "reaches":
                    // The highest value at or above the threshold wins; among equals, the first in
                    // living order is taken.
                    var winner = living.Where(p => Value(run, world, p, v.Stat) >= v.Value)
                        .OrderByDescending(p => Value(run, world, p, v.Stat))
                        .FirstOrDefault();
                    if (winner is not null) (winnerId, winnerName) = WinnerFor(winner);
                    break;
                // Only counts once the decision day has come; a tie pushes DecideDay forward, so a
                // postponed run is judged against the later day rather than the spec's own.
                case "highest" when endedDay is { } day && day >= (run.DecideDay ?? v.Day):
                    if (living.Count == 0) break;
                    var ranked = living.OrderByDescending(p => Value(run, world, p, v.Stat)).ToList();
                    if (teamStat is not null)
                        ranked = ranked.DistinctBy(p => ShareGroup(run, teamStat, p)!).ToList();
                    // A tie needs two distinct entries at the top; a single person or group left
                    // wins outright.
                    if (ranked.Count > 1 && Value(run, world, ranked[0], v.Stat) == Value(run, world, ranked[1], v.Stat))
                    {
                        // A tie: put the decision off a day.
                        run.DecideDay = day + 1;
                        var pairName = run.Spec.Stats.FirstOrDefault(s => s.Id == v.Stat)?.Name ?? v.Stat.Replace("game.", "");
                        Say($"It's a tie for the most {pairName.ToLowerInvariant()}: {run.Spec.Name} goes on for another day.");
                        break;
                    }
                    (winnerId, winnerName) = WinnerFor(ranked[0]);
                    break;
                // Only a single survivor ends the run; with two or more, or with none, this rule
                // answers nothing yet.
                case "last_person" when living.Count == 1:
                    winnerId = living[0].Id; winnerName = living[0].Name;
                    break;
                case "last_team":
                    // People without a team group under one key, so one teamless survivor still
                    // counts as a single sole team.
                    var teams = living.GroupBy(p => ScenarioRun.TeamOf(run.RoleOf(p.Id))).ToList();
                    var soleTeam = teams.Count == 1 ? teams[0].Key : null;
                    if (soleTeam is null && v.ParityTeam.Length > 0)
                    {
                        // Parity: the parity team wins once it is at least as many as everyone else left.
                        var side = living.Count(p => ScenarioRun.TeamOf(run.RoleOf(p.Id)) == v.ParityTeam);
                        // With 3 of the parity team against 3 others, 3 >= 6 - 3 and the parity
                        // team wins; a parity team with nobody left never wins.
                        if (side > 0 && side >= living.Count - side)
                            soleTeam = v.ParityTeam;
                    }
                    if (soleTeam is not null)
                    {
                        winnerId = "team:" + soleTeam;
                        winnerName = TeamName(run.Spec, soleTeam);
                    }
                    break;
            }
            if (winnerId is null)
            {
                // Nobody left at all: the run is over with no winner.
                if (living.Count == 0 && v.Kind != "none")
                {
                    run.Over = true;
                    run.WonDay = day;
                    Say($"Nobody is left in {run.Spec.Name}: nobody won it.");
                    o.Won = true;
                    return true;
                }
                return false;
            }
            // The spec's own text may carry {winner}; without any text, Declare writes its default
            // line.
            Declare(winnerId, winnerName!, v.Text.Length > 0 ? v.Text.Replace("{winner}", winnerName) : null);
            return true;
        }

        // An effect that carries its own icon, and a text not already led by one (so an editor may put
        // it there itself without it showing twice).
        private static string Iconed(ScenarioEffect e, string text) =>
            e.Icon.Length > 0 && !text.TrimStart().StartsWith(e.Icon, StringComparison.Ordinal)
                ? e.Icon + " " + text
                : text;

        /// <summary>
        /// Marks the run over and posts the winner; when any role is secret, every non-side
        /// person's role is revealed afterwards.
        /// </summary>
        public void Declare(string id, string name, string? text, string icon = "")
        {
            run.Over = true;
            run.WinnerId = id;
            run.WinnerName = name;
            run.WonDay = day;
            o.Won = true;
            var ico = icon.Length > 0 ? icon : "🏆";
            Say($"{ico} {text ?? $"{name} won {run.Spec.Name}!"}");
            if (run.Spec.Roles.Any(r => r.Secret))
                Say("The roles were: " + string.Join(", ",
                    run.People.Values.Where(p => !p.Side).Select(p => $"@{p.Handle} {run.RoleOf(p.Id)?.Name ?? "-"}")) + ".");
        }
    }
}
