using Brinobex.Game.Compute;
using Brinobex.Game.Runtime;

namespace Brinobex.Game.Compute;

public enum WorkLoad { Light, Normal, Hard }

public enum WorkKind { Foreground, Background }

/// <summary>
/// Lending connection states, Off being the default value.
/// </summary>
public enum LendState { Off, Connecting, Connected, Refused, Error }
