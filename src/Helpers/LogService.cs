using System;
using System.Diagnostics;
using System.IO;

namespace PeltaTix.Helpers
{
    /// <summary>
    /// The program's diagnostic log: lines go to the trace output and to app_log.txt in the
    /// program's data folder, beside crash_log.txt. A failed write is ignored.
    /// </summary>
    public static class LogService
    {
        private static readonly object _lock = new object();

        public static void LogInfo(string message) => Write("INFO", message);

        public static void LogError(string message, Exception ex) => Write("ERROR", ex == null ? message : message + ": " + ex);

        private static void Write(string level, string message)
        {
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {message}";
            Trace.WriteLine(line);
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PX Recoder");
                Directory.CreateDirectory(folder);
                lock (_lock)
                {
                    File.AppendAllText(Path.Combine(folder, "app_log.txt"), line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
