using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// The machine that event records come from, sent as the "unit" of each event file and kept
    /// in the "Unit" history when it changes.
    /// </summary>
    public class Unit
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Unit));

        /// <summary>
        /// Serial number of the machine's firmware (WMI Win32_BIOS.SerialNumber).
        /// </summary>
        [JsonProperty("SN")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// UUID of the machine (WMI Win32_ComputerSystemProduct.UUID).
        /// </summary>
        [JsonProperty("UUID")]
        public string Uuid { get; set; }

        /// <summary>
        /// ISO two-letter country of the system locale; empty when the locale names no country.
        /// </summary>
        [JsonProperty("CC")]
        public string EventCountryCode { get; set; }

        /// <summary>
        /// Builds the unit of this machine.
        /// </summary>
        public static Unit CreateDefault()
        {
            var unit = new Unit
            {
                SerialNumber = ProviderDataQuery.ReadFirst("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"),
                Uuid = ProviderDataQuery.ReadFirst("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")
            };
            try
            {
                unit.EventCountryCode = GeoHelper.GetCountryISOWmi();
            }
            catch (Exception e)
            {
                LOG.Warn("Unable to tell the country of this machine: " + e.Message);
                unit.EventCountryCode = string.Empty;
            }
            return unit;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Unit;
            return other != null && other.GetType() == GetType() &&
                   SerialNumber == other.SerialNumber && Uuid == other.Uuid && EventCountryCode == other.EventCountryCode;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = SerialNumber != null ? SerialNumber.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (Uuid != null ? Uuid.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (EventCountryCode != null ? EventCountryCode.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
