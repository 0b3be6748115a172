using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// A list of records kept in a JSON file, one record per line, so that appending is cheap.
    /// When an append would take the file past its size limit, the file is first renamed to
    /// &lt;name&gt;.&lt;yyyyMMddHHmmssfff&gt;.json beside it and a new one is started. Every file
    /// written gets its hash recorded. Without a path nothing is read or written.
    /// </summary>
    public class SerializedCache
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SerializedCache));
        private static readonly object _fileLock = new object();
        private const string ROTATION_STAMP = "yyyyMMddHHmmssfff";

        private readonly Type _itemType;
        private readonly string _identifier;
        private readonly int _maxFileSize;

        /// <param name="path">The current file; null for a cache with no file.</param>
        /// <param name="itemType">Type the records are read as.</param>
        /// <param name="identifier">Name of the cache in log messages.</param>
        /// <param name="maxFileSize">Size limit of a file in bytes.</param>
        protected SerializedCache(string path, Type itemType, string identifier, int maxFileSize)
        {
            BackingFile = path == null ? null : new FileInfo(path);
            _itemType = itemType;
            _identifier = identifier;
            _maxFileSize = maxFileSize;
            DeserealizedList = new List<object>();
        }

        /// <summary>
        /// The current file (null for a cache with no file).
        /// </summary>
        public FileInfo BackingFile { get; private set; }

        /// <summary>
        /// The records read by the last LoadFromFile.
        /// </summary>
        public IList DeserealizedList { get; private set; }

        /// <summary>
        /// Reads the records of the current file and, when <paramref name="loadFromOldHistory"/> is
        /// set, of the rotated files before them, oldest first.
        /// </summary>
        public void LoadFromFile(bool loadFromOldHistory)
        {
            LoadFromFile<object>(loadFromOldHistory, null);
        }

        /// <summary>
        /// As <see cref="LoadFromFile(bool)"/>, keeping only the records of type
        /// <typeparamref name="T"/> that meet <paramref name="listingCriteria"/> (all when null).
        /// </summary>
        public void LoadFromFile<T>(bool loadFromOldHistory, Func<T, bool> listingCriteria)
        {
            var items = new List<object>();
            if (BackingFile != null && _itemType != null)
            {
                lock (_fileLock)
                {
                    var files = loadFromOldHistory ? RotatedFiles() : new List<FileInfo>();
                    files.Add(BackingFile);
                    foreach (var file in files.Where(f => File.Exists(f.FullName)))
                    {
                        foreach (var line in File.ReadAllLines(file.FullName).Where(l => l.Length > 0))
                        {
                            object item;
                            try
                            {
                                item = JsonConvert.DeserializeObject(line, _itemType);
                            }
                            catch (JsonException e)
                            {
                                LOG.WarnFormat("Skipping an unreadable record of {0} in {1}: {2}", _identifier, file.Name, e.Message);
                                continue;
                            }
                            if (item is T && (listingCriteria == null || listingCriteria((T)item)))
                            {
                                items.Add(item);
                            }
                        }
                    }
                }
            }
            DeserealizedList = items;
        }

        /// <summary>
        /// Appends <paramref name="items"/> to the current file, rotating it first when it would
        /// pass the size limit, and records the hashes of the files written.
        /// </summary>
        public void AppendToFile<T>(List<T> items)
        {
            if (BackingFile == null || items == null || items.Count == 0)
            {
                return;
            }
            var text = new StringBuilder();
            foreach (var item in items)
            {
                var line = JsonConvert.SerializeObject(item, Formatting.None);
                if (line.Length > 0)
                {
                    text.Append(line).Append('\n');
                }
            }
            var content = text.ToString();

            lock (_fileLock)
            {
                Directory.CreateDirectory(BackingFile.DirectoryName);
                BackingFile.Refresh();
                if (BackingFile.Exists && BackingFile.Length > 0 && BackingFile.Length + Encoding.UTF8.GetByteCount(content) > _maxFileSize)
                {
                    Rotate();
                }
                File.AppendAllText(BackingFile.FullName, content);
                BackingFile.Refresh();
                HashStore.Instance.UpdateHash(BackingFile.FullName);
            }
        }

        private void Rotate()
        {
            var stamp = DateTime.UtcNow;
            string rotated;
            do
            {
                rotated = Path.Combine(BackingFile.DirectoryName, BaseName + "." + stamp.ToString(ROTATION_STAMP, CultureInfo.InvariantCulture) + ".json");
                stamp = stamp.AddMilliseconds(1);
            }
            while (File.Exists(rotated));

            LOG.InfoFormat("{0} reached {1} bytes, moved to {2}", _identifier, BackingFile.Length, rotated);
            File.Move(BackingFile.FullName, rotated);
            HashStore.Instance.UpdateHash(rotated);
            HashStore.Instance.UpdateHash(BackingFile.FullName);
        }

        private string BaseName
        {
            get { return Path.GetFileNameWithoutExtension(BackingFile.Name); }
        }

        private List<FileInfo> RotatedFiles()
        {
            var directory = BackingFile.Directory;
            if (!directory.Exists)
            {
                return new List<FileInfo>();
            }
            var pattern = new Regex("^" + Regex.Escape(BaseName) + @"\.\d{17}\.json$");
            return directory.GetFiles(BaseName + ".*.json")
                            .Where(f => pattern.IsMatch(f.Name))
                            .OrderBy(f => f.Name, StringComparer.Ordinal)
                            .ToList();
        }
    }
}
