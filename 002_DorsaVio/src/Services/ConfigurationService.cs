using System;
using System.Configuration;
using System.Linq;
using System.Xml.Linq;

using log4net;

namespace Services
{
    /// <summary>
    /// Config variables must live in the .config file before we can make make calls against anything
    /// </summary>
    public static class ConfigurationService
    {
        // A variant type: a display name plus the value the app reports to OJ.
        // Only the enabled entries are exposed, so a disabled variant never shows up.
        public class VariantOption
        {
            public string Display { get; set; }
            public string Value { get; set; }
            public bool Enabled { get; set; }
        }

        // Parsed from the config file once, on first use.
        private static VariantOption[] _variantTypes;

        /// <summary>
        /// Machine token
        /// * Used to user machine level token for authentication.
        /// </summary>
        public static string MachineToken
        {
            // Every string setting goes through ReadSetting, so a missing key or an unreadable
            // config file gives an empty string, never null.
            get { return ReadSetting("machineToken"); }
        }

        /// <summary>
        /// API endpoint URI
        /// * Used to notify the server of status updates about jobs and ICC profiles.
        /// </summary>
        public static string ApiEndpoint
        {
            get { return ReadSetting("apiEndpoint"); }
        }

        /// <summary>
        /// The official URI of the RIP attached to the printer
        /// * Used to determine the current state of the attached RIP (i.e Right, so we can print).
        /// </summary>
        public static string RipServerUri
        {
            get { return ReadSetting("ripServerUri"); }
        }

        /// <summary>
        /// The RIP attached to the printer's Hot folder path
        /// </summary>
        public static string RipServerHotFolderPath
        {
            get { return ReadSetting("ripServerHotFolderPath"); }
        }

        /// <summary>
        /// The printer's Hot folder path for file drop
        /// * This is the only place we need to drop print files. Ripworks takes care of printing from there.
        /// </summary>
        public static string PrinterHotFolderPath
        {
            get { return ReadSetting("printerHotFolderPath"); }
        }

        /// <summary>
        /// The temp path on the same drive as the roll+plt on RIP
        /// * This is the place where we'll upload and move files before RIP picks them up
        /// </summary>
        public static string TempHotFolderPath
        {
            get { return ReadSetting("tempHotFolderPath"); }
        }

        /// <summary>
        /// The save location for the if the machine is the server and print drops cut files to this folder
        /// </summary>
        public static string CutFileOutputPath
        {
            // The key is "cutFileOutPath", not the property name. The file watcher reads it once
            // per instance as the folder it polls.
            get { return ReadSetting("cutFileOutPath"); }

        }

