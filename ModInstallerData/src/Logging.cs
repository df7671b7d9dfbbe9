/*
 * Writes timestamped lines to the console and to a per-day file in a logs folder under the base
 * directory. While BaseDir still holds the marker "?", Write sets it from the running executable's
 * folder, then creates the logs folder if needed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ModInstallerData {
    public class Logging {
        public static readonly string logDir = "logs";
        public static string logName = "";
        private static readonly object _syncObject = new object();

        public static void Write(string data, bool consoleInline = false) {
            if (SharedFunctions.BaseDir == "?") {
                using ProcessModule module = Process.GetCurrentProcess().MainModule;
                SharedFunctions.BaseDir = Path.GetDirectoryName(module?.FileName) + "\\";
            }

            if (!Directory.Exists(SharedFunctions.BaseDir)) {
                return;
            }

            if (!Directory.Exists(SharedFunctions.BaseDir + logDir)) {
                Directory.CreateDirectory(SharedFunctions.BaseDir + logDir);
            }

            // The name is fixed on the first write, so a process running past midnight keeps using
            // the file for the day it started.
            if (logName == "") {
                logName = SharedFunctions.BaseDir + logDir + "\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            }

            try {
                Console.Write(DateTime.Now.ToString("HH:mm:ss") + " -> " + data + (consoleInline ? "" : Environment.NewLine));
            } catch (Exception) { }

            // The lock stops threads from appending to the file at once; failed console or file
            // writes are ignored, and consoleInline affects only the console.
            lock (_syncObject) {
                try {
                    File.AppendAllText(logName, DateTime.Now.ToString("HH:mm:ss") + " -> " + data + Environment.NewLine);
                } catch (Exception) { }
            }

        }
    }
}
