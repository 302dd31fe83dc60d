using log4net;
using System;
using System.Configuration;

namespace IxnoVan.Services
{
    /// <summary>
    /// Provides access to configuration settings from App.config via ConfigurationManager
    /// </summary>
    public static class ConfigurationService
    {
        /// <summary>
        /// Gets the machine token from config
        /// </summary>
        public static string MachineToken => ReadSetting("machineToken");

        /// <summary>
        /// Gets the API endpoint from config
        /// </summary>
        public static string ApiEndpoint => ReadSetting("apiEndpoint");

        /// <summary>
        /// Gets the printer hot folder path from config
        /// </summary>
        public static string PrinterHotFolderPath => ReadSetting("printerHotFolderPath");

        /// <summary>
        /// Gets the printer temp path from config
        /// </summary>
        public static string PrinterTempPath => ReadSetting("printerTempPath");

        /// <summary>
        /// Gets the NAS lookup path configured on this machine
        /// </summary>
        public static string NasLookupPath => ReadSetting("nasLookupPath");

        /// <summary>
        /// Returns the boolean value of the dev mode setting. 
        /// </summary>
        public static bool DevMode => (ConfigurationManager.AppSettings["devMode"] ?? "").Equals("true", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Returns the boolean value of the pre-rip check setting.
        /// </summary>
        public static bool PreRipCheck => (ConfigurationManager.AppSettings["preRipCheck"] ?? "").Equals("true", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Gets the job time increment interval
        /// </summary>
        public static string JobTimeInterval => ReadSetting("jobTimeInterval");

        /// <summary>
        /// Gets whether to use Kornit structured filenames
        /// </summary>
        public static bool UseKornitStructuredFileName => (ConfigurationManager.AppSettings["useKornitStructuredFileName"] ?? "").Equals("true", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Helper method to safely read a value from ConfigurationManager.AppSettings
        /// </summary>
        /// <param name="key">The key to read</param>
        /// <returns>The value from config, or empty string if missing</returns>
        private static string ReadSetting(string key)
        {
            // The try also covers a malformed config file, whose error surfaces on first access to
            // AppSettings; callers then get "" instead of an exception.
            try
            {
                // A missing key yields "" rather than null, so callers can format or concatenate
                // the result without null checks but must treat "" as unset.
                return ConfigurationManager.AppSettings[key] ?? "";
            }
            catch
            {
                // Any read failure is swallowed here and never logged, so a broken config looks
                // the same as an absent key.
                return "";
            }
        }
    }
}
