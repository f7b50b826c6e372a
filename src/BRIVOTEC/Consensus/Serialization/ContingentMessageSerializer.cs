using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Security.Data;
using DRATAVEL.Data;
using DRATAVEL.Serialization;
using Serialization.OBTANOR;

namespace BRIVOTEC.Consensus.Serialization
{
    /// <summary>
    /// Encodes and decodes the contingent's messages (insert, congregate, master, query, attach,
    /// quota, status, synchronize, certificate and failure) as a flags byte telling which of the message's optional
    /// fields follow, then those fields. Repository records (attach parameters and results, query
    /// parameters) travel in the repository's own binary coding.
    /// </summary>
    public class ContingentMessageSerializer : IMessageSerializer
    {
        public void Serialize(MessageWriter writer, Message message)
        {
            switch (message)
            {
                case InsertRequest insert:
                    WriteFlags(writer, insert.Key, insert.Routing, insert.Attachments, insert.Waiters);
                    WriteKey(writer, insert.Key);
                    WriteRouting(writer, insert.Routing);
                    WriteRecords(writer, insert.Attachments);
                    if (insert.Waiters != null) writer.WriteAddressList(insert.Waiters);
                    break;
                case MasterMessage master:
                    WriteFlags(writer, master.Key, master.List);
                    WriteKey(writer, master.Key);
                    if (master.List != null) MasterListSerializer.Write(writer, master.List);
                    writer.Write((int)master.Disposition);
                    writer.WriteTimestamp(master.LastModified);
                    break;
                case QueryMessage query:
                    WriteFlags(writer, query.Key, query.Parameters, query.Attachments);
                    WriteKey(writer, query.Key);
                    if (query.Parameters != null) WriteRecord(writer, query.Parameters);
                    WriteRecords(writer, query.Attachments);
                    break;
                case AttachMessage attach:
                    WriteFlags(writer, attach.Key, attach.Radicals, attach.Results);
                    WriteKey(writer, attach.Key);
                    WriteRecords(writer, attach.Radicals);
                    WriteRecords(writer, attach.Results);
                    break;
                case QuotaControlMessage quota:
                    WriteFlags(writer, quota.Promises);
                    writer.Write((int)quota.Action);
                    writer.Write(quota.BytesAffected);
                    if (quota.Promises != null)
                    {
                        var endpoints = new NetworkMessageSerializer();
                        writer.WriteRecordCount(quota.Promises.Count);
                        foreach (var promise in quota.Promises)
                        {
                            endpoints.SerializeServiceEndpointDescriptor(writer, promise.Provider);
                        }
                    }
                    break;
                case StatusMessage status:
                    WriteFlags(writer, status.Certificate, status.Routing, status.OtherCertificates);
                    writer.Write((int)status.Intent);
                    writer.WriteTimestamp(status.LastRTS);
                    if (status.Certificate != null) writer.WriteCertificate(status.Certificate);
                    WriteRouting(writer, status.Routing);
                    WriteCertificates(writer, status.OtherCertificates);
                    break;
                case CertificateMessage certificates:
                    WriteFlags(writer, certificates.Certificates);
                    WriteCertificates(writer, certificates.Certificates);
                    break;
                case SynchronizeMessage synchronize:
                    WriteFlags(writer, synchronize.Lost, synchronize.Certificate, synchronize.Routing);
                    writer.WriteTimestamp(synchronize.Last);
                    if (synchronize.Lost != null)
                    {
                        writer.WriteRecordCount(synchronize.Lost.Length);
                        foreach (var key in synchronize.Lost) WriteKey(writer, key);
                    }
                    if (synchronize.Certificate != null) writer.WriteCertificate(synchronize.Certificate);
                    WriteRouting(writer, synchronize.Routing);
                    break;
                case CongregateMessage congregate:
                    WriteFlags(writer, congregate.Key, congregate.Tokens, congregate.Reports, congregate.Routing, congregate.Waiters);
                    writer.Write((int)congregate.Direction);
                    WriteKey(writer, congregate.Key);
                    if (congregate.Tokens != null)
                    {
                        writer.WriteRecordCount(congregate.Tokens.Length);
                        foreach (var token in congregate.Tokens) WriteToken(writer, token);
                    }
                    if (congregate.Reports != null)
                    {
                        writer.WriteRecordCount(congregate.Reports.Length);
                        foreach (var report in congregate.Reports)
                        {
                            writer.WriteAddress(report.Subject);
                            writer.WriteAddressList(report.Issuers);
                        }
                    }
                    if (congregate.Routing != null)
                    {
                        writer.WriteRecordCount(congregate.Routing.Length);
                        foreach (var record in congregate.Routing)
                        {
                            writer.WriteAddress(record.Address);
                            WriteFlags(writer, record.Routing);
                            WriteRouting(writer, record.Routing);
                        }
                    }
                    if (congregate.Waiters != null) writer.WriteAddressList(congregate.Waiters);
                    break;
                case FailureMessage failure:
                    WriteFlags(writer, failure.ReasonText);
                    writer.Write((int)failure.ReasonCode);
                    if (failure.ReasonText != null) writer.Write(failure.ReasonText);
                    break;
                default:
                    throw new NotSupportedException("E4783-08: message [" + message + "] serialization was not supported by [" + GetType().Name + "].");
            }
        }

