/*
 * Switches the installer's auto-update setting. It runs the installer executable with an enable or
 * disable flag and blocks until the installer exits. The installer path is fixed once from the
 * base executable folder. If no file exists there, nothing runs and only an error is logged.
 */
using System.Diagnostics;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;

namespace TouchpointAnalyticsClientAPI.Code.Configuration
{
    public class TouchpointAnalyticsInstallerConfiguration
    {
        private static readonly string INSTALLER_APP_FULL_PATH = Path.Combine(TouchpointAnalyticsClientConstants.BaseExecutablePath, TouchpointAnalyticsClientConstants.InstallerExeName);

        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(TouchpointAnalyticsInstallerConfiguration));

        public static void SetAutoupdateFlag(bool pNewValue)
        {
            if (File.Exists(INSTALLER_APP_FULL_PATH))
            {
                var taInstallerArguments = "--enable-auto-update";

                // False selects the disable flag; true keeps the enable flag set above.
                if (!pNewValue)
                {
                    taInstallerArguments = "--disable-auto-update";
                }

                LOG.Info(string.Format("SetAutoupdateFlag - new value {0}", pNewValue));
                var startInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = INSTALLER_APP_FULL_PATH,
                    Arguments = taInstallerArguments
                };
                // Waiting makes the call synchronous, so the installer has finished before this
                // method returns. Disposing releases the process handle.
                using (var proc = Process.Start(startInfo))
                {
                    proc.WaitForExit();
                }
            }
            else
            {
                LOG.Error("TA Installer was not found on current Touchpoint Analytics Client Installation. " + INSTALLER_APP_FULL_PATH);
            }
        }
    }
}
