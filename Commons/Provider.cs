using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// A source of data classes. Providers are found in the assemblies of the providers folder and
    /// need a public parameterless constructor.
    /// </summary>
    public abstract class Provider
    {
        /// <summary>
        /// The provider's id; its history file is named after it.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Type of the data classes the provider emits.
        /// </summary>
        public abstract Type DataClassType { get; }

        /// <summary>
        /// Event code logged when the provider fails.
        /// </summary>
        public abstract WindowsEventCodes DefaultErrorCode { get; }

        /// <summary>
        /// Hands each data class that is new since the last run to <paramref name="collector"/>.
        /// <paramref name="state"/> is the provider's own state file.
        /// </summary>
        public abstract void CollectNewDataClasses(ProviderStateFile state, IDataClassCollector collector);

        /// <summary>
        /// Counts <paramref name="count"/> data classes of this run against the provider's quota usage.
        /// </summary>
        public void UploadedProviderInfo(int count)
        {
            ExternalAppQuotaManager.AddQuotaUsage(Name, count);
        }
    }
}
