/*
 * Wraps a native XLSDKAgent library that rewrites download URLs, checks free space on the current
 * working drive, and builds 16-character base-36 IDs. DownloadService forwards to the native code
 * only when m_is_xlsdk_initialized is true, and the finalizer calls release() under the same flag.
 * GuidGenerator builds each ID from the clock, the process id, a counter and two random digits,
 * and keeps the counter and random source in static fields shared by every call.
 */
using Microsoft.Win32;
using System;
using System.IO;
using Org.BouncyCastle.Crypto.Digests;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Cryptography;

namespace Chaos.GameLauncherService
{
    public class DownloadService
    {
        string _gamePath;

        /// <summary>
        /// The native function writes its result into the byte buffer whose first element is passed
        /// by reference; the public rewriteURL(string) overload below calls it, and the two are
        /// told apart by their parameter lists.
        /// </summary>
        [DllImport("XLSDKAgent.dll")]
        static extern int rewriteURL(string source_url, ref byte out_url);

        [DllImport("XLSDKAgent.dll")]
        static extern int init();

        [DllImport("XLSDKAgent.dll")]
        static extern void release();


        public bool m_is_xlsdk_initialized { get; set; }
        public DriveInfo m_current_working_drive;

        public string k_proxy_address = "";
        public string k_proxy_account = "";
        public string k_proxy_password = "";
        public string k_proxy_domain = "";

        public DownloadService(string gamePath)
        {
            _gamePath = gamePath;
        }
        ~DownloadService()
        {
            if (m_is_xlsdk_initialized)
            {
                release();
            }
        }

        public bool isXLSDKInitialized()
        {
            return m_is_xlsdk_initialized;
        }

        public string rewriteURL(string source_url)
        {
            if(!m_is_xlsdk_initialized)
            {
                return "";
            }

            // The native side gets a fixed 1024-byte buffer. The result is decoded with
            // Encoding.Default, NUL padding is turned into spaces, and Trim strips that padding
            // from both ends.
            byte[] output_url = new byte[1024];
            rewriteURL(source_url, ref output_url[0]);
            return System.Text.Encoding.Default.GetString(output_url, 0, output_url.Length).Replace('\0', ' ').Trim();
        }

        public bool hasEnoughSpace(long file_size)
        {
            bool is_space_enough = true;
            if(this.m_current_working_drive == null)
            {
                return false;
            }
            // Locks on the DriveInfo instance so callers read AvailableFreeSpace (the space free
            // to the current user) one at a time; a file that fits exactly still passes.
            lock (this.m_current_working_drive)
            {
                is_space_enough = this.m_current_working_drive.AvailableFreeSpace >= file_size;
            }
            return is_space_enough;
        }
    }

    public class GuidGenerator
{
    protected static int m_sequence_id = 0;
    protected static Random m_rnd = new Random((int)System.DateTime.Now.Ticks);

    public GuidGenerator()
    { }

    /// <summary>
    /// Characters 0-3 hold the year offset, month, day and hour as single base-36 digits; later
    /// groups store a number with the low digit first. Example: minute 25, second 7 gives 1507
    /// seconds; 1507 % 36 = 31 ('V'), 41 % 36 = 5 ('5'), then 1 ('1').
    /// </summary>
    public static string generateNewGuid()
    {
        char[] guid_bit_array = new char[16];

        DateTime current_time = DateTime.Now;
        // Keeps year minus 2013 at or below 35 so it fits one digit; a year before 2013 would
        // instead trip the assert in parseInt2Char.
        Trace.Assert(current_time.Year <= 2048);

        // the 0 bit is year
        guid_bit_array[0] = parseInt2Char((current_time.Year - 2013));

        // the 1 bit is month
        guid_bit_array[1] = parseInt2Char(current_time.Month);

        // the 2 bit is day
        guid_bit_array[2] = parseInt2Char(current_time.Day);

        // the 3 bit is hour
        guid_bit_array[3] = parseInt2Char(current_time.Hour);

        // the remaining second bit from hour
        int remaining_second = current_time.Minute * 60 + current_time.Second;

        // six bits for remaining second
        guid_bit_array[4] = parseInt2Char(remaining_second % 36);
        remaining_second = (remaining_second - (remaining_second % 36)) / 36;
        guid_bit_array[5] = parseInt2Char(remaining_second % 36);
        remaining_second = (remaining_second - (remaining_second % 36)) / 36;
        guid_bit_array[6] = parseInt2Char(remaining_second % 36);

        // three bits for millisec
        int remaining_millisec = current_time.Millisecond;
        guid_bit_array[7] = parseInt2Char(remaining_millisec % 36);
        remaining_millisec = (remaining_millisec - (remaining_millisec % 36)) / 36;
        guid_bit_array[8] = parseInt2Char(remaining_millisec % 36);

        // three bits for current process id
        int current_process_id = System.Diagnostics.Process.GetCurrentProcess().Id;
        // Only the low three base-36 digits are kept, i.e. the id modulo 46656, so two different
        // process ids can produce the same three characters.
        current_process_id %= 36 * 36 * 36;
        guid_bit_array[9] = parseInt2Char(current_process_id % 36);
        current_process_id = (current_process_id - (current_process_id % 36)) / 36;
        guid_bit_array[10] = parseInt2Char(current_process_id % 36);
        current_process_id = (current_process_id - (current_process_id % 36)) / 36;
        guid_bit_array[11] = parseInt2Char(current_process_id % 36);

        // three bits for sequence id
        int sequence_id = m_sequence_id;
        guid_bit_array[12] = parseInt2Char(sequence_id % 36);
        sequence_id = (sequence_id - (sequence_id % 36)) / 36;
        guid_bit_array[13] = parseInt2Char(sequence_id % 36);
        // The static counter wraps at 36*36 = 1296, so it always fits the two characters written
        // above.
        m_sequence_id = (m_sequence_id + 1) % (36 * 36);

        // two bits for random number
        guid_bit_array[14] = parseInt2Char(m_rnd.Next(36));
        guid_bit_array[15] = parseInt2Char(m_rnd.Next(36));

        return new string(guid_bit_array);
    }

    // convert number into [0,9A-Z], total max==36
    protected static char parseInt2Char(int num)
    {
        Trace.Assert(num >= 0 && num <= 35);
        char res;
        if (num < 10)
        {
            res = (char)('0' + num);
        }
        else
        {
            res = (char)('A' + num - 10);
        }
        return res;
    }
}
}
