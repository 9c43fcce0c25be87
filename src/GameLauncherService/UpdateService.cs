/*
 * Keeps an installed game in step with a CDN. Load reads update.ini, version.txt and the
 * filecache.dat MD5 cache from the game folder. CheckUpdate compares the versions and file hashes.
 * Update and UpdateHotpatch build a download list and hand it to fetchFiles, which streams each
 * entry through downloadFile and then runs applyPatches on the xdelta3 targets. The pause flag,
 * the cancel flag, the pause intervals and the byte counters are shared with whoever drives the
 * progress tick, and getFileMD5, cacheFileMD5 and dumpFileCache share the MD5 cache under a lock.
 * Load must run before any other call, since it creates the download and log services the rest
 * use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace Chaos.GameLauncherService
{
    /// <summary>
    /// 游戏更新器：读取游戏目录的 update.ini / version.txt / filecache.dat，
    /// 与 CDN 的版本与文件列表比对，分块下载（暂停、取消、限速），校验 MD5，用 xdelta3 打补丁。
    /// </summary>
    public class UpdateService
    {
        /// <summary>
        /// Raised by raiseUpdateState with a state key, its message and a code that is either empty
        /// or "cdn_resource_error"; keys starting with "2" are errors.
        /// </summary>
        public event Action<string, string, string> m_update_state_event;
        /// <summary>
        /// Raised with true when fetchFiles starts downloading and with false from its finally
        /// block, so a download that throws still turns the tick off.
        /// </summary>
        public event Action<bool> m_download_tick_enabled_event;

        /// <summary>
        /// Stays "" unless both the exe and version.txt exist; Update treats "" as a full install
        /// and CheckUpdate as "needs update".
        /// </summary>
        public string m_version = "";
        public string m_start_arg = "";
        /// <summary>
        /// Inserted into the CDN version file's name, so "_cb_obt" makes fetchUpdateInfo read
        /// version_cb_obt.txt.
        /// </summary>
        public string k_version_suffix = "";
        /// <summary>
        /// Both flags are set only by the exact ini value "1".
        /// </summary>
        public bool k_use_awscdn = false;
        public bool k_use_cloudflarecdn = false;
        /// <summary>
        /// One entry of the semicolon-separated cdn setting, picked at random in Load with its
        /// trailing slash removed; every URL is built on it.
        /// </summary>
        public string m_random_cdn_path = "";

        /// <summary>
        /// 1 while paused, 0 otherwise, read with Interlocked; downloadFile waits on it in 100 ms
        /// steps and advance stops adding download time while it is 1.
        /// </summary>
        public long m_is_update_paused = 0;
        /// <summary>
        /// Bytes fetched since fetchFiles last reset it, added atomically per chunk; advance and
        /// the speed limit both divide by the time since m_update_start_time.
        /// </summary>
        public long m_downloaded_size_sum = 0;
        public DateTime m_update_start_time = DateTime.Now;
        /// <summary>
        /// Bytes per second; 0 or less means no limit.
        /// </summary>
        public long m_download_speed_limited = 0;
        public bool m_is_wait_xdelta3_deal = false;

        /// <summary>
        /// Reads come in chunks of up to 64 KiB, so pause and cancel are noticed at most one chunk
        /// late.
        /// </summary>
        private const int k_download_buffer_size = 64 * 1024;
        private string k_xdelta3 = "xdelta3";
        private string m_game_path;
        private DownloadService m_download_service;
        private LogService m_log_service;
        /// <summary>
        /// Keyed by the relative path as written in the file list, with '/' separators; an entry is
        /// used only while its size and UTC write time still match the file.
        /// </summary>
        private Dictionary<string, FileMD5Info> m_file_md5_cache = new Dictionary<string, FileMD5Info>();
        /// <summary>
        /// A pause whose m_pause_end_time is DateTime.MinValue is still open.
        /// </summary>
        private List<PauseTimeInfo> m_pause_time_infos = new List<PauseTimeInfo>();
        /// <summary>
        /// Replaced on each fetchFiles call: m_size is the planned byte total, m_downloaded_size
        /// grows per chunk, and m_patch_paths names the files whose .xdelta must be removed on
        /// cancel.
        /// </summary>
        private DownloadFileInfo m_download_file_info = new DownloadFileInfo();
        /// <summary>
        /// 0 or 1 via Interlocked; reset when Update or UpdateHotpatch starts and set by
        /// CancelUpdate.
        /// </summary>
        private long m_is_update_cancelled = 0;
        /// <summary>
        /// Progress of applyPatches, counted in bytes of the patched files' new sizes.
        /// </summary>
        private long m_patch_deal_size = 0;
        private long m_patch_deal_total_size = 0;

        public void Load(string gamePath, string exePath)
        {
            m_game_path = gamePath;

            var settings = new Dictionary<string, string>();
            string ini_path = Path.Combine(gamePath, "update.ini");
            if (File.Exists(ini_path))
            {
                foreach (var line in File.ReadAllLines(ini_path))
                {
                    int eq = line.IndexOf('=');
                    // A key needs at least one character before '=', and lines starting with '#'
                    // are skipped; a repeated key keeps its last value, and "cdn = x" gives key
                    // "cdn" with value "x".
                    if (eq > 0 && !line.TrimStart().StartsWith("#"))
                        settings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            // A missing key yields default_value, but a key present with an empty value yields "".
            string setting(string key, string default_value = "")
            {
                string value;
                return settings.TryGetValue(key, out value) ? value : default_value;
            }

            // For "x/;y;" the entries are "x/" and "y". Whichever is picked loses its trailing
            // slash, so versionUrl can join with a single "/". With no entries the path stays "".
            string[] cdn_paths = setting("cdn").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (cdn_paths.Length > 0)
                m_random_cdn_path = cdn_paths[new Random().Next(cdn_paths.Length)].Trim().TrimEnd('/');
            k_version_suffix = setting("version_suffix");
            k_use_awscdn = setting("use_awscdn") == "1";
            k_use_cloudflarecdn = setting("use_cloudflarecdn") == "1";
            m_start_arg = setting("start_arg");
            k_xdelta3 = setting("xdelta3", "xdelta3");

            // createRequest reads the proxy settings back from this service; the drive is the one
            // holding the game folder's full path.
            m_download_service = new DownloadService(gamePath)
            {
                k_proxy_address = setting("proxy_address"),
                k_proxy_account = setting("proxy_account"),
                k_proxy_password = setting("proxy_password"),
                k_proxy_domain = setting("proxy_domain"),
                m_current_working_drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gamePath))),
            };

            // 游戏 exe 不在则视为未安装
            string version_path = Path.Combine(gamePath, "version.txt");
            // The version text is trimmed, so a trailing newline in version.txt does no harm.
            if (File.Exists(Path.Combine(gamePath, exePath)) && File.Exists(version_path))
                m_version = File.ReadAllText(version_path).Trim();

            string cache_path = Path.Combine(gamePath, "filecache.dat");
            if (File.Exists(cache_path))
            {
                try
                {
                    using (var stream = File.OpenRead(cache_path))
                        m_file_md5_cache = (Dictionary<string, FileMD5Info>)new BinaryFormatter().Deserialize(stream);
                }
                catch (Exception)
                {
                    // An unreadable or mismatched cache falls back to empty, so every file is
                    // hashed afresh on the next check.
                    m_file_md5_cache = new Dictionary<string, FileMD5Info>();
                }
            }

            m_log_service = new LogService(gamePath, this);
            m_log_service.startDump();
            m_log_service.outputLog("load " + gamePath + ", version " + m_version + ", cdn " + m_random_cdn_path);
            m_log_service.sendCheckPoint_cb_obt_LauncherLog(ProgramExecStage.Start.ToString());
            NGPService.onUpdaterStart();
            // Skipped when not installed, because setNGPVersion parses m_version with Version and
            // an empty string would throw.
            if (m_version != "")
                setNGPVersion("");
        }

        /// <summary>"1" 需要更新，"2" 只需热更，"0" 已是最新。</summary>
        public string CheckUpdate(bool force)
        {
            // Answers "1" when nothing is installed or the CDN version is newer. With force, it
            // also answers "1" when any listed file's freshly computed hash differs. Otherwise it
            // answers "2" or "0" depending on the hotpatch list of the installed version.
            m_log_service.sendCheckPoint_cb_obt_LauncherLog(ProgramExecStage.FetchPatchList.ToString());
            try
            {
                var update_info = fetchUpdateInfo();
                m_log_service.outputLog("check update: local " + m_version + ", cdn " + update_info.m_version);
                // Version compares numerically, so CDN "1.0.10" beats local "1.0.9", which a
                // string comparison would get wrong.
                if (m_version == "" || new Version(update_info.m_version) > new Version(m_version))
                    return "1";
                if (force && getChangedFiles(fetchPatchList(versionUrl(update_info.m_version, "filelist.txt"), null), true).Count > 0)
                    return "1";
                return getChangedFiles(fetchHotpatchList(m_version), false).Count > 0 ? "2" : "0";
            }
            catch (Exception ex)
            {
                // Any failure here (no connection, malformed version text, a bad size in a list)
                // is reported as 2001 and answered with "0", so the caller sees nothing to do.
                raiseUpdateState("2001", "Cannot reach the CDN: " + ex.Message, "cdn_resource_error");
                return "0";
            }
        }

        public void Update(bool force)
        {
            // Clears a cancel left over from an earlier run, which would otherwise stop this one
            // at its first chunk.
            Interlocked.Exchange(ref m_is_update_cancelled, 0);
            try
            {
                raiseUpdateState("1001", "Checking the game files", "");
                UpdateInfo update_info;
                List<PatchInfo> patch_infos;
                var xdelta_infos = new Dictionary<string, PatchInfo>();
                try
                {
                    update_info = fetchUpdateInfo();
                    patch_infos = fetchPatchList(versionUrl(update_info.m_version, "filelist.txt"), xdelta_infos);
                }
                catch (Exception ex)
                {
                    raiseUpdateState("2001", "Cannot fetch the file list from the CDN: " + ex.Message, "cdn_resource_error");
                    // Returns before anything is downloaded or written.
                    return;
                }

                // "full" when nothing is installed, "repair" when forced on the same version, and
                // "patch" otherwise, including an unforced run on the same version.
                m_log_service.m_update_type = m_version == "" ? "full" : (m_version == update_info.m_version && force ? "repair" : "patch");
                m_log_service.m_current_version = m_version;
                m_log_service.m_target_version = update_info.m_version;
                m_log_service.sendCheckPoint_cb_obt_LauncherLog(ProgramExecStage.StartUpdate.ToString());
                bool is_xlsdk_initialized = m_download_service.isXLSDKInitialized();
                m_log_service.m_download_sdk_type = is_xlsdk_initialized ? "xlsdk" : "none";
                m_log_service.sendCheckPoint_cb_obt_LauncherLog((is_xlsdk_initialized ? ProgramExecStage.InitXunleiSDK : ProgramExecStage.SkipInitXunleiSDK).ToString());
                m_log_service.sendCheckPoint_LauncherSDK(m_log_service.m_download_sdk_type, 1000);

                // 本地 MD5 等于补丁的 from_md5 时只下补丁，否则下整个文件
                var downloads = new List<Tuple<DownloadFilePartInfo, PatchInfo>>();
                var xdelta_targets = new List<PatchInfo>();
                foreach (var patch_info in patch_infos)
                {
                    string local_md5 = getFileMD5(patch_info.m_path, force);
                    if (local_md5 == patch_info.m_md5)
                        continue;
                    PatchInfo xdelta_info;
                    // A patch is used only when the local file's hash equals the listed from_md5.
                    // In the test, data/a.dat hashes to the MD5 of A1, so patch/data/a.dat.xdelta
                    // is fetched to data/a.dat.xdelta and data/a.dat is queued for applyPatches.
                    if (xdelta_infos.TryGetValue(patch_info.m_path, out xdelta_info) && xdelta_info.m_md5 == local_md5)
                    {
                        // Passes is_verified false because xdelta_info.m_md5 holds the old file's
                        // hash, not the patch's; the patched result is checked in applyPatches
                        // instead.
                        downloads.Add(newDownload(versionUrl(update_info.m_version, "patch/" + xdelta_info.m_path), xdelta_info, false));
                        xdelta_targets.Add(patch_info);
                    }
                    else
                    {
                        downloads.Add(newDownload(versionUrl(update_info.m_version, "files/" + patch_info.m_path), patch_info, true));
                    }
                }
                // False means cancelled or failed with the state already reported; version.txt is
                // left alone, so the next run sees the old version.
                if (!fetchFiles(downloads, xdelta_targets))
                    return;

                // Written only after every download and patch has succeeded.
                File.WriteAllText(Path.Combine(m_game_path, "version.txt"), update_info.m_version);
                m_version = update_info.m_version;
                setNGPVersion(update_info.m_info);
                dumpFileCache();
                raiseUpdateState("1004", "Updated to version " + m_version, "");
                raiseUpdateState("3001", "Version " + m_version + " is ready to start", "");
                if (m_log_service.m_download_time > 0)
                    m_log_service.m_download_speed = m_log_service.m_download_size / 1024 / m_log_service.m_download_time;
                m_log_service.sendCheckPoint_UpdateGameInfo();
                m_log_service.sendCheckPoint_cb_obt_LauncherLog(ProgramExecStage.UpdateFinished.ToString());
            }
            catch (Exception ex)
            {
                m_log_service.dumpError(ex);
                raiseUpdateState("2001", "Update failed: " + ex.Message, ex is WebException ? "cdn_resource_error" : "");
            }
        }

        public void UpdateHotpatch()
        {
            Interlocked.Exchange(ref m_is_update_cancelled, 0);
            m_log_service.sendCheckPoint_cb_obt_LauncherLog(ProgramExecStage.StartUpdateHotPatch.ToString());
            try
            {
                // Hotpatch files come in whole from hotpatch/files/ under the installed version
                // and are MD5-verified; m_version and version.txt stay as they are.
                var downloads = getChangedFiles(fetchHotpatchList(m_version), false)
                    .Select(patch_info => newDownload(versionUrl(m_version, "hotpatch/files/" + patch_info.m_path), patch_info, true))
                    .ToList();
                if (!fetchFiles(downloads, new List<PatchInfo>()))
                    return;
                dumpFileCache();
                raiseUpdateState("1004", "Hotpatch of version " + m_version + " fetched", "");
                raiseUpdateState("3001", "Version " + m_version + " is ready to start", "");
            }
            catch (Exception ex)
            {
                m_log_service.dumpError(ex);
                raiseUpdateState("2001", "Hotpatch failed: " + ex.Message, ex is WebException ? "cdn_resource_error" : "");
            }
        }

        public void CancelUpdate()
        {
            // Only raises the flag: downloadFile sees it before its next read or during a pause
            // wait, and applyPatches does not check it.
            Interlocked.Exchange(ref m_is_update_cancelled, 1);
            m_log_service.outputLog("cancel update");
        }

        public void AddPauseStartTime()
        {
            lock (m_pause_time_infos)
                m_pause_time_infos.Add(new PauseTimeInfo { m_pause_start_time = DateTime.Now });
        }

        public void AddPauseEndTime()
        {
            PauseTimeInfo pause_time_info;
            int pause_index;
            lock (m_pause_time_infos)
            {
                // Closes the most recent open pause; without one it returns and reports nothing.
                pause_index = m_pause_time_infos.FindLastIndex(p => p.m_pause_end_time == DateTime.MinValue);
                if (pause_index < 0)
                    return;
                pause_time_info = m_pause_time_infos[pause_index];
                pause_time_info.m_pause_end_time = DateTime.Now;
            }
            // Reported outside the lock with the pause's position in the list as its index.
            m_log_service.sendCheckPoint_PauseUpdateGameInfo((pause_time_info.m_pause_end_time - pause_time_info.m_pause_start_time).TotalSeconds, pause_index);
        }

        /// <summary>end - start，减去落在其间的暂停时间。</summary>
        public TimeSpan GetDeltaTimeWithoutPauseTime(DateTime start, DateTime end)
        {
            // For start 0 s and end 10 s, a pause from 2 to 5 and an open pause from 8 subtract 3
            // and 2, giving 5 s. A pause that ended before start clips to pause_end <= pause_start
            // and is skipped.
            TimeSpan delta_time = end - start;
            lock (m_pause_time_infos)
            {
                foreach (var pause_time_info in m_pause_time_infos)
                {
                    DateTime pause_start = pause_time_info.m_pause_start_time > start ? pause_time_info.m_pause_start_time : start;
                    DateTime pause_end = pause_time_info.m_pause_end_time == DateTime.MinValue || pause_time_info.m_pause_end_time > end ? end : pause_time_info.m_pause_end_time;
                    if (pause_end > pause_start)
                        delta_time -= pause_end - pause_start;
                }
            }
            return delta_time;
        }

        public void advance(ref long downloaded_speed, long seconds)
        {
            // The average uses wall-clock time since m_update_start_time, pauses included:
            // 5,000,000 bytes after 10 s gives 500,000.
            double elapsed_seconds = (DateTime.Now - m_update_start_time).TotalSeconds;
            downloaded_speed = elapsed_seconds > 0 ? (long)(Interlocked.Read(ref m_downloaded_size_sum) / elapsed_seconds) : 0;
            if (Interlocked.Read(ref m_is_update_paused) == 0)
                m_log_service.m_download_time += seconds;
        }

        public void getUpdateTheoreticalFileSize(ref long total, ref long current)
        {
            // Total comes first here, while getPatchDealFileSize returns current first.
            total = m_download_file_info.m_size;
            current = m_download_file_info.m_downloaded_size;
        }

        public void getPatchDealFileSize(ref long current, ref long total)
        {
            current = m_patch_deal_size;
            total = m_patch_deal_total_size;
        }

        public void dumpFileCache()
        {
            // The lock keeps cacheFileMD5 on the download thread from changing the dictionary
            // while it is serialized; the file is overwritten each time.
            lock (m_file_md5_cache)
            {
                using (var stream = File.Create(Path.Combine(m_game_path, "filecache.dat")))
                    new BinaryFormatter().Serialize(stream, m_file_md5_cache);
            }
        }

        public string CloseLauncher()
        {
            // Cancels first so a running download stops, then flushes the log and the MD5 cache;
            // the answer is always "1".
            CancelUpdate();
            m_log_service.sendCheckPoint_cb_obt_LauncherLog(ProgramExecStage.Close.ToString());
            m_log_service.dumpLog();
            m_log_service.stopDump();
            dumpFileCache();
            return "1";
        }

        private void raiseUpdateState(string key, string message, string code)
        {
            m_log_service.outputLog(key + " " + message);
            if (key.StartsWith("2"))
                NGPService.onUpdaterReportError(message);
            else
                NGPService.onUpdaterReportMessage(message);
            m_update_state_event?.Invoke(key, message, code);
        }

        private void setNGPVersion(string info)
        {
            // Only Major, Minor and Build are passed, so "1.0.1" gives 1, 0, 1, and a two-part
            // version such as "1.0" gives Build -1.
            var version = new Version(m_version);
            NGPService.onUpdaterSetVersion(version.Major, version.Minor, version.Build, info);
        }

        private bool isCancelled()
        {
            return Interlocked.Read(ref m_is_update_cancelled) == 1;
        }

        private string versionUrl(string version, string path)
        {
            // With CDN path "x", version "1.0.1" and path "filelist.txt" the result is
            // "x/1.0.1/filelist.txt".
            return m_random_cdn_path + "/" + version + "/" + path;
        }

        private string getLocalPath(string path)
        {
            // List paths use '/', converted here to the platform separator under the game folder.
            return Path.Combine(m_game_path, path.Replace('/', Path.DirectorySeparatorChar));
        }

        private HttpWebRequest createRequest(string url)
        {
            // When the SDK is up, the URL is rewritten by the download service before the request
            // is built.
            if (m_download_service.isXLSDKInitialized())
                url = m_download_service.rewriteURL(url);
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Ten seconds each for getting a response and for every read or write on the stream.
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            if (!String.IsNullOrWhiteSpace(m_download_service.k_proxy_address))
            {
                request.Proxy = new WebProxy(m_download_service.k_proxy_address);
                request.Proxy.Credentials = new NetworkCredential(m_download_service.k_proxy_account, m_download_service.k_proxy_password, m_download_service.k_proxy_domain);
            }
            else
            {
                request.Proxy = null; //不走代理
            }
            return request;
        }

        private string fetchText(string url)
        {
            // GetResponse throws WebException for error statuses such as 404, which
            // fetchHotpatchList relies on.
            using (var response = createRequest(url).GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>version{suffix}.txt：第一行版本号，第二行说明。</summary>
        private UpdateInfo fetchUpdateInfo()
        {
            // Splitting on '\n' and trimming handles "\r\n" endings. The Version round trip
            // normalises the first line and throws on malformed or empty text.
            string[] lines = fetchText(m_random_cdn_path + "/version" + k_version_suffix + ".txt").Split('\n');
            return new UpdateInfo(new Version(lines[0].Trim()).ToString(), lines.Length > 1 ? lines[1].Trim() : "");
        }

        /// <summary>每行 path|md5|size 或 path|md5|size|from_md5|patch_size；后者的补丁按 path 记入 xdelta_infos。</summary>
        private List<PatchInfo> fetchPatchList(string url, Dictionary<string, PatchInfo> xdelta_infos)
        {
            var patch_infos = new List<PatchInfo>();
            foreach (var line in fetchText(url).Split('\n'))
            {
                string[] fields = line.Trim().Split('|');
                // Blank lines, including the one after a final newline, have fewer than 3 fields
                // and are skipped; long.Parse throws on a bad size and aborts the whole list.
                if (fields.Length < 3)
                    continue;
                patch_infos.Add(new PatchInfo { m_path = fields[0], m_md5 = fields[1], m_size = long.Parse(fields[2]) });
                if (fields.Length >= 5 && xdelta_infos != null)
                    xdelta_infos[fields[0]] = new PatchInfo { m_path = fields[0] + ".xdelta", m_md5 = fields[3], m_size = long.Parse(fields[4]) };
            }
            return patch_infos;
        }

        private List<PatchInfo> fetchHotpatchList(string version)
        {
            try
            {
                return fetchPatchList(versionUrl(version, "hotpatch/filelist.txt"), null);
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                return new List<PatchInfo>(); // 没有热更
            }
        }

        private List<PatchInfo> getChangedFiles(List<PatchInfo> patch_infos, bool force)
        {
            return patch_infos.Where(patch_info => getFileMD5(patch_info.m_path, force) != patch_info.m_md5).ToList();
        }

        /// <summary>大小与修改时间与缓存一致时用缓存的 MD5（force 时重算）；文件不存在为 ""。</summary>
        private string getFileMD5(string path, bool force)
        {
            string local_path = getLocalPath(path);
            // A missing file gives "", which never equals a listed MD5, so it counts as changed.
            if (!File.Exists(local_path))
                return "";
            var file_info = new FileInfo(local_path);
            FileMD5Info md5_info;
            lock (m_file_md5_cache)
            {
                // A touched or resized file misses the cache and is hashed again; force always
                // rehashes.
                if (!force && m_file_md5_cache.TryGetValue(path, out md5_info) && md5_info.m_size == file_info.Length && md5_info.m_modify_time == file_info.LastWriteTimeUtc)
                    return md5_info.m_md5;
            }
            return cacheFileMD5(path, MD5Code.GetMD5HashFromFile(local_path));
        }

        /// <summary>把刚算出或刚校验过的 MD5 连同文件当前的大小与修改时间记入缓存。</summary>
        private string cacheFileMD5(string path, string md5)
        {
            // Records the file's size and write time as they are now, so callers invoke it only
            // after the file is in its final place.
            var file_info = new FileInfo(getLocalPath(path));
            lock (m_file_md5_cache)
                m_file_md5_cache[path] = new FileMD5Info { m_md5 = md5, m_size = file_info.Length, m_modify_time = file_info.LastWriteTimeUtc };
            return md5;
        }

        /// <summary>补丁下到 &lt;file&gt;.xdelta，整个文件下到原处；is_verified 时按 patch_info 校验 MD5 并记入缓存。</summary>
        private Tuple<DownloadFilePartInfo, PatchInfo> newDownload(string server_path, PatchInfo patch_info, bool is_verified)
        {
            // Each file is fetched as a single part 0 from offset 0; the size comes from the list,
            // so fetchFiles can total it before any download starts.
            var part_info = new DownloadFilePartInfo
            {
                m_server_path = server_path,
                m_target_file_local_path = getLocalPath(patch_info.m_path),
                m_part_index = 0,
                m_size = patch_info.m_size,
                m_begin_position = 0,
            };
            // A null PatchInfo tells downloadFile to skip the MD5 check.
            return Tuple.Create(part_info, is_verified ? patch_info : null);
        }

        /// <summary>下载并打补丁；取消时 1005，出错时已报错，都返回 false。</summary>
        private bool fetchFiles(List<Tuple<DownloadFilePartInfo, PatchInfo>> downloads, List<PatchInfo> xdelta_targets)
        {
            // For example, a 1,200-byte patch plus a 307,200-byte file plans 308,400 bytes, which
            // is checked against free space.
            m_download_file_info = new DownloadFileInfo { m_size = downloads.Sum(download => download.Item1.m_size) };
            m_download_file_info.m_patch_paths.AddRange(xdelta_targets.Select(patch_info => patch_info.m_path));
            if (!m_download_service.hasEnoughSpace(m_download_file_info.m_size))
            {
                raiseUpdateState("2002", "Not enough disk space: " + m_download_file_info.m_size + " bytes needed", "");
                return false;
            }

            bool is_done;
            m_download_tick_enabled_event?.Invoke(true);
            try
            {
                raiseUpdateState("1002", "Downloading " + downloads.Count + " files, " + m_download_file_info.m_size + " bytes", "");
                Interlocked.Exchange(ref m_downloaded_size_sum, 0);
                m_update_start_time = DateTime.Now;
                // All stops at the first false, so the remaining files are skipped; applyPatches
                // runs only when every download succeeded.
                is_done = downloads.All(download => downloadFile(download.Item1, download.Item2)) && applyPatches(xdelta_targets);
            }
            finally
            {
                m_download_tick_enabled_event?.Invoke(false);
            }
            if (isCancelled())
            {
                // On cancel, removes downloaded patches of this batch; File.Delete does not throw
                // for a file that is not there.
                foreach (var path in m_download_file_info.m_patch_paths)
                    File.Delete(getLocalPath(path) + ".xdelta");
                raiseUpdateState("1005", "Update cancelled", "");
            }
            return is_done;
        }

        private bool downloadFile(DownloadFilePartInfo part_info, PatchInfo verify_info)
        {
            m_log_service.outputLog("download " + part_info.m_server_path);
            Directory.CreateDirectory(Path.GetDirectoryName(part_info.m_local_path));
            DateTime start_time = DateTime.Now;
            using (var response = createRequest(part_info.m_server_path).GetResponse())
            using (var stream = response.GetResponseStream())
            using (var part_stream = new FileStream(part_info.m_local_path, FileMode.Create))
            {
                var buffer = new byte[k_download_buffer_size];
                int read_size;
                // Cancel is checked before each read, and a read of 0 bytes ends the stream.
                while (!isCancelled() && (read_size = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // A pause holds the chunk already read until resume or cancel, then writes it.
                    while (Interlocked.Read(ref m_is_update_paused) == 1 && !isCancelled())
                        Thread.Sleep(100);
                    part_stream.Write(buffer, 0, read_size);
                    m_download_file_info.m_downloaded_size += read_size;
                    m_log_service.m_download_size += read_size;
                    m_log_service.m_download_phase_size += read_size;
                    long downloaded_size_sum = Interlocked.Add(ref m_downloaded_size_sum, read_size);
                    if (m_download_speed_limited > 0)
                    {
                        // 限速：已下字节按限速应耗的时间比实际耗时多出多少就睡多少
                        TimeSpan wait_time = TimeSpan.FromSeconds((double)downloaded_size_sum / m_download_speed_limited) - (DateTime.Now - m_update_start_time);
                        if (wait_time > TimeSpan.Zero)
                            Thread.Sleep(wait_time);
                    }
                }
            }
            if (isCancelled())
            {
                // The partial file is deleted and the target file is left untouched.
                File.Delete(part_info.m_local_path);
                return false;
            }
            m_log_service.trySendCheckPoint_UpdateGameInfoByPart(start_time, DateTime.Now, part_info.m_server_path);
            if (verify_info != null && MD5Code.GetMD5HashFromFile(part_info.m_local_path) != verify_info.m_md5)
            {
                File.Delete(part_info.m_local_path);
                raiseUpdateState("2003", "MD5 mismatch: " + part_info.m_server_path, "cdn_resource_error");
                return false;
            }
            // The old target is deleted first because File.Move fails when the destination exists.
            File.Delete(part_info.m_target_file_local_path);
            File.Move(part_info.m_local_path, part_info.m_target_file_local_path);
            // The percentage covers the whole batch: 150,000 of 600,000 bytes reports 25, and an
            // empty batch reports 100.
            NGPService.onUpdaterReportProgress(m_download_file_info.m_size > 0 ? (int)(m_download_file_info.m_downloaded_size * 100 / m_download_file_info.m_size) : 100, part_info.m_target_file_local_path);
            if (verify_info != null)
                cacheFileMD5(verify_info.m_path, verify_info.m_md5);
            return true;
        }

        /// <summary>xdelta3 -d -f -s &lt;old&gt; &lt;patch&gt; &lt;new&gt;，校验 MD5 后替换原文件。</summary>
        private bool applyPatches(List<PatchInfo> xdelta_targets)
        {
            if (xdelta_targets.Count == 0)
                return true;
            m_patch_deal_size = 0;
            // The total is the sum of the target files' new sizes; m_patch_deal_size grows by one
            // file's size as each finishes.
            m_patch_deal_total_size = xdelta_targets.Sum(patch_info => patch_info.m_size);
            m_is_wait_xdelta3_deal = true;
            raiseUpdateState("1003", "Applying " + xdelta_targets.Count + " patches", "");
            try
            {
                foreach (var patch_info in xdelta_targets)
                {
                    string local_path = getLocalPath(patch_info.m_path);
                    string new_path = local_path + ".new";
                    m_log_service.outputLog("patch " + patch_info.m_path);
                    using (var xdelta3 = Process.Start(new ProcessStartInfo(k_xdelta3, "-d -f -s \"" + local_path + "\" \"" + local_path + ".xdelta\" \"" + new_path + "\"") { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        xdelta3.WaitForExit();
                        // The patch is removed whether or not decoding succeeded.
                        File.Delete(local_path + ".xdelta");
                        // A failed exit code or wrong hash drops the .new file and leaves the
                        // original file in place.
                        if (xdelta3.ExitCode != 0 || MD5Code.GetMD5HashFromFile(new_path) != patch_info.m_md5)
                        {
                            File.Delete(new_path);
                            raiseUpdateState("2004", "Patch failed: " + patch_info.m_path, "");
                            return false;
                        }
                    }
                    File.Delete(local_path);
                    File.Move(new_path, local_path);
                    // Recorded after the move so the cache holds the replaced file's size and
                    // time.
                    cacheFileMD5(patch_info.m_path, patch_info.m_md5);
                    m_patch_deal_size += patch_info.m_size;
                }
                return true;
            }
            finally
            {
                // Cleared even when xdelta3 fails to start or a file operation throws.
                m_is_wait_xdelta3_deal = false;
            }
        }
    }
}
