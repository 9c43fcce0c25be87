/*
 * Defines fixed string constants that name launcher protocol commands for focusing, minimizing and
 * switching games.
 */
namespace Chaos.LauncherDaemon.Protocol
{
    /// <summary>
    /// Default internal access limits these names to code in the same assembly.
    /// </summary>
    static class ReservedCommandNames
    {
        public const string FocusLauncher = "focus_launcher";
        public const string MinimizeLauncher = "minimize_launcher";
        public const string SwitchGame = "switch_game";
        public const string RequestSwitchGame = "request_switch_game";
    }
}
