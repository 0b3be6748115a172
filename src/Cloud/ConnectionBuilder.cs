/*
 * Creates a CloudClient for a given policy. SetAmazonProperties must be called first, because the
 * Kinesis path throws ArgumentNullException without them. Build also runs the authorization check,
 * so a set uninstall, disable, stop or hold flag throws AuthorizationControlException before any
 * client exists. GetConnectionType maps an instance back to its ConnectionType.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Amazon;
using log4net;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    public class ConnectionBuilder
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConnectionBuilder));

        private IAmazonProperties _amazonProperties;

        public ConnectionBuilder SetAmazonProperties(IAmazonProperties properties)
        {
            _amazonProperties = properties;
            return this;
        }

        /// <summary>
        /// This method creates the Cloud Client instance for connecting to the cloud.
        /// </summary>
        /// <returns></returns>
        public CloudClient Build(ConnectionPolicy policy)
        {
            // Any policy other than AMAZON_KINESIS throws ArgumentException.
            if (policy == ConnectionPolicy.AMAZON_KINESIS)
            {
                return BuildAwsKinesisClient();
            }
            else
                throw new ArgumentException("Unkown cloud connection policy!");
        }


        private CloudClient BuildAwsKinesisClient()
        {
            if (_amazonProperties == null)
            {
                throw new ArgumentNullException("Amazon properties weren't set");
            }

            AuthorizationController.DoAuthorization();

            return new AwsKinesisClient(_amazonProperties);
        }

        /// <summary>
        /// Compares the exact runtime type, so a subclass of AwsKinesisClient throws; null returns
        /// INVALID instead of throwing.
        /// </summary>
        public static ConnectionType GetConnectionType(CloudClient cloudStorageInstance)
        {
            if (cloudStorageInstance == null)
            {
                return ConnectionType.INVALID;
            }

            else if (cloudStorageInstance.GetType().Equals(typeof(AwsKinesisClient)))
            {
                return ConnectionType.AMAZON_KINESIS;
            }

            throw new Exception("Unknown cloud storage instance");
        }
    }
}
