using System;
using System.IO;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Consensus.Serialization
{
    /// <summary>
    /// The header frames at the start of a replication request body (the parameters) and of its
    /// response body (the result). The records follow the header in the same stream, so each
    /// header is read exactly and the stream is left open.
    /// </summary>
    public static class ReplicationFrameSerializer
    {
        public const ushort CurrentVersion = 4755;

        /// <summary>
        /// What a replication request asks for (ConsensusReplicationParameters.Action).
        /// </summary>
        public enum RequestAction
        {
            Pull = 1,
            Push = 2,
        }

        /// <summary>
        /// How a replication request ended (ConsensusReplicationResult.Status).
        /// </summary>
        public enum RequestStatus
        {
            OK = 0,
            Failed = 1,
        }

        public static void SerializeParameters(ConsensusReplicationParameters parameters, Stream output)
        {
            using (var writer = new NetworkFrameWriter(output, true))
            {
                writer.Write(CurrentVersion);
                writer.Write(parameters.Action);
                writer.WriteBuffer(parameters.ConsensusKey);
                writer.WriteTimestamp(parameters.RTSAfter);
                writer.WriteTimestamp(parameters.RTSBefore);
                writer.WriteRecordCount(parameters.NumberOfRecords);
                writer.Write(parameters.RID);
            }
        }

        public static ConsensusReplicationParameters DeserializeParameters(Stream input)
        {
            using (var reader = new NetworkFrameReader(input, true))
            {
                ReadVersion(reader);
                return new ConsensusReplicationParameters
                {
                    Action = reader.ReadInt32(),
                    ConsensusKey = reader.ReadBuffer(),
                    RTSAfter = reader.ReadTimestamp(),
                    RTSBefore = reader.ReadTimestamp(),
                    NumberOfRecords = reader.ReadRecordCount(),
                    RID = reader.ReadInt32(),
                };
            }
        }

        public static void SerializeResult(ConsensusReplicationResult result, Stream output)
        {
            using (var writer = new NetworkFrameWriter(output, true))
            {
                writer.Write(CurrentVersion);
                writer.Write(result.Status);
                writer.WriteBuffer(result.ConsensusKey);
                writer.WriteRecordCount(result.NumberOfRecords);
                writer.Write(result.RID);
            }
        }

        public static ConsensusReplicationResult DeserializeResult(Stream input)
        {
            using (var reader = new NetworkFrameReader(input, true))
            {
                ReadVersion(reader);
                return new ConsensusReplicationResult
                {
                    Status = reader.ReadInt32(),
                    ConsensusKey = reader.ReadBuffer(),
                    NumberOfRecords = reader.ReadRecordCount(),
                    RID = reader.ReadInt32(),
                };
            }
        }

        private static void ReadVersion(NetworkFrameReader reader)
        {
            var version = reader.ReadUInt16();
            if (version != CurrentVersion)
                throw new NotSupportedException($"E4755-12: replication frame version {version} was not supported.");
        }
    }
}
