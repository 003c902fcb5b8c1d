using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// The agent's properties, kept in DataFolder\TouchpointAnalyticsClientProperties.ini.
    /// </summary>
    public class BaseTouchpointAnalyticsClientPropertiesIni
    {
        protected static readonly string INI_PATH =
            Path.Combine(TouchpointAnalyticsClientConstants.DataFolder, "TouchpointAnalyticsClientProperties.ini");

        protected static readonly IniFile _INI_FILE = new IniFile(INI_PATH);

        /// <summary>
        /// The installer's deployers value seen on the last run; null when none was seen.
        /// </summary>
        public static string Deployers
        {
            get { return _INI_FILE.Read("Deployers"); }
            set { _INI_FILE.Write("Deployers", value); }
        }

        /// <summary>
        /// The log4net level name, INFO by default.
        /// </summary>
        public static string LogLevel
        {
            get { return _INI_FILE.Read("LogLevel", "INFO"); }
        }
    }
}
