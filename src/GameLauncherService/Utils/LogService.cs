/*
 * Queues launcher log lines and, once startDump starts a 10-second timer, drains them on a
 * background task into game_launcher_log.other, dropping them once that file passes 30 MB. It also
 * posts telemetry events as hand-built JSON over HTTP. Each sender picks the collector URL from
 * the UpdateService version suffix, reads CDN settings and pause-free timing from that service,
 * and writes failures to the console. Download statistics live in public fields that callers fill
 * and that the update reports reset after sending. A click id read from config.dat and a
 * per-instance GUID tag the SDK and launcher-status events.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Timers;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Chaos.GameLauncherService
{
    public class LogService
    {
        string _gamePath;
        UpdateService _updateService;

        /// <summary>
        /// Fires every 10 000 ms while running, between startDump and stopDump; Elapsed is raised
        /// on a thread-pool thread, not on the caller's.
        /// </summary>
        private System.Timers.Timer m_dump_log_timer = new System.Timers.Timer(10 * 1000);
        private string m_superset_url = "https://telemetry.example/collector/upload";
        private string m_mg_superset_url = "https://telemetry.example/collector/upload";

        private string m_project_id = "YOUR_PROJECT_ID";
        /// <summary>
        /// Stays empty unless the constructor finds a matching token in the first line of
        /// config.dat.
        /// </summary>
        private string m_current_user_click_id = "";

        /// <summary>
        /// One ID per LogService instance, sent with the SDK and launcher-status events so events
        /// from one launcher run share it.
        /// </summary>
        private string m_start_guid;
        public string m_download_sdk_type = "none";

        public string m_update_type = "";
        public string m_current_version = "";
        public string m_target_version = "";

        /// <summary>
        /// A concurrent queue because outputLog can run on any thread while save_cache drains the
        /// queue on a background task.
        /// </summary>
        private ConcurrentQueue<string> m_logs = new ConcurrentQueue<string>();

        // Speed detection
        // By FileNum
        public double m_download_size = 0.0;
        /// <summary>
        /// The FileNum counters are sent by sendCheckPoint_UpdateGameInfo and reset only after that
        /// post succeeds.
        /// </summary>
        public double m_download_time = 0.0;

        public double m_download_speed = 0.0; // KB/s

        // By Download Phase Detection
        public double m_download_phase_size = 0.0;
        /// <summary>
        /// DateTime.MinValue means no phase is open. trySendCheckPoint_UpdateGameInfoByPart moves
        /// the start back to the earliest time it is given and clears both fields after each
        /// attempt.
        /// </summary>
        public DateTime m_download_phase_start_time = DateTime.MinValue;
        public DateTime m_download_phase_end_time = DateTime.MinValue;

        // By Overall detection
        public DateTime m_download_start_time = DateTime.MinValue;
        public DateTime m_download_end_time = DateTime.MinValue;

        public LogService(string gamePath, UpdateService updateService)
        {
            _gamePath = gamePath;
            _updateService = updateService;
            m_dump_log_timer.Elapsed += onDumpLogTimerElapsed;
            m_start_guid = GuidGenerator.generateNewGuid();

            string cfgpath = "config.dat";
            // Resolves config.dat under the game path, or under the working directory when no game
            // path is set; dumpError and the launcher-log event use the same rule.
            if (!String.IsNullOrEmpty(_gamePath))
            {
                cfgpath = Path.Combine(_gamePath, cfgpath);
            }
            else
            {
                cfgpath = ".\\" + cfgpath; 
            }

            if (File.Exists(cfgpath))
            {
                // Only the first line of the file is read; an empty first line leaves the click id
                // empty.
                StreamReader sr = new StreamReader(cfgpath);
                System.String first_content = sr.ReadLine();
                sr.Close();
                if (String.IsNullOrEmpty(first_content))
                {
                    return;
                }

                // Matches an underscore, then the shortest run of base64 characters, then a '.' or
                // whitespace. Example: "pkg_abc123.exe" matches "_abc123.", and Substring(1,
                // Length - 2) drops both ends to leave "abc123". A token with no terminator after
                // it does not match.
                const string pattern = @"_[A-Za-z0-9+/=]*?[\.\s]";
                if (Regex.IsMatch(first_content, pattern))
                {
                    string ret_string = Regex.Match(first_content, pattern).Value;
                    ret_string = ret_string.Substring(1, ret_string.Length - 2);
                    m_current_user_click_id = ret_string;
                }
            }
        }

        /// <summary>
        /// Returns false with an empty output for any decode failure, such as input that is not
        /// valid base64.
        /// </summary>
        bool tryDecodeBaseString(string str, out string decode_str)
        {
            try
            {
                decode_str = "";
                decode_str = Encoding.UTF8.GetString(System.Convert.FromBase64String(str)); // Failure will throw exception.
                return true;
            }
            catch(Exception)
            {
                decode_str = "";
                return false;
            }
        }

        public void startDump()
        {
            m_dump_log_timer.Start();
        }

        public void stopDump()
        {
            m_dump_log_timer.Stop();
        }

        public void outputLog(string log)
        {
            // Each entry is prefixed with the local time of day only, with no date.
            m_logs.Enqueue(DateTime.Now.ToLongTimeString() + ":" + log);
        }

        public void dumpLog()
        {
            // The Count check is a snapshot: entries queued after it are written on the next timer
            // tick.
            if(m_logs.Count == 0)
            {
                return;
            }
            // Runs save_cache on a thread-pool task; each queued entry is dequeued by one task
            // only.
            Task task = new Task(save_cache);
            task.Start();
        }

        private void onDumpLogTimerElapsed(object sender, ElapsedEventArgs e)
        {
            dumpLog();
        }

        public void dumpError(Exception ex)
        {
            string logpath = "error.other";
            if (!String.IsNullOrEmpty(_gamePath))
            {
                logpath = Path.Combine(_gamePath, logpath);
            }
            else
            {
                logpath = ".\\" + logpath;
            }

            // OpenOrCreate followed by SetLength(0) empties any earlier content, so the file holds
            // only the latest exception.
            using (FileStream file_stream = File.Open(logpath, FileMode.OpenOrCreate))
            {
                StreamWriter sw = new StreamWriter(file_stream);
                file_stream.SetLength(0);
                sw.WriteLine(ex.ToString() + "\r\n\r\n");
                sw.Flush();
                file_stream.Close();
            }
        }

        /// <summary>
        /// Closes the caller's MemoryStream after copying its bytes, so the stream cannot be
        /// reused. time_out (milliseconds) bounds both getting the response and the stream reads
        /// and writes. Status and body go to the console. Exceptions, including the WebException
        /// GetResponse throws for an error status, reach the caller, and every caller catches them.
        /// </summary>
        private void HttpPostWithJsonContent(string url, MemoryStream mem_stream, int time_out)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            httpWebRequest.Timeout = time_out;
            httpWebRequest.ReadWriteTimeout = time_out;

            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                byte[] array = mem_stream.ToArray();
                mem_stream.Close();
                streamWriter.Write(Encoding.UTF8.GetString(array, 0, array.Length));
            }

            var httpResponse = httpWebRequest.GetResponse();
            Console.WriteLine(((HttpWebResponse)httpResponse).StatusDescription);
            try
            {
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    Console.WriteLine(streamReader.ReadToEnd());
                }
            }
            finally
            {
                httpResponse.Close();
            }
        }

        /// <summary>
        /// Unlike the other senders, the caller chooses the timeout here; the others use a fixed
        /// 1000 ms.
        /// </summary>
        public void sendCheckPoint_LauncherSDK(string sdk_type, int time_out)
        {
            try
            {
                StringBuilder _builder = new StringBuilder();
                _builder.Append("{");
                _builder.Append("\"project_id\": \"" + m_project_id + "\"");
                _builder.Append(", \"event_name\": \"dev_launcher_download_sdk\"");
                _builder.Append(", \"properties\": { \"guid\":\"" + m_start_guid + "\", \"download_sdk\":\"" + sdk_type + "\" }");
                _builder.Append("}");
                string content = _builder.ToString();
                MemoryStream mem_stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
                if (_updateService.k_version_suffix == "_mg_obt")
                {
                    HttpPostWithJsonContent(m_mg_superset_url, mem_stream, time_out);
                }
                else
                {
                    HttpPostWithJsonContent(m_superset_url, mem_stream, time_out);
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public void sendCheckPoint_PauseUpdateGameInfo(double pause_time, int pause_index)
        {
            try
            {
                string _random_cdn_path = "";
                // The CDN path is sent only when either CDN flag is set; otherwise the field is an
                // empty string.
                if(_updateService.k_use_awscdn || _updateService.k_use_cloudflarecdn)
                {
                    _random_cdn_path = _updateService.m_random_cdn_path;
                }
                StringBuilder _builder = new StringBuilder();
                _builder.Append("{");
                _builder.Append("\"project_id\": \"" + m_project_id + "\"");
                _builder.Append(", \"event_name\": \"dev_pause_update_game_info\"");
                // Sizes and times are formatted with two decimals and sent as JSON strings.
                _builder.Append(", \"properties\": { \"download_size\":\"" + m_download_size.ToString("0.00")
                                                                          + "\", \"pause_time\":\"" + pause_time.ToString("0.00") + "\", \"pause_index\":\"" + pause_index.ToString("0") 
                                                                          + "\", \"dowload_cdn_url\": \"" + _random_cdn_path + "\""
                                                                          + ", \"version_suffix\": \"" + _updateService.k_version_suffix + "\"}");
                _builder.Append("}");
                string content = _builder.ToString();
                MemoryStream mem_stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
                if (_updateService.k_version_suffix == "_mg_obt")
                {
                    HttpPostWithJsonContent(m_mg_superset_url, mem_stream, 1000);
                }
                else
                {
                    HttpPostWithJsonContent(m_superset_url, mem_stream, 1000);
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public void sendCheckPoint_UpdateGameInfo() 
        {
            try
            {
                string _random_cdn_path = "";
                if(_updateService.k_use_awscdn || _updateService.k_use_cloudflarecdn)
                {
                    _random_cdn_path = _updateService.m_random_cdn_path;
                }
                StringBuilder _builder = new StringBuilder();
                _builder.Append("{");
                _builder.Append("\"project_id\": \"" + m_project_id + "\"");
                _builder.Append(", \"event_name\": \"dev_update_game_info\"");
                _builder.Append(", \"properties\": { \"download_size\":\"" + m_download_size.ToString("0.00") 
                                                                          + "\", \"download_speed\":\"" + m_download_speed.ToString("0.00") + "\", \"download_time\":\"" + m_download_time.ToString("0.00") 
                                                                          + "\", \"download_sdk\":\"" + m_download_sdk_type 
                                                                          + "\", \"update_type\": \"" + m_update_type 
                                                                          + "\", \"current_version\": \"" + m_current_version + "\", \"target_version\": \"" + m_target_version 
                                                                          + "\", \"dowload_cdn_url\": \"" + _random_cdn_path + "\""
                                                                          + ", \"version_suffix\": \"" + _updateService.k_version_suffix + "\"}");
                _builder.Append("}");
                string content = _builder.ToString();
                MemoryStream mem_stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
                if (_updateService.k_version_suffix == "_mg_obt")
                {
                    HttpPostWithJsonContent(m_mg_superset_url, mem_stream, 1000);
                }
                else
                {
                    HttpPostWithJsonContent(m_superset_url, mem_stream, 1000);
                }

                // The reset sits inside the try after the post, so a failed post keeps these
                // totals and the next report includes them.
                m_download_size = 0.0;
                m_download_speed = 0.0;
                m_download_time = 0;
                m_current_version = "";
                m_target_version = "";
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Each call extends the open phase: the start becomes the earliest time seen since the
        /// last reset and the end becomes this call's end. The phase is cleared after every
        /// attempt, whether or not the post succeeds.
        /// </summary>
        public void trySendCheckPoint_UpdateGameInfoByPart(DateTime start_time, DateTime end_time, string server_file_path)
        {
            if (m_download_phase_start_time == DateTime.MinValue)
            {
                m_download_phase_start_time = start_time;
            }
            else
            {
                if (m_download_phase_start_time > start_time)
                {
                    m_download_phase_start_time = start_time;
                }
            }
            m_download_phase_end_time = end_time;

            // Keeps the text after the last '/' and then after the last '\\'; with no separator,
            // LastIndexOf returns -1, so the whole string is kept. Example: "a/b\\c.pak" becomes
            // "b\\c.pak" and then "c.pak". This runs before the try, so an exception here reaches
            // the caller.
            string local_file_path_info = server_file_path.Substring(server_file_path.LastIndexOf("/") + 1, server_file_path.Length - (server_file_path.LastIndexOf("/") + 1));
            local_file_path_info = local_file_path_info.Substring(local_file_path_info.LastIndexOf("\\") + 1, local_file_path_info.Length - (local_file_path_info.LastIndexOf("\\") + 1));

            try
            {
                string _random_cdn_path = "";
                if(_updateService.k_use_awscdn || _updateService.k_use_cloudflarecdn)
                {
                    _random_cdn_path = _updateService.m_random_cdn_path;
                }
                // Phase time comes from UpdateService with pause time removed; speed is the phase
                // size divided by those seconds. A zero span gives Infinity or NaN, which is sent
                // as text.
                TimeSpan update_phase_span = _updateService.GetDeltaTimeWithoutPauseTime(m_download_phase_start_time, m_download_phase_end_time);
                StringBuilder _builder = new StringBuilder();
                _builder.Append("{");
                _builder.Append("\"project_id\": \"" + m_project_id + "\"");
                _builder.Append(", \"event_name\": \"dev_update_game_info_by_part\"");
                _builder.Append(", \"properties\": { \"download_size\":\"" + m_download_size.ToString("0.00") 
                                                                          + "\", \"download_phase_speed\":\"" + (m_download_phase_size / update_phase_span.TotalSeconds).ToString() + "\", \"download_phase_time\":\"" + update_phase_span.TotalSeconds.ToString() 
                                                                          + "\", \"download_sdk\":\"" + m_download_sdk_type 
                                                                          + "\", \"update_type\": \"" + m_update_type 
                                                                          + "\", \"current_version\": \"" + m_current_version + "\", \"target_version\": \"" + m_target_version 
                                                                          + "\", \"download_phase_size\": \"" + m_download_phase_size.ToString()
                                                                          + "\", \"dowload_cdn_url\": \"" + _random_cdn_path + "\""
                                                                          + ", \"file_name\": \"" + local_file_path_info + "\""
                                                                          + ", \"version_suffix\": \"" + _updateService.k_version_suffix + "\"}");
                _builder.Append("}");
                string content = _builder.ToString();
                MemoryStream mem_stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
                if (_updateService.k_version_suffix == "_mg_obt")
                {
                    HttpPostWithJsonContent(m_mg_superset_url, mem_stream, 1000);
                }
                else
                {
                    HttpPostWithJsonContent(m_superset_url, mem_stream, 1000);
                }
                m_download_phase_size = 0;
                m_download_phase_start_time = DateTime.MinValue;
                m_download_phase_end_time = DateTime.MinValue;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
                m_download_phase_size = 0;
                m_download_phase_start_time = DateTime.MinValue;
                m_download_phase_end_time = DateTime.MinValue;
            }
        }

        // OBT2 enter game
        public void sendCheckPoint_cb_obt_LauncherLog(string launcher_status)
        {
            try
            {
                // Uses whichever address the host lookup lists first, IPv4 or IPv6. An empty list
                // throws, and the catch below then skips the event.
                string ip_address = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList[0].ToString();
                string package_name = "";
                string channel_name = "";

                string cfgpath = "config.dat";
                if (!String.IsNullOrEmpty(_gamePath))
                {
                    cfgpath = Path.Combine(_gamePath, cfgpath);
                }
                else
                {
                    cfgpath = ".\\" + cfgpath;
                }

                if (File.Exists(cfgpath))
                {
                    StreamReader sr = new StreamReader(cfgpath);
                    package_name = sr.ReadLine() ?? "";
                    sr.Close();

                    // Matches "obt_", the shortest run of base64 characters, then "_". Example:
                    // "game_obt_ch01_setup" matches "obt_ch01_", and Substring(4, Length - 5)
                    // leaves "ch01". Only the first match is used.
                    Regex reg = new Regex("obt_[A-Za-z0-9+/=]*?_");

                    foreach (Match ma in reg.Matches(package_name))
                    {
                        channel_name = ma.Value.Substring(4, ma.Value.Length - 5);
                        break;
                    }
                }

                StringBuilder _builder = new StringBuilder();
                _builder.Append("{");
                _builder.Append("\"project_id\": \"" + m_project_id + "\"");
                _builder.Append(", \"event_name\": \"launcher_operation_log\"");
                _builder.Append(", \"properties\": { \"guid\":\"" + m_start_guid + "\", \"launcher_status\":\"" + launcher_status + "\", \"click_id\":\"" + m_current_user_click_id 
                                                                                 + "\", \"download_package_name\":\"" + package_name 
                                                                                 + "\", \"version_suffix\": \"" + _updateService.k_version_suffix + "\""
                                                                                 + ", \"ip_address\": \"" + ip_address + "\""
                                                                                 + ", \"version_suffix\": \"" + _updateService.k_version_suffix + "\""
                                                                                 + ", \"channel_name\":\"" + channel_name + "\" }");
                _builder.Append("}");
                string content = _builder.ToString();
                MemoryStream mem_stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
                if (_updateService.k_version_suffix == "_mg_obt")
                {
                    HttpPostWithJsonContent(m_mg_superset_url, mem_stream, 1000);
                }
                else
                {
                    HttpPostWithJsonContent(m_superset_url, mem_stream, 1000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Once the log file is larger than 30 MB, queued entries are thrown away so the queue
        /// cannot grow without limit. FileMode.Append creates the file when it is missing. Every
        /// exception is swallowed. With a null game path, Path.Combine throws before anything is
        /// dequeued, so entries stay queued; entries already dequeued before a failed write are
        /// lost.
        /// </summary>
        void save_cache()
        {
            try
            {
                string logpath = Path.Combine(_gamePath, "game_launcher_log.other");
                if (File.Exists(logpath))
                {
                    FileInfo file_info = new FileInfo(logpath);
                    if (file_info.Length > 30 * 1024 * 1024) // limit 30M
                    {
                        while (this.m_logs.TryDequeue(out _)) { } // never written: drop them
                        return;
                    }
                }

                using (var file_stream = new FileStream(logpath, FileMode.Append, FileAccess.Write))
                {
                    StreamWriter sw = new StreamWriter(file_stream);
                    string log;
                    while (this.m_logs.TryDequeue(out log))
                    {
                        sw.WriteLine(log);
                    }
                    sw.Flush();
                    sw.Close();
                    file_stream.Close();
                }
            }
            catch 
            {
                
            }
        }
    }
}
