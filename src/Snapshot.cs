using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Diagnostics.Eventing.Reader;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons;

namespace IXVEVO.TouchpointAnalyticsClient.API
{
    /// <summary>
    /// A snapshot is a way to run a provider while ignoring all the file version control mechanism and gathering temporary holding all the data found by it.
    /// </summary>
    public class Snapshot<P, DC> : Collection<DC> 
        where P : Provider, new()
        where DC : DataClass
    {
        /// <summary>
        /// This implements a <see cref="IDataClassCollector"/> that collects all generated <see cref="DataClass"/> by a Provider and stores it on an internal limited List.
        /// <remarks>This class should avoid collecting too many DataClasses, since it can overload the system memory.</remarks>
        /// </summary>
        private class DataClassCollector : IDataClassCollector
        {
            /// <summary>
            /// Maximum <see cref="DataClass"/> items to collect, so a query lasting days wouldn't take too much memory.
            /// </summary>
            private int _maxDataClassesToCollect;

            /// <summary>
            /// This is the list to generate from this snapshot
            /// </summary>
            private IList<DC> _items;

            /// <summary>
            /// How many dataclasses has been processed.
            /// </summary>
            private int _dataClassesCollected;

            public DataClassCollector(int maxDataClassToCollect, IList<DC> items)
            {
                this._maxDataClassesToCollect = maxDataClassToCollect;
                this._items = items;
            }

            public void Collect<T>(Provider provider, T dataClass, bool canPublish = true) where T : DataClass
            {
                // A negative limit means no limit, and zero collects nothing. With a limit of 3,
                // only the first three data classes are kept and the rest are dropped. A data
                // class that is not a DC is added as null.
                if (_maxDataClassesToCollect < 0 || 
                    (_maxDataClassesToCollect > 0 &&_dataClassesCollected < _maxDataClassesToCollect))
                {
                    _dataClassesCollected++;
                    this._items.Add(dataClass as DC);
                }
            }
        }

        /// <summary>
        /// Runs a provider once and keeps its output in this collection. -1 means no limit. If the
        /// provider throws, the collection is left empty.
        /// </summary>
        public Snapshot(int maxDataClassesToCollect = -1)
        {
            // Take snapshots while ignoring file versions
            FileVersioning.Instance.IgnoreThisThread();

            // Create a temporary empty state file
            FileInfo tempStateFile = new FileInfo(Path.GetTempFileName());
            // Only a unique temporary path is needed. Deleting the file gives the provider an
            // empty state, so it reports all of its data, as on a first run.
            tempStateFile.Delete();

            P provider = new P();

            try
            {
                // And execute the provider using the snapshot collector.
                provider.CollectNewDataClasses(new ProviderStateFile(tempStateFile), new DataClassCollector(maxDataClassesToCollect, this.Items));
            }
            catch (Exception)
            {
                // Clears partial results so that callers never see a snapshot that is only half
                // filled.
                this.Items.Clear();
            }

            // This delete is skipped if CollectNewDataClasses throws an exception that is not
            // caught, so the state file may remain in the temp folder.
            tempStateFile.Delete();
        }


    }
}
