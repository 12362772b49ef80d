using Brinobex.Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Brinobex.Components.Shared;

/// <summary>A post box: posting a new chirp, and replying when <see cref="ReplyToId"/> is
/// set. Disabled while the player can't act.</summary>
public partial class Composer : GameComponent
{
    [Parameter] public string? ReplyToId { get; set; }
    [Parameter] public string ButtonText { get; set; } = "Post";
    [Parameter] public string Placeholder { get; set; } = "What's happening?";
    [Parameter] public bool Compact { get; set; }
    [Parameter] public EventCallback<string> OnPosted { get; set; }

    /// <summary>A tag to add to every chirp posted here (e.g. a space's tag).</summary>
    [Parameter] public string? AppendTag { get; set; }

    /// <summary>"Follow / Back / Turn on someone" / "Spread this", and who it is about —
    /// only on top-level posts.</summary>
    private string _callKind = "";
    private string _callTarget = "";

    /// <summary>
    /// Only these three kinds name a person; a spread call works with an empty target, since its
    /// hashtag is optional.
    /// </summary>
    private bool NeedsCallTarget =>
        _callKind is "follow" or "back" or "oppose" && _callTarget.Length == 0;

    /// <summary>
    /// Runs after every kind change, so a person picked for one kind never carries over to another.
    /// </summary>
    private void ClearCallTarget() => _callTarget = "";

    private bool _callOpen;

    /// <summary>
    /// Calls to action go on top-level posts only; a reply never offers one, even when the world
    /// allows calls.
    /// </summary>
    private bool CanCall => G!.CallsToAction && ReplyToId == null;

    private void OpenCall() => _callOpen = true;

    private void CloseCall()
    {
        _callOpen = false;
        _callKind = _callTarget = "";
    }

    /// <summary>
    /// Lists other players still present plus main characters who have not left, sorted by label,
    /// so the viewer never appears as a target.
    /// </summary>
    private IEnumerable<(string Id, string Label)> CallPeople() =>
        G!.Players.Values.Where(p => !p.Left && p.Id != Me.Id).Select(p => (p.Id, p.Name + " (@" + p.Handle + ")"))
            .Concat(G!.MainCharacters.Where(u => !u.Left).Select(u => (u.Id, u.Name + " (@" + u.Handle + ")")))
            .OrderBy(x => x.Item2);

    private string _text = "";
    private PictureDraft? _picture;
    private const int Max = 280;

    private async Task Submit()
    {
        var text = _text;
        // Add the extra tag unless it's already there.
        if (!string.IsNullOrWhiteSpace(AppendTag) && !string.IsNullOrWhiteSpace(text)
            && !text.Contains("#" + AppendTag, StringComparison.OrdinalIgnoreCase))
            text = text.TrimEnd() + " #" + AppendTag;
        var kind = GameService.CallKindNamed(_callKind);
        // Submitting with Ctrl+Enter skips the disabled button, so the missing-target check is
        // repeated here.
        if (NeedsCallTarget) return;
        var posted = Game.Post(text, ReplyToId, _picture, kind,
            _callTarget);
        // A null result leaves the draft, call and picture in place so nothing typed is lost.
        if (posted is null) return;
        _text = "";
        _callKind = _callTarget = "";
        _callOpen = false;
        _picture = null;
        await OnPosted.InvokeAsync(posted);
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        // MetaKey accepts Cmd+Enter as well as Ctrl+Enter.
        if (e.Key == "Enter" && (e.CtrlKey || e.MetaKey)) await Submit();
    }
}
