// Stand-in for System.Management.ManagementObjectCollection (WMI), which Mono does not implement.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// The objects a <see cref="ManagementObjectSearcher"/> query returns.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly string _query;

        internal ManagementObjectCollection(string query)
        {
            _query = query;
        }

        /// <summary>
        /// Runs the query; throws <see cref="ManagementException"/> for a query or class it does not know.
        /// </summary>
        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(WqlQuery.Run(_query).GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Nothing is held open.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Walks the rows of the result.
        /// </summary>
        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly IEnumerator<ManagementObject> _rows;

            internal ManagementObjectEnumerator(IEnumerator<ManagementObject> rows)
            {
                _rows = rows;
            }

            /// <summary>
            /// The current row.
            /// </summary>
            public ManagementBaseObject Current
            {
                get { return _rows.Current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// Moves to the next row; false after the last.
            /// </summary>
            public bool MoveNext()
            {
                return _rows.MoveNext();
            }

            /// <summary>
            /// Not supported, as with WMI's forward-only results.
            /// </summary>
            public void Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Nothing is held open.
            /// </summary>
            public void Dispose()
            {
                _rows.Dispose();
            }
        }
    }
}
