/*
 * Appends timestamped lines to text log files, each prefixed with the process name and the
 * executing assembly's version, which are looked up once and cached in static fields. A write that
 * fails with an IOException is retried up to five times with a half-second pause, after which the
 * line is dropped; other exceptions reach the caller. The four-argument Log chooses the target:
 * the debug file when it exists, else the standard file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Data.SqlClient;
using System.Globalization;
using System.Xml.Serialization;
using System.Reflection;

namespace WcfServiceQuery
{
    class Logger
    {
        private static string _ProcessName = null;
        private static string _ModuleVersion = null;

        /// <summary>
        /// Fills the cached name and version only while they are still null, so the process and
        /// reflection lookups run on the first log call and not on every one.
        /// </summary>
        private static void Init()
        {
            if (null == _ProcessName)
            {
                _ProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            }
            if (null == _ModuleVersion)
            {
                _ModuleVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public static void Log(string sPathName, string sMsg)
        {
            Init();
            for (int i = 0; i < 5; ++i)
            {
                try
                {
                    DateTime NowTime = DateTime.Now;
                    String sTimeAndVersion = NowTime.ToString("s", DateTimeFormatInfo.InvariantInfo) + NowTime.ToString(".fff") + " @" +
                        _ProcessName + ", ExeVer(" + _ModuleVersion + ") ==> ";

                    // Opening with append set to true creates the file if it is missing, so unlike
                    // LogIfPathExists this method always tries to write.
                    using (StreamWriter writer = new StreamWriter(sPathName, true))
                    {

                        writer.WriteLine(sTimeAndVersion + sMsg);
                        writer.Flush();
                        writer.Close();
                    }
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(500);
                    continue;       // Retry file write
                }

                break;              // The write succeeded. Leave retry loop.
            }
        }

        /// <summary>
        /// The file's existence acts as a switch: deleting the debug log turns these writes off and
        /// creating an empty one turns them on, because the check runs at the start of each call.
        /// </summary>
        public static void LogIfPathExists(string sPathName, string sMsg)
        {
            // Don't log anything if the debug log file doesn't exist.
            if (!File.Exists(sPathName))
            {
                return;
            }

            Init();
            for (int i = 0; i < 5; ++i)
            {
                try
                {
                    using (StreamWriter writer = new StreamWriter(sPathName, true))
                    {
                        DateTime NowTime = DateTime.Now;
                        String sTimeAndVersion = NowTime.ToString("s", DateTimeFormatInfo.InvariantInfo) + NowTime.ToString(".fff") + " @" +
                            _ProcessName + ", ExeVer(" + _ModuleVersion + ") ==> ";

                        writer.WriteLine(sTimeAndVersion + sMsg);
                        writer.Flush();
                        writer.Close();
                    }
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(500);
                    continue;       // Retry file write
                }

                break;              // The write succeeded. Leave retry loop.
            }
        }

        public static void Log(string sPathName1, string sMsg1, string sPathName2, string sMsg2)
        {
            // When the debug file exists, both messages go there and the standard file gets
            // nothing.
            if (!File.Exists(sPathName2))
            {
                // Log simple message to standard log file.
                Log(sPathName1, sMsg1);
            }
            else
            {
                // Log simple and detailed messages to debug file.
                LogIfPathExists(sPathName2, sMsg1);

                // Log detailed messages as well.
                if (sMsg2.Length > 1)
                {
                    // Only a detailed message of two or more characters is written, so the empty
                    // string passed by single-message callers adds no line.
                    LogIfPathExists(sPathName2, sMsg2);
                }
            }
        }
    }
}
