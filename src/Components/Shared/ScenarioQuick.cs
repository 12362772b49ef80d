/*
 * For each started scenario run that includes PersonId, renders the actions filed under Place that
 * target that person. At the "post" place it draws only icon buttons. Elsewhere it adds a line
 * with a link to /scenario, the scenario's name, and the person's visible role, stats, pair lines
 * and out state. Each button calls Do, which runs the action through Game.DoScenarioAction and
 * keeps the returned error to show below the runs.
 */
using System.Collections.Generic;
using System.Linq;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

// A scenario's buttons for one person, at whichever places the scenario's actions are filed under.
public class ScenarioQuick : GameComponent
{
    /// <summary>
    /// Result of the last DoScenarioAction call; null hides the alert.
    /// </summary>
    private string? _error;

    [Parameter] public string PersonId { get; set; } = "";
    [Parameter] public string Place { get; set; } = "profile";

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var scenarios = G?.Scenarios;
        // At the post place, nothing renders unless some scenario has an action whose Place
        // contains "post". Any other place only needs at least one scenario.
        if (scenarios is { Count: > 0 } && (Place != "post" || G!.Scenarios.Any(r => r.Spec.Actions.Any(a => a.Place.Contains("post")))))
        {
            // The viewer every scenario query here runs under; at the post place there is none.
            string? viewer = ViewerId ?? (Place == "post" ? null : "");
            // Item1 is the run and Item2 its choices. Runs that haven't started, or that don't
            // include this person, are skipped.
            foreach (var (run, choices) in Game.MyScenarios().Where(x => x.Item1.Started && x.Item1.People.ContainsKey(PersonId)))
            {
                var p = run.People[PersonId];
                // An action is kept only if PlacedOn accepts it for this place and one of its
                // targets is this person.
                var mine = choices.Where(c => ScenarioEngine.PlacedOn(c.Action, Place)
                                              && c.Targets.Any(t => t.Id == PersonId)).ToList();
                if (Place == "post")
                {
                    // The post place gets just the buttons.
                    foreach (var c in mine)
                    {
                        b.OpenElement(0, "button");
                        b.AddAttribute(1, "class", "act scenario-act");
                        // The tooltip carries the scenario name, because the post place has no
                        // name line.
                        b.AddAttribute(2, "title", $"{run.Spec.Name}: {c.Action.Description}");
                        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do(run.Spec.Id, c.Action.Id)));
                        // An empty icon falls back to the mask.
                        b.AddContent(4, c.Action.Icon.Length > 0 ? c.Action.Icon : "🎭");
                        b.OpenElement(5, "span");
                        b.AddContent(6, c.Action.Label);
                        b.CloseElement();
                        b.CloseElement();
                    }
                    continue;
                }
                // The named role where the scenario keeps roles, each unpaired stat, the pair ties, and whether they're out.
                var state = new List<string>();
                // Asks for the role only when the spec defines roles; a null role from SeenRole
                // adds nothing.
                if (run.Spec.Roles.Count > 0 && ScenarioEngine.SeenRole(run, viewer, p.Id) is { } role)
                    state.Add(role.Name);
                // Paired stats are skipped here, and PairLines supplies its own lines. A visible
                // unpaired stat named Health with value 3 reads "Health 3".
                state.AddRange(run.Spec.Stats.Where(s => !s.Pair && ScenarioEngine.SeesStat(s, viewer, p.Id))
                    .Select(s => $"{s.Name} {p.Stat(s.Id)}"));
                state.AddRange(ScenarioEngine.PairLines(run, viewer, p, null));
                if (p.Out) state.Add("out");
                b.OpenElement(7, "div");
                b.AddAttribute(8, "class", "scenario-quick");
                b.OpenElement(9, "span");
                b.AddAttribute(10, "class", "sq-line");
                b.OpenElement(11, "a");
                b.AddAttribute(12, "href", "/scenario");
                b.AddContent(13, run.Spec.MenuIcon.Length > 0 ? run.Spec.MenuIcon : "🎭");
                b.AddContent(14, " ");
                b.AddContent(15, run.Spec.Name);
                b.CloseElement();
                // For example, role Spy plus Health 3 gives ": Spy · Health 3"; with no parts
                // there is no colon.
                b.AddContent(16, state.Count > 0 ? ": " + string.Join(" · ", state) : "");
                b.CloseElement();
                foreach (var c in mine)
                {
                    b.OpenElement(17, "button");
                    b.AddAttribute(18, "class", "btn small");
                    b.AddAttribute(19, "title", c.Action.Description);
                    b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do(run.Spec.Id, c.Action.Id)));
                    b.AddContent(21, c.Action.Icon.Length > 0 ? c.Action.Icon + " " : "");
                    b.AddContent(22, c.Action.Label);
                    b.CloseElement();
                }
                b.CloseElement();
            }
            // One alert after all runs, not one per run.
            if (_error != null)
            {
                b.OpenElement(23, "span");
                b.AddAttribute(24, "class", "alert");
                b.AddContent(25, _error);
                b.CloseElement();
            }
        }
    }

    private void Do(string scenarioId, string actionId)
    {
        // The event callback re-renders after this returns, so a returned error shows right away.
        _error = Game.DoScenarioAction(scenarioId, actionId, PersonId);
    }
}
