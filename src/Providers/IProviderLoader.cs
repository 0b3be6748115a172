using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers
{
    /// <summary>
    /// Defines a loader of provider implementations to interact with the SDK
    /// Used by Agent when a configuration with all the providers is available
    /// </summary>
    public interface IProviderLoader
    {
        /// <summary>
        /// Gets a list of providers that could be potentially used by the implementation
        /// The returned list does not imply any provider has been initialized
        /// This method must also take care of logging the advise when a provider is set to OFF
        /// </summary>
        /// <returns>List of providers that could be used by the implementation</returns>
        List<Commons.Provider> LoadProviders();
    }
}
