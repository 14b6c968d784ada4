/*
 * Appends timestamped, level-tagged lines to one text log under the user's roaming
 * application-data folder, and rolls it over to a single archive once it grows large. Info, Warn
 * and Error all funnel into Write. Write holds one lock while it creates the folder, rotates the
 * log if needed and appends the line. Any failure there is swallowed, so logging never throws to
 * callers.
 */
using System;
using System.IO;

namespace MIDP.SheetManager.Infrastructure
{
    // Small rolling plain-text diagnostics log.
    internal static class AppLogger
    {
        /// <summary>
        /// Rotation threshold: 2 × 1024 × 1024 = 2,097,152 bytes. The size is checked before each
        /// append, so the file can pass the threshold by one line.
        /// </summary>
        private const long MaxLogBytes = 2L * 1024L * 1024L;
        private static readonly object Sync = new object();

        internal static string LogDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MIDP Sheet Manager",
                    "logs");
            }
        }

        internal static string LogFilePath
        {
            get { return Path.Combine(LogDirectory, "midp-sheet-manager.log"); }
        }

        internal static void Info(string message)
        {
            Write("INFO", message, null);
        }

        internal static void Warn(string message)
        {
            Write("WARN", message, null);
        }

        internal static void Error(string message, Exception exception = null)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                // The lock serializes writers within this process, so one thread's rotation and
                // another's append cannot interleave.
                lock (Sync)
                {
                    Directory.CreateDirectory(LogDirectory);
                    RotateIfNeeded();

                    // The timestamp is local time with milliseconds. When an exception is given,
                    // its full ToString text follows on a new line.
                    string line = string.Format(
                        "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                        DateTime.Now,
                        level,
                        message,
                        exception != null ? Environment.NewLine + exception : string.Empty);

                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never take the add-in down.
            }
        }

        private static void RotateIfNeeded()
        {
            var info = new FileInfo(LogFilePath);
            if (!info.Exists || info.Length < MaxLogBytes)
            {
                return;
            }

            // Only one archive is kept: an older .1 file is deleted before the current log takes
            // its name.
            string archive = LogFilePath + ".1";
            try
            {
                if (File.Exists(archive))
                {
                    File.Delete(archive);
                }
                File.Move(LogFilePath, archive);
            }
            catch
            {
            }
        }
    }
}
