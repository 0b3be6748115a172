/*
 * Runs one collection and upload cycle. It authenticates with the cloud, stops early when the
 * returned control intervention level is DISABLE or UNINSTALL or when collection is not allowed,
 * then takes an exclusive lock file. While holding the lock it runs the providers inside a
 * file-versioning transaction and passes their files to the same uploader that authenticated. It
 * returns 1 only when the lock cannot be taken, otherwise 0.
 */
using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using IXVEVO.TouchpointAnalyticsClient.API.DataGeneration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using TouchpointAnalyticsClientAPI.Code.Cloud.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Client
{
    /// <summary>
    /// The client program that ClientManagement launches: one collection and upload cycle.
    /// </summary>
    public static class Program
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Program));

        public static int Main(string[] args)
        {
            // Logging is configured first so the start line and every later message reach both the
            // log file and the console.
            ConfigureLogging();
            LOG.InfoFormat("{0} started with arguments [{1}]", TouchpointAnalyticsClientConstants.ApplicationName, string.Join(" ", args));

            var uploader = new CloudUploaderHandler();
            var intervention = uploader.Authenticate();
            if (intervention == ControlInterventionLevel.DISABLE || intervention == ControlInterventionLevel.UNINSTALL)
            {
                LOG.WarnFormat("Control intervention {0}: nothing is collected", intervention);
                return 0;
            }

            if (!ShouldHelper.ShouldCollect())
            {
                LOG.Warn("Data collection is not allowed (no consent, or a banned country): nothing is collected");
                return 0;
            }

            // The lock file marks a provider execution in progress; ClientManagement.CleanAndRunNow
            // deletes a stale one before launching.
            var lockFile = TouchpointAnalyticsClientConstants.ProviderExecutionsFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(lockFile));
            FileStream lockStream;
            try
            {
                // CreateNew throws an IOException when the file already exists, which makes a
                // second concurrent run exit with 1; DeleteOnClose removes the file once the
                // stream is disposed.
                lockStream = new FileStream(lockFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                LOG.WarnFormat("Another provider execution is in progress ({0} exists)", lockFile);
                return 1;
            }

            // The lock is held through both collection and upload, and disposing the stream
            // releases it even when a step throws.
            using (lockStream)
            {
                FileVersioning.Instance.BeginTransaction();
                var files = new ProviderRunner().Run();
                // Commit runs only after Run returns, so a provider run that throws leaves the
                // transaction uncommitted.
                FileVersioning.Instance.Commit();

                uploader.Process(files);
            }

            LOG.Info("Collection and upload cycle finished");
            return 0;
        }

        /// <summary>
        /// Logs to the console and to Logs/TouchpointAnalyticsClient.log under the data folder.
        /// </summary>
        private static void ConfigureLogging()
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();

            // The log rolls at 10MB with 5 backups kept, so at most six files of about 10MB each
            // exist.
            var file = new RollingFileAppender
            {
                File = Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "Logs", "TouchpointAnalyticsClient.log"),
                AppendToFile = true,
                MaximumFileSize = "10MB",
                MaxSizeRollBackups = 5,
                Layout = layout
            };
            file.ActivateOptions();

            var console = new ConsoleAppender { Layout = layout };
            console.ActivateOptions();

            // The layout and both appenders are activated before this call, since log4net
            // components must be activated before use.
            BasicConfigurator.Configure(file, console);
        }
    }
}
