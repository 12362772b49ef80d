namespace Brinobex.Game;
using System.Collections.Generic;
using System.Linq;

public static partial class ScenarioEngine
{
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
