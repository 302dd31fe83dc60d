using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the API and S3 stand-ins on the ports that App.config names, and points the AWS SDK
    /// at the S3 one.
    /// </summary>
    public class Servers : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string SeedFiles = Path.Combine(Folder, "seed", "files");
        public static readonly string S3Folder = Path.Combine(Folder, "work", "s3");
        public readonly ApiServer Api = new ApiServer(Path.Combine(Folder, "seed"));
        private readonly S3Server s3 = new S3Server(S3Folder);

        public Servers()
        {
            Api.Start(5180);
            s3.Start(5182);
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:5182");
        }

        public void Dispose()
        {
            Api.Stop();
            s3.Stop();
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Folder, "work", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Saves an appSetting to the config file the way ConfigurationService.VariantType does.
        /// </summary>
        public static void Set(string key, string value)
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            configuration.AppSettings.Settings.Remove(key);
            configuration.AppSettings.Settings.Add(key, value);
            configuration.Save(ConfigurationSaveMode.Modified);
            Reload();
        }

        /// <summary>
        /// Reads appSettings from the file again. Mono's RefreshSection does nothing, so its cached
        /// configuration is dropped as well; on .NET Framework RefreshSection alone does it.
        /// </summary>
        public static void Reload()
        {
            ConfigurationManager.RefreshSection("appSettings");
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, null);
        }
    }

    [CollectionDefinition("servers")]
    public class ServersCollection : ICollectionFixture<Servers>
    {
    }
}
