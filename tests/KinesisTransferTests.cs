using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.Commons.Enums;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Newtonsoft.Json.Linq;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// Data files uploaded to the stand-in Kinesis stream, by the API gateway and directly.
    /// </summary>
    [Collection("StandIns")]
    public class KinesisTransferTests : IDisposable
    {
        private readonly StandInsFixture _standIns;

        public KinesisTransferTests(StandInsFixture standIns)
        {
            _standIns = standIns;
            TestData.Reset();
            BaseTouchpointAnalyticsClientPropertiesIni.OptIn = true;
        }

        public void Dispose()
        {
            BaseTouchpointAnalyticsClientPropertiesIni.OptIn = null;
            TestData.Reset();
        }

        /// <summary>
        /// The four rows cover each path both plain and compressed, and each path both with and
        /// without the refusing proxy.
        /// </summary>
        [Theory]
        [InlineData(true, false, false)]
        [InlineData(true, true, true)]
        [InlineData(false, false, true)]
        [InlineData(false, true, false)]
        public void UploadedFileArrivesInTheStream(bool gateway, bool compressed, bool refusingProxy)
        {
            string content;
            FileInfo file = WriteDataFile(out content);
            int before = _standIns.ReadRecords().Count;

            // Each path alone: no fallback from the gateway to the direct put.
            using (TestData.Configure("transfer.uploadUsingCognito", !gateway, "transfer.FallBackToCognito", !gateway, "transfer.compressedPayload", compressed,
                "transfer.proxies", refusingProxy ? new[] { "http://127.0.0.1:" + ClosedPort() } : null))
            {
                var handler = new CloudUploaderHandler();
                handler.Authenticate();
                handler.Process(new List<FileInfo> { file });
            }

            List<byte[]> records = _standIns.ReadRecords();
            Assert.Equal(before + 1, records.Count);
            byte[] record = records.Last();
            // An uncompressed record is the JSON text, which starts with '{', so a compressed
            // record must start with another byte.
            Assert.Equal(compressed, record[0] != (byte)'{');
            // Decode undoes either compression, and the "Grüße" in the content makes this
            // comparison also check that non-ASCII text comes through as UTF-8.
            Assert.Equal(content, Decode(record));
            // A successful upload leaves a file of the same name in the uploaded folder.
            Assert.True(File.Exists(Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "uploaded", file.Name)));

            // The loopback stand-ins bypass every proxy, so the upload went out directly.
            JObject policy = ReadPolicy();
            Assert.Equal("AwsKinesis", (string)policy["Action"]);
            Assert.Equal("Direct", (string)policy["Policy"]);
            Assert.Equal("Direct", (string)policy["CurrentValue"]);
            Assert.Equal("NA", (string)policy["PolicyValue"]);
        }

        [Fact]
        public void UploadMultipleFilesSendsOnlyToAListedStream()
        {
            string content;
            FileInfo sent = WriteDataFile(out content);
            string refusedContent;
            FileInfo refused = WriteDataFile(out refusedContent);
            CloudClient client = new ConnectionBuilder().SetAmazonProperties(new CloudProperties()).Build(ConnectionPolicy.AMAZON_KINESIS);
            int before = _standIns.ReadRecords().Count;

            Assert.False(client.UploadMultipleFiles("no-such-stream", new List<string> { refused.FullName }));
            Assert.True(client.UploadMultipleFiles(_standIns.Stream, new List<string> { sent.FullName }));

            List<byte[]> records = _standIns.ReadRecords();
            Assert.Equal(before + 1, records.Count);
            Assert.Equal(content, Decode(records.Last()));
            Assert.True(refused.Exists);
            client.Dispose();
        }

        [Fact]
        public void FailedUploadGoesToRetryLaterAndThePolicyNamesTheError()
        {
            string content;
            FileInfo file = WriteDataFile(out content);

            using (_standIns.StandInsDown())
            {
                var handler = new CloudUploaderHandler();
                handler.Authenticate();
                handler.Process(new List<FileInfo> { file });
            }

            Assert.True(File.Exists(Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "retry-later", file.Name)));
            Assert.False(File.Exists(Path.Combine(TouchpointAnalyticsClientConstants.TransferInterfaceFolder, "uploaded", file.Name)));
            JObject policy = ReadPolicy();
            Assert.Equal("NotSet", (string)policy["ActionStatus"]);
            Assert.Equal("None", (string)policy["CurrentValue"]);
            // The stored error code is the numeric value of the same enum member as the error
            // message.
            Assert.Equal("MicroserviceNoProxy", (string)policy["PolicyErrorMsg"]);
            Assert.Equal((long)DevicePolicyEnums.PolicyErrorStatusEnum.MicroserviceNoProxy, (long)policy["PolicyErrorCode"]);
        }

        [Fact]
        public void ProxyGroupsAreTriedMostRecentlySuccessfulFirst()
        {
            // The MRU order is kept in this XML file, so it carries from one run to the next even
            // though each run gets fresh groups and a fresh MRUAction.
            string path = Path.Combine(TestData.Folder, "MRU", "KinesisTest.xml");
            Func<List<ProxyList>> groups = () => new List<ProxyList>
            {
                new ProxyList { ProxyMethod = DevicePolicyEnums.PolicyEnum.System, ListOfProxy = new List<string> { "http://127.0.0.1:1" } },
                new ProxyList { ProxyMethod = DevicePolicyEnums.PolicyEnum.GPO, ListOfProxy = new List<string> { "http://127.0.0.1:2" } },
                new ProxyList { ProxyMethod = DevicePolicyEnums.PolicyEnum.GPO, ListOfProxy = new List<string> { "http://127.0.0.1:3" } },
            };
            // run tries the groups in MRU order until one group's first proxy equals working, and
            // returns the first proxies of the groups it tried, in order.
            Func<string, List<string>> run = (working) => new MRUAction<ProxyList>(groups(), new ProxyObjectComparer(), new MRUXmlFileStore<ProxyList>(path))
                .TryNextAction(group => group.ListOfProxy[0] == working)
                .Select(group => group.ListOfProxy[0]).ToList();

            // With no stored order the groups go in list order: 1 fails and 2 works, giving [1,
            // 2], and 2 becomes the most recent.
            Assert.Equal(new[] { "http://127.0.0.1:1", "http://127.0.0.1:2" }, run("http://127.0.0.1:2"));
            // Now 2 goes first and fails, then 1 fails and 3 works, so all three are tried and 3
            // becomes the most recent.
            Assert.Equal(new[] { "http://127.0.0.1:2", "http://127.0.0.1:1", "http://127.0.0.1:3" }, run("http://127.0.0.1:3"));
            // 3 goes first and works at once, so it is the only group tried.
            Assert.Equal(new[] { "http://127.0.0.1:3" }, run("http://127.0.0.1:3"));
        }

        /// <summary>
        /// A data file with new content.
        /// </summary>
        private static FileInfo WriteDataFile(out string content)
        {
            // A new GUID makes each file's content unique, so a record in the shared stream can be
            // matched to this file.
            content = new JObject { ["id"] = Guid.NewGuid().ToString(), ["text"] = "Grüße" }.ToString();
            return TestData.WriteDataFile(content);
        }

        /// <summary>
        /// A record's text: Snappy framing or gzip undone, or plain UTF-8.
        /// </summary>
        private static string Decode(byte[] record)
        {
            Stream stream = new MemoryStream(record);
            // A Snappy framed stream begins with a chunk of type 0xff and gzip with the bytes 0x1f
            // 0x8b; any other first byte means the record is the plain JSON.
            if (record[0] == 0xff)
            {
                stream = new Snappier.SnappyStream(stream, CompressionMode.Decompress);
            }
            else if (record[0] == 0x1f && record[1] == 0x8b)
            {
                stream = new GZipStream(stream, CompressionMode.Decompress);
            }
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static JObject ReadPolicy()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(TestData.Folder, "DevicePolicy.json")));
        }

        private static int ClosedPort()
        {
            // Port 0 lets the OS pick a free loopback port, and stopping the listener leaves
            // nothing on that port, so a proxy set there refuses connections.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
