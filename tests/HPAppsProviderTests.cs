/*
 * Drives the HPApps provider through ProviderInstall against encrypted metadata and data files
 * that the test writes, with provider configs of the form "app,class ID,quota". The tests check
 * which events become records, which data files are removed and when, the per-app __messages.log,
 * the event log and the saved provider state. Each instance writes metadata for AppA (class 10.5:
 * a non-null integer field 1 and a nullable varchar(16) field 2) and for AppB (class 10.6), plus
 * four data files that share one app session.
 */
using System;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API.Providers.HPApps;
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    public class HPAppsProviderTests : IDisposable
    {
        /// <summary>
        /// Session fields reach each record with an "S." prefix, as the first test checks for "S.3"
        /// and "S.DT".
        /// </summary>
        private const string SESSION = "{\"V\":\"1.0\",\"DT\":\"20240101T100000\",\"1\":\"AppA\",\"2\":\"2.0\",\"3\":\"sess1\",\"4\":60}";

        /// <summary>
        /// Field initializers run in textual order, so this is created before the data files below
        /// are written and before the constructor writes the metadata.
        /// </summary>
        private readonly ProviderInstall _install = new ProviderInstall("HPAppsProvider");
        /// <summary>
        /// Only the first of these four events is valid. The second has text in integer field 1,
        /// the third lacks the non-nullable field 1, and the fourth names version 9, which no
        /// metadata declares; these give the three "incorrect dataclass" lines.
        /// </summary>
        private readonly string _small = DataFile("AppA", "20240101_small.json",
            "{\"10.5\":{\"V\":\"1\",\"DT\":\"20240101T100001\",\"1\":5,\"2\":\"hello\"}}",
            "{\"10.5\":{\"V\":\"1\",\"DT\":\"20240101T100002\",\"1\":\"five\"}}",
            "{\"10.5\":{\"V\":\"1\",\"DT\":\"20240101T100003\",\"2\":\"no count\"}}",
            "{\"10.5\":{\"V\":\"9\",\"DT\":\"20240101T100004\",\"1\":7}}");
        /// <summary>
        /// The first test collects nothing from this file, because day 20240101 is then over AppA's
        /// quota; the file stays until the transaction commits.
        /// </summary>
        private readonly string _big = DataFile("AppA", "20240101_big.json",
            "{\"10.5\":{\"V\":\"1\",\"DT\":\"20240101T100005\",\"1\":99,\"2\":\"" + new string('x', 3000) + "\"}}");
        /// <summary>
        /// Its event, with field 1 set to 6, is the second record the first test expects.
        /// </summary>
        private readonly string _short = DataFile("AppA", "a.json",
            "{\"10.5\":{\"V\":\"1\",\"DT\":\"20240101T100007\",\"1\":6}}");
        /// <summary>
        /// AppB is in no config entry, so this file is left in place.
        /// </summary>
        private readonly string _other = DataFile("AppB", "20240101_b.json",
            "{\"10.6\":{\"V\":\"1\",\"DT\":\"20240101T100006\",\"1\":1}}");

        public HPAppsProviderTests()
        {
            Metadata("AppA", "{\"name\":\"Usage\",\"id\":\"10.5\",\"version\":\"1\",\"fields\":[" +
                "{\"id\":\"1\",\"name\":\"Count\",\"type\":\"integer\",\"nullable\":false}," +
                "{\"id\":\"2\",\"name\":\"Label\",\"type\":\"varchar(16)\",\"nullable\":true}]}");
            Metadata("AppB", "{\"name\":\"Clicks\",\"id\":\"10.6\",\"version\":\"1\",\"fields\":[" +
                "{\"id\":\"1\",\"name\":\"N\",\"type\":\"long\",\"nullable\":false}]}");
        }

        public void Dispose()
        {
            _install.Dispose();
        }

        private static void Metadata(string app, string json)
        {
            var folder = Directory.CreateDirectory(Path.Combine(ExternalAppsConstants.METADATA_BASE_FOLDER, app));
            File.WriteAllText(Path.Combine(folder.FullName, "meta.json"), CryptoUtils.EncryptString(json));
        }

        private static string DataFile(string app, string name, params string[] data)
        {
            var folder = Directory.CreateDirectory(Path.Combine(ExternalAppsConstants.DATACLASS_BASE_FOLDER, app));
            var path = Path.Combine(folder.FullName, name);
            File.WriteAllText(path, CryptoUtils.EncryptString("{\"events\":[{\"appsession\":" + SESSION + ",\"data\":[" + string.Join(",", data) + "]}]}"));
            return path;
        }

        private static string Messages(string app)
        {
            return File.ReadAllText(Path.Combine(ExternalAppsConstants.DATACLASS_BASE_FOLDER, app, "__messages.log"));
        }

        [Fact]
        public void ValidEventsOfConfiguredAppsWithinQuotaAreCollectedAndTheRestReported()
        {
            // AppC (configured) and AppD (not configured) have metadata and no data folder.
            var views = "{\"name\":\"Views\",\"id\":\"10.7\",\"version\":\"1\",\"fields\":[{\"id\":\"1\",\"name\":\"N\",\"type\":\"long\",\"nullable\":false}]}";
            Metadata("AppC", views);
            Metadata("AppD", views);
            var configs = new[] { "AppA,10.5,2", "AppC,10.7,2" };
            // Inside the transaction _small and _short are gone at once, while _big, held back for
            // quota, is removed only by the Commit below.
            FileVersioning.Instance.BeginTransaction();
            try
            {
                using (TestData.Configure("providers.HPApps.configs", configs))
                {
                    var files = ProviderInstall.Run();

                    // A name shorter than a day key is its own day and is collected too.
                    var records = ProviderInstall.Records(files, "10.5");
                    Assert.Equal(new[] { 5, 6 }, records.Select(r => (int)r["1"]).OrderBy(n => n));
                    var record = records.Single(r => (int)r["1"] == 5);
                    Assert.Equal("sess1", (string)record["S.3"]);
                    Assert.Equal("20240101T100000", (string)record["S.DT"]);
                    Assert.Equal(5, (int)record["1"]);
                    Assert.Equal("hello", (string)record["2"]);
                    Assert.Equal("20240101T100001", (string)record["DT"]);
                    // Nothing of AppB's class 10.6 is collected, because AppB is not configured.
                    Assert.Empty(ProviderInstall.Records(files, "10.6"));
                }
                Assert.False(File.Exists(_small));
                Assert.False(File.Exists(_short));
                Assert.True(File.Exists(_big));
            }
            finally
            {
                FileVersioning.Instance.Commit();
            }
            Assert.False(File.Exists(_big));
            Assert.True(File.Exists(_other));

            var messages = Messages("AppA");
            // There are three such lines, one for each invalid event of _small, and the next three
            // asserts name the rule each event broke.
            Assert.Equal(3, messages.Split('\n').Count(line => line.Contains("incorrect dataclass")));
            Assert.Contains("For integer field with ID 1", messages);
            Assert.Contains("Field can't be null", messages);
            Assert.Contains("class ID 10.5 and version 9", messages);
            Assert.Contains("Quota exceeded for day: 20240101", messages);
            // AppD has metadata but no config entry, and AppC is configured but has no data
            // folder; each still gets a messages log.
            Assert.Contains("This app isn't on configuration", Messages("AppD"));
            Assert.Contains("Found 0 new files", Messages("AppC"));

            // The state is saved as a JSON array, in a file named after the provider's full type
            // name, with an entry for each configured app and none for AppD. Its hash is
            // registered with HashStore.
            var state = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, typeof(HPAppsProvider).FullName + ".dat"));
            Assert.Equal(new[] { "AppA", "AppC" }, JArray.Parse(File.ReadAllText(state.FullName)).Select(s => (string)s["AppName"]).OrderBy(n => n));
            Assert.Equal(HashStore.HashMatchingResult.Match, HashStore.Instance.Validate(state.FullName));

            // A second run neither reads nor deletes the messages log of the first.
            FileVersioning.Instance.BeginTransaction();
            try
            {
                using (TestData.Configure("providers.HPApps.configs", configs))
                {
                    ProviderInstall.Run();
                }
            }
            finally
            {
                FileVersioning.Instance.Commit();
            }
            // The log now holds the first run's quota line and the second run's "Found 0 new
            // files", so each run adds to the log.
            messages = Messages("AppA");
            Assert.Contains("Quota exceeded for day: 20240101", messages);
            Assert.Contains("Found 0 new files", messages);
        }

        [Fact]
        public void MalformedConfigurationStopsTheProviderForTheRun()
        {
            // The second entry uses semicolons, and that one bad entry stops the run for the valid
            // AppA entry too, so nothing is collected and _small stays.
            using (TestData.Configure("providers.HPApps.configs", new[] { "AppA,10.5,2", "AppA;10.5;2" }))
            {
                Assert.Empty(ProviderInstall.Records(ProviderInstall.Run(), "10.5"));
            }

            Assert.True(File.Exists(_small));
            Assert.Contains("Configuration string doesn't match expected format", _install.EventLog);
        }

        [Fact]
        public void MetadataThatFailsToLoadLeavesTheProviderWithNoApps()
        {
            // A second file declaring version 1 of 10.5 again.
            var folder = Path.Combine(ExternalAppsConstants.METADATA_BASE_FOLDER, "AppA");
            // Two metadata files declaring the same class and version make loading fail; the
            // provider logs this and runs with no apps instead of throwing.
            File.Copy(Path.Combine(folder, "meta.json"), Path.Combine(folder, "again.json"));
            using (TestData.Configure("providers.HPApps.configs", new[] { "AppA,10.5,2" }))
            {
                Assert.Empty(ProviderInstall.Records(ProviderInstall.Run(), "10.5"));
            }

            Assert.True(File.Exists(_small));
            Assert.Contains("Unable to parse apps metadata", _install.EventLog);
            Assert.DoesNotContain("threw an exception", _install.EventLog);
        }
    }
}
