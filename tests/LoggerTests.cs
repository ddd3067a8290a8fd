/*
 * Checks the logger against a throwaway data folder. The static constructor points XDG_DATA_HOME
 * at a fresh temp directory, which .NET on Linux uses for LocalApplicationData, and seeds log.txt
 * before any test runs. One test checks line format and order; the other checks that the next
 * write trims the oversized file.
 */
using System.Text.RegularExpressions;
using MatrixSaver;
using Xunit;

namespace MatrixSaver.Tests
{
    public class LoggerTests
    {
        private static readonly string logPath;

        static LoggerTests()
        {
            var dataHome = Path.Combine(Path.GetTempPath(), "MatrixSaverTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataHome);
            // Must be set before GetFolderPath so that logPath and the logger's own file land in
            // the temp directory, not the real user data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MatrixSaver", "log.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            var filler = new string('x', 60000);
            // The first 100 lines carry 60,000 filler characters each, about 6 MB in all, so the
            // next Log call should cut the file to lines old 100 through old 199.
            File.WriteAllLines(logPath, Enumerable.Range(0, 200).Select(i => $"old {i} " + (i < 100 ? filler : "")));
        }

        [Fact]
        public void LogAndLogErrorAppendTimestampedLines()
        {
            var id = Guid.NewGuid().ToString("N");
            Logger.Log("message " + id);
            Logger.LogError(new InvalidOperationException("failure " + id));

            var text = File.ReadAllText(logPath);
            Assert.Matches(new Regex(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] message " + id + "$", RegexOptions.Multiline), text);
            Assert.Matches(new Regex(@"^\[[^\]]+\] ERROR: InvalidOperationException: failure " + id + "$", RegexOptions.Multiline), text);
            // The message was logged first, so it must come before the error in the file.
            Assert.True(text.IndexOf("message " + id) < text.IndexOf("failure " + id));
        }

        [Fact]
        public void LogOverFiveMegabytesIsCutToLastHundredLinesAtStart()
        {
            Logger.Log("touch");

            var lines = File.ReadAllLines(logPath);
            Assert.StartsWith("old 100 ", lines[0]);
            Assert.Contains(lines, l => l.StartsWith("old 199 "));
            Assert.DoesNotContain(lines, l => l.StartsWith("old 99 "));
        }
    }
}
