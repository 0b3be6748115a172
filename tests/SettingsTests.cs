/*
 * Tests general settings stored in the ini file, the opt-in dialog and its effect on collection,
 * the refusal of unsigned callers by the transfer configuration, and the installer's auto-update
 * switch. Each test resets test data before and after, so stored settings don't carry over. The
 * dialog test shows a real box and clicks it from a background task through xdotool, so it needs
 * an X display. The auto-update test adds a log4net memory appender to capture the error logged
 * when the installer is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.TouchpointAnalyticsClient.API.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;
using TouchpointAnalyticsClientAPI.Code.Configuration;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// The settings entry points: general configuration, the opt-in dialog, the transfer
    /// configuration guard and the installer's auto-update switch.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// The ini file that the general configuration writes, checked line by line below.
        /// </summary>
        private static readonly string IniPath = Path.Combine(TestData.Folder, "TouchpointAnalyticsClient.ini");

        public SettingsTests()
        {
            TestData.Reset();
        }

        public void Dispose()
        {
            TestData.Reset();
        }

        [Fact]
        public void GeneralValuesAreStoredInTheIniFile()
        {
            // Every value differs from what a fresh install reads.
            TouchpointAnalyticsClientGeneralConfiguration.TransmissionEnabled = false;
            // Stored under the key ConfigFileUpdateEnabled, as the assertion below expects.
            TouchpointAnalyticsClientGeneralConfiguration.ConfigUpdateEnabled = false;
            TouchpointAnalyticsClientGeneralConfiguration.AccountName = "acme-fleet";
            TouchpointAnalyticsClientGeneralConfiguration.JsonRetention = true;
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = false;

            Assert.False(TouchpointAnalyticsClientGeneralConfiguration.TransmissionEnabled);
            Assert.False(TouchpointAnalyticsClientGeneralConfiguration.ConfigUpdateEnabled);
            Assert.Equal("acme-fleet", TouchpointAnalyticsClientGeneralConfiguration.AccountName);
            Assert.True(TouchpointAnalyticsClientGeneralConfiguration.JsonRetention);
            Assert.False(TouchpointAnalyticsClientGeneralConfiguration.OptIn);

            // Spaces are removed, so "Key = Value" and "Key=Value" both match.
            var lines = File.ReadAllLines(IniPath).Select(line => line.Replace(" ", "")).ToList();
            Assert.Contains("TransmissionEnabled=False", lines);
            Assert.Contains("ConfigFileUpdateEnabled=False", lines);
            Assert.Contains("AccountName=acme-fleet", lines);
            Assert.Contains("JsonRetention=True", lines);
            Assert.Contains("OptIn=False", lines);
        }

        [Theory]
        [InlineData("Yes", true)]
        [InlineData("No", false)]
        [InlineData("Cancel", null)]
        public void OptInDialogStoresTheAnswer(string button, bool? expected)
        {
            // Start from a different stored answer, so the dialog must overwrite it.
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = expected != true;

            // Blocks until the background task clicks the named button.
            var answer = AnswerDialog(button);

            Assert.Equal(expected, answer);
            Assert.Equal(expected, TouchpointAnalyticsClientGeneralConfiguration.OptIn);
            // Collection is expected only after an explicit Yes; Cancel stores null.
            Assert.Equal(expected == true, ShouldHelper.ShouldCollect());
        }

        [Theory]
        [InlineData("get Type")]
        [InlineData("set Type")]
        [InlineData("get TransferProperties")]
        [InlineData("set TransferProperties")]
        [InlineData("ResetToDefault")]
        public void TransferConfigurationRefusesUnsignedCallers(string access)
        {
            var path = Path.Combine(TestData.Folder, "transfer.config");
            // The file must be unchanged after the refused call.
            File.WriteAllText(path, "left as it was");

            // ThrowsAny accepts any exception type; only the message is checked.
            var e = Assert.ThrowsAny<Exception>(() =>
            {
                switch (access)
                {
                    case "get Type":
                        // Discarding the value still runs the getter and its check.
                        _ = TouchpointAnalyticsClientTransferConfiguration.Type;
                        break;
                    case "set Type":
                        TouchpointAnalyticsClientTransferConfiguration.Type = null;
                        break;
                    case "get TransferProperties":
                        _ = TouchpointAnalyticsClientTransferConfiguration.TransferProperties;
                        break;
                    case "set TransferProperties":
                        TouchpointAnalyticsClientTransferConfiguration.TransferProperties = new TouchpointAnalyticsClientTransferConfiguration.TransferPropertiesWrapper();
                        break;
                    default:
                        TouchpointAnalyticsClientTransferConfiguration.ResetToDefault();
                        break;
                }
            });

            Assert.Equal("Assembly isn't signed by IXVEVO, access denied", e.Message);
            Assert.Equal("left as it was", File.ReadAllText(path));
        }

        [Fact]
        public void AutoupdateFlagRunsTheInstaller()
        {
            var record = Path.Combine(TestData.Folder, "AutoUpdate.txt");
            var installer = Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, TouchpointAnalyticsClientConstants.InstallerExeName);
            // The installer is moved away further down, so it must exist here first.
            Assert.True(File.Exists(installer), "the test output lacks the installer stand-in at " + Path.GetFullPath(installer));

            // The installer run is expected to write "disabled" or "enabled" to AutoUpdate.txt.
            TouchpointAnalyticsInstallerConfiguration.SetAutoupdateFlag(false);
            Assert.Equal("disabled", File.ReadAllText(record).Trim());
            TouchpointAnalyticsInstallerConfiguration.SetAutoupdateFlag(true);
            Assert.Equal("enabled", File.ReadAllText(record).Trim());

            // Without the installer the call only logs an error.
            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(TouchpointAnalyticsInstallerConfiguration).Assembly);
            // Saved so the finally block can restore it.
            var wasConfigured = hierarchy.Configured;
            var memory = new MemoryAppender();
            // Moved away to make the installer missing; the finally block moves it back even if
            // the call throws.
            File.Move(installer, installer + ".away");
            try
            {
                hierarchy.Root.AddAppender(memory);
                // Setting Configured to true makes log4net deliver events to the appender even in
                // an unconfigured repository.
                hierarchy.Configured = true;

                TouchpointAnalyticsInstallerConfiguration.SetAutoupdateFlag(false);
            }
            finally
            {
                hierarchy.Root.RemoveAppender(memory);
                hierarchy.Configured = wasConfigured;
                File.Move(installer + ".away", installer);
            }

            // The file still says "enabled" because no installer ran.
            Assert.Equal("enabled", File.ReadAllText(record).Trim());
            Assert.Contains(memory.GetEvents(), e => e.Level == Level.Error && e.RenderedMessage.Contains("Installer was not found"));
        }

        /// <summary>
        /// Shows the opt-in box and, from a background task, clicks one of its buttons with
        /// xdotool once the box is on screen (each button is an X window named by its text). A box
        /// still open after three tries is cancelled, so the test ends (and fails).
        /// </summary>
        private static bool? AnswerDialog(string button)
        {
            // Without DISPLAY the dialog can't open, and the test fails here with a clear message
            // instead of hanging.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")),
                "No DISPLAY: the opt-in dialog test needs an X server; run the tests under xvfb-run -a");

            // xdotool search by window name; ^ and $ make the match exact, so only the dialog's
            // title matches.
            var box = "search --onlyvisible --name \"^" + TouchpointAnalyticsClientConstants.ApplicationName + "$\"";
            // Set when ShowDialog returns; it ends the loop and cuts short each of its waits.
            var closed = new ManualResetEventSlim();
            var answering = Task.Run(() =>
            {
                // Each round polls every 200 ms until the box is visible, waits 1 s, clicks, and
                // then waits up to 5 s for the box to close before trying again.
                for (int attempt = 0; !closed.IsSet; attempt++)
                {
                    while (!closed.IsSet && !Xdotool(box))
                    {
                        closed.Wait(200);
                    }
                    // A box that has just appeared may not take input yet.
                    if (!closed.Wait(1000))
                    {
                        // Rounds 0 to 2 click the wanted button; from round 3 on Cancel is
                        // clicked. %1 is the first window found, and the mouse moves to (20, 10)
                        // inside it.
                        Xdotool("search --onlyvisible --name \"^" + (attempt < 3 ? button : "Cancel") + "$\" mousemove --window %1 20 10 click 1");
                    }
                    closed.Wait(5000);
                }
            });
            try
            {
                // Runs on the test thread and blocks until the box closes.
                return TouchpointAnalyticsClientOptInDialog.ShowDialog();
            }
            finally
            {
                // Must be set before waiting for the task, or its loop never ends and Wait hangs.
                closed.Set();
                answering.Wait();
            }
        }

        private static bool Xdotool(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to the end before WaitForExit, so a full pipe can't block
                // xdotool; exit code 0 means a search found a window.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }
    }
}
