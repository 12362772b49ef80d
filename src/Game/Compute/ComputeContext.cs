
namespace Brinobex.Game.Compute;

/// <summary>
/// Carries a request's AI preferences to whatever code eventually calls a model, without
/// threading them through every method in between. It flows with the async call through an
/// <see cref="AsyncLocal{T}"/>.
/// </summary>
public sealed class ComputeContext
{
    public static ComputeContext? Current => _current.Value;

    public WorkKind Kind { get; init; }
    public string? PlayerId { get; init; }
    public ComputeEndpoint? Pinned { get; init; }

    /// <summary>
    /// Dispose the returned scope to put back the previous context. Scopes nest as long as they are
    /// disposed in reverse order.
    /// </summary>
    public static Scope Use(ComputeContext context)
    {
        var previous = _current.Value;
        _current.Value = context;
        return new Scope(previous);
    }

    public readonly struct Scope : IDisposable
    {
        private readonly ComputeContext? _previous;
        public Scope(ComputeContext? previous) => _previous = previous;
        /// <summary>
        /// Restoring the previous value rather than null keeps any outer scope working.
        /// </summary>
        public void Dispose() => _current.Value = _previous;
    }

    private static readonly AsyncLocal<ComputeContext?> _current = new();
}
