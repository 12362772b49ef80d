/*
 * Declares ServerMode, the Sandbox or Rotation mode of a dedicated server.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brinobex.Game.Dedicated;

public enum ServerMode { Sandbox, Rotation }
