using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    /// <summary>
    /// Checks remote configuration flags under a process-wide lock and remembers the first
    /// successful pass.
    /// </summary>
    public class AuthorizationController
    {

        private static object _MUTEX = new object();
        private static bool _AUTHENTICATED = false;

        private const string ERROR_MESSAGE_APP_KILLED = "Transmission was suspended";
        private const string ERROR_MESSAGE_APP_DISABLED = "Transmission was temporarily disabled";
        private const string ERROR_MESSAGE_APP_UNINSTALL = "An uninstall was requested";
        private const string ERROR_MESSAGE_APP_DISABLE = "It was requested for the Application to be disabled";
        private const string ERROR_MESSAGE_UNABLE_DOWNLOAD_CONFIG = "Unable to download configuration file";

        /// <summary>
        /// This method checks the configuration flags that control the application and its transfers
        /// </summary>
        /// <exception cref="AuthorizationControlException">When a particular state is detected, such as an App disable state</exception>
        public static void DoAuthorization()
        {
            // Order sets priority: uninstall, then disable, then stop, then hold; the first flag
            // set wins. A missing flag reads as null and counts as not set.
            lock (_MUTEX)
            {
                // Check if uninstall is requested under the 'install.appUninstall' flag
                bool? isApplicationUninstallRequested = TaConfigurationFile.Instance.ReadBool("install.appUninstall");
                if (isApplicationUninstallRequested != null && isApplicationUninstallRequested.Value)
                {
                    // Don't proceed further, throw an exception and avoid checking the rest of the payload
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_UNINSTALL, ControlInterventionLevel.UNINSTALL);
                }

                // Check if disabling of the App is requested under the 'install.appDisable' flag
                bool? isApplicationDisableRequested = TaConfigurationFile.Instance.ReadBool("install.appDisable");
                if (isApplicationDisableRequested != null && isApplicationDisableRequested.Value)
                {
                    // Don't proceed further, throw an exception and avoid checking the rest of the payload
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_DISABLE, ControlInterventionLevel.DISABLE);
                }

                // Check if either the 'stop' or 'hold' flags have been set
                bool? stopTransfer = TaConfigurationFile.Instance.ReadBool("transfer.stop");
                if (stopTransfer != null && stopTransfer.Value)
                {
                    // Don't proceed further, throw an exception and avoid checking the rest of the payload
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_KILLED, ControlInterventionLevel.STOP);
                }

                bool? holdTransfer = TaConfigurationFile.Instance.ReadBool("transfer.hold");
                if (holdTransfer != null && holdTransfer.Value)
                {
                    // Don't proceed further, throw an exception and avoid checking the rest of the payload
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_DISABLED, ControlInterventionLevel.HOLD);
                }

                // Once true it is never reset, so a flag raised later doesn't clear
                // IsAuthenticated; only later DoAuthorization calls see it.
                _AUTHENTICATED = true;
            }
        }

        public static bool IsAuthenticated
        {
            get
            {
                lock (_MUTEX)
                {
                    return _AUTHENTICATED;
                }
            }
        }

    }
}
