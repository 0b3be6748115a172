using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Bounded exponential backoff of the uploads.
    /// </summary>
    public static class HttpHandler
    {
        /// <summary>
        /// Wait before the first attempt, in milliseconds.
        /// </summary>
        public const int MinExponentialDelayMS = 200;

        /// <summary>
        /// Longest wait before an attempt, in milliseconds.
        /// </summary>
        public const int MaxExponentialDelayMS = 5000;

        /// <summary>
        /// The wait before attempt <paramref name="attempt"/> (from 1): <paramref name="minMs"/>
        /// doubled for every earlier attempt, at most <paramref name="maxMs"/>, in milliseconds.
        /// </summary>
        public static int GetExponentialDuration(int attempt, int minMs, int maxMs)
        {
            double duration = minMs * Math.Pow(2, Math.Max(attempt, 1) - 1);
            return (int)Math.Min(duration, maxMs);
        }
    }
}
