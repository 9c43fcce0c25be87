/*
 * Declares P/Invoke entry points in ChaosNGPModule.dll that report updater start, errors,
 * messages, version and download progress. The string-taking functions marshal strings as UTF-16
 * (CharSet.Unicode).
 */
using System.Runtime.InteropServices;

namespace Chaos.GameLauncherService
{
    class NGPService
    {
        [DllImport("ChaosNGPModule.dll")]
        public static extern void onUpdaterStart();

        [DllImport("ChaosNGPModule.dll", CharSet = CharSet.Unicode)]
        public static extern void onUpdaterReportError(string error_message);

        [DllImport("ChaosNGPModule.dll", CharSet = CharSet.Unicode)]
        public static extern void onUpdaterReportMessage(string message);

        [DllImport("ChaosNGPModule.dll", CharSet = CharSet.Unicode)]
        public static extern void onUpdaterSetVersion(int major, int minor, int others, string info);

        [DllImport("ChaosNGPModule.dll", CharSet = CharSet.Unicode)]
        public static extern void onUpdaterReportProgress(int download_progress, string info);
    }
}
