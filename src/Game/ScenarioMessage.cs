/*
 * Holds a scenario message: its text and its To list.
 */
using System.Collections.Generic;

namespace Brinobex.Game;

public record ScenarioMessage(string Text, List<string> To);