        public Message Deserialize(MessageType type, MessageReader reader)
        {
            int flags = reader.ReadByte();

            switch (type.TypeID)
            {
                case InsertRequest.TypeID:
                    return new InsertRequest
                    {
                        Key = Has(flags, 0) ? ReadKey(reader) : null,
                        Routing = Has(flags, 1) ? ReadRouting(reader) : null,
                        Attachments = Has(flags, 2) ? ReadRecords<AttachParameters>(reader).ToArray() : null,
                        Waiters = Has(flags, 3) ? reader.ReadAddressList().ToArray() : null,
                    };
                case MasterMessage.TypeID:
                    return new MasterMessage
                    {
                        Key = Has(flags, 0) ? ReadKey(reader) : null,
                        List = Has(flags, 1) ? MasterListSerializer.Read(reader) : null,
                        Disposition = (MasterDisposition)reader.ReadInt32(),
                        LastModified = reader.ReadTimestamp(),
                    };
                case QueryMessage.TypeID:
                    return new QueryMessage
                    {
                        Key = Has(flags, 0) ? ReadKey(reader) : null,
                        Parameters = Has(flags, 1) ? ReadRecord<QueryParameters>(reader) : null,
                        Attachments = Has(flags, 2) ? ReadRecords<AttachResult>(reader) : null,
                    };
                case AttachMessage.TypeID:
                    return new AttachMessage
                    {
                        Key = Has(flags, 0) ? ReadKey(reader) : null,
                        Radicals = Has(flags, 1) ? ReadRecords<AttachParameters>(reader) : null,
                        Results = Has(flags, 2) ? ReadRecords<AttachResult>(reader) : null,
                    };
                case QuotaControlMessage.TypeID:
                    var quota = new QuotaControlMessage
                    {
                        Action = (QuotaInquiryAction)reader.ReadInt32(),
                        BytesAffected = reader.ReadInt64(),
                    };
                    if (Has(flags, 0))
                    {
                        var endpoints = new NetworkMessageSerializer();
                        var count = reader.ReadRecordCount();
                        quota.Promises = new List<QuotaPromise>();
                        for (int i = 0; i < count; i++)
                        {
                            quota.Promises.Add(new QuotaPromise { Provider = endpoints.DeserializeServiceEndpointDescriptor(reader) });
                        }
                    }
                    return quota;
                case StatusMessage.TypeID:
                    var status = new StatusMessage
                    {
                        Intent = (StatusIntent)reader.ReadInt32(),
                        LastRTS = reader.ReadTimestamp(),
                    };
                    if (Has(flags, 0)) status.Certificate = reader.ReadCertificate();
                    if (Has(flags, 1)) status.Routing = ReadRouting(reader);
                    if (Has(flags, 2)) status.OtherCertificates = ReadCertificates(reader);
                    return status;
                case CertificateMessage.TypeID:
                    return new CertificateMessage { Certificates = Has(flags, 0) ? ReadCertificates(reader) : null };
                case SynchronizeMessage.TypeID:
                    var synchronize = new SynchronizeMessage { Last = reader.ReadTimestamp() };
                    if (Has(flags, 0))
                    {
                        synchronize.Lost = new ConsensusKey[reader.ReadRecordCount()];
                        for (int i = 0; i < synchronize.Lost.Length; i++) synchronize.Lost[i] = ReadKey(reader);
                    }
                    if (Has(flags, 1)) synchronize.Certificate = reader.ReadCertificate();
                    if (Has(flags, 2)) synchronize.Routing = ReadRouting(reader);
                    return synchronize;
                case CongregateMessage.TypeID:
                    var congregate = new CongregateMessage { Direction = (CongregationDirection)reader.ReadInt32() };
                    if (Has(flags, 0)) congregate.Key = ReadKey(reader);
                    if (Has(flags, 1))
                    {
                        congregate.Tokens = new CongregationToken[reader.ReadRecordCount()];
                        for (int i = 0; i < congregate.Tokens.Length; i++) congregate.Tokens[i] = ReadToken(reader);
                    }
                    if (Has(flags, 2))
                    {
                        congregate.Reports = new Report[reader.ReadRecordCount()];
                        for (int i = 0; i < congregate.Reports.Length; i++) congregate.Reports[i] = new Report(reader.ReadAddress(), reader.ReadAddressList());
                    }
                    if (Has(flags, 3))
                    {
                        congregate.Routing = new RoutingRecord[reader.ReadRecordCount()];
                        for (int i = 0; i < congregate.Routing.Length; i++)
                        {
                            var candidate = new Candidate { Address = reader.ReadAddress() };
                            if (Has(reader.ReadByte(), 0)) candidate.Routing = ReadRouting(reader);
                            congregate.Routing[i] = new RoutingRecord(candidate);
                        }
                    }
                    if (Has(flags, 4)) congregate.Waiters = reader.ReadAddressList().ToArray();
                    return congregate;
                case FailureMessage.TypeID:
                    return new FailureMessage
                    {
                        ReasonCode = (FailureReasonCode)reader.ReadInt32(),
                        ReasonText = Has(flags, 0) ? reader.ReadString() : null,
                    };
                default:
                    throw new NotSupportedException("E4783-12: message-type [" + type + "] was not supported.");
            }
        }

