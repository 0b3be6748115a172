using System;
using System.Collections.Generic;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    /// <summary>
    /// The client's configuration: a JSON document whose dotted keys ("transfer.hold") are paths
    /// into nested objects. The file in the data folder wins; without it the default file
    /// installed beside this assembly is used. The file is read on every call, so a change applies at once. Every
    /// ReadX returns null for an absent key.
    /// </summary>
    public class TaConfigurationFile
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TaConfigurationFile));

        /// <summary>
        /// Name of the configuration file, in the data folder and in the install folder.
        /// </summary>
        public const string FILE_NAME = "configuration.json";

        public static TaConfigurationFile Instance { get; } = new TaConfigurationFile();

        private readonly object _lock = new object();
        private string _loadedPath;
        private string _loadedText;
        private JObject _content = new JObject();

        private TaConfigurationFile()
        {
        }

        public List<T> ReadList<T>(string key)
        {
            var token = Read(key);
            return token == null ? null : token.ToObject<List<T>>();
        }

        public bool? ReadBool(string key)
        {
            var token = Read(key);
            return token == null ? null : token.ToObject<bool?>();
        }

        public string ReadString(string key)
        {
            var token = Read(key);
            return token == null ? null : token.ToObject<string>();
        }

        public int? ReadInt(string key)
        {
            var token = Read(key);
            return token == null ? null : token.ToObject<int?>();
        }

        public float? ReadFloat(string key)
        {
            var token = Read(key);
            return token == null ? null : token.ToObject<float?>();
        }

        private JToken Read(string key)
        {
            lock (_lock)
            {
                Refresh();
                var token = _content.SelectToken(key);
                return token == null || token.Type == JTokenType.Null ? null : token;
            }
        }

        private void Refresh()
        {
            var path = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, FILE_NAME);
            if (!File.Exists(path))
            {
                path = Path.Combine(Path.GetDirectoryName(typeof(TaConfigurationFile).Assembly.Location), FILE_NAME);
            }

            if (!File.Exists(path))
            {
                _loadedPath = null;
                _content = new JObject();
                return;
            }

            var text = File.ReadAllText(path);
            if (path == _loadedPath && text == _loadedText)
            {
                return;
            }

            try
            {
                _content = JObject.Parse(text);
                LOG.InfoFormat("Configuration read from {0}", path);
            }
            catch (Exception e)
            {
                LOG.Error("Configuration file " + path + " is not valid JSON, no value is set: " + e.Message);
                _content = new JObject();
            }
            _loadedPath = path;
            _loadedText = text;
        }
    }
}
