namespace Brinobex.Game.Web;

/// <summary>What an app sends with its join: the worker tokens of the seats it already holds, so
/// a returning player gets their seat back.</summary>
public class JoinFromApp
{
    public List<string>? Tokens { get; set; }
}
