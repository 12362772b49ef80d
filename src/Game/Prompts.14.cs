namespace Brinobex.Game;

public static partial class Prompts
{
}
