/*
 * Checks how ApiSetup lists an install folder's DLLs: the required ones by name directly in the
 * folder, and the provider DLLs directly under its Providers subfolder but not deeper. For a
 * folder that does not exist, both lists are empty.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// The installation check, against an install folder that the test lays out itself.
    /// </summary>
    public class ApiSetupTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temporary install
        /// folder, and Dispose deletes it with all its contents.
        /// </summary>
        private readonly string installDir = Path.Combine(Path.GetTempPath(), "ApiSetupTests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(installDir))
            {
                Directory.Delete(installDir, true);
            }
        }

        [Fact]
        public void ListsTheRequiredAndProviderDllsOfAnInstallFolder()
        {
            var providers = Path.Combine(installDir, "Providers");
            Directory.CreateDirectory(Path.Combine(providers, "Old"));
            File.WriteAllText(Path.Combine(providers, "TouchpointAnalyticsClientAPI.dll"), "");
            File.WriteAllText(Path.Combine(providers, "Old", "Previous.dll"), "");

            var required = ApiSetup.ListRequiredDlls(installDir);
            // The test writes no such file, so the required DLLs are listed by name once the
            // folder exists, not by which files are on disk.
            Assert.Contains(Path.Combine(installDir, "TouchpointAnalyticsClientCommons.dll"), required);
            Assert.All(required, dll => Assert.Equal(installDir, Path.GetDirectoryName(dll)));
            Assert.Equal(new[] { Path.Combine(providers, "TouchpointAnalyticsClientAPI.dll") }, ApiSetup.ListProviderDlls(installDir));

            var absent = Path.Combine(installDir, "Absent");
            Assert.Empty(ApiSetup.ListRequiredDlls(absent));
            Assert.Empty(ApiSetup.ListProviderDlls(absent));
        }
    }
}
