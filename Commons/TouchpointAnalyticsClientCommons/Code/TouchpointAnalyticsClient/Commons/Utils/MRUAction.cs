using System;
using System.Collections.Generic;
using System.Linq;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Tries an action on items, the most recently successful first, and remembers which succeeded.
    /// </summary>
    public class MRUAction<T>
    {
        private readonly List<T> _items;
        private readonly IEqualityComparer<T> _comparer;
        private readonly MRUXmlFileStore<T> _store;

        /// <summary>
        /// The items to try, how two items are the same, and the store of the order.
        /// </summary>
        public MRUAction(List<T> items, IEqualityComparer<T> comparer, MRUXmlFileStore<T> store)
        {
            _items = items;
            _comparer = comparer;
            _store = store;
        }

        /// <summary>
        /// Lazily runs <paramref name="action"/> on the items, those in the store first (in stored
        /// order), then the others (in given order), yielding each item tried. At the first that
        /// returns true the item moves to the front of the store, which is saved, and the
        /// enumeration ends.
        /// </summary>
        public IEnumerable<T> TryNextAction(Func<T, bool> action)
        {
            List<T> stored = _store.Load();
            var ordered = stored.Where(item => _items.Contains(item, _comparer))
                .Select(item => _items.First(current => _comparer.Equals(current, item)))
                .Concat(_items.Where(item => !stored.Contains(item, _comparer)))
                .ToList();

            foreach (T item in ordered)
            {
                bool succeeded = action(item);
                if (succeeded)
                {
                    var promoted = new List<T> { item };
                    promoted.AddRange(stored.Where(other => !_comparer.Equals(other, item)));
                    _store.Save(promoted);
                }
                yield return item;
                if (succeeded)
                {
                    yield break;
                }
            }
        }
    }
}
