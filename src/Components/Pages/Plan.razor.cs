/*
 * Backs the page where the player builds a plan: they pick invitees from a candidate list or by
 * typed handle, then create the plan for tonight or a later night. Candidates merges the player's
 * circle, people they have messaged, and handles added by hand, and drops anyone who has left.
 * Toggle and AddHandle both write to _invited, and both stop adding at GameService.MaxInvites.
 * Create reads every form field, clears them on success and otherwise sets _error.
 */
namespace Brinobex.Components.Pages;

using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Plans: invitations to answer, tonight's plan and plans ahead, making a new plan, and past plans.
/// </summary>
public partial class Plan : GameComponent
{
    string _topic = "", _handle = "";
    readonly List<string> _invited = [];
    /// <summary>
    /// Ids found by handle are kept here so they stay among Candidates even when they are outside
    /// the circle and message history.
    /// </summary>
    readonly List<string> _extra = [];
    string? _error;
    int _inDays = 1;
    DateOnly? _on;
    bool _later, _extended;
    string _place = "";

    IEnumerable<NpcUser> Candidates()
    {
        var state = G!;
        // The people are copied under the engine's lock, as MyCircle is, so the night's work
        // can't change them while they are walked.
        List<string> known;
        lock (Game.Engine.Sync)
            known = Me!.Dms.Where(d => d.Value.Messages.Count > 0).Select(d => d.Key)
                .Concat(state.Users.Values.Where(u => u.ExchangesWith(Me!.Handle).Count > 0)
                    .OrderByDescending(u => u.ExchangesWith(Me!.Handle).Count).Take(8).Select(u => u.Id)).ToList();
        // Distinct removes people found by more than one source, and ids GetUser can't resolve are
        // dropped. Main characters come first, then the rest by relationship with the player,
        // highest first.
        return Game.MyCircle().Select(m => m.Id)
            .Concat(known)
            .Concat(_extra)
            .Distinct()
            .Select(Game.GetUser)
            .Where(u => u is not null && u.Left == false)
            .Select(u => u!)
            .OrderByDescending(u => u.IsMain)
            .ThenByDescending(u => u.RelationshipWith(Game.PlayerId));
    }

    void Toggle(string id)
    {
        // Remove returns true when the id was already invited, so a second click un-invites. A new
        // id is added only under the cap; otherwise the click does nothing.
        if (!_invited.Remove(id) && _invited.Count < GameService.MaxInvites)
        {
            _invited.Add(id);
        }
    }

    void HandleKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            AddHandle();
        }
    }

    void AddHandle()
    {
        // A player can be invited to a plan too.
        var player = Game.FindPlayerByHandle(_handle);
        // Players are looked up before other users and are not put into _extra.
        if (player is not null)
        {
            if (player.Left)
            {
                _error = $"@{player.Handle} has left Brinobex" + (player.LeftReason.Length > 0 ? $": {player.LeftReason}" : "") + ".";
                return;
            }

            _error = null;
            // The handle box is cleared even when the cap stops the invite.
            _handle = "";
            if (!_invited.Contains(player.Id) && _invited.Count < GameService.MaxInvites)
            {
                _invited.Add(player.Id);
            }

            return;
        }

        var found = Game.FindByHandle(_handle);
        if (found is null)
        {
            _error = $"No one called @{GameService.CleanHandle(_handle)}.";
            return;
        }

        if (found.Left)
        {
            _error = $"@{found.Handle} has left Brinobex" + (string.IsNullOrWhiteSpace(found.LeftReason) ? "" : $": {found.LeftReason}") + ".";
            return;
        }

        _error = null;
        _handle = "";
        if (!_extra.Contains(found.Id))
        {
            _extra.Add(found.Id);
        }

        if (!_invited.Contains(found.Id) && _invited.Count < GameService.MaxInvites)
        {
            _invited.Add(found.Id);
        }
    }

    /// <summary>
    /// The night a later plan is for: the picked date, else so many days on, else tomorrow.
    /// </summary>
    int LaterDay()
    {
        if (G!.StartDate is null)
        {
            // With no start date, days are counted by number only: day 5 with _inDays 3 gives day
            // 8.
            return G.Day + _inDays;
        }

        // The picked date, or tomorrow's date when none is picked, is mapped back to a day number;
        // if that mapping yields null, tomorrow is used.
        return G.DayOn(_on ?? G.DateOf(G.Day + 1)!.Value) ?? G.Day + 1;
    }

    string LaterLabel() => G!.DayLabel(LaterDay());

    void Create()
    {
        // When planning tonight isn't possible, the plan goes to a later night whatever _later
        // says.
        var later = !Game.CanPlan || _later;
        var place = _place.Length > 0 ? _place : null;
        var done = later
            ? Game.PlanAhead(_topic, _invited, LaterDay(), _extended, place)
            : Game.CreatePlan(_topic, _invited, _extended, place);
        if (done is null)
        {
            _error = later
                ? "Couldn't make plans for that night (you may already have plans then)."
                : "Couldn't make plans right now.";
            return;
        }

        // This runs only on success, so a failed attempt keeps what was typed; _extra is left as
        // it is.
        _topic = "";
        _invited.Clear();
        _error = null;
        _later = false;
        _on = null;
        _inDays = 1;
        _extended = false;
        _place = "";
    }
}
