/*
 * Code-behind for a panel where the player sets up schemes and assigns positions and missions to
 * people. Change handlers store the chosen kind, agent and target in fields and clear the status
 * message `_answer`. Action methods call `Game` and put the returned error or confirmation into
 * `_answer`. Flags such as `_formOpen`, `_secretFor` and `_confirmCallOff` record which part of
 * the panel is open.
 */
using Brinobex.Game;
using Microsoft.AspNetCore.Components;

namespace Brinobex.Components.Shared;

public partial class SchemesPanel : GameComponent
{
    private const string NewPerson = "__new";
    private string _kind = "smear";
    private string? _agent;
    private string _target = "";
    private string? _answer;
    private string? _secretFor;
    private string? _picking;
    private string? _removing;
    private bool _formOpen;
    private bool _confirmCallOff;

    /// <summary>
    /// Falls back to the first entry of `SchemeKinds.All` when `_kind` matches nothing.
    /// </summary>
    private Brinobex.Game.SchemeKinds.Kind Kind => SchemeKinds.Of(_kind) ?? SchemeKinds.All[0];
    /// <summary>
    /// Without a chosen agent, the current user's Id is used, else an empty string.
    /// </summary>
    private string AgentId => _agent ?? Me?.Id ?? "";

    /// <summary>The icon shown for a position.</summary>
    private static string PositionIcon(string p) => p switch
    {
        "schemer" => "🗡",
        "promoter" => "📣",
        "watcher" => "👁",
        _ => ""
    };

    private void SetKind(ChangeEventArgs e)
    {
        _kind = e.Value?.ToString() ?? "smear";
        // A new kind discards the agent and target picked under the previous kind.
        _agent = null;
        _target = "";
        _answer = null;
    }

    private void SetAgent(ChangeEventArgs e)
    {
        _agent = e.Value?.ToString();
        _answer = null;
    }

    private void SetTarget(ChangeEventArgs e)
    {
        _target = e.Value?.ToString() ?? "";
        _answer = null;
    }

    private void Made(CharacterCandidate c)
    {
        _target = c.Id;
        _answer = c.Name + " is someone you made up now: start the scheme to find them.";
    }

    private void Assign(string position, ChangeEventArgs e)
    {
        var id = e.Value?.ToString();
        // An empty or missing value leaves all state unchanged.
        if (string.IsNullOrEmpty(id)) return;
        _picking = null;
        _secretFor = null;
        _answer = Game.SetPosition(id, position) ? null : "That couldn't be changed now.";
    }

    private void Remove(string userId)
    {
        _removing = null;
        _secretFor = null;
        // An empty position string is how a user's position is cleared.
        _answer = Game.SetPosition(userId, "") ? null : "That couldn't be changed now.";
    }

    private void Pick(NpcUser m, SchemeKinds.Mission mi)
    {
        _answer = null;
        if (mi.IsScheme)
        {
            // Scheme missions are ignored while any of the player's schemes is running.
            if (Game.MySchemes().Any(s => s.Running)) return;
            // The generic "scheme" key keeps `_kind` only if its kind's position is "schemer",
            // otherwise it becomes "smear"; any other key becomes the kind itself.
            _kind = mi.Key == "scheme" ? (Kind.Position == "schemer" ? _kind : "smear") : mi.Key;
            _agent = m.Id;
            _target = "";
            _formOpen = true;
            return;
        }
        if (mi.Targeted)
        {
            // Picking the same person again closes their secret picker.
            _secretFor = _secretFor == m.Id ? null : m.Id;
            return;
        }
        _secretFor = null;
        _answer = Game.SetMission(m.Id, mi.Key, null);
    }

    private void DigInto(string userId, ChangeEventArgs e)
    {
        var id = e.Value?.ToString();
        if (string.IsNullOrEmpty(id)) return;
        _answer = Game.SetMission(userId, "secrets", id);
        _secretFor = null;
    }

    private void Start()
    {
        var error = Game.StartScheme(_kind, AgentId, Kind.Targeted ? _target : null);
        _answer = error ?? "Started. It's in motion.";
        // On error the target and form stay as they were, so the player can retry.
        if (error is null)
        {
            _target = "";
            _formOpen = false;
        }
    }

    private void CallOff(string schemeId)
    {
        _confirmCallOff = false;
        // A null result means the call-off succeeded.
        _answer = Game.CallOffScheme(schemeId) ?? "Called off.";
    }
}
