namespace IXVEVO.TouchpointAnalyticsClient.Commons.Enums
{
    /// <summary>
    /// The values of the device policy record (<see cref="Helper.TACDevicePolicy"/>). The numbers are
    /// stored, so they are fixed.
    /// </summary>
    public static class DevicePolicyEnums
    {
        /// <summary>
        /// What the last upload did.
        /// </summary>
        public enum ActionEnum
        {
            NotSet = 0,
            AwsKinesis = 1,
        }

        /// <summary>
        /// Whether the last upload succeeded.
        /// </summary>
        public enum ActionStatusEnum
        {
            NotSet = 0,
            Success = 1,
        }

        /// <summary>
        /// Which way the upload went out: without a proxy, through the machine's proxy, or through
        /// a proxy pushed by policy.
        /// </summary>
        public enum PolicyEnum
        {
            Direct = 0,
            System = 1,
            GPO = 2,
        }

        /// <summary>
        /// The last error of an upload; None after a success.
        /// </summary>
        public enum PolicyErrorStatusEnum
        {
            None = 0,
            WebException = 1,
            KinesisException = 2,
            MicroserviceNoProxy = 3,
            DeviceOffline = 4,
        }
    }
}
