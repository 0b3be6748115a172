/*
 * Tests whether CloudUploaderHandler sends data or keeps it in the retry-later backlog, whether it
 * later sends that backlog, and how FolderManager copies into its queue folders. xUnit builds a
 * new instance for each test, so the constructor resets the shared data folder every time. Each
 * test records what it changed (configuration file, environment variables, reflected fields,
 * temporary folders) as entries in _undo, which Dispose runs before resetting again. Whether
 * anything was sent is judged only by how many records the fixture holds after the test compared
 * with before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.API.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// CloudUploaderHandler's choice between sending data and keeping it in the backlog, and the
    /// later flush of that backlog.
    /// </summary>
    [Collection("StandIns")]
    public class UploadDecisionTests : IDisposable
    {
        /// <summary>
        /// Held files are expected here and sent files in Uploaded; tests look them up by file name
        /// alone.
        /// </summary>
        private static readonly string RetryLater = Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "retry-later");
        private static readonly string Uploaded = Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "uploaded");

        private readonly StandInsFixture _standIns;
        /// <summary>
        /// Undone in reverse order: with two layered Configure calls, the later one restores the
        /// file the earlier one saw, and then the earlier one puts back the original.
        /// </summary>
        private readonly List<IDisposable> _undo = new List<IDisposable>();

        public UploadDecisionTests(StandInsFixture standIns)
        {
            _standIns = standIns;
            // Keeps the configuration file but removes earlier data files, so a lookup such as
            // .Single() sees only this test's output.
            TestData.Reset();
        }

        public void Dispose()
        {
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                _undo[i].Dispose();
            }
            // Runs after the undo actions so data written under a temporary configuration does not
            // leak into the next test.
            TestData.Reset();
        }

        [Fact]
        public void SavedMonitorDataIsEncryptedAndUploaded()
        {
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = true;
            // The fixture's records persist across tests, so only the growth from this count is
            // checked.
            int before = _standIns.ReadRecords().Count;

            var handler = new CloudUploaderHandler();
            // NONE means nothing restricts sending, so SaveToDisk is expected to upload at once.
            Assert.Equal(ControlInterventionLevel.NONE, handler.Authenticate());
            Assert.True(handler.SaveToDisk("{\"a\":1}", "SystemMonitor"));

            var saved = Directory.GetFiles(Path.Combine(TestData.Folder, "JSON Files"), "SystemMonitor_*.json").Single();
            var stored = File.ReadAllText(saved);
            // The plaintext key must not appear on disk; decrypting the stored text must give the
            // value back.
            Assert.DoesNotContain("\"a\"", stored);
            Assert.Equal(1, (int)JObject.Parse(CryptoUtils.DecryptString(stored))["a"]);

            var records = _standIns.ReadRecords();
            Assert.Equal(before + 1, records.Count);
            // The sent record is plain UTF-8 JSON, not the encrypted text stored on disk.
            Assert.Equal(1, (int)JObject.Parse(Encoding.UTF8.GetString(records.Last()))["a"]);
            Assert.True(File.Exists(Path.Combine(Uploaded, Path.GetFileName(saved))));
            var log = File.ReadAllLines(Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "logs", "uploaded_files.log"));
            Assert.Contains(log, line => line.Contains(Path.GetFileName(saved)));
        }

        [Theory]
        [InlineData("not opted in")]
        [InlineData("transmission disabled")]
        [InlineData("banned country")]
        [InlineData("throttled")]
        public void ProcessKeepsFilesInTheBacklog(string reason)
        {
            // Null leaves the opt-in question unanswered; the other three cases opt in so that
            // only the named reason can hold the file.
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = reason == "not opted in" ? (bool?)null : true;
            switch (reason)
            {
                case "transmission disabled":
                    TouchpointAnalyticsClientGeneralConfiguration.TransmissionEnabled = false;
                    break;
                case "banned country":
                    // The machine's locale names its country.
                    SetEnvironment("LC_ALL", null);
                    SetEnvironment("LANG", "de_DE.UTF-8");
                    _undo.Add(TestData.Configure("bannedCountries", new[] { "de" }));
                    break;
                case "throttled":
                    // With bucket 50 and a throttling percentage of 49, the test expects this
                    // machine to fall just outside the share allowed to send.
                    File.AppendAllText(Path.Combine(TestData.Folder, "TouchpointAnalyticsClient.ini"), "[Testing]\nTestMode=True\nHashBucket=50\n");
                    _undo.Add(TestData.Configure("transfer.throttlingPercentage", 49));
                    break;
            }
            var file = TestData.WriteDataFile("{\"b\":2}");
            int before = _standIns.ReadRecords().Count;

            var handler = new CloudUploaderHandler();
            Assert.Equal(ControlInterventionLevel.NONE, handler.Authenticate());
            // Each reason must move the file to retry-later, leave Uploaded without it and add no
            // record.
            handler.Process(new List<FileInfo> { file });

            Assert.True(File.Exists(Path.Combine(RetryLater, file.Name)));
            Assert.False(File.Exists(Path.Combine(Uploaded, file.Name)));
            Assert.Equal(before, _standIns.ReadRecords().Count);
        }

        [Fact]
        public void HeldDataWaitsInTheBacklogAndOnlyUntouchedFilesAreSentLater()
        {
            // A fresh directory for Mono's local EventLog store, so the entries read at the end
            // come only from this test; the undo deletes it.
            var eventLog = Path.Combine(Path.GetTempPath(), "ta-eventlog-" + Guid.NewGuid().ToString("N"));
            SetEnvironment("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            _undo.Add(new Undo(() => { if (Directory.Exists(eventLog)) Directory.Delete(eventLog, true); }));
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = true;
            int before = _standIns.ReadRecords().Count;

            // The using block restores the configuration before the second handler is created, so
            // that handler no longer sees the hold.
            using (TestData.Configure("transfer.hold", true))
            {
                var held = new CloudUploaderHandler();
                Assert.Equal(ControlInterventionLevel.HOLD, held.Authenticate());
                Assert.True(held.SaveToDisk("{\"c\":1}", "SystemMonitor"));
                Assert.True(held.SaveToDisk("{\"c\":2}", "SystemMonitor"));
            }
            Assert.Equal(before, _standIns.ReadRecords().Count);
            // File names do not show the save order, so the backlog is sorted by the decrypted
            // value: backlog[0] holds c=1 and backlog[1] holds c=2.
            var backlog = Directory.GetFiles(RetryLater).Select(Path.GetFileName)
                .OrderBy(name => (int)JObject.Parse(CryptoUtils.DecryptString(File.ReadAllText(Path.Combine(RetryLater, name))))["c"]).ToList();
            Assert.Equal(2, backlog.Count);

            // Someone replaces the second file's content with other data.
            File.WriteAllText(Path.Combine(RetryLater, backlog[1]), CryptoUtils.EncryptString("{\"c\":3}"));

            var later = new CloudUploaderHandler();
            Assert.Equal(ControlInterventionLevel.NONE, later.Authenticate());
            later.FlushBacklog();

            var records = _standIns.ReadRecords();
            // Only the untouched file (c=1) is sent; both files leave retry-later, yet the changed
            // one never reaches Uploaded.
            Assert.Equal(before + 1, records.Count);
            Assert.Equal(1, (int)JObject.Parse(Encoding.UTF8.GetString(records.Last()))["c"]);
            Assert.Empty(Directory.GetFiles(RetryLater));
            Assert.True(File.Exists(Path.Combine(Uploaded, backlog[0])));
            Assert.False(File.Exists(Path.Combine(Uploaded, backlog[1])));
            var entries = new EventLog(EventLogUtils.DEFAULT_LOG).Entries.Cast<EventLogEntry>();
            // The changed file must be reported in the event log under the tampered-file code,
            // naming that file.
            Assert.Contains(entries, e => e.InstanceId == (long)WindowsEventCodes.TA_FILE_TAMPERED && e.Message.Contains(backlog[1]));
        }

        [Fact]
        public void MonitorDataSavedBeforeAuthorizationWaitsInTheBacklog()
        {
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = true;
            // A process that has not passed authorization yet.
            var authenticated = typeof(AuthorizationController).GetField("_AUTHENTICATED", BindingFlags.NonPublic | BindingFlags.Static);
            var previous = authenticated.GetValue(null);
            authenticated.SetValue(null, false);
            _undo.Add(new Undo(() => authenticated.SetValue(null, previous)));

            // SaveToDisk still reports success, but the file is expected to wait in retry-later
            // instead of being sent.
            Assert.True(new CloudUploaderHandler().SaveToDisk("{\"d\":1}", "SystemMonitor"));

            var saved = Directory.GetFiles(Path.Combine(TestData.Folder, "JSON Files"), "SystemMonitor_*.json").Single();
            Assert.True(File.Exists(Path.Combine(RetryLater, Path.GetFileName(saved))));
        }

        [Fact]
        public void QueueFoldersReportFailedCopiesAndKeepTheirOwnLimits()
        {
            var manager = new FolderManager(typeof(UploadDecisionTests));
            var locked = TestData.WriteDataFile("{\"e\":1}");
            FileInfo destination;
            // FileShare.None locks the source, so every copy must fail and return false.
            using (new FileStream(locked.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.False(manager.CopyToUploaded(locked.FullName, out destination));
                Assert.False(manager.CopyToRetryLater(locked.FullName, out destination));
                Assert.False(manager.CopyToRetryMonitorLater(locked.FullName, out destination));
            }
            // The out parameter is still set by the failed copy; no file may exist at that path.
            Assert.False(File.Exists(destination.FullName));

            // Room for one data file in each folder.
            var size = locked.Length;
            // The limit is 1.5 times one file's size: a 1000-byte file gives 1500 bytes, room for
            // one file but not two.
            _undo.Add(TestData.Configure("general.backlogSizeMB", size * 1.5 / (1024 * 1024)));
            // A new manager is built so it reads the new limit.
            manager = new FolderManager(typeof(UploadDecisionTests));
            Assert.True(manager.CopyToRetryLater(locked.FullName, out destination));
            Assert.True(manager.CopyToRetryMonitorLater(TestData.WriteDataFile("{\"e\":2}").FullName, out destination));
            Assert.True(manager.CopyToRetryMonitorLater(TestData.WriteDataFile("{\"e\":3}").FullName, out destination));

            Assert.True(File.Exists(Path.Combine(RetryLater, locked.Name)));
            // After two monitor copies over the limit, only the newer one remains, while
            // retry-later keeps its own file: each folder counts against its own limit.
            Assert.Equal(new[] { destination.FullName }, Directory.GetFiles(Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "retry-monitor-later")));
        }

        /// <summary>
        /// Sets an environment variable of this process until the test ends.
        /// </summary>
        private void SetEnvironment(string name, string value)
        {
            // Restoring a null previous value removes the variable again.
            var previous = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            _undo.Add(new Undo(() => Environment.SetEnvironmentVariable(name, previous)));
        }

        /// <summary>
        /// Wraps any cleanup action so it can join the _undo list beside the IDisposable that
        /// Configure returns.
        /// </summary>
        private sealed class Undo : IDisposable
        {
            private readonly Action _action;

            public Undo(Action action)
            {
                _action = action;
            }

            public void Dispose()
            {
                _action();
            }
        }
    }
}
