/*
 * Sets up log4net in code. InitializeLog attaches one rolling file appender to the root of this
 * assembly's repository, and ShutdownLog flushes and closes it; Exit calls ShutdownLog just before
 * ending the process.
 */
using System.IO;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// Configures log4net in code: one size-rolled file in the log folder, at the level that the
    /// properties ini names (INFO by default).
    /// </summary>
    public static class TaLogManagement
    {
        public static void InitializeLog()
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();

            // Past 5MB the file is renamed with a number suffix, keeping at most three backups;
            // StaticLogFileName keeps the active file's name fixed.
            var appender = new RollingFileAppender
            {
                File = Path.Combine(TouchpointAnalyticsClientConstants.LogFolder, "TouchpointAnalyticsClient.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "5MB",
                MaxSizeRollBackups = 3,
                StaticLogFileName = true,
                Layout = layout
            };
            appender.ActivateOptions();

            var repository = (Hierarchy)LogManager.GetRepository(Assembly.GetExecutingAssembly());
            BasicConfigurator.Configure(repository, appender);
            // Reading LogLevel writes INFO to the properties ini when the key is absent; an
            // unknown level name gives null here, so Info is used.
            repository.Root.Level = repository.LevelMap[BaseTouchpointAnalyticsClientPropertiesIni.LogLevel] ??
                log4net.Core.Level.Info;
        }

        public static void ShutdownLog()
        {
            LogManager.Shutdown();
        }
    }
}
