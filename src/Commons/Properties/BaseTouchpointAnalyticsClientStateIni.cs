/*
 * Holds the ApplicationEnabled and TransmissionEnabled flags as True or False text in the state
 * ini.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// The agent's state flags, kept in DataFolder\TouchpointAnalyticsClientState.ini.
    /// </summary>
    public class BaseTouchpointAnalyticsClientStateIni
    {
        protected static readonly string INI_PATH =
            Path.Combine(TouchpointAnalyticsClientConstants.DataFolder, "TouchpointAnalyticsClientState.ini");

        protected static readonly IniFile _INI_FILE = new IniFile(INI_PATH);

        public static bool ApplicationEnabled
        {
            // An absent key reads as true and writes True into the file; any text other than true
            // or false makes bool.Parse throw.
            get { return bool.Parse(_INI_FILE.Read("ApplicationEnabled", bool.TrueString)); }
            // Writes go through FileVersioning, so inside an open transaction they reach disk only
            // when it is committed.
            set { _INI_FILE.Write("ApplicationEnabled", value.ToString()); }
        }

        public static bool TransmissionEnabled
        {
            get { return bool.Parse(_INI_FILE.Read("TransmissionEnabled", bool.TrueString)); }
            set { _INI_FILE.Write("TransmissionEnabled", value.ToString()); }
        }
    }
}
