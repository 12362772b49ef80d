/*
 * Declares the local engine's lifecycle states and how a model fits.
 */
namespace Brinobex.Game.Runtime;

public enum EngineState { Off, NeedsDownload, Downloading, Starting, Ready, Failed }

public enum ModelFit { Gpu, Partly, TooBig }
