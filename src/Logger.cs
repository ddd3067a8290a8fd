/*
 * Appends timestamped lines to log.txt under LocalApplicationData\MatrixSaver. The static
 * constructor creates the folder and trims the file if it has grown past 5 MB. Every failure is
 * swallowed, so logging never throws to its callers.
 */
using System;
using System.IO;
using System.Linq;

namespace MatrixSaver
{
    public static class Logger
    {
        private static readonly string logPath;
        private const long MaxLogSizeBytes = 5 * 1024 * 1024; // 5 MB

        static Logger()
        {
            logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MatrixSaver",
                "log.txt"
            );

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                CleanupLogIfNeeded();
            }
            catch { }
        }

        private static void CleanupLogIfNeeded()
        {
            try
            {
                if (File.Exists(logPath) && new FileInfo(logPath).Length > MaxLogSizeBytes)
                {
                    // Keep only last 100 lines
                    var lines = File.ReadAllLines(logPath);
                    // Example: a 2,000-line file keeps its last 100 lines; a file with fewer than
                    // 100 lines is kept whole because Math.Max holds the skip at 0.
                    var lastLines = lines.Skip(Math.Max(0, lines.Length - 100)).ToArray();
                    File.WriteAllLines(logPath, lastLines);
                }
            }
            catch { }
        }

        public static void Log(string message)
        {
            try
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                File.AppendAllText(logPath, $"[{timestamp}] {message}\n");
            }
            catch { }
        }

        public static void LogError(Exception ex)
        {
            // The stack trace follows on its own line within the same entry, so one timestamp
            // covers it.
            Log($"ERROR: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }
    }
}
