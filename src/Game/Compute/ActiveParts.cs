/*
 * Declares WorkKind, which marks work as foreground or background.
 */
using Brinobex.Game.Compute;
using Brinobex.Game.Runtime;

namespace Brinobex.Game.Compute;

public enum WorkKind { Foreground, Background }
