using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.IO;

namespace jaltavex.Sources.Utils
{
    /// <summary>
    /// The application's log, one file in the Logs folder beside the settings, written through NLog.
    /// </summary>
    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        private readonly NLog.Logger _logger = LogManager.GetLogger("jaltavex");

        public static string GetLogPath() => Path.Combine(MyUtils.AppDataFolder, "Logs");

        public static string GetLogFilePath() => Path.Combine(GetLogPath(), "jaltavex.log");

        public static void InitNLog()
        {
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(new FileTarget("file")
            {
                FileName = GetLogFilePath(),
                Layout = "${longdate} ${level:uppercase=true} ${message} ${exception:format=tostring}"
            });
            LogManager.Configuration = config;
        }

        /// <summary>
        /// Flushes the pending entries and closes the file.
        /// </summary>
        public static void ShutdownNLog() => LogManager.Shutdown();

        public void Debug(object sender, string message) => _logger.Debug("[{0}] {1}", SenderName(sender), message);

        public void Error(object sender, string message, Exception? ex = null) => _logger.Error(ex, "[{0}] {1}", SenderName(sender), message);

        // Static classes log with their Type as the sender.
        private static string SenderName(object sender) => (sender as Type ?? sender.GetType()).Name;
    }
}
