using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace IXVEVO.TouchpointAnalyticsClient.Core.Objects
{
    /// <summary>
    /// Hides the static members of the base class so that Program can validate and reset this ini
    /// by its path.
    /// </summary>
    internal class TouchpointAnalyticsClientStateIni : BaseTouchpointAnalyticsClientStateIni
    {
        internal new static string BackingFile
        {
            // The path handed to the hash store for validation.
            get { return INI_PATH; }
        }

        internal new static void Reset()
        {
            _INI_FILE.Reset();
        }
    }
}
