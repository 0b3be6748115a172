using System;
using System.Globalization;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Runs a WQL query against the local WMI (root\cimv2) and reads its result row by row:
    /// call <see cref="MoveNext"/> before reading each row. Query errors (an unknown class, say)
    /// are thrown by the constructor or by <see cref="MoveNext"/>.
    /// </summary>
    public class ProviderDataQuery
    {
        private ManagementObjectSearcher _searcher;
        private ManagementObjectCollection _results;
        private ManagementObjectCollection.ManagementObjectEnumerator _rows;
        private ManagementBaseObject _current;

        /// <summary>
        /// Starts the query, e.g. "SELECT * FROM Win32_VideoController".
        /// </summary>
        /// <param name="wmiQuery">The WQL query</param>
        public ProviderDataQuery(string wmiQuery)
        {
            _searcher = new ManagementObjectSearcher(wmiQuery);
            _results = _searcher.Get();
            try
            {
                _rows = _results.GetEnumerator();
            }
            catch (Exception)
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Moves to the next row. Returns false after the last row, and the query is then closed.
        /// </summary>
        public bool MoveNext()
        {
            if (_rows == null)
            {
                return false;
            }
            try
            {
                if (_rows.MoveNext())
                {
                    _current = _rows.Current;
                    return true;
                }
            }
            catch (Exception)
            {
                Close();
                throw;
            }
            Close();
            return false;
        }

        /// <summary>
        /// Reads a property of the current row as an int; a null value reads as 0.
        /// </summary>
        public int ReadInt(string prop)
        {
            return Convert.ToInt32(Read(prop), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a property of the current row as a long; a null value reads as 0.
        /// </summary>
        public long ReadLong(string prop)
        {
            return Convert.ToInt64(Read(prop), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a property of the current row as a string; a null value reads as null.
        /// </summary>
        public string ReadString(string prop)
        {
            object value = Read(prop);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs <paramref name="wmiQuery"/> and reads <paramref name="prop"/> of its first row as a
        /// string; null when there is no row or the value is null.
        /// </summary>
        internal static string ReadFirst(string wmiQuery, string prop)
        {
            var query = new ProviderDataQuery(wmiQuery);
            if (!query.MoveNext())
            {
                return null;
            }
            var value = query.ReadString(prop);
            // Reading to the end closes the query.
            while (query.MoveNext())
            {
            }
            return value;
        }

        private object Read(string prop)
        {
            if (_current == null)
            {
                throw new InvalidOperationException("No current row: MoveNext must return true before a read.");
            }
            return _current[prop];
        }

        private void Close()
        {
            _current = null;
            if (_rows != null)
            {
                _rows.Dispose();
                _rows = null;
            }
            _results.Dispose();
            _searcher.Dispose();
        }
    }
}
