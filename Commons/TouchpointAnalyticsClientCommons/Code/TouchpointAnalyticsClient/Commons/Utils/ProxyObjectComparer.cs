using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Two proxy groups are the same when they have the same kind and the same proxies in the same
    /// order (a missing list counts as empty).
    /// </summary>
    public class ProxyObjectComparer : IEqualityComparer<ProxyList>
    {
        /// <summary>
        /// Same kind and same proxies.
        /// </summary>
        public bool Equals(ProxyList x, ProxyList y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }
            return x.ProxyMethod == y.ProxyMethod && Proxies(x).SequenceEqual(Proxies(y));
        }

        /// <summary>
        /// A hash of the kind and the proxies.
        /// </summary>
        public int GetHashCode(ProxyList obj)
        {
            return obj == null ? 0 : Proxies(obj).Aggregate((int)obj.ProxyMethod, (hash, proxy) => hash * 31 + (proxy ?? "").GetHashCode());
        }

        private static IEnumerable<string> Proxies(ProxyList group)
        {
            return group.ListOfProxy ?? Enumerable.Empty<string>();
        }
    }
}
