using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// The data folder the tests share: emptied before a test, and configuration values set for
    /// the length of a test.
    /// </summary>
    internal static class TestData
    {
        public static readonly string Folder = TouchpointAnalyticsClientConstants.CommonDataFolderPath;

        private static string ConfigurationPath
        {
            get { return Path.Combine(Folder, TaConfigurationFile.FILE_NAME); }
        }

        /// <summary>
        /// Deletes everything in the data folder except the configuration file.
        /// </summary>
        public static void Reset()
        {
            Directory.CreateDirectory(Folder);
            foreach (var dir in Directory.GetDirectories(Folder))
            {
                Directory.Delete(dir, true);
            }
            foreach (var file in Directory.GetFiles(Folder))
            {
                if (file != ConfigurationPath)
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Sets configuration values, given as key, value, key, value...; disposing the result
        /// puts the previous file back.
        /// </summary>
        public static IDisposable Configure(params object[] keysAndValues)
        {
            var previous = File.Exists(ConfigurationPath) ? File.ReadAllText(ConfigurationPath) : null;
            var defaultPath = Path.Combine(Path.GetDirectoryName(typeof(TaConfigurationFile).Assembly.Location), TaConfigurationFile.FILE_NAME);
            var config = JObject.Parse(previous ?? File.ReadAllText(defaultPath));
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                var path = ((string)keysAndValues[i]).Split('.');
                var parent = config;
                for (int j = 0; j < path.Length - 1; j++)
                {
                    parent = (JObject)(parent[path[j]] ?? (parent[path[j]] = new JObject()));
                }
                parent[path[path.Length - 1]] = keysAndValues[i + 1] == null ? JValue.CreateNull() : JToken.FromObject(keysAndValues[i + 1]);
            }
            Directory.CreateDirectory(Folder);
            File.WriteAllText(ConfigurationPath, config.ToString());
            return new Restore(previous);
        }

        /// <summary>
        /// An encrypted data file in the data folder, as the client writes it.
        /// </summary>
        public static FileInfo WriteDataFile(string content)
        {
            var file = new FileInfo(Path.Combine(Folder, "JSON Files", "Data_" + Guid.NewGuid().ToString("N") + ".json"));
            file.Directory.Create();
            File.WriteAllText(file.FullName, CryptoUtils.EncryptString(content));
            return file;
        }

        private class Restore : IDisposable
        {
            private readonly string _previous;

            public Restore(string previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                if (_previous == null)
                {
                    File.Delete(ConfigurationPath);
                }
                else
                {
                    File.WriteAllText(ConfigurationPath, _previous);
                }
            }
        }
    }
}
