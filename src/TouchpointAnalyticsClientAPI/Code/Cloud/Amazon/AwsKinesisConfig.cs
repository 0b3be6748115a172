/*
 * Builds a Kinesis client configuration for the given region, with a one-minute timeout and
 * throttled retries turned off.
 */
using Amazon;
using Amazon.Kinesis;
using System;

namespace TouchpointAnalyticsClientAPI.Code.Cloud.Amazon
{
    sealed class AwsKinesisConfig : AmazonKinesisConfig
    {
        public AwsKinesisConfig(RegionEndpoint regionEndpoint)
        {
            RegionEndpoint = regionEndpoint;
            Timeout = TimeSpan.FromMinutes(1);
            ThrottleRetries = false;
        }
    }
}
