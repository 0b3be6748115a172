using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Time stamps for file names and the correction of this machine's clock.
    /// </summary>
    public static class TimeUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TimeUtils));

        private const int NTP_PORT = 123;
        private const int NTP_TIMEOUT_MS = 3000;
        private static readonly DateTime NTP_EPOCH = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Current UTC time to the millisecond, safe in a file name, e.g. "20240131T235959123Z".
        /// </summary>
        public static string UtcNowTimestamp()
        {
            return DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Network time minus this machine's clock, asked with SNTP of the time server named by
        /// "general.timeServer" ("host" or "host:port"). No server configured, or no answer,
        /// gives null: no correction.
        /// </summary>
        public static TimeSpan? GetNTPTimeDiff()
        {
            var server = TaConfigurationFile.Instance.ReadString("general.timeServer");
            if (string.IsNullOrEmpty(server))
            {
                return null;
            }

            try
            {
                var parts = server.Split(':');
                var port = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : NTP_PORT;
                var request = new byte[48];
                // Leap indicator 0, version 3, mode 3 (client).
                request[0] = 0x1B;

                using (var udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = NTP_TIMEOUT_MS;
                    udp.Connect(parts[0], port);
                    var sent = DateTime.UtcNow;
                    udp.Send(request, request.Length);
                    IPEndPoint remote = null;
                    var answer = udp.Receive(ref remote);
                    var received = DateTime.UtcNow;

                    var serverReceived = ReadTimestamp(answer, 32);
                    var serverSent = ReadTimestamp(answer, 40);
                    var offset = TimeSpan.FromTicks(((serverReceived - sent).Ticks + (serverSent - received).Ticks) / 2);
                    LOG.InfoFormat("Clock offset from {0}: {1}", server, offset);
                    return offset;
                }
            }
            catch (Exception e)
            {
                LOG.Warn("No answer from time server " + server + ", clock not corrected: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads an NTP time stamp: seconds since 1900 and a binary fraction, big-endian.
        /// </summary>
        private static DateTime ReadTimestamp(byte[] packet, int offset)
        {
            ulong seconds = (ulong)packet[offset] << 24 | (ulong)packet[offset + 1] << 16 | (ulong)packet[offset + 2] << 8 | packet[offset + 3];
            ulong fraction = (ulong)packet[offset + 4] << 24 | (ulong)packet[offset + 5] << 16 | (ulong)packet[offset + 6] << 8 | packet[offset + 7];
            var milliseconds = seconds * 1000 + fraction * 1000 / 0x100000000UL;
            return NTP_EPOCH.AddMilliseconds(milliseconds);
        }
    }
}
