/*
 * Writes each message to Trace, then appends it to the log file under a lock so that lines from
 * concurrent requests don't interleave. A failed file write becomes a Trace error and never
 * reaches the caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WVDStarter
{
    /// <summary>
    /// Appends timestamped, level-tagged lines to App_Data/WVDStarter.log and to Trace.
    /// </summary>
    public class LogWriter
    {
        /// <summary>
        /// Static, so every LogWriter instance in the process shares one lock on the same file.
        /// </summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// The base directory of the site's app domain is the site's root.
        /// </summary>
        private readonly string _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "WVDStarter.log");

        public LogWriter()
        {
            // Does nothing when App_Data already exists. It is needed because AppendAllText
            // creates the file but not its folder.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
        }

        public void Info(string message) => Write("INFO", message);

        public void Warning(string message) => Write("WARNING", message);

        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            Trace.WriteLine(line);
            try
            {
                lock (FileLock)
                {
                    File.AppendAllText(_path, line + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("LogWriter - Can't write the log file: " + e.Message);
            }
        }
    }
}
