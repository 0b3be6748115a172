/*
 * Finds Provider types through DynamicTypeLoader in a provider folder under the executable path.
 * It filters them with the whitelist and blacklist from TestingProperties, and LoadProviders
 * returns the result of LoadClasses.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers
{
    public class DefaultProviderLoader : DynamicTypeLoader<Provider>, IProviderLoader
    {
        public List<Provider> LoadProviders()
        {
            return LoadClasses();
        }

        /// <summary>
        /// Both lists are read from TestingProperties.Instance again on every access.
        /// </summary>
        protected override List<string> Whitelist
        {
            get { return TestingProperties.Instance.ProviderWhitelist; }
        }

        protected override List<string> Blacklist
        {
            get { return TestingProperties.Instance.ProviderBlacklist; }
        }

        protected override string SearchDirectory { get { return GetProviderDirPath(); } }

        /// <summary>
        /// This method is virtual, so a subclass can move the search folder. It joins the two parts
        /// with a backslash, so base B and folder F give "B\F".
        /// </summary>
        protected virtual string GetProviderDirPath()
        {
            return string.Format("{0}\\{1}", TouchpointAnalyticsClientConstants.BaseExecutablePath,
                TouchpointAnalyticsClientConstants.DefaultProviderFolder);
        }
    }
}
