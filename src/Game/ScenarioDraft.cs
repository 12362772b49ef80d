using System.Text.Json;

namespace Brinobex.Game;

/// <summary>The result of drafting a scenario: the spec, the report from testing it over a number
/// of rounds, and an error if drafting failed.</summary>
public readonly record struct ScenarioDraft(ScenarioSpec Spec, ScenarioTestReport Report, int Rounds = 0, string Error = null)
{
    /// <summary>
    /// Usable needs both a spec and a passing report; an error or a missing spec always makes the
    /// draft unusable.
    /// </summary>
    public bool Usable => Spec != null && Report.Passed;
}
