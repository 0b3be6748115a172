using System;
using System.Net;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Makes a proxy the process-wide default web proxy until disposed, then puts the previous one
    /// back. Requests made in between that use the default proxy go through it.
    /// </summary>
    public class SetDefaultWebProxy : IDisposable
    {
        private readonly IWebProxy _previous;

        /// <summary>
        /// Installs <paramref name="proxy"/>; with <paramref name="useDefaultCredentials"/> it answers
        /// a proxy's authentication with the credentials of the current (or impersonated) account.
        /// </summary>
        public SetDefaultWebProxy(WebProxy proxy, bool useDefaultCredentials)
        {
            proxy.UseDefaultCredentials = useDefaultCredentials;
            _previous = WebRequest.DefaultWebProxy;
            CurrentProxy = proxy;
            WebRequest.DefaultWebProxy = proxy;
        }

        /// <summary>
        /// The proxy installed.
        /// </summary>
        public WebProxy CurrentProxy { get; private set; }

        /// <summary>
        /// Puts the previous default proxy back.
        /// </summary>
        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _previous;
        }
    }
}
