using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management;

namespace IXVEVO.TouchpointAnalyticsClient.API
{
    /// <summary>
    /// This class provides methods to control the running state of the app using the properties defined on 
    /// <see cref="TouchpointAnalyticsClientConstants"/>
    /// </summary>
    public class ClientManagement
    {
        #region Log

        // ReSharper disable InconsistentNaming
        private static ILog LOG = LogManager.GetLogger(typeof(ClientManagement));
        // ReSharper restore InconsistentNaming
        #endregion


        /// <summary>
        /// Launches Touchpoint Analytics Client.
        /// </summary>
        /// <param name="args">Arguments to pass on to the executable</param>
        /// <param name="waitUntilFinished">If we want to wait until the process has ended before returning</param>
        /// 
        public static void RunNow(string[] args = null, bool waitUntilFinished = false)
        {
            // Starts the executable from the Program Files folder. A null args array is treated as
            // no arguments.
            string path = Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, TouchpointAnalyticsClientConstants.ExeName);
            LOG.InfoFormat("Launching {0}", path);

            // Arguments are joined with single spaces and nothing is quoted, so an argument that
            // contains a space reaches the process as two arguments.
            var param = String.Join(" ", args ?? new string[0]);

            var process = Process.Start(new ProcessStartInfo
            {
                FileName = path,
                Arguments = param,
                UseShellExecute = false
            });
            
            // Raising events must be on for Exited to fire. The handler reads the process id once
            // the process has ended. Disposing a process re-arms Exited, which WaitForExit raises as
            // well, so the handler releases the process object only when nothing waits for it.
            process.EnableRaisingEvents = true;
            process.Exited += (sender, e) =>
            {
                TouchpointAnalyticsClient_Exited(sender, e, process.Id);
                if (!waitUntilFinished)
                {
                    process.Dispose();
                }
            };

            if (waitUntilFinished)
            {
                process.WaitForExit();
                // Waits another second after the process exits before the quota is reset.
                Thread.Sleep(1000);
                process.Dispose();
            }

            // The quota is reset on every launch, whether or not the method waited for the process
            // to finish.
            ExternalAppQuotaManager.ResetQuotaUsage();

        }

        /// <summary>
        /// When the client exits, ends the GPU processes it started, found by its process id. Any
        /// error is only logged at Info level.
        /// </summary>
        private static void TouchpointAnalyticsClient_Exited(object sender, EventArgs e, int coreProcessID)
        {
            try
            {
                LOG.Warn(String.Format("Client exit call for process id : '{0}'.", coreProcessID));
                GPUProcessInfoHandler gpuProcessHandler = new GPUProcessInfoHandler();
                gpuProcessHandler.KillGpuProcessByParentId(coreProcessID);
            }
            catch (Exception ex)
            {
                LOG.Info(ex.Message);
            }
        }

        /// <summary>
        /// Clears the lockfile and starts Touchpoint Analytics Client.
        /// </summary>
        /// <param name="args">Arguments to pass on to the executable</param>
        /// <param name="waitUntilFinished">If we want to wait until the process has ended before returning</param>
        public static void CleanAndRunNow(string[] args = null, bool waitUntilFinished = false)
        {
            var lockfileName = TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath;
            try
            {
                // Delete the lockfile if we are starting the client
                File.Delete(lockfileName);
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to clean lockfile before launching Core " + ex.Message);
            }
            RunNow(args, waitUntilFinished);
        }

        /// <summary>
        /// This method is only available on DEBUG builds.
        /// </summary>
        private static string GetPathFromVisualStudioDebugFolder()
        {
            throw new Exception("This method is only available on DEBUG");
        }
    }
    
}
