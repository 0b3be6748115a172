using System;
using System.IO;
using System.Linq;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// The collection shares one StandInsFixture with the other test classes that name it, and
    /// xUnit does not run the classes of one collection in parallel.
    /// </summary>
    [Collection("StandIns")]
    public class ClientProgramTests : IDisposable
    {
        private readonly StandInsFixture _standIns;

        public ClientProgramTests(StandInsFixture standIns)
        {
            _standIns = standIns;
            TestData.Reset();
        }

        public void Dispose()
        {
            TestData.Reset();
        }

        [Fact]
        public void RunNowCollectsUploadsAndResetsTheQuota()
        {
            BaseTouchpointAnalyticsClientPropertiesIni.OptIn = true;
            var metadata = Directory.CreateDirectory(Path.Combine(ExternalAppsConstants.METADATA_BASE_FOLDER, "AppA"));
            File.WriteAllText(Path.Combine(metadata.FullName, "meta.json"), CryptoUtils.EncryptString(
                "{\"name\":\"Usage\",\"id\":\"10.5\",\"version\":\"1\",\"fields\":[{\"id\":\"1\",\"name\":\"Count\",\"type\":\"integer\",\"nullable\":false}]}"));
            var dataFile = Path.Combine(Directory.CreateDirectory(Path.Combine(ExternalAppsConstants.DATACLASS_BASE_FOLDER, "AppA")).FullName, "20240101_a.json");
            File.WriteAllText(dataFile, CryptoUtils.EncryptString(
                "{\"events\":[{\"appsession\":{\"V\":\"1.0\",\"DT\":\"20240101T100000\",\"1\":\"AppA\"},\"data\":[{\"10.5\":{\"V\":\"1\",\"DT\":\"20240101T100001\",\"1\":5}}]}]}"));
            var sent = _standIns.ReadRecords().Count;

            // ClientManagement starts the installed client from the install's parent folder, where
            // the build laid the install out.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "out")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            var cwd = Environment.CurrentDirectory;
            // Each config entry gives an app name, a class ID and a quota.
            using (TestData.Configure("providers.HPApps.configs", new[] { "AppA,10.5,100" }))
            {
                Environment.CurrentDirectory = Path.Combine(root, "out");
                try
                {
                    ClientManagement.CleanAndRunNow(null, true);
                }
                finally
                {
                    // The directory is restored even when the run throws, so later tests do not
                    // run from the out folder.
                    Environment.CurrentDirectory = cwd;
                }
            }

            var record = JObject.Parse(Encoding.UTF8.GetString(_standIns.ReadRecords().Skip(sent).Single()));
            // The one new record holds the 10.5 event, whose field 1 keeps the 5 from the data
            // file.
            Assert.Equal(5, (int)record["events"].Single(e => e["10.5"] != null)["10.5"]["1"]);
            Assert.Single(Directory.GetFiles(Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "uploaded")));
            Assert.False(File.Exists(dataFile));
            Assert.False(File.Exists(Path.Combine(TestData.Folder, "ExternalApps", "QuotaUsage.json")));
        }
    }
}
