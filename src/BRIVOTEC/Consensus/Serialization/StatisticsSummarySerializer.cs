/*
 * Writes and reads a StatisticsSummary as a versioned binary frame through NetworkFrameWriter and
 * NetworkFrameReader. Deserialize reads the fields in the same order Serialize writes them, so any
 * change to the fields has to be made in both methods. A frame whose version differs from
 * CurrentVersion is rejected before any field is read.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network.Physical.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using static Serialization.OBTANOR.BinaryReaderWriterExtensions;

namespace BRIVOTEC.Consensus.Serialization
{
	public static class StatisticsSummarySerializer
	{
		/// <summary>
		/// Gets the current version.
		/// </summary>
		/// <value>The current version.</value>
		public const ushort CurrentVersion = 4773;

		public static void Serialize(
			Stream output,
			StatisticsSummary summary)
		{
			using (var writer = new NetworkFrameWriter(output, true))
			{
				// The version goes first so that Deserialize can reject a frame before it reads
				// any field.
				writer.Write(CurrentVersion);
				writer.Write(summary.ContingentName);
				writer.WriteTimestamp(summary.Timestamp);
				writer.WriteBuffer(summary.Address);
				writer.Write(summary.TotalNumberOfKeys);
				writer.Write(summary.IntervalQuotient);
				writer.Write(summary.AffinityAverage);
				// The bucket count is written as a variable-length int and is followed by each
				// bucket's Affinity and NumberOfKeys.
				writer.WriteVarInt32(summary.Buckets.Length);
				foreach (var bucket in summary.Buckets)
				{
					writer.Write(bucket.Affinity);
					writer.Write(bucket.NumberOfKeys);
				}
			}
		}

		public static StatisticsSummary Deserialize(Stream input)
		{
			var summary = new StatisticsSummary();
			using (var reader = new NetworkFrameReader(input, true))
			{
				var version = reader.ReadUInt16();
				// Only the exact CurrentVersion is accepted; any older or newer frame throws
				// NotSupportedException.
				if (version != CurrentVersion)
					throw new NotSupportedException($"E4773-01: serialization version {version} was not supported.");

				summary.ContingentName = reader.ReadString();
				summary.Timestamp = reader.ReadTimestamp();
				summary.Address = reader.ReadBuffer();
				summary.TotalNumberOfKeys = reader.ReadInt32();
				summary.IntervalQuotient = reader.ReadInt32();
				summary.AffinityAverage = reader.ReadDouble();

				var length = reader.ReadVarInt32();
				// A negative count is rejected before the loop; a count of zero gives an empty
				// Buckets array.
				if (length < 0)
					throw new InvalidDataException($"E4773-02: bucket count {length} was not valid.");

				var buckets = new List<StatisticsBucket>();

				for (var i = 0; i < length; i++)
				{
					var bucket = new StatisticsBucket();
					bucket.Affinity = reader.ReadDouble();
					// NumberOfKeys is read as a 64-bit integer, matching the per-bucket value that
					// Serialize writes.
					bucket.NumberOfKeys = reader.ReadInt64();
					buckets.Add(bucket);
				}

				summary.Buckets = buckets.ToArray();
			}
			return summary;
		}
	}
}