        /// <summary>
        /// When true, the app uses the API system in dev mode for URLs. Otherwise, use prod.
        /// This is a legacy setting that is still needed for when we need to upgrade a rips manually. Was used with Caldera < 2020.0.3
        /// </summary>
        public static bool DevMode
        {
            get
            {
                var value = ConfigurationManager.AppSettings["devMode"] ?? "";
                // Only "true" in any letter case turns this on. A missing key, "1" or "yes" all
                // read as false.
                return value.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Should the app delete the job from the autocut queue after using it?
        /// Used for testing on new servers
        /// </summary>
        public static bool DeleteFromCutQueue
        {
            get
            {
                var value = ConfigurationManager.AppSettings["deleteFromCutQueue"] ?? "";
                // Same rule as DevMode: anything but "true" in any case is false, including a
                // missing key.
                return value.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Number of milliseconds between tests of the RIP to see if it's started or been restarted
        /// </summary>
        public static string JobQueryTimeInterval
        {
            // Numeric settings come back as raw text and each caller converts them. An empty or
            // non-numeric value fails only where it is converted.
            get { return ReadSetting("jobQueryTimeInterval"); }
        }

        /// <summary>
        /// After X seconds, the timer on a job will indicate the job is stuck on the Rip server
        /// </summary>
        public static string JobFailTimeout
        {
            get { return ReadSetting("jobFailTimeout"); }
        }

        /// <summary>
        /// Number of milliseconds between checks of the cut file output folder.
        /// </summary>
        public static string FileCheckInterval
        {
            // BulkFileWatcher passes this to Convert.ToInt32, which throws on the empty string
            // returned for a missing key.
            get { return ReadSetting("fileCheckInterval"); }
        }

        /// <summary>
        /// Nest type to use when creating cuts
        /// </summary>
        public static string NestType
        {
            get { return ReadSetting("nestType"); }
        }

        /// <summary>
        /// Width of the roll loaded on the printer.
        /// </summary>
        public static string RollWidth
        {
            get { return ReadSetting("rollWidth"); }
        }

        /// <summary>
        /// The minimum image margin to add to each image in addition to the standard keepout (0.5").  The higher of these two values will be applied depending on what's being printed.
        /// This value is used in Conjunction with the KeepOutType
        /// </summary>
        public static string ImageMargin
        {
            get { return ReadSetting("imageMargin"); }
        }

        /// <summary>
        /// For standard prints we want to define the placement of our QRCode on the printed page. Options are:
        /// Half-Height Left
        /// Half-Height Right
        /// Full-Height Left
        /// Full-Height Right
        /// </summary>
        public static string QRCodePlacement
        {
            get { return ReadSetting("qrCodePlacement"); }
        }

        /// <summary>
        /// For standard prints we want to define the actual height of our QR Code. This is the hard code height of the PNG we'll send to the printer.
        /// </summary>
        public static string QRCodeHeight
        {
            get { return ReadSetting("qrCodeHeight"); }
        }

        /// <summary>
        /// Margin to use from Image to QRCode for standard files
        /// </summary>
        public static string QRCodeMargin
        {
            get { return ReadSetting("qrCodeMargin"); }
        }

        /// <summary>
        /// Specialty jobs we want to place our QR Code in a specific spot to ensure it prints in line.
        /// </summary>
        public static string QRCodeXPosition
        {
            get { return ReadSetting("qrCodeXPosition"); }
        }

        /// <summary>
        /// The printer's cutter platform to print to. Keys are from Roland Hot folder
        /// </summary>
        public static string CutterPrintUnit
        {
            get { return ReadSetting("cutterPrintUnit"); }
        }

        /// <summary>
        /// Confirmation on which storage entity should we be using. Like AWS S3 or Azure? Or purely on prem ?
        /// </summary>
        public static string StorageLocation
        {
            // The file watcher compares this to "aws" exactly, with case. Any other value,
            // including empty, moves files locally instead.
            get { return ReadSetting("storageLocation"); }
        }

        /// <summary>
        /// AWS Bucket Name of the bucket in your account to upload files to
        /// </summary>
        public static string BucketName
        {
            get { return ReadSetting("bucketName"); }
        }

        /// <summary>
        /// AWS Bucket Region that the bucket resides in (e.g. USEast1)
        /// </summary>
        public static string BucketRegion
        {
            // Names that FileUploader.ParseRegion does not list, including an empty value, fall
            // back to USEast1.
            get { return ReadSetting("bucketRegion"); }
        }

        /// <summary>
        /// AWS Access key pulled from a user.
        /// </summary>
        public static string BucketAccessKey
        {
            get { return ReadSetting("bucketAccessKey"); }
        }

        /// <summary>
        /// AWS Bucket Secret File.  (This is the acutal password).
        /// </summary>
        public static string BucketSecretToken
        {
            get { return ReadSetting("bucketSecretToken"); }
        }

        /// <summary>
        /// Full upload prefix for jobs (e.g. /out/roland-01)
        /// Files are placed under this prefix + job id + "/" + file name.
        /// </summary>
        public static string BucketUploadPrefix
        {
            // No separator is added between the prefix and the job id, so the prefix must end with
            // "/" when one is wanted.
            get { return ReadSetting("bucketUploadPrefix"); }
        }

        /// <summary>
        /// Whether multi print groups (gang sheets) are sliced and printed as a series
        /// of separate jobs. Defaults to true; set to false to send each group as a single job.
        /// </summary>
        public static bool ChunkedPrinting
        {
            // The default is the reverse of DevMode: only "false" in any case turns this off, so a
            // missing key leaves chunking on. ReadSetting never returns null, so calling Equals
            // here cannot throw.
            get { return !ReadSetting("chunkedPrinting").Equals("false", StringComparison.InvariantCultureIgnoreCase); }
        }

        /// <summary>
        /// The currently selected variant type, persisted to the config file so it
        /// survives a restart. Holds the value sent to the platform API.
        /// </summary>
        public static string VariantType
        {
            get { return ReadSetting("variantType"); }
            // A null value is stored as an empty string. WriteSetting swallows every failure, so
            // the next read may still return the old value.
            set { WriteSetting("variantType", value ?? ""); }
        }

        /// <summary>
        /// The enabled variant types configured with &lt;add&gt; nodes, in file order.
        /// </summary>
        public static VariantOption[] EnabledVariantTypes()
        {
            // The section is parsed once per process. Edits to variantTypes are not seen until
            // restart, even though VariantType writes are.
            if (_variantTypes == null)
            {
                // Parsed from the config file itself.
                string configPath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
                try
                {
                    // A missing or malformed file caches an empty array, which the fallback below
                    // turns into the Legacy option. The load is not retried.
                    _variantTypes = ParseVariantTypes(XDocument.Load(configPath));
                }
                catch (Exception)
                {
                    _variantTypes = new VariantOption[0];
                }
            }

            // Filtering runs on every call and builds a new array, while the parsed entries stay
            // cached.
            var enabled = _variantTypes.Where(v => v.Enabled).ToArray();

            // With nothing configured, or every entry disabled, fall back to the single
            // "Legacy" option, which sends no variant type. The picker should never be empty.
            if (enabled.Length == 0)
            {
                // This builds a fresh one-element array on each call. The empty Value means no
                // variant type is sent.
                return new[] { new VariantOption { Display = "Legacy", Value = "", Enabled = true } };
            }

            return enabled;
        }

        /// <summary>
        /// Parses the &lt;variantTypes&gt; section out of an application config file:
        /// one &lt;add&gt; node per entry (name is the display value, value is what we
        /// send, enabled defaults to true).
        /// </summary>
        public static VariantOption[] ParseVariantTypes(XDocument config)
        {
            // Every variantTypes element anywhere in the document contributes, in document order.
            // Entries with a missing or blank name are dropped. Display is not trimmed but Value
            // is, and a missing value becomes empty. Only an enabled attribute reading "false"
            // (any case, after trimming) disables an entry, so "no" or "0" still count as enabled.
            return config.Descendants("variantTypes")
                .Elements("add")
                .Select(e => new VariantOption
                {
                    Display = (string)e.Attribute("name"),
                    Value = ((string)e.Attribute("value") ?? "").Trim(),
                    Enabled = !"false".Equals(((string)e.Attribute("enabled") ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                })
                .Where(v => !string.IsNullOrWhiteSpace(v.Display))
                .ToArray();
        }

        /// <summary>
        /// Configuration errors from a malformed file and missing keys both give an empty string.
        /// </summary>
        private static string ReadSetting(string key)
        {
            try
            {
                return ConfigurationManager.AppSettings[key] ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static void WriteSetting(string key, string value)
        {
            try
            {
                // This opens the application's own .config file beside the executable. Writing it
                // needs permission on that folder, and any failure is swallowed below.
                var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configuration.AppSettings.Settings;

                // The indexer returns null for an absent key, so a new key must be added rather
                // than assigned.
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }

                configuration.Save(ConfigurationSaveMode.Modified);
                // Save only changes the file on disk. RefreshSection drops the cached appSettings
                // so the next ReadSetting sees the new value.
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch
            {
                // Non-fatal - the setting is simply not saved.
            }
        }
    }
}
