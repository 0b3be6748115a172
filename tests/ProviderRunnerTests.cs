/*
 * Runs the provider pipeline end to end with a test provider loaded from a copy of the test
 * assembly. MyTestProvider turns values queued in a static list into MyTestRecord records and
 * writes provider state. ProviderInstall sets up the Providers folder, a whitelist ini file and a
 * file-backed event log, and its Run decrypts the event files a ProviderRunner writes. The tests
 * check event files, history rotation, state hashes and tamper handling, and that data sources and
 * snapshots read the records back. Pending is static and the install uses fixed folders and an
 * environment variable, so each test clears them in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.API;
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// "99.1" is the key under which each record body appears in an event's JSON; Records looks
    /// records up by this key.
    /// </summary>
    [DataClassKey("99.1")]
    public class MyTestRecord : DataClass
    {
        public override DateTime DateTime { get; set; }

        /// <summary>
        /// Serialized under "1", which the tests read back as r["1"].
        /// </summary>
        [JsonProperty("1")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Emits one record per value queued in <see cref="Pending"/>, and notes in its state what it sent.
    /// </summary>
    public class MyTestProvider : Provider
    {
        /// <summary>
        /// Static, so every provider instance the runner creates sees it; tests fill it before a
        /// run and Dispose clears it.
        /// </summary>
        public static readonly List<string> Pending = new List<string>();

        public override string Name { get { return "MyTestProvider"; } }

        public override Type DataClassType { get { return typeof(MyTestRecord); } }

        public override WindowsEventCodes DefaultErrorCode { get { return WindowsEventCodes.PROVIDER_CHECK_ERRORS; } }

        public override void CollectNewDataClasses(ProviderStateFile state, IDataClassCollector collector)
        {
            // Copied and then cleared, so each queued value is collected exactly once, in queue
            // order.
            var values = Pending.ToList();
            Pending.Clear();
            values.ForEach(v => collector.Collect(this, new MyTestRecord { DateTime = DateTime.Now, Value = v }));
            // State is written only when something was sent, so a run with nothing queued keeps
            // the last state.
            if (values.Count > 0)
            {
                state.WriteToFile(JsonConvert.SerializeObject(values));
            }
        }
    }

    /// <summary>
    /// An install with the test assembly in Providers/, loading only <c>provider</c>, and the event
    /// log written as files.
    /// </summary>
    public class ProviderInstall : IDisposable
    {
        /// <summary>
        /// A relative path, resolved against the working directory.
        /// </summary>
        private static readonly string ProvidersFolder = Path.Combine("IXVEVO", "IXVEVO Touchpoint Analytics Client", "Providers");
        /// <summary>
        /// GetFullPath fixes the folder when the type loads, so later changes to the working
        /// directory don't move it.
        /// </summary>
        private static readonly string EventLogFolder = Path.GetFullPath("eventlog");
        private readonly string _copy = Path.Combine(ProvidersFolder, Path.GetFileName(typeof(ProviderInstall).Assembly.Location));

        public ProviderInstall(string provider)
        {
            TestData.Reset();
            // Overwrite is true, so a copy left by an earlier test doesn't make File.Copy throw.
            File.Copy(typeof(ProviderInstall).Assembly.Location, _copy, true);
            // The whitelist limits loading to the one provider named here.
            File.WriteAllText(Path.Combine(TestData.Folder, "TouchpointAnalyticsClient.ini"), "[Testing]\nProviderWhitelist=" + provider + "\n");
            // With "local:" plus a folder, Mono's event log writes its entries as files under that
            // folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            if (Directory.Exists(EventLogFolder))
            {
                // Cleared so that EventLog only shows entries written since this install.
                Directory.Delete(EventLogFolder, true);
            }
        }

        /// <summary>
        /// Every event-log entry written since the install was laid out.
        /// </summary>
        public string EventLog
        {
            get
            {
                // Entries are joined with newlines so one Contains can search all of them; the
                // result is empty when nothing was logged.
                return Directory.Exists(EventLogFolder)
                    ? string.Join("\n", Directory.GetFiles(EventLogFolder, "*", SearchOption.AllDirectories).Select(File.ReadAllText))
                    : "";
            }
        }

        /// <summary>
        /// Runs the providers and returns the decrypted event files.
        /// </summary>
        public static List<JObject> Run(int maxHistoryFileSize = 10 * 1024 * 1024)
        {
            // Each file the runner returns is read, decrypted and parsed. The default limit is 10
            // * 1024 * 1024 = 10485760 bytes.
            return new ProviderRunner { MaxHistoryFileSize = maxHistoryFileSize }.Run()
                .Select(f => JObject.Parse(CryptoUtils.DecryptString(File.ReadAllText(f.FullName)))).ToList();
        }

        /// <summary>
        /// The bodies of the records written under <paramref name="key"/>.
        /// </summary>
        public static List<JObject> Records(List<JObject> files, string key)
        {
            // An event without the key yields null and is dropped; a file with "99.1" and "7.23"
            // events gives only the "99.1" bodies for key "99.1".
            return files.SelectMany(f => f["events"]).Select(e => (JObject)e[key]).Where(r => r != null).ToList();
        }

        public void Dispose()
        {
            File.Delete(_copy);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            TestData.Reset();
        }
    }

    public class ProviderRunnerTests : IDisposable
    {
        /// <summary>
        /// Field initializers run once per test instance, so each test starts from a new install.
        /// </summary>
        private readonly ProviderInstall _install = new ProviderInstall("MyTestProvider");

        /// <summary>
        /// History is named after the provider's Name; state is named after the type's full name
        /// with ".dat".
        /// </summary>
        private static readonly string History = Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "MyTestProvider.json");
        private static readonly string State = Path.Combine(TouchpointAnalyticsClientConstants.ProviderStateFolder, typeof(MyTestProvider).FullName + ".dat");

        public void Dispose()
        {
            // Pending outlives the test instance, so it is emptied here.
            MyTestProvider.Pending.Clear();
            _install.Dispose();
        }

        private static List<string> Values(IEnumerable<MyTestRecord> records)
        {
            return records.Select(r => r.Value).ToList();
        }

        [Fact]
        public void RunsWriteEventFilesAndHistoryThatLaterRunsAndDataSourcesRead()
        {
            // Two queued values, plus a hand-written encrypted history for another class that the
            // run is expected to report as a "7.50" record.
            MyTestProvider.Pending.AddRange(new[] { "a", "b" });
            Directory.CreateDirectory(TouchpointAnalyticsClientConstants.HistoryFolder);
            File.WriteAllText(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "WindowsRunTime.json"),
                CryptoUtils.EncryptString("[{\"ClassID\":\"7.50\",\"1\":\"notepad\"}]"));

            // A history limit of one byte rotates the file on every later append.
            var first = ProviderInstall.Run(1);

            // One event file holds all records of the run.
            Assert.Single(first);
            Assert.Equal(Unit.CreateDefault(), first[0]["unit"].ToObject<Unit>());
            var records = ProviderInstall.Records(first, "99.1");
            Assert.Equal(new[] { "a", "b" }, records.Select(r => (string)r["1"]));
            // The "I" values 1 and 2 follow the order the records were collected.
            Assert.Equal(new[] { 1, 2 }, records.Select(r => (int)r["I"]));
            Assert.Single(ProviderInstall.Records(first, "7.23"));
            Assert.Equal("notepad", (string)ProviderInstall.Records(first, "7.50").Single()["1"]);

            // The second run sends "c"; the third has nothing queued, so it has no "99.1" records
            // but still one "7.23" record.
            MyTestProvider.Pending.Add("c");
            ProviderInstall.Run(1);
            var third = ProviderInstall.Run(1);

            Assert.Empty(ProviderInstall.Records(third, "99.1"));
            Assert.Single(ProviderInstall.Records(third, "7.23"));
            // After the rotations, the stored hashes of history and state still match the files.
            Assert.Equal(HashStore.HashMatchingResult.Match, HashStore.Instance.Validate(History));
            Assert.Equal(HashStore.HashMatchingResult.Match, HashStore.Instance.Validate(State));
            // By default the data source reads a, b and c across the rotated history; with false,
            // only "c" is expected; the predicate keeps only "b".
            Assert.Equal(new[] { "a", "b", "c" }, Values(new DataSource<MyTestProvider, MyTestRecord>()));
            Assert.Equal(new[] { "c" }, Values(new DataSource<MyTestProvider, MyTestRecord>(false)));
            Assert.Equal(new[] { "b" }, Values(new DataSource<MyTestProvider, MyTestRecord>(true, r => r.Value == "b")));
        }

        [Fact]
        public void HistoryEditedByHandIsDeletedByTheNextRun()
        {
            MyTestProvider.Pending.Add("a");
            ProviderInstall.Run();
            // Appending after the run changes the file without updating its stored hash.
            File.AppendAllText(History, "{\"1\":\"injected\"}\n");

            ProviderInstall.Run();

            // The next run deletes the changed history, keeps the state and logs the path.
            Assert.False(File.Exists(History));
            Assert.True(File.Exists(State));
            Assert.Contains(History + "' has been tampered with", _install.EventLog);
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(-1, 3)]
        public void SnapshotKeepsUpToItsLimit(int limit, int expected)
        {
            MyTestProvider.Pending.AddRange(new[] { "x", "y", "z" });

            // No Run happens here: the snapshot collects the three queued values itself. A limit
            // of 1 keeps "x", and -1 keeps all three.
            var snapshot = new Snapshot<MyTestProvider, MyTestRecord>(limit);

            Assert.Equal(new[] { "x", "y", "z" }.Take(expected), Values(snapshot));
        }
    }
}
