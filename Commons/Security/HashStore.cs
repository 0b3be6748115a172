using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Records the SHA-256 hash of every file the client writes (state, history and backlog
    /// files), so that a file changed by anyone else is detected before it is read or sent. The
    /// records are kept in a file under the data folder and read again on every call, so several
    /// processes see the same store.
    /// </summary>
    public class HashStore
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(HashStore));
        private static readonly object _lock = new object();

        /// <summary>
        /// Outcome of <see cref="Validate"/>.
        /// </summary>
        public enum HashMatchingResult
        {
            /// <summary>The file has the hash recorded for it.</summary>
            Match,
            /// <summary>The file differs from the hash recorded for it.</summary>
            Modified,
            /// <summary>No hash was ever recorded for the file.</summary>
            Unknown,
            /// <summary>The file does not exist.</summary>
            Missing
        }

        public static HashStore Instance { get; } = new HashStore();

        private readonly string _storePath;

        private HashStore()
        {
            _storePath = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "hashes.json");
        }

        /// <summary>
        /// Compares the file with the hash recorded for it.
        /// </summary>
        public HashMatchingResult Validate(string path)
        {
            var fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath))
            {
                return HashMatchingResult.Missing;
            }

            string recorded;
            lock (_lock)
            {
                if (!Load().TryGetValue(fullPath, out recorded))
                {
                    return HashMatchingResult.Unknown;
                }
            }
            return recorded == ComputeHash(fullPath) ? HashMatchingResult.Match : HashMatchingResult.Modified;
        }

        /// <summary>
        /// Records the file's current hash; a file that no longer exists loses its record.
        /// </summary>
        public void UpdateHash(string path)
        {
            var fullPath = Path.GetFullPath(path);
            lock (_lock)
            {
                var hashes = Load();
                // Save drops the record of a file that no longer exists.
                if (File.Exists(fullPath))
                {
                    hashes[fullPath] = ComputeHash(fullPath);
                }
                Save(hashes);
            }
        }

        private static string ComputeHash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }

        private Dictionary<string, string> Load()
        {
            try
            {
                if (File.Exists(_storePath))
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_storePath)) ?? new Dictionary<string, string>();
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Hash store unreadable, starting a new one: " + e.Message);
            }
            return new Dictionary<string, string>();
        }

        private void Save(Dictionary<string, string> hashes)
        {
            // Records of files that are gone are dropped, so the store does not grow without end.
            var kept = new Dictionary<string, string>();
            foreach (var entry in hashes)
            {
                if (File.Exists(entry.Key))
                {
                    kept[entry.Key] = entry.Value;
                }
            }
            FileSystemUtils.ReplaceAllText(_storePath, JsonConvert.SerializeObject(kept, Formatting.Indented));
        }
    }
}
