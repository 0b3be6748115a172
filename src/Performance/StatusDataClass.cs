using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using Newtonsoft.Json;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.API.Performance
{
    /// <summary>
    /// The key identifies this record type; changing it detaches it from records already written
    /// under the old key.
    /// </summary>
    [DataClassKey("7.23")]
    public class StatusDataClass : DataClass
    {

        /// <summary>
        /// Bump this when the serialized shape changes so stored and uploaded records can be told
        /// apart by version.
        /// </summary>
        public override string ClassVersion { get { return "1.0"; } }

        public override DateTime DateTime { get; set; }

        /// <summary>
        /// Size of the Program Data folder before sending data.
        /// </summary>
        [JsonProperty("1")]
        public double ProgramDataFolderSize { get; set; }

        /// <summary>
        /// Size of the Transfer Interface folder (collected data) before sending data.
        /// </summary>
        [JsonProperty("2")]
        public double TransferInterfaceFolderSize { get; set; }

        /// <summary>
        /// Size of the History folder before sending data.
        /// </summary>
        [JsonProperty("3")]
        public double HistoryFolderSize { get; set; }

        /// <summary>
        /// Size of the Logs folder before sending data.
        /// </summary>
        [JsonProperty("4")]
        public double LogsFolderSize { get; set; }

        /// <summary>
        /// Number of providers which run.
        /// </summary>
        [JsonProperty("5")]
        public int ProvidersRun { get; set; }

        /// <summary>
        /// Total amount of time that providers ran (in ms). NOTE: includes only amount of time that providers ran, NOT the task scheduler time
        /// </summary>
        [JsonProperty("6")]
        public long ProvidersElapsedTime { get; set; }

        /// <summary>
        /// Peak CPU usage.
        /// </summary>
        [JsonProperty("7")]
        public double? PeakCpuUsage { get; set; }

        /// <summary>
        /// Average CPU usage.
        /// </summary>
        [JsonProperty("8")]
        public double? AverageCpuUsage { get; set; }

        /// <summary>
        /// Peak memory usage.
        /// </summary>
        [JsonProperty("9")]
        public double? PeakMemoryUsage { get; set; }

        /// <summary>
        /// Average memory usage.
        /// </summary>
        [JsonProperty("10")]
        public double? AverageMemoryUsage { get; set; }

        /// <summary>
        /// Peak IO Read
        /// </summary>
        [JsonProperty("11")]
        public double? PeakIORead { get; set; }

        /// <summary>
        /// Average IO Read
        /// </summary>
        [JsonProperty("12")]
        public double? AverageIORead { get; set; }

        /// <summary>
        /// Peak IO Write
        /// </summary>
        [JsonProperty("13")]
        public double? PeakIOWrite { get; set; }

        /// <summary>
        /// Average IO Write
        /// </summary>
        [JsonProperty("14")]
        public double? AverageIOWrite { get; set; }


        /// <summary>
        /// Omits PeakCpuUsage, AverageMemoryUsage, PeakIORead and PeakIOWrite, so two records that
        /// differ only there print the same line.
        /// </summary>
        public override string ToString()
        {
            // A null nullable metric concatenates as an empty string, giving ", ," in the output.
            return ClassVersion + ", " + ProgramDataFolderSize + ", " + TransferInterfaceFolderSize + ", " + 
                HistoryFolderSize + ", " + LogsFolderSize + ", " + ProvidersRun + ", " + ProvidersElapsedTime + ", " + 
                PeakMemoryUsage + ", " + AverageCpuUsage + ", " + AverageIORead + ", " + AverageIOWrite;
        }

        /// <summary>
        /// DateTime and ClassVersion are left out, so two snapshots with the same measurements
        /// compare equal whatever their timestamps.
        /// </summary>
        protected bool Equals(StatusDataClass other)
        {
            return ProgramDataFolderSize.Equals(other.ProgramDataFolderSize) &&
                   TransferInterfaceFolderSize.Equals(other.TransferInterfaceFolderSize) &&
                   HistoryFolderSize.Equals(other.HistoryFolderSize) &&
                   LogsFolderSize.Equals(other.LogsFolderSize) &&
                   ProvidersRun == other.ProvidersRun &&
                   ProvidersElapsedTime == other.ProvidersElapsedTime &&
                   PeakCpuUsage.Equals(other.PeakCpuUsage) &&
                   AverageCpuUsage.Equals(other.AverageCpuUsage) &&
                   PeakMemoryUsage.Equals(other.PeakMemoryUsage) &&
                   AverageMemoryUsage.Equals(other.AverageMemoryUsage) &&
                   PeakIORead.Equals(other.PeakIORead) &&
                   AverageIORead.Equals(other.AverageIORead) &&
                   PeakIOWrite.Equals(other.PeakIOWrite) &&
                   AverageIOWrite.Equals(other.AverageIOWrite);
        }

        /// <summary>
        /// The exact type check keeps a derived record from comparing equal to a base one, keeping
        /// Equals symmetric.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((StatusDataClass)obj);
        }

        /// <summary>
        /// Hashes exactly the fields Equals compares; add or drop a field in both places together
        /// or equal objects may hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            // Multiplying by 397 overflows on purpose; unchecked keeps that from throwing in a
            // checked build.
            unchecked
            {
                var hashCode = ProgramDataFolderSize.GetHashCode();
                hashCode = (hashCode * 397) ^ TransferInterfaceFolderSize.GetHashCode();
                hashCode = (hashCode * 397) ^ HistoryFolderSize.GetHashCode();
                hashCode = (hashCode * 397) ^ LogsFolderSize.GetHashCode();
                // ProvidersRun is already an int, so it is mixed in directly without GetHashCode.
                hashCode = (hashCode * 397) ^ ProvidersRun;
                hashCode = (hashCode * 397) ^ ProvidersElapsedTime.GetHashCode();
                // A null nullable value hashes to 0, matching Equals treating two nulls as equal.
                hashCode = (hashCode * 397) ^ PeakCpuUsage.GetHashCode();
                hashCode = (hashCode * 397) ^ AverageCpuUsage.GetHashCode();
                hashCode = (hashCode * 397) ^ PeakMemoryUsage.GetHashCode();
                hashCode = (hashCode * 397) ^ AverageMemoryUsage.GetHashCode();
                hashCode = (hashCode * 397) ^ PeakIORead.GetHashCode();
                hashCode = (hashCode * 397) ^ AverageIORead.GetHashCode();
                hashCode = (hashCode * 397) ^ PeakIOWrite.GetHashCode();
                hashCode = (hashCode * 397) ^ AverageIOWrite.GetHashCode();
                return hashCode;
            }
        }
    }
}