        // Bit i of the flags byte tells that optional field i is present (not null).
        private static void WriteFlags(MessageWriter writer, params object[] fields)
        {
            int flags = 0;
            for (int i = 0; i < fields.Length; i++) flags |= fields[i] == null ? 0 : 1 << i;
            writer.Write((byte)flags);
        }

        private static bool Has(int flags, int field) => 0 != (flags & (1 << field));

        private static void WriteKey(MessageWriter writer, ConsensusKey key)
        {
            if (key != null) writer.WriteBuffer(key.Bytes);
        }

        private static ConsensusKey ReadKey(MessageReader reader) => ConsensusKeyFactory.FromBytes(reader.ReadBuffer());

        private static void WriteRouting(MessageWriter writer, RoutingVector routing)
        {
            if (routing == null) return;
            writer.Write(routing.Version);
            writer.Write(routing.Quotient);
            var weights = routing.Weights ?? new long[0];
            writer.WriteRecordCount(weights.Length);
            foreach (var weight in weights) writer.Write(weight);
        }

        private static RoutingVector ReadRouting(MessageReader reader)
        {
            var version = reader.ReadInt64();
            var quotient = reader.ReadInt64();
            var weights = new long[reader.ReadRecordCount()];
            for (int i = 0; i < weights.Length; i++) weights[i] = reader.ReadInt64();
            return new RoutingVector(version, quotient, weights);
        }

        private static void WriteRecord(MessageWriter writer, object record)
            => writer.WriteBuffer(CUBE4450Serializer.Instance.SerializeToArray(record));

        private static T ReadRecord<T>(MessageReader reader)
            => CUBE4450Serializer.Instance.DeserializeFromBuffer<T>(reader.ReadBuffer());

        private static void WriteRecords<T>(MessageWriter writer, IEnumerable<T> records)
        {
            if (records == null) return;
            var list = records.ToList();
            writer.WriteRecordCount(list.Count);
            foreach (var record in list) WriteRecord(writer, record);
        }

        private static List<T> ReadRecords<T>(MessageReader reader)
        {
            var count = reader.ReadRecordCount();
            var result = new List<T>(Math.Min(count, 256));
            for (int i = 0; i < count; i++) result.Add(ReadRecord<T>(reader));
            return result;
        }

        // A congregation token: its optional fields flagged as a message's are.
        private static void WriteToken(MessageWriter writer, CongregationToken token)
        {
            WriteFlags(writer, token.AcceptedCycle, token.Address, token.AttachmentsPending, token.MasterListExisting, token.Routing);
            if (token.AcceptedCycle != null) writer.WriteAddressList(token.AcceptedCycle.Members);
            if (token.Address != null) writer.WriteAddress(token.Address);
            WriteRecords(writer, token.AttachmentsPending);
            if (token.MasterListExisting != null) MasterListSerializer.Write(writer, token.MasterListExisting);
            WriteRouting(writer, token.Routing);
            writer.Write(token.Score);
            writer.WriteTimestamp(token.TimeCreated);
            writer.WriteTimestamp(token.LastModified);
        }

        private static CongregationToken ReadToken(MessageReader reader)
        {
            int flags = reader.ReadByte();
            var token = new CongregationToken();
            if (Has(flags, 0)) token.AcceptedCycle = new CycleIdentifier(reader.ReadAddressList());
            if (Has(flags, 1)) token.Address = reader.ReadAddress();
            if (Has(flags, 2)) token.AttachmentsPending = ReadRecords<AttachParameters>(reader).ToArray();
            if (Has(flags, 3)) token.MasterListExisting = MasterListSerializer.Read(reader);
            if (Has(flags, 4)) token.Routing = ReadRouting(reader);
            token.Score = reader.ReadDouble();
            token.TimeCreated = reader.ReadTimestamp();
            token.LastModified = reader.ReadTimestamp();
            return token;
        }

        private static void WriteCertificates(MessageWriter writer, Certificate[] certificates)
        {
            if (certificates == null) return;
            writer.WriteRecordCount(certificates.Length);
            foreach (var certificate in certificates) writer.WriteCertificate(certificate);
        }

        private static Certificate[] ReadCertificates(MessageReader reader)
        {
            var result = new Certificate[reader.ReadRecordCount()];
            for (int i = 0; i < result.Length; i++) result[i] = reader.ReadCertificate();
            return result;
        }
    }
}
