using System;
using System.IO;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// Names, folders and registry paths shared by the whole agent.
    /// </summary>
    public static class TouchpointAnalyticsClientConstants
    {
        public const string ApplicationName = "IXVEVO Touchpoint Analytics Client";

        public static readonly string ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static readonly string ProgramFilesFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IXVEVO", "Touchpoint Analytics Client");

        /// <summary>
        /// Folder of the running assembly, without a trailing separator.
        /// </summary>
        public static readonly string BaseExecutablePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public const string InstallerExeName = "TouchpointAnalyticsClientInstaller.exe";

        public static readonly string DataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "TouchpointAnalyticsClient");

        public static readonly string ProviderStateFolder = Path.Combine(DataFolder, "State");

        public static readonly string JsonFolder = Path.Combine(DataFolder, "JSONs");

        public static readonly string HistoryFolder = Path.Combine(DataFolder, "History");

        public static readonly string LogFolder = Path.Combine(DataFolder, "Logs");

        /// <summary>
        /// Key under HKLM that the installer writes.
        /// </summary>
        public const string RegistryKeyPath = @"SOFTWARE\IXVEVO\TouchpointAnalyticsClient";

        /// <summary>
        /// The MSI product code, used for the uninstall.
        /// </summary>
        public const string ProductCode = "{6D2C3E1A-58B4-4F0B-9C7E-2A41D5E8B903}";

        public static readonly string V3DataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "TouchpointAnalyticsClientV3");

        public const string V3TaskName = @"IXVEVO\TouchpointAnalyticsClientV3";

        /// <summary>
        /// The deviceInfo file that the DaaS agent persists.
        /// </summary>
        public static readonly string DaaSCommonDataFolderPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVEVO", "DaaS", "CommonData", "deviceInfo.json");
    }
}
