using System;
using System.Collections.Generic;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Ends the GPU helper processes the client started. A GPU helper is a child process whose
    /// name contains "gpu" (in any case); other children are left running.
    /// </summary>
    public class GPUProcessInfoHandler
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GPUProcessInfoHandler));

        /// <summary>
        /// Ends every GPU helper whose parent is <paramref name="parentPid"/>, found through WMI
        /// Win32_Process. A helper that has already ended is skipped; other failures are thrown.
        /// </summary>
        /// <param name="parentPid">Process id of the client that started the helpers</param>
        public void KillGpuProcessByParentId(int parentPid)
        {
            var helpers = new List<KeyValuePair<int, string>>();
            ProviderDataQuery query = new ProviderDataQuery("SELECT ProcessId, Name FROM Win32_Process WHERE ParentProcessId = " + parentPid);
            while (query.MoveNext())
            {
                string name = query.ReadString("Name");
                if (name != null && name.IndexOf("gpu", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    helpers.Add(new KeyValuePair<int, string>(query.ReadInt("ProcessId"), name));
                }
            }

            foreach (KeyValuePair<int, string> helper in helpers)
            {
                try
                {
                    using (Process process = Process.GetProcessById(helper.Key))
                    {
                        process.Kill();
                    }
                    LOG.InfoFormat("Ended GPU process {0} ({1}) of parent {2}.", helper.Value, helper.Key, parentPid);
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
                {
                    LOG.DebugFormat("GPU process {0} ({1}) has already ended.", helper.Value, helper.Key);
                }
            }
        }
    }
}
