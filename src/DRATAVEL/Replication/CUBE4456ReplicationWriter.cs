/*
 * Applies a sequence of replication records to a database. It runs every record through one open
 * command context and sends each to a stored procedure chosen by its type. Record order matters:
 * an anchor starts a fresh State, an attachment stores its computed key there, and later
 * access-control and signature records use that key. Before a signature is written, its
 * certificate is resolved through CertificateCache, which may call back to read the certificate
 * content from the database. Content not stored in the catalog must pass through ContentToCache
 * and produce a matching key before it is reported.
 */
namespace DRATAVEL.Replication
{
    using Common;
    using Common.Data;
    using System;
    using System.Data;

    using DORLERIA;

    using DRATAVEL.Converters;
    using DRATAVEL.Data;
    using DRATAVEL.Exceptions;
    using DRATAVEL.Replication.Data;
    using DRATAVEL.Serialization;
    using DRATAVEL.SQL.Abstract;

    using System.Security.Cryptography.X509Certificates;
    using DRATAVEL.Security;

    public class CUBE4456ReplicationWriter
        : DatabaseAccessorBase, IReplicationWriter
    {
        private Func<IDbConnection> ConnectionFactory { get; }

        public DRATAVEL.Security.IRepositoryCertificateCache? CertificateCache { get; set; }

        /// <summary>
        /// It may be left null; WriteContent then throws NotSupportedException for any non-catalog
        /// record that carries bytes.
        /// </summary>
        public Func<byte[], byte[]> ContentToCache { get; set; }

        public CUBE4456ReplicationWriter(Func<IDbConnection> factory)
            : base(factory)
        {
        }

        protected bool Verbose
        {
            get { return ClassTrace.IsTraceEnabled(GetType()); }
        }

        public void Write(ReplicationWriteParameters p)
        {
            // state stays null until the first anchor. An attachment, access-control or signature
            // record that comes before any anchor therefore fails with a null reference.
            State state = null!;

            using (var db = OpenDatabase())
            {
                foreach (var r in p.Records)
                {
                    Trace(Verbose, $"M4708-03: writing record {r.ToDebugString()} ...",
                        ObjectDebugFormatter.ToDebugString(r));

                    switch (r)
                    {
                        case DRATAVEL.Replication.Data.AnchorReplicationRecord anchor:
                            {
                                WriteAnchor(db, anchor);

                                // Each anchor replaces the state, so later records refer only to
                                // the most recent anchor and to the attachment written after it.
                                state = new State(anchor);

                                break;
                            }
                        // Retention and content records are written without touching the state.
                        case DRATAVEL.Replication.Data.RetentionReplicationRecord retention:
                            {
                                WriteRetention(db, retention);

                                break;
                            }
                        case DRATAVEL.Replication.Data.AttachmentReplicationRecord attachment:
                            {
                                WriteAttachment(db, state, attachment);

                                break;
                            }
                        case DRATAVEL.Replication.Data.AccessControlReplicationRecord accesscontrol:
                            {
                                WriteAccessControl(db, state, accesscontrol);

                                break;
                            }
                        case DRATAVEL.Replication.Data.ContentReplicationRecord content:
                            {
                                WriteContent(db, content);

                                break;
                            }
                        case DRATAVEL.Replication.Data.SignatureReplicationRecord signature:
                            {
                                WriteSignature(db, state, signature);

                                break;
                            }
                        case DRATAVEL.Replication.Data.PolicyReplicationRecord policy:
                            {
                                WritePolicy(db, state, policy);

                                break;
                            }
                        default:
                            {
                                Warning(true, $"W4460-05: CUBE replication record [{r}] was not used.");

                                break;
                            }
                    }
                }
            }
        }

        private void WriteAnchor(DbCommandContext db, DRATAVEL.Replication.Data.AnchorReplicationRecord anchor)
        {
            db.PrepareProcedure("CUBE_P_RW_Anchor");

            db.AddParameter("AnchorKey", anchor.AnchorKey);
            db.AddParameter("AnchorKey20", anchor.AnchorKey.To20String());
            db.AddDateTimeParameter("Timestamp", anchor.RTS);

            TraceSQL(db, "M4460-06: CUBE replication [CUBE_P_RW_Anchor]:");

            db.Command.ExecuteNonQuery();
        }

        private void WriteAttachment(DbCommandContext db, State state, DRATAVEL.Replication.Data.AttachmentReplicationRecord attachment)
        {
            // The attachment key is computed locally from the anchor key, content key, content
            // type and content index, rather than taken from the record.
            byte[] attachmentkey
                = new AttachmentSerializer().ComputeAttachmentKey(
                    new AttachmentToBeSigned(
                        attachment.AnchorKey,
                        attachment.ContentKey,
                        attachment.ContentType,
                        attachment.ContentIndex));

            db.PrepareProcedure("CUBE_P_RW_Attachment");

            db.AddParameter("AnchorKey", attachment.AnchorKey);
            db.AddParameter("AnchorKey20", DigestFormatter.To20String(attachment.AnchorKey));
            db.AddParameter("AttachmentKey", attachmentkey);
            db.AddParameter("AttachmentKey20", attachmentkey.To20String());
            db.AddParameter("ContentKey", attachment.ContentKey);
            db.AddParameter("ContentKey20", DigestFormatter.To20String(attachment.ContentKey));
            db.AddParameter("ContentType", attachment.ContentType);
            db.AddParameter("ContentIndex", attachment.ContentIndex);
            db.AddDateTimeParameter("InsertTime", attachment.InsertTime);
            db.AddDateTimeParameter("UpdateTime", attachment.UpdateTime);
            db.AddDateTimeParameter("DeleteTime", attachment.DeleteTime);
            db.AddParameter("Content", attachment.Content);

            TraceSQL(db, "M4460-08: CUBE replication [CUBE_P_RW_Attachment]:");

            // The procedure must return a value that unboxes to int; a null or differently typed
            // scalar throws here.
            int attachmentid = (int)db.Command.ExecuteScalar();

            // The key stored here is what later access-control and signature records send as
            // AttachmentKey.
            state.SetAttachmentID(attachmentid);
            state.SetAttachmentKey(attachmentkey);
        }

        private void WriteAccessControl(DbCommandContext db, State state, DRATAVEL.Replication.Data.AccessControlReplicationRecord accesscontrol)
        {
            db.PrepareProcedure("CUBE_P_RW_AccessControl");

            // This uses the key of the latest attachment since the last anchor. If no attachment
            // was written after that anchor, AttachmentKey is still null.
            db.AddParameter("AttachmentKey", state.AttachmentKey);
            db.AddParameter("UserName", accesscontrol.UserName);

            db.AddDateTimeParameter("CreatedTime", accesscontrol.CreatedTime);

            db.AddParameter("Privilege", accesscontrol.Privilege);

            TraceSQL(db, "M4460-09: CUBE replication [CUBE_P_RW_AccessControl]:");

            db.Command.ExecuteNonQuery();
        }

        private void WritePolicy(DbCommandContext db, State state, PolicyReplicationRecord policy)
        {
            db.PrepareProcedure("CUBE_P_RW_Policy");

            db.AddParameter("PolicyKey", policy.PolicyKey);
            db.AddParameter("PolicyOwner", policy.PolicyOwner);
            db.AddParameter("StorageGroup", policy.StorageGroup);

            db.AddDateTimeParameter("CreatedTime", policy.CreatedTime);

            db.AddDateTimeParameter("LastCollected", policy.LastCollected);

            db.AddParameter("BSUsed", policy.BSUsed);
            db.AddParameter("BSPurchased", policy.BSPurchased);

            TraceSQL(db, "M4460-10: CUBE replication [CUBE_P_RW_Policy]:");

            db.Command.ExecuteNonQuery();
        }

        private void WriteSignature(DbCommandContext db, State state, DRATAVEL.Replication.Data.SignatureReplicationRecord signature)
        {
            Exception? error = null;

            // The certificate is registered before the signature row, and its CertificateID is
            // stored with the signature. If this step throws, no signature call is made and
            // nothing is traced.
            CertificateStatus csts = WriteCertificate(db, signature.CertificateContentKey);

            try
            {
                {
                    db.PrepareProcedure("CUBE_P_RW_Signature");

                    db.AddParameter("AttachmentKey", state.AttachmentKey);

                    db.AddDateTimeParameter("AttachTime", signature.AttachTime);
                    db.AddDateTimeParameter("SignatureTime", signature.SignatureTime);

                    db.AddParameter("SignatureMethod", signature.SignatureMethod);
                    db.AddParameter("SignatureData", signature.SignatureData);
                    db.AddParameter("KeyIdentifier", signature.KeyIdentifier);
                    db.AddParameter("AlgorithmOID", signature.AlgorithmOID);
                    db.AddParameter("PublicKeyInfo", signature.PublicKeyInfo);
                    db.AddParameter("KeyBitSize", signature.KeyBitSize);
                    db.AddParameter("CertificateID", csts.CertificateID);

                    db.Command.ExecuteNonQuery();
                }
            }
            catch (Exception x)
            {
                // The exception is kept so that the trace in finally can include it, and the bare
                // throw keeps the original stack trace.
                error = x;

                throw;
            }
            finally
            {
                TraceSQL(db, "M4460-11: CUBE replication [CUBE_P_RW_Signature]:", error);
            }
        }

        private CertificateStatus WriteCertificate(DbCommandContext db, byte[] contentkey)
        {
            // A certificate cache must be set before any signature record is written.
            Check(CertificateCache is not null, "E4727-08: certificate cache required.");

            // ReadCertificate is passed as a callback; the cache decides whether it is invoked for
            // this content key.
            var parameters = CertificateConverter.GetCertificateParameters(
                CertificateCache.LookupContext(
                        contentkey,
                        () => ReadCertificate(db, contentkey)
                    )
                );

            var result = CertificateRegister(parameters);

            return result;
        }

        private X509Certificate2 ReadCertificate(DbCommandContext db, byte[] contentkey)
        {
            // The certificate bytes are read from the database by content key, so a content record
            // carrying them must already be stored there.
            ContentReplicationRecord content = ReadContentRecord(db, contentkey);

            if (content.Content is null)
                throw new DRATAVEL.Exceptions.ContentUnavailableException("E4708-10: certificate content unavailable.", null);

            var result = new X509Certificate2(content.Content);

            return result;
        }

        private void WriteRetention(DbCommandContext db, DRATAVEL.Replication.Data.RetentionReplicationRecord retention)
        {
            db.PrepareProcedure("CUBE_P_RW_Retention");

            db.AddDateTimeParameter("StartTime", retention.StartTime);
            db.AddDateTimeParameter("EndTime", retention.EndTime);
            db.AddParameter("ItemKind", retention.ItemKind);

            db.AddParameter("PolicyKey", retention.PolicyKey);
            db.AddParameter("ItemKey", retention.ItemKey);

            TraceSQL(db, "U4710-01: CUBE replication [CUBE_P_RW_Retention]:");

            db.Command.ExecuteNonQuery();
        }

        private void WriteContent(DbCommandContext db,  ContentReplicationRecord content)
        {
            // Catalog content is sent to the database together with its bytes; any other content
            // must go through ContentToCache.
            bool toCatalog = (content.Disposition & ContentRecordDisposition.StoredInCatalog) != 0;

            if (!toCatalog)
            {
                if (content.Content is not null)
                {
                    // For non-catalog content, the value returned by ContentToCache must equal the
                    // record's ContentKey byte for byte, or writing stops with an
                    // ApplicationException. Content without bytes is only traced, and its report
                    // is still sent.
                    if (ContentToCache is null)
                    {
                        throw new NotSupportedException("E4739-13: content cache not supported.");
                    }
                    else if (ByteArrayComparer.CompareS(content.ContentKey, ContentToCache(content.Content)) != 0)
                    {
                        throw new ApplicationException("E4739-14: content cache writing mismatch.");
                    }
                }
                else
                {
                    Trace(false, $"W5128-02: content {content.ContentKey.To20String()} not present.");
                }
            }

            db.PrepareProcedure("CUBE_P_ContentReport");

            db.AddParameter("UserName", "replicator");
            db.AddParameter("Action", "ReplicationWrite");
            db.AddParameter("ContentKey", content.ContentKey);
            db.AddParameter("ContentKey20", content.ContentKey.To20String());
            db.AddParameter("ContentLength", content.ContentLength);
            // Bytes are sent only for catalog content; otherwise only the key and length reach the
            // database.
            db.AddParameter("Content", toCatalog ? content.Content : null);

            TraceSQL(db, "M4708-09: CUBE replication [CUBE_P_ContentReport]:");

            db.Command.ExecuteNonQuery();
        }

        #region Members

        /// <summary>
        /// Per-anchor context shared by the records that follow an anchor, up to the next one.
        /// </summary>
        private class State
        {
            public AnchorReplicationRecord Anchor { get; }

            public AttachmentReplicationRecord? Attachment { get; }

            public int AttachmentID { get; private set; }

            public byte[] AttachmentKey { get; private set; }

            public State(AnchorReplicationRecord anchor)
            {
                Anchor = anchor;
            }

            public void SetAttachmentID(int id)
            {
                AttachmentID = id;
            }

            public void SetAttachmentKey(byte[] attachmentkey)
            {
                AttachmentKey = attachmentkey;
            }
        }

        #endregion
    }
}
