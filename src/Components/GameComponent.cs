using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Brinobex.Game;
using Microsoft.AspNetCore.Components;

namespace Brinobex.Components;

/// <summary>Common access to game state and change notifications.</summary>
public abstract class GameComponent : ComponentBase, IDisposable
{
    [Inject] protected PlayerGame Game { get; set; } = null!;
    [Inject] protected NavigationManager Nav { get; set; } = null!;

    protected GameState G => Game.State;

    /// <summary>The viewpoint: the signed-in player, or — through the PC's own browser — whoever she is riding as.</summary>
    protected Player? Me => Game.ViewPlayer;

    /// <summary>True while riding: changes go to the PC over the riding channel, covering and reveals stay.</summary>
    protected bool Riding => Game.Riding;

    /// <summary>Whose feed and reveals a page shows: the rider's own, hers while riding.</summary>
    protected string ViewerId => Game.Riding ? Game.RideId! : Me?.Id!;

    protected bool IsHost => Game.IsHost;

    protected override void OnInitialized()
    {
        Game.Changed += OnGameChanged;
    }

    private void OnGameChanged()
    {
        // Change events may come from any thread; rendering has to go through the component's
        // dispatcher.
        InvokeAsync(StateHasChanged);
    }

    public virtual void Dispose()
    {
        // Without unsubscribing, the long-lived game would keep every disposed component alive and
        // keep calling it.
        Game.Changed -= OnGameChanged;
    }

    /// <summary>Turn time: days ago by the game's own day count once a day or more has passed, 
    /// otherwise how long ago by the clock.</summary>
    protected string When(int day, DateTime utc)
    {
        // With no game state the lag is zero and the clock time is used; day 0 likewise always
        // falls back to the clock.
        var lag = (G?.Day ?? day) - day;
        if (day > 0 && lag >= 1)
        { return lag == 1 ? "1 day ago" : $"{lag} days ago"; }
        return Ago(utc);
    }

    protected static string Ago(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        if (span.TotalSeconds < 60) return "now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m";
        // At least 1h: a span of exactly 60 minutes reaches here. Past a day by clock, hours keep
        // counting, e.g. 30h.
        return $"{Math.Max(1, (int)span.TotalHours)}h";
    }

    /// <summary>
    /// 9,999 prints as "9,999", 12,345 as "12.3K", 2,500,000 as "2.5M"; below 10,000 no suffix is
    /// used.
    /// </summary>
    protected static string Num(long n) =>
        n >= 1_000_000
            ? (n >= 1_000_000_000_000 ? $"{n / 1e12:0.#}T" : n >= 1_000_000_000 ? $"{n / 1e9:0.#}B" : $"{n / 1e6:0.#}M")
            : (n >= 10_000 ? $"{n / 1000.0:0.#}K" : n.ToString("N0"));
}

/// <summary>Turns Chirp text — links, #tags, @handles, plain paragraphs — into encoded HTML.</summary>
public static class TextFormat
{
    private static readonly Regex Tokens = new("(" + GameService.WebAddressPattern + @")|(#\w+)|(@\w+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Bold = new(@"\*\*(.+?)\*\*", RegexOptions.Compiled);

    public static string Linkify(string text, bool allowBold = false)
    {
        text ??= "";
        var sb = new StringBuilder();
        var last = 0;
        foreach (Match m in Tokens.Matches(text))
        {
            // Text between tokens is encoded, and each token's shown text is encoded too, so only
            // the tags built here are raw HTML.
            sb.Append(WebUtility.HtmlEncode(text[last..m.Index]));
            var raw = WebUtility.HtmlEncode(m.Value);
            if (m.Groups[1].Success)
            {
                sb.Append(WebLink(m.Value));
            }
            else if (m.Groups[2].Success)
            {
                var tag = Uri.EscapeDataString(m.Value.TrimStart('#'));
                sb.Append($"<a class=\"tag\" href=\"/tag/{tag}\" onclick=\"return chirp.go(event, this)\">{raw}</a>");
            }
            else
            {
                var handle = GameService.CleanHandle(m.Value);
                sb.Append($"<a class=\"mention\" href=\"/u/{handle}\" onclick=\"return chirp.go(event, this)\">{raw}</a>");
            }
            last = m.Index + m.Length;
        }
        sb.Append(WebUtility.HtmlEncode(text[last..]));
        var result = sb.ToString();
        // Applied after encoding, so the asterisks are matched in the encoded text and the bold
        // text stays encoded.
        if (allowBold) result = Bold.Replace(result, "<b>$1</b>");
        // Newlines become breaks last, after bold, so a bold span can't cross a line break in the
        // pattern.
        return result.Replace("\n", "<br/>");
    }

    /// <summary>Encoded Chirp text with web addresses turned to links — for text shown outside a posting.</summary>
    public static string WebLinks(string text)
    {
        text ??= "";
        var sb = new StringBuilder();
        var last = 0;
        foreach (Match m in GameService.WebAddressPattern.Matches(text))
        {
            sb.Append(WebUtility.HtmlEncode(text[last..m.Index]));
            sb.Append(WebLink(m.Value));
            last = m.Index + m.Length;
        }
        sb.Append(WebUtility.HtmlEncode(text[last..]));
        return sb.ToString();
    }

    /// <summary>A web address as the encoded link that opens it (screens the game owns route in-page).</summary>
    private static string WebLink(string written)
    {
        var raw = WebUtility.HtmlEncode(written);
        // An address that doesn't parse stays plain encoded text.
        if (GameService.ParseWebAddress(written) is not (var host, var path)) return raw;
        // Addresses on the home site keep just their path and route in-page; others go through the
        // game's web route, with a bare "/" path dropped.
        var href = host == "home-site.example" ? path : GameService.WebRoute(host + (path == "/" ? "" : path));
        return $"<a class=\"weblink\" href=\"{WebUtility.HtmlEncode(href)}\" onclick=\"return chirp.go(event, this)\">{raw}</a>";
    }
}
