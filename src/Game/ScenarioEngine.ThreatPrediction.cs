namespace Brinobex.Game;
using System.Collections.Generic;
using System.Linq;

public static partial class ScenarioEngine
{
    /// <summary>
    /// A way a rule can put this person out or make them leave: the conditions about them that
    /// aren't numbers must hold now (else it isn't coming for them), and the one number it
    /// compares becomes a threat.
    /// </summary>
    private static void Hazard(List<ScenarioThreat> list, Dictionary<string, int> perDay, ScenarioRun run, ScenarioPerson me,
        string outcome, string way, IEnumerable<ScenarioCondition> conditions, IScenarioWorld world)
    {
        var all = conditions.ToList();
        if (!Holds(run, all.Where(c => c.Stat.Length == 0).ToList(), me.Id, null, world.Read("", "day", null), world)) return;
        new ScenarioPredictionState(run.Spec, list, me, perDay).AddConditionThreats(all, outcome, way);
    }

    /// <summary>Whether any of the conditions compares a number against a fixed value.</summary>
    private static bool AnyObjectiveComparison(List<ScenarioCondition> conditions) =>
        conditions.Any(c => c.Stat.Length > 0 && c.Op is ">=" or ">" or "<=" or "<" or "==" or "!=");

    /// <summary>What one person's threats are worked out from: the spec, the threats found so
    /// far, the person, and how much each stat moves by itself each day.</summary>
    private sealed partial class ScenarioPredictionState(ScenarioSpec spec, List<ScenarioThreat> list, ScenarioPerson me, Dictionary<string, int> perDay);

    private sealed partial class ScenarioPredictionState
    {
        internal void AddConditionThreats(IEnumerable<ScenarioCondition> conditions, string outcome, string way)
        {
            // Materialized once because the conditions are scanned several times below.
            var all = conditions.ToList();
            if (!AnyObjectiveComparison(all)) return;
            if (all.Any(h => h.Previous)) return;
            var comparisons = all.Where(i => i.Stat.Length > 0 && !AboutEveryone(i)).ToList();
            // Only a single ordered comparison can become a threat; equality tests, several stat
            // conditions or none yield nothing, since no single threshold would describe the
            // route.
            if (comparisons.Count != 1 || comparisons[0].Op is not ">=" and not ">" and not "<=" and not "<") return;
            var c = comparisons[0];
            var stat = spec.Stats.FirstOrDefault(s => s.Id == c.Stat);
            if (stat == null || stat.Pair) return;
            // Threats are keyed by stat, operator, limit and outcome, so distinct ways reaching
            // the same threshold merge into one entry.
            var existing = list.FirstOrDefault(x => x.Stat.Id == stat.Id && x.Op == c.Op && x.Limit == c.Value && x.Outcome == outcome);
            if (existing != null) { if (!existing.Ways.Contains(way)) existing.Ways.Add(way); return; }
            list.Add(new ScenarioThreat(stat, me.Stat(stat.Id), c.Op, c.Value, outcome,
                perDay.GetValueOrDefault(stat.Id),
                new List<string> { way }));
        }
    }
}
