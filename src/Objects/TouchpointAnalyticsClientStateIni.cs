using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    /// <summary>
    /// Exposes the base class's protected path and file so that Program can validate and reset
    /// this ini by its path.
    /// </summary>
    internal class TouchpointAnalyticsClientStateIni : BaseTouchpointAnalyticsClientStateIni
    {
        internal static string BackingFile
        {
            // The path handed to the hash store for validation.
            get { return INI_PATH; }
        }

        internal static void Reset()
        {
            _INI_FILE.Reset();
        }
    }
}
