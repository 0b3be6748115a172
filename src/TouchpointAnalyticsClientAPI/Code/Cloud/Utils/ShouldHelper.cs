/*
 * Decides whether data may be collected and uploaded. Collection is always allowed for enrolled
 * devices and refused when the current country is on the configured banned list. In every other
 * case it follows the stored consent record. An upload also needs transmission enabled on the
 * handler, transfer not disabled by authorization, and no throttling on the default unit.
 */
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Utils
{
    public static class ShouldHelper
    {
        private static ILog LOG = LogManager.GetLogger(typeof(ShouldHelper));

        /// <summary>
        /// Determine if data should be collected: always for enrolled devices, never in banned countries, otherwise according to the consent record.
        /// </summary>
        public static bool ShouldCollect()
        {
            if (DaasHelper.DeviceIsEnrolled)
            {
                return true;
            }

            if (IsBannedCountry())
            {
                return false;
            }

            var consentRecord = ConsentRecord.Load();
            if (consentRecord.ProcessData)
            {
                return true;
            }

            return false;
        }

        public static bool ShouldUpload(CloudUploaderHandler handler)
        {
            if (!ShouldCollect())
            {
                return false;
            }

            // All three checks must pass. Any one of them can block the upload even when
            // collection is allowed.
            return (!handler.IsTransmissionDisabled() && !handler._transferDisabledByAuthorization && !Throttling.IsThrottled(Unit.CreateDefault()));
        }

        /// <summary>
        /// Determines if a country is banned
        /// </summary>
        public static bool IsBannedCountry()
        {
            try
            {

                if (DaasHelper.DeviceIsEnrolled)
                {
                    LOG.Info("Device is enrolled in DaaS, country being ignored. isBanned: " + false);
                    return false;
                }

                // A missing list counts as empty. Both sides are upper-cased so the match ignores
                // case; for example, a configured "de" matches a looked-up "DE".
                var countries = (TaConfigurationFile.Instance.ReadList<string>("bannedCountries") ?? new List<string>()).Select(cc => cc.ToUpper()).ToList();
                var currentCountryCode = GeoHelper.GetCountryISOWmi().ToUpper();
                var isBanned = countries.Contains(currentCountryCode);

                LOG.Warn("Current location: " + currentCountryCode + ". " + "isBanned: " + isBanned);
                return isBanned;
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to determine if the current country is banned. Allowing uploads: " + ex.Message + ".");
                // If the configuration read or the location lookup throws, the country is treated
                // as not banned, so collection falls through to the consent check.
                return false;
            }
        }
    }
}
