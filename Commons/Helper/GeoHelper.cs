using System;
using System.Globalization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    /// <summary>
    /// Tells where this machine is, from its settings.
    /// </summary>
    public static class GeoHelper
    {
        /// <summary>
        /// The ISO 3166 two-letter country of the system locale (WMI Win32_OperatingSystem.Locale,
        /// a hex LCID such as "0409" for en-US, gives "US"). Throws when the locale names no
        /// country, e.g. the invariant locale "007F".
        /// </summary>
        public static string GetCountryISOWmi()
        {
            string locale = ProviderDataQuery.ReadFirst("SELECT Locale FROM Win32_OperatingSystem", "Locale");
            if (locale == null)
            {
                throw new InvalidOperationException("WMI returned no operating system locale.");
            }
            return new RegionInfo(int.Parse(locale, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).TwoLetterISORegionName;
        }
    }
}
