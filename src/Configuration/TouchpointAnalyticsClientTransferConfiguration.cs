using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.API.Configuration
{
    public sealed class TouchpointAnalyticsClientTransferConfiguration
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TouchpointAnalyticsClientTransferConfiguration));

        private static readonly string CONFIGURATION_FILE_PATH = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "transfer.config");


        /// <summary>
        /// Returns null both when the file is absent and when it could not be read, so callers
        /// cannot tell the two apart.
        /// </summary>
        private static TransferConfiguration DeserializeConfiguration()
        {
            if (!File.Exists(CONFIGURATION_FILE_PATH))
            {
                return null;
            }
            try
            {
                // The file holds encrypted JSON; decryption must succeed before deserialization,
                // and either failing lands in the catch.
                return JsonConvert.DeserializeObject<TransferConfiguration>(CryptoUtils.DecryptString(File.ReadAllText(CONFIGURATION_FILE_PATH)));
            }
            catch (IOException)
            {
                // The file could not be read this time (e.g. it is being written): it is kept.
                return null;
            }
            catch (Exception)
            {
                // there is no point to keep corrupted file, defaults are used instead
                File.Delete(CONFIGURATION_FILE_PATH);
                // After a bad file is deleted, the next setter writes a fresh configuration
                // holding only the value being set.
                return null;
            }
        }

        /// <summary>
        /// Overwrites the whole file; setters first read the current file so the other field is
        /// kept.
        /// </summary>
        private static void SerializeConfiguration(TransferConfiguration configuration)
        {
            string serializedText = CryptoUtils.EncryptString(JsonConvert.SerializeObject(configuration));

            File.WriteAllText(CONFIGURATION_FILE_PATH, serializedText);
        }

        /// <summary>
        /// Gets or sets the type of used cloud connection.
        /// </summary>
        public static ConnectionType? Type
        {
            get
            {
                // Each accessor checks the calling assembly's signature first and throws instead
                // of returning data when the check fails.
                if (!SecurityUtils.ValidateHPAssembly())
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");

                TransferConfiguration configuration = DeserializeConfiguration();
                return configuration == null ? null : configuration.Type;
            }
            set
            {
                if (!SecurityUtils.ValidateHPAssembly())
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");

                // Read-modify-write with no locking, so two concurrent setters can lose one of the
                // updates.
                TransferConfiguration configuration = DeserializeConfiguration();
                if (configuration == null)
                {
                    configuration = new TransferConfiguration();
                }
                configuration.Type = value;
                SerializeConfiguration(configuration);
            }
        }

        /// <summary>
        /// This is a security issue because in some cases the credentials are taken from transfer.config.
        /// </summary>
        public class TransferPropertiesWrapper
        {
            /// <summary>
            /// This is a security issue because in some cases the credentials are taken from transfer.config.
            /// </summary>
            public string AwsRegionEndpoint { get; set; }
            /// <summary>
            /// This is a security issue because in some cases the credentials are taken from transfer.config.
            /// </summary>
            public string AwsCognitoCredentials { get; set; }
            /// <summary>
            /// This is a security issue because in some cases the credentials are taken from transfer.config.
            /// </summary>
            public string AwsCognitoIdentityPool { get; set; }
            /// <summary>
            /// This is a security issue because in some cases the credentials are taken from transfer.config.
            /// </summary>
            public string AwsCognitoIdentityId { get; set; }
        }

        private class TransferConfiguration
        {
            public ConnectionType? Type { get; set; }
            public TransferPropertiesWrapper TransferProperties { get; set; }
        }

        public static TransferPropertiesWrapper TransferProperties
        {
            get
            {
                if (!SecurityUtils.ValidateHPAssembly())
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");

                TransferConfiguration configuration = DeserializeConfiguration();
                return configuration == null ? null : configuration.TransferProperties;
            }
            set
            {
                if (!SecurityUtils.ValidateHPAssembly())
                    throw new Exception("Assembly isn't signed by IXVEVO, access denied");

                TransferConfiguration configuration = DeserializeConfiguration();
                if (configuration == null)
                {
                    configuration = new TransferConfiguration();
                }
                configuration.TransferProperties = value;
                SerializeConfiguration(configuration);
            }
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, so resetting twice is harmless.
        /// </summary>
        public static void ResetToDefault()
        {
            if (!SecurityUtils.ValidateHPAssembly())
                throw new Exception("Assembly isn't signed by IXVEVO, access denied");

            File.Delete(CONFIGURATION_FILE_PATH);
        }

    }
}
