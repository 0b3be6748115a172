using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using log4net;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Items in most-recently-successful order, kept in an XML file (XmlSerializer).
    /// </summary>
    public class MRUXmlFileStore<T>
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(MRUXmlFileStore<T>));

        private readonly string _xmlPath;

        /// <summary>
        /// The store kept in <paramref name="xmlPath"/>, which need not exist yet.
        /// </summary>
        public MRUXmlFileStore(string xmlPath)
        {
            _xmlPath = xmlPath;
        }

        /// <summary>
        /// The stored items, most recent first; empty when the file is missing or unreadable.
        /// </summary>
        internal List<T> Load()
        {
            if (!File.Exists(_xmlPath))
            {
                return new List<T>();
            }

            try
            {
                using (var stream = File.OpenRead(_xmlPath))
                {
                    return (List<T>)new XmlSerializer(typeof(List<T>)).Deserialize(stream) ?? new List<T>();
                }
            }
            catch (Exception e)
            {
                LOG.Warn("MRU file " + _xmlPath + " cannot be read, starting afresh: " + e.Message);
                return new List<T>();
            }
        }

        /// <summary>
        /// Replaces the stored items.
        /// </summary>
        internal void Save(List<T> items)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_xmlPath));
                using (var stream = File.Create(_xmlPath))
                {
                    new XmlSerializer(typeof(List<T>)).Serialize(stream, items);
                }
            }
            catch (Exception e)
            {
                LOG.Warn("MRU file " + _xmlPath + " cannot be written: " + e.Message);
            }
        }
    }
}
