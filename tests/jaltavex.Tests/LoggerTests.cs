/*
 * Writes one Debug entry through a freshly configured NLog into a new data folder. Then checks
 * that the log file holds the entry, prefixed with the sender's class name.
 */
using System.IO;
using jaltavex.Sources.Utils;
using Xunit;

namespace jaltavex.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void DebugMessageReachesTheLogFile()
        {
            TestFolders.UseNewDataFolder();
            Logger.InitNLog();
            Logger.Instance.Debug(this, "a message for the log file");
            Logger.ShutdownNLog();

            Assert.Equal(Logger.GetLogPath(), Path.GetDirectoryName(Logger.GetLogFilePath()));
            var log = File.ReadAllText(Logger.GetLogFilePath());
            Assert.Contains("[LoggerTests] a message for the log file", log);
        }
    }
}
