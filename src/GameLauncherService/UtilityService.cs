/*
 * Collects small launcher helpers: keeping Windows awake, posting JSON over HTTP with the proxy
 * settings held by a DownloadService, and querying WMI and the registry for installed memory,
 * video driver age and .NET Framework level. The HTTP method is the only instance member and needs
 * the DownloadService passed to the constructor; the rest are static and standalone. The WMI
 * helpers catch every exception and return a fixed default, so callers always get a value.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Chaos.GameLauncherService
{
    public class UtilityService
    {
        DownloadService _downloadService;

        // prevent sleep
        [FlagsAttribute]
        private enum ExecutionFlag : uint
        {
            System = 0x00000001,
            Display = 0x00000002,
            Continus = 0x80000000,
        }

        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern uint SetThreadExecutionState(ExecutionFlag flags);

        /// <summary>
        /// Each call resets the idle timer only once because the continuous flag is not passed, so
        /// callers must repeat it periodically to keep the system, and optionally the display, from
        /// sleeping.
        /// </summary>
        public static void resetSleepTimer(bool include_display = false)
        {
            if (include_display)
            {
                SetThreadExecutionState(ExecutionFlag.System | ExecutionFlag.Display);
            }
            else
            {
                SetThreadExecutionState(ExecutionFlag.System);
            }
        }

        /* download http request */

        /* utlility method */
        public static string m_current_app_language = "";
        public UtilityService(DownloadService downloadService)
        {
            _downloadService = downloadService;
        }

        /// <summary>
        /// Sends the stream's bytes as the POST body and only writes the status and response body
        /// to the console; nothing is returned and network errors propagate to the caller.
        /// </summary>
        public void HttpPostWithJsonContent(string url, System.IO.MemoryStream mem_stream, int time_out)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/json";
            request.Method = "POST";

            request.Timeout = time_out;
            request.ReadWriteTimeout = time_out;

            // Proxy settings are read from the DownloadService on every call, so changes there
            // apply to the next request.
            if (!String.IsNullOrWhiteSpace(_downloadService.k_proxy_address))
            {
                request.Proxy = new WebProxy(_downloadService.k_proxy_address);
                request.Proxy.Credentials = new NetworkCredential(_downloadService.k_proxy_account, _downloadService.k_proxy_password, _downloadService.k_proxy_domain);
            }
            else
            {
                request.Proxy = null; //不走代理
            }

            WebResponse response;
            using (var streamWriter = new System.IO.StreamWriter(request.GetRequestStream()))
            {
                var data_to_write = mem_stream.ToArray();
                // The caller's stream is closed here, so it cannot be reused after this call.
                mem_stream.Close();
                // The bytes are decoded as UTF-8 and re-encoded by the StreamWriter, whose default
                // encoding is also UTF-8.
                streamWriter.Write(System.Text.Encoding.UTF8.GetString(data_to_write, 0, data_to_write.Length));
            }
            response = request.GetResponse();
            Console.WriteLine(((HttpWebResponse)response).StatusDescription);

            // Get the stream containing content returned by the server. 
            // The using block ensures the stream is automatically closed.
            using (var responseStream = response.GetResponseStream())
            {
                // Open the stream using a StreamReader for easy access.
                Console.WriteLine(new System.IO.StreamReader(responseStream).ReadToEnd());
            }

            // Close the response.
            response.Close();
        }


        public static long getMemoryCapacity()
        {
            try
            {
                long Capacity = 0;
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory"))
                using (ManagementObjectCollection Results = Searcher.Get())
                {
                    foreach (ManagementObject WmiObject in Results)
                    {
                        using (WmiObject)
                        {
                            // Sums Capacity in bytes across all memory modules.
                            Capacity += long.Parse(WmiObject["Capacity"].ToString());
                        }
                    }
                }
                return Capacity;
            }
            catch
            {

            }

            // Fallback when the WMI query fails: 5*1024*1024 is computed as int, then times 1024L
            // gives 5368709120 bytes (5 GiB) without overflow.
            return 5 * 1024 * 1024 * 1024L;
        }

        public static VideoDriverState getVideoDriverState()
        {
            try
            {
                bool is_ok = true;

                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                using (ManagementObjectCollection Results = Searcher.Get())
                {
                    foreach (ManagementObject WmiObject in Results)
                    {
                        using (WmiObject)
                        {
                            // WMI returns DriverDate as a datetime string starting with yyyyMMdd,
                            // reshaped here into yyyy/MM/dd for DateTime.Parse; a missing value
                            // throws and ends in the catch.
                            var driverdate = WmiObject["DriverDate"].ToString();
                            driverdate = driverdate.Substring(0, 4) + "/" + driverdate.Substring(4, 2) + "/" + driverdate.Substring(6, 2);
                            // A single controller with a driver newer than the cutoff stops the
                            // scan and leaves is_ok false, which leads to OK below.
                            if (DateTime.Parse(driverdate) > DateTime.Parse("2017/6/1"))
                            {
                                is_ok = false;
                                break;
                            }
                        }
                    }
                }

                if (is_ok)
                {
                    // Update is returned only when every controller's driver is at or before the
                    // cutoff, including when no controller is found.
                    return VideoDriverState.Update;
                }
            }
            catch
            {
            }
            return VideoDriverState.OK;
        }

        // check .net framework    https://msdn.microsoft.com/en-us/library/hh925568(v=vs.110).aspx
        public static bool IsDotNetVersion45Plus()
        {
            // Reads the 32-bit registry view; a missing key or Release value yields false.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                if (baseKey != null)
                {
                    if (baseKey.GetValue("Release") != null)
                    {
                        if ((int)baseKey.GetValue("Release") >= 378389)
                        {// .net 4.5: 378389
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
