using Brinobex.Components.Shared;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;

namespace Brinobex.Components.Pages;

public partial class Goals : GameComponent
{
    /// <summary>Who achieved a milestone: a player (`IsPlayer`) or a user of the world.</summary>
    private record OwnerInfo(string Name, string Handle, string Seed, bool IsPlayer);

    private OwnerInfo? Owner(string id)
    {
        // Players are checked before world users, so an id found in both shows as the player.
        var p = G?.PlayerById(id);
        if (p is not null) return new OwnerInfo(p.Name, p.Handle, p.AvatarSeed, true);
        if (G?.Users.TryGetValue(id, out var u) is true) return new OwnerInfo(u.Name, u.Handle, u.AvatarSeed, false);
        return null;
    }

    /// <summary>One row of the ask-a-helper picker: a user outside your circle, with the odds of saying yes.</summary>
    private record AskRow(NpcUser User, GameService.HelpOffer Offer);

    /// <summary>What came back when you asked someone to help, so you can open their conversation.</summary>
    private record AskSaid(GameService.HelpAnswer Answer, string UserId);

    /// <summary>
    /// All three are keyed by objective index, so each objective keeps its own picker, draft and
    /// answer.
    /// </summary>
    private readonly Dictionary<int, string> _askWho = [];
    private readonly Dictionary<int, string> _askWords = [];
    private readonly Dictionary<int, AskSaid> _askSaid = [];

    /// <summary>Everyone you could ask to help with a given objective: users outside your circle you've exchanged messages
    /// with, plus main characters even if you've never messaged them. Those who can't be asked now come last, the rest
    /// sorted most likely to say yes first.</summary>
    private List<AskRow> Askable(int objective)
    {
        if (G is null || Me is null) return [];
        var rows = new List<AskRow>();
        foreach (var u in G.Users.Values.Where(u => !u.Left && !u.CircleOf.Contains(Me.Id) && (u.IsMain || Me.Dms.ContainsKey(u.Id))))
        {
            var offer = Game.HelpOfferFor(u.Id, objective);
            if (offer is not null) rows.Add(new AskRow(u, offer));
        }
        // Rows that can't be asked now sort last (false before true), then highest odds first,
        // then by name so equal odds keep a stable order.
        return [.. rows.OrderBy(r => r.Offer.Blocked is not null).ThenByDescending(r => r.Offer.Odds).ThenBy(r => r.User.Name)];
    }

    private void ChooseAsk(int objective, string? userId)
    {
        // Null becomes empty, matching the "Choose someone…" option, so no row is picked.
        _askWho[objective] = userId ?? "";
        // A new choice hides the previous answer for this objective.
        _askSaid.Remove(objective);
    }

    /// <summary>
    /// Clears the typed words before the await, so they are used for one ask only; a null answer
    /// leaves any earlier reply hidden and shows nothing new.
    /// </summary>
    private async Task AskHelp(int objective, string userId)
    {
        var words = _askWords.GetValueOrDefault(objective, "");
        _askWords.Remove(objective);
        var said = await Game.AskForHelpAsync(userId, objective, words);
        if (said is not null) _askSaid[objective] = new AskSaid(said, userId);
        StateHasChanged();
    }
}
