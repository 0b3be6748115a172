using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Amazon.Runtime;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Tests
{
    /// <summary>
    /// Tests that talk to the stand-in servers join this collection.
    /// </summary>
    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandInsFixture>
    {
    }

    /// <summary>
    /// Runs <c>stubs/standins.py --serve</c> (moto, the API-gateway stand-in; it writes the configuration
    /// values pointing at them) and points the SDK of this process at moto.
    /// </summary>
    public sealed class StandInsFixture : IDisposable
    {
        private Process _process;

        /// <summary>
        /// Starts the stand-ins.
        /// </summary>
        public StandInsFixture()
        {
            Start();
        }

        /// <summary>
        /// moto's URL (also in AWS_ENDPOINT_URL).
        /// </summary>
        public string Endpoint { get; private set; }

        /// <summary>
        /// The API-gateway stand-in's URL.
        /// </summary>
        public string Gateway { get; private set; }

        /// <summary>
        /// The stand-in stream.
        /// </summary>
        public string Stream { get; private set; }

        /// <summary>
        /// Stops the stand-ins until the result is disposed, then starts them on new ports. While down,
        /// the configuration points at the stopped ports.
        /// </summary>
        public IDisposable StandInsDown()
        {
            Stop();
            return new Restart(this);
        }

        /// <summary>
        /// Every record of the stream, oldest first, read back from moto.
        /// </summary>
        public List<byte[]> ReadRecords()
        {
            var records = new List<byte[]>();
            var config = new AmazonKinesisConfig { ServiceURL = Endpoint, AuthenticationRegion = "us-west-2" };
            using (var kinesis = new AmazonKinesisClient(new BasicAWSCredentials("testing", "testing"), config))
            {
                foreach (Shard shard in kinesis.ListShards(new ListShardsRequest { StreamName = Stream }).Shards)
                {
                    string iterator = kinesis.GetShardIterator(new GetShardIteratorRequest
                    {
                        StreamName = Stream,
                        ShardId = shard.ShardId,
                        ShardIteratorType = ShardIteratorType.TRIM_HORIZON,
                    }).ShardIterator;
                    while (iterator != null)
                    {
                        GetRecordsResponse page = kinesis.GetRecords(new GetRecordsRequest { ShardIterator = iterator });
                        if (page.Records.Count == 0)
                        {
                            break;
                        }
                        page.Records.ForEach(r => records.Add(r.Data.ToArray()));
                        iterator = page.NextShardIterator;
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// Stops the stand-ins.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        private void Start()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "standins.py")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            _process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "standins.py") + "\" --serve")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            string line = _process.StandardOutput.ReadLine();
            if (line == null)
            {
                throw new InvalidOperationException("stubs/standins.py --serve did not start");
            }
            JObject info = JObject.Parse(line);
            Endpoint = (string)info["endpoint"];
            Gateway = (string)info["gateway"];
            Stream = (string)info["stream"];
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", Endpoint);
            Environment.SetEnvironmentVariable("AWS_REGION", "us-west-2");
        }

        private void Stop()
        {
            if (_process == null)
            {
                return;
            }
            // End of stdin makes the script stop moto and exit; if it hangs, it and its children are killed.
            _process.StandardInput.Close();
            if (!_process.WaitForExit(20000))
            {
                string children = "/proc/" + _process.Id + "/task/" + _process.Id + "/children";
                if (File.Exists(children))
                {
                    foreach (string child in File.ReadAllText(children).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        try
                        {
                            Process.GetProcessById(int.Parse(child)).Kill();
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                }
                _process.Kill();
                _process.WaitForExit();
            }
            _process.Dispose();
            _process = null;
        }

        private sealed class Restart : IDisposable
        {
            private readonly StandInsFixture _fixture;

            public Restart(StandInsFixture fixture)
            {
                _fixture = fixture;
            }

            public void Dispose()
            {
                _fixture.Start();
            }
        }
    }
}
