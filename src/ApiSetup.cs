using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.API
{
    /// <summary>
    /// This class provides helper methods to check the current state of your installation.
    /// </summary>
    public class ApiSetup
    {
        // Mandatory dll files that must be present for API & Data Component to work correctly
        private static readonly string PROGRAM_FILES_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IXVEVO", "IXVEVO Touchpoint Analytics Client");
        /// <summary>
        /// The DLLs that must be present in the install folder. ListRequiredDlls returns their full
        /// paths without checking that each file exists.
        /// </summary>
        private static readonly List<string> REQUIRED_DLLS = new List<string>
        {
            "log4net.dll",
            "TouchpointAnalyticsClientCommons.dll",
            "Newtonsoft.Json.dll",
            "AWSSDK.Core.dll",
            "AWSSDK.S3.dll",
            "OpenHardwareMonitorLib.dll"
        };

        /// <summary>
        /// Lists all the needed dlls for API & Data Component to work correctly.
        /// </summary>
        public static List<string> ListRequiredDlls(string customTouchpointAnalyticsClientInstallationPath = null)
        {
            // Falls back to the default Program Files install folder when no custom path is given.
            var installDir = customTouchpointAnalyticsClientInstallationPath ?? PROGRAM_FILES_PATH;

            if (!Directory.Exists(installDir))
            {
                // An empty list means the install folder was not found.
                return new List<string>();
            }

            return REQUIRED_DLLS.ConvertAll(file => Path.Combine(installDir, file));
        }

        /// <summary>
        /// List the default Touchpoint Analytics Client providers installed.
        /// </summary>
        public static List<string> ListProviderDlls(string customTouchpointAnalyticsClientInstallationPath = null)
        {
            var customDir = customTouchpointAnalyticsClientInstallationPath ?? PROGRAM_FILES_PATH;
            var installDir = Path.Combine(customDir, "Providers");

            if (!Directory.Exists(installDir))
            {
                return new List<string>();
            }

            var files = new List<string>(Directory.GetFiles(installDir));
            // Returns the files found directly in the Providers folder. Subfolders are not
            // searched, and an empty list means the folder is missing.
            return files.FindAll(file => ((File.GetAttributes(file) & FileAttributes.Directory) != FileAttributes.Directory));
        }
    }
}
