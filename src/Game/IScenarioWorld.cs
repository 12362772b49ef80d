namespace Brinobex.Game;

/// <summary>
/// What a scenario needs of the world: reading folk's figures, carrying out
/// commands, checking status and where folk are.
/// </summary>
public interface IScenarioWorld
{
    /// <param name="otherId">Whose view the read means.</param>
    int Read(string personId, string key, string otherId);

    /// <summary>
    /// Carries the command out against the world; nothing is returned to the scenario.
    /// </summary>
    void Do(ScenarioCommand command);

    /// <summary>
    /// The world's handle for a place handle; by default the same.
    /// </summary>
    public string Handle(string handle) => handle;

    /// <summary>
    /// By default no one has any status, so status checks fail unless the world supplies them.
    /// </summary>
    public bool HasStatus(string personId, string tag, string words) => false;

    /// <summary>Whether the person is at the place; null when unknown.</summary>
    public bool? IsAt(string personId, string where) => null;

    /// <summary>Whether the person may enter the place; null when unknown.</summary>
    public bool? CanEnter(string personId, string where) => null;
}
