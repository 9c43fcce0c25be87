/*
 * Defines ExitKind, an enum with three values: GameExited, Crashed, NotFound.
 */
namespace Chaos.LauncherDaemon.Process
{
    internal enum ExitKind { GameExited, Crashed, NotFound }
}
