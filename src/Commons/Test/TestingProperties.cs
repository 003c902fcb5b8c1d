/*
 * Reads the testing switches once into a singleton: the private constructor runs on first use of
 * Instance and parses every key of the ini. A key that is missing or fails to parse leaves its
 * flag false and its limit null, which means no override. For example, "8" gives 8, while "abc"
 * gives null rather than 0.
 */
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    /// <summary>
    /// Switches for testing, read once from DataFolder\TestingProperties.ini; all off when it is
    /// absent.
    /// </summary>
    public class TestingProperties
    {
        public static TestingProperties Instance { get; } = new TestingProperties();

        public bool TestMode { get; }

        public bool TestEnableCoreCriticalCrash { get; }

        public bool JsonRetention { get; }

        public int? MaxConcurrentThreads { get; }

        public int? MaxJsonSize { get; }

        private TestingProperties()
        {
            var ini = new IniFile(Path.Combine(TouchpointAnalyticsClientConstants.DataFolder, "TestingProperties.ini"));
            bool flag;
            int number;

            TestMode = bool.TryParse(ini.Read("TestMode"), out flag) && flag;
            TestEnableCoreCriticalCrash = bool.TryParse(ini.Read("TestEnableCoreCriticalCrash"), out flag) && flag;
            JsonRetention = bool.TryParse(ini.Read("JsonRetention"), out flag) && flag;
            // The limits are nullable so that "not set" stays apart from an explicit 0. Both
            // limits share the one out variable, which is safe because each line reads it right
            // after its own TryParse.
            MaxConcurrentThreads = int.TryParse(ini.Read("MaxConcurrentThreads"), out number) ? number : (int?)null;
            MaxJsonSize = int.TryParse(ini.Read("MaxJsonSize"), out number) ? number : (int?)null;
        }
    }
}
