/*
 * Wraps an update service for a JavaScript host. The constructor reads the game path, executable
 * path and callback from a dynamic data object, then loads the update service. It writes an
 * embedded batch file to disk and subscribes to update events. State changes, and a one-second
 * progress timer that the update service switches on and off, reach the callback as
 * InformationResult objects. Launching runs in order: StartGameGuard may capture a pipe name from
 * a helper's output, StartGame passes it to the game executable, and AfterStartGame waits for the
 * game window before dumping the file cache.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security;
using System.Timers;

namespace Chaos.GameLauncherService
{
    class GameManager
    {
        private UpdateService updateService;
        private string _gamePath;
        private string engine_pipe_name_result;
        private Process game_process;
        private Func<object, Task<object>> jsFunction;
        /// <summary>
        /// Ticks every 1000 ms once onDownloadTickEnabledEvent starts it; each tick sends at most
        /// one progress report to jsFunction.
        /// </summary>
        private System.Timers.Timer m_downloading_tick_timer = new System.Timers.Timer(1000);
        /// <summary>
        /// Remembers the pipe name from the helper's output, so a later running line can resolve
        /// with the same name; it stays empty until such a line arrives.
        /// </summary>
        private string m_engine_pipe_name = "";
        /// <summary>
        /// Default relative path under the game folder; the constructor overwrites it with
        /// data.exePath.
        /// </summary>
        private string _exePath = @"game\x64\Ship\client\proven_ground_client.exe";

        /// <summary>
        /// data is dynamic, so a missing gamePath, jsFunction or exePath member fails only at
        /// runtime.
        /// </summary>
        public GameManager(dynamic data)
        {
            _gamePath = data.gamePath;
            jsFunction = data.jsFunction;
            _exePath = data.exePath;


            updateService = new UpdateService();
            // Load receives the paths assigned above, so those assignments must come first.
            updateService.Load(_gamePath, _exePath);
            GenerateLSPRepair();

            // Handlers are attached after Load, so anything the update service raises during Load
            // reaches no handler here.
            m_downloading_tick_timer.Elapsed += onDownloadingTickTimerElapsed;
            updateService.m_update_state_event += onUpdateStateChangedEvent;
            updateService.m_download_tick_enabled_event += onDownloadTickEnabledEvent;


        }
        /// <summary>
        /// Writes the embedded LSPRepair.bat into the game folder, or the current directory when
        /// _gamePath is empty. An existing copy is kept only when its MD5 matches the expected
        /// hash; otherwise it is deleted and rewritten on every construction.
        /// </summary>
        private void GenerateLSPRepair()
        {
            string filePath = "LSPRepair.bat";

            if (!string.IsNullOrEmpty(_gamePath))
            {
                filePath = Path.Combine(_gamePath,filePath);
            }
            else
            {
                filePath = $@".\{filePath}";
            }

            string md5hash = "ffc2e07c58cf00507d3c133da3c52766";
            // The OR short-circuits, so the hash is computed only when the file exists.
            if (!File.Exists(filePath) || MD5Code.GetMD5HashFromFile(filePath) != md5hash)
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);

                // 获取当前程序集
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream fsFrom = assembly.GetManifestResourceStream("Chaos.GameLauncherService.LSPRepair.bat"))
                {
                    // The whole resource is read into one buffer sized to the stream length and
                    // written out in a single call.
                    Byte[] bytes = new Byte[fsFrom.Length];
                    fsFrom.Read(bytes, 0, bytes.Length);
                    using (FileStream fsTo = File.Create(filePath))
                    {
                        fsTo.Write(bytes, 0, bytes.Length);
                        fsTo.Close();
                    }
                    fsFrom.Close();
                }
            }
        }


        /// <summary>
        /// Maps one update-service message to a result field. The code "cdn_resource_error" wins
        /// over the key; otherwise the key's first character picks the field, e.g. key "2xx" sets
        /// ErrorKey. Keys starting with any other character carry only Message.
        /// </summary>
        private void onUpdateStateChangedEvent(string key, string message, string code)
        {
            InformationResult informationResult = new InformationResult { Message = message };
            if (code == "cdn_resource_error")
            {
                informationResult.CdnResourceError = message;
            }
            else if (key.StartsWith("1"))
            {
                informationResult.DescriptionKey = key;
            }
            else if (key.StartsWith("2"))
            {
                informationResult.ErrorKey = key;
            }
            else if (key.StartsWith("3"))
            {
                informationResult.UIKey = key;
            }

            // With no callback supplied the report is dropped.
            jsFunction?.Invoke(informationResult);
        }

        /// <summary>
        /// The update service decides when progress polling runs; this handler only starts or stops
        /// the timer.
        /// </summary>
        private void onDownloadTickEnabledEvent(bool enabled)
        {
            if (enabled)
                m_downloading_tick_timer.Start();
            else
                m_downloading_tick_timer.Stop();
        }

        /// <summary>
        /// Runs for each timer tick, on a thread-pool thread. It advances download accounting
        /// first, then reports: while patches are being processed it sends patch sizes with
        /// IsPatchDeal 1, otherwise download sizes with IsPatchDeal 0.
        /// </summary>
        private void onDownloadingTickTimerElapsed(object sender, ElapsedEventArgs e)
        {
            UtilityService.resetSleepTimer(false);

            // Stays 0 when advance is skipped, so patch-processing reports always show zero speed.
            long downloaded_speed = 0L;
            if (!updateService.m_is_wait_xdelta3_deal)
            {
                updateService.advance(ref downloaded_speed, 1L);
            }

            // While paused, advance still runs on a download tick but no report is sent.
            if (Interlocked.Read(ref updateService.m_is_update_paused) == 1L)
            {
                return;
            }
            if (updateService.m_is_wait_xdelta3_deal)
            {
                long currentTheoreticalFileSize = 0L;
                long theoreticalFileSize = 0L;
                updateService.getPatchDealFileSize(ref currentTheoreticalFileSize, ref theoreticalFileSize);
                jsFunction?.Invoke(new InformationResult
                {
                    Result = new DownloadInformation
                    {
                        CurrentTheoreticalFileSize = currentTheoreticalFileSize,
                        TheoreticalFileSize = theoreticalFileSize,
                        DownloadSpeed = downloaded_speed,
                        IsPatchDeal = 1,
                    }
                });
            }
            else
            {
                long theoreticalFileSize = 0;
                long currentTheoreticalFileSize = 0;
                // The total is passed before the current size here, the reverse of the
                // getPatchDealFileSize call above.
                updateService.getUpdateTheoreticalFileSize(ref theoreticalFileSize, ref currentTheoreticalFileSize);
                jsFunction?.Invoke(new InformationResult()
                {
                    Result = new DownloadInformation
                    {
                        CurrentTheoreticalFileSize = currentTheoreticalFileSize,
                        TheoreticalFileSize = theoreticalFileSize,
                        DownloadSpeed = downloaded_speed,
                        IsPatchDeal = 0
                    }
                });
            }
        }

        internal string CheckUpdate(bool force)
        {
            return updateService.CheckUpdate(force);
        }

        internal void Update(bool force)
        {
            updateService.Update(force);
        }

        internal void UpdateHotpatch()
        {
            updateService.UpdateHotpatch();
        }

        /// <summary>
        /// Pausing sets the flag and records a pause start. Resuming zeroes the downloaded-size sum
        /// and resets the start time before clearing the flag, so ticks resume reporting only after
        /// both are reset.
        /// </summary>
        internal void PauseUpdate(bool isPause)
        {
            if (isPause)
            {
                Interlocked.Exchange(ref updateService.m_is_update_paused, 1);
                updateService.AddPauseStartTime();
            }
            else
            {
                Interlocked.Exchange(ref updateService.m_downloaded_size_sum, 0);
                updateService.m_update_start_time = DateTime.Now;
                Interlocked.Exchange(ref updateService.m_is_update_paused, 0);
                updateService.AddPauseEndTime();
            }
        }
        internal void CancelUpdate()
        {
            updateService.CancelUpdate();
        }

        internal void SetDownloadSpeedLimit(long speedLimit)
        {
            // Stored with no range check; how the update service treats a value such as 0 is up to
            // it.
            updateService.m_download_speed_limited = speedLimit;
        }

        /// <summary>
        /// Returns "1" only when the executable exists under the game folder; Path.Combine returns
        /// _exePath alone if it is rooted.
        /// </summary>
        internal string IsGameExists()
        {
            if (!File.Exists(Path.Combine(_gamePath, _exePath)))
                return "0";
            return "1";
        }

        /// <summary>
        /// Requires .NET 4.5 or later, otherwise returns "0". It starts the helper executable and
        /// reads its standard output line by line. It returns "1" only if a line resolves the task
        /// within 3000 ms, and it stores the resolved pipe name for StartGame.
        /// </summary>
        internal string StartGameGuard()
        {
            if (UtilityService.IsDotNetVersion45Plus())
            {
                var engine_pipe_setup_task = new TaskCompletionSource<string>();
                string filePath = "GameGuard.exe";
                if (!string.IsNullOrEmpty(_gamePath))
                {
                    filePath = Path.Combine(_gamePath, filePath);
                }
                else
                {
                    filePath = $@".\{filePath}";
                }
                if (File.Exists(filePath))
                {
                    Process p = new Process();
                    p.StartInfo.FileName = filePath;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    // Runs on the output-reading thread; each braced block tests one prefix, and
                    // the first match returns.
                    p.OutputDataReceived += (_, out_line) =>
                    {
                        if (out_line.Data == null)
                            return;
                        {
                            string anchor = "GameGuardIsRunning";
                            if (out_line.Data.StartsWith(anchor))
                            {
                                // Resolves with the name remembered from an earlier prefixed line,
                                // which is empty if none has been seen.
                                engine_pipe_setup_task.SetResult(m_engine_pipe_name);
                                return;
                            }
                        }
                        {
                            string anchor = "602s6587d51l2a:";
                            if (out_line.Data.StartsWith(anchor))
                            {
                                // Text after the prefix becomes the pipe name, e.g. the prefix
                                // followed by "abc" yields "abc".
                                string token = out_line.Data.Substring(anchor.Length);
                                engine_pipe_setup_task.SetResult(token);
                                m_engine_pipe_name = token;
                                return;
                            }
                        }
                        {
                            string anchor = "777ee92f151a";
                            if (out_line.Data.StartsWith(anchor))
                            {
                                string area = out_line.Data.Substring(anchor.Length);
                                return;
                            }
                        }
                    };
                    try
                    {
                        p.Start();
                        p.BeginOutputReadLine();
                        // Wait returns false on timeout while the helper keeps running; exceptions
                        // from Start or Wait are swallowed, giving "0".
                        if (engine_pipe_setup_task.Task.Wait(3000))
                        {
                            engine_pipe_name_result = engine_pipe_setup_task.Task.Result;
                            return "1";
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return "0";
        }

        /// <summary>
        /// Builds the command line from the stored start arguments. It adds "-area language" for
        /// the two listed version suffixes when no -area is present, and "-token token" when a
        /// token is given. TrimStart drops the leading space when the base is empty, e.g. "" with
        /// language "en" gives "-area en".
        /// </summary>
        internal string StartGame(string language, string token)
        {
            string start_arg = "";
            if (updateService != null)
            {
                start_arg = updateService.m_start_arg;
                if (updateService.k_version_suffix == "_cb_obt" || updateService.k_version_suffix == "_mg_obt")
                {
                    if (!start_arg.Contains("-area"))
                    {
                        start_arg = (start_arg + @" -area " + language).TrimStart();
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(token))
                start_arg = (start_arg + " -token " + token).TrimStart();
            game_process = new Process();
            game_process.StartInfo.FileName = Path.Combine(_gamePath, _exePath);
            if (!string.IsNullOrWhiteSpace(engine_pipe_name_result))
                game_process.StartInfo.Arguments = String.Format("---x{0} {1}", engine_pipe_name_result, start_arg);
            else
                game_process.StartInfo.Arguments = start_arg;
            try
            {
                game_process.Start();
            }
            catch
            {
                return "0";
            }
            return "1";
        }
        /// <summary>
        /// Blocks the caller for up to about 33 s. It polls every 200 ms for at most 30000 ms until
        /// the game exits or shows a main window, then sleeps 3 s more before dumping the file
        /// cache. It returns "0" only when StartGame never created a process.
        /// </summary>
        internal string AfterStartGame()
        {
            if (game_process != null)
            {
                // wait for 30s, until the window is ready
                int wait_count = 0;
                while (true)
                {
                    try
                    {
                        // These calls throw if the process never started, e.g. after a failed
                        // Start in StartGame; any exception ends the wait.
                        if (game_process.HasExited)
                            break;
                        var mainWindowHandle = game_process.MainWindowHandle;
                        if (mainWindowHandle != IntPtr.Zero)
                            break;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    if (wait_count >= 30000)
                        break;
                    Thread.Sleep(200);
                    wait_count += 200;
                }
                Thread.Sleep(3000);
                if (updateService != null)
                {
                    updateService.dumpFileCache();
                }
                return "1";
            }
            return "0";
        }
        internal string GetVersion()
        {
            return updateService.m_version;
        }

        internal string CloseLauncher()
        {
            return updateService.CloseLauncher();
        }
    }

    public class UpdateInfo
    {
        public string m_version;
        public string m_info;

        public UpdateInfo(string version, string info)
        {
            m_version = version;
            m_info = info;
        }
    }

    /// <summary>
    /// Holds a file's hash with the size and modify time it was taken at; marked Serializable so
    /// instances can pass through .NET serialization.
    /// </summary>
    [Serializable]
    public class FileMD5Info
    {
        public string m_md5;
        public long m_size;
        public DateTime m_modify_time;
    }

    public class PatchInfo
    {
        public string m_path;
        public string m_md5;
        public long m_size;
    }

    public class DownloadFilePartInfo
    {
        public string m_server_path;
        /// <summary>
        /// Computed, not stored, from the target path and index, e.g. "data.pak" with index 2 gives
        /// "data.pak.part2".
        /// </summary>
        public string m_local_path
        {
            get
            {
                return m_target_file_local_path + ".part" + m_part_index.ToString();
            }
        }
        public string m_target_file_local_path;
        public long m_part_index;
        public long m_size;
        public long m_begin_position;
    }

    public class DownloadFileInfo
    {
        public long m_size;
        public long m_downloaded_size;
        public List<string> m_patch_paths = new List<string>();
    }

    public class VersionNameInfo
    {
        public Version m_version;
        public string m_name;

        public VersionNameInfo(string name, Version version)
        {
            m_name = name;
            m_version = version;
        }
    }
    /// <summary>
    /// Both times are DateTime.MinValue until set.
    /// </summary>
    public class PauseTimeInfo
    {
        public DateTime m_pause_end_time = DateTime.MinValue;
        public DateTime m_pause_start_time = DateTime.MinValue;
    }
}
