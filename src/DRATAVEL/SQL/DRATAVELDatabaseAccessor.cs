using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using Common.Data;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;
using DRATAVEL.SQL.Abstract;

namespace DRATAVEL.SQL
{
    /* =============================================================== */
    public class DRATAVELDatabaseAccessor : DatabaseAccessorBase, IDRATAVELDA
    /* =============================================================== */
    {
        /* 0. Initialization
        -------------------------------------------------------------- */
        //
        // every procedure runs for the ticket; attachments are announced to the notification hub
        // (none where null)
        //
        public DRATAVELDatabaseAccessor (Func<IDbConnection> factory, IAuthorizationTicket ticket, INotificationManager notifications)
            : base (factory)
        {
            Ticket = ticket ?? new AuthorizationTicket { UserName = "anonymous" };
            Notifications = notifications;
        }

        // caller
        public IAuthorizationTicket Ticket { get; }

        // notification hub
        public INotificationManager Notifications { get; }

        /* 1. Functions
        -------------------------------------------------------------- */
        //
        // attach one item to the anchor; the subscribers of the anchor are notified
        //
        public AttachResult Attach (byte[] anchorkey, AttachParameters p, SignatureStatus signature)
        {
            var records = Call ("CUBE_P_Attach", db =>
            {
                db.AddParameter ("AnchorKey", anchorkey);
                db.AddParameter ("ActionCode", (int)p.ActionCode);
                db.AddParameter ("ContentType", p.ContentType);
                db.AddParameter ("ContentKey", p.ContentKey);
                db.AddParameter ("ContentIndex", p.Index);
                db.AddParameter ("Content", p.Content);
                db.AddDateTimeParameter ("Expires", p.Expires == default (DateTime) ? null : p.Expires);
                db.AddParameter ("SignerName", p.Signature?.UserName);
                db.AddParameter ("SignerKeyID", p.Signature?.KeyIdentifier);
                db.AddParameter ("SignatureMethod", (int?)p.Signature?.Method);
                // An untimed signature keeps no time (the engine has no year 1), so it reads back untimed and verifies.
                db.AddDateTimeParameter ("SignatureTime", p.Signature?.SignatureTime == default (DateTime) ? null : p.Signature?.SignatureTime);
                db.AddParameter ("VerifyData", p.Signature?.VerifyData);
                db.AddParameter ("SignatureValid", signature == null ? (int?)null : signature.IsValid ? 1 : 0);
                db.AddParameter ("AccessControl", p.AccessControl?.Entries?.Select (e => e.UserName + "=" + (int)e.Privilege).ToSeparatorList (";"));
            });

            var result = records.OfType<AttachResult> ().FirstOrDefault ();
            Check (result != null, "E4365-20: CUBE attach result was not received.");

            // the retention asked for with the attachment applies to its content
            if (result.Disposition != AttachDisposition.Failed && p.ContentKey != null && p.Retention != null)
            {
                foreach (var rp in p.Retention)
                    RetentionControl (p.ContentKey, rp.ActionCode, rp.PolicyName, RetentionKind.Content);
            }

            var recipients = records.OfType<NotificationRecipient> ().ToList ();
            if (Notifications != null && recipients.Count > 0)
            {
                Notifications.SendNotification (new NotificationIndication
                {
                    AnchorKey = anchorkey,
                    Recipients = recipients,
                });
            }

            return result;
        }

        //
        // attachments of the anchor
        //
        public QueryResponse Query (byte[] anchorkey, QueryParameters parameters)
        {
            parameters = parameters ?? new QueryParameters ();

            var records = Call ("CUBE_P_Query", db =>
            {
                db.AddParameter ("AnchorKey", anchorkey);
                db.AddDateTimeParameter ("After", parameters.After == default (DateTime) ? null : parameters.After);
                db.AddDateTimeParameter ("Before", parameters.Before == default (DateTime) ? null : parameters.Before);
                db.AddParameter ("ContentType", parameters.ContentType);
                db.AddParameter ("ContentIndex", parameters.ContentIndex);
                db.AddParameter ("Direction", (int)parameters.Direction);
                db.AddParameter ("Fetch", parameters.Fetch);
            });

            return new QueryResponse
            {
                AnchorKey = anchorkey,
                Attachments = records.OfType<AttachResult> ().ToList (),
            };
        }

        //
        // delete content: its retentions are released first
        //
        public DeleteResponse Delete (DeleteRequest request)
        {
            if (request.Retention != null)
            {
                foreach (var rp in request.Retention)
                    RetentionControl (request.ContentKey, RetentionAction.Unretain, rp.PolicyName, RetentionKind.Content);
            }

            Call ("CUBE_P_Delete", db => db.AddParameter ("ContentKey", request.ContentKey));

            return new DeleteResponse ();
        }

        //
        // retention of each affected item
        //
        public RetentionResponse Retain (RetentionRequest request)
        {
            var response = new RetentionResponse
            {
                Policies = new List<RetentionPolicyStatus> (),
                Results = new List<RetentionResult> (),
            };

            var keys = request.Affected?.StreamKeys ?? new List<byte[]> ();
            // the policies named as a PUT retains under them ("<user>:<group>", the user's own when none)
            var parameters = RetentionAggregator.ValidateParameters (request.Parameters, Ticket, request.Action).ToList ();

            if (request.Action == RetentionAction.PolicyListing)
            {
                response.Policies.AddRange (Call ("CUBE_P_RetentionControl", db => AddRetentionParameters (db, null, RetentionAction.PolicyListing, null, RetentionKind.Content))
                    .OfType<RetentionPolicyStatus> ());
                return response;
            }

            if (request.Action == RetentionAction.StreamListing)
            {
                // the streams each policy (storage group) retains, with their sizes
                foreach (var rp in parameters)
                {
                    response.Results.Add (new RetentionResult
                    {
                        Entries = new List<RetentionStatus> (),
                        StreamInfos = Call ("CUBE_P_RetentionControl", db => AddRetentionParameters (db, null, RetentionAction.StreamListing, rp.PolicyName, RetentionKind.Content))
                            .OfType<ContentStatus> ().Select (c => new RetentionStreamStatus { StreamKey = c.ContentKey, FileSize = c.ContentLength }).ToList (),
                    });
                }
                return response;
            }

            foreach (var key in keys)
            {
                var result = new RetentionResult { ItemKey = key, Entries = new List<RetentionStatus> (), StreamInfos = new List<RetentionStreamStatus> () };
                foreach (var rp in parameters)
                {
                    var action = rp.ActionCode == RetentionAction.Default ? request.Action : rp.ActionCode;
                    var records = Call ("CUBE_P_RetentionControl", db => AddRetentionParameters (db, key, action, rp.PolicyName, RetentionKind.Content));
                    result.Entries = records.OfType<RetentionStatus> ().ToList ();
                    response.Policies.AddRange (records.OfType<RetentionPolicyStatus> ());
                }
                response.Results.Add (result);
            }

            return response;
        }

        //
        // status items asked for (all where none)
        //
        public StatusResponse Status (StatusRequest request)
        {
            var records = Call ("CUBE_P_Status", db => db.AddParameter ("Actions", request?.Actions?.ToSeparatorList (",")));

            return new StatusResponse
            {
                UPN = Ticket.UserName,
                Items = records.ToList (),
            };
        }

        //
        // subscriptions to anchors
        //
        public SubscribeResponse Subscribe (SubscribeRequest request)
        {
            var response = new SubscribeResponse
            {
                Active = new StreamKeySet { StreamKeys = new List<byte[]> () },
                Results = new List<SubscriptionStatus> (),
            };

            foreach (var key in request?.Add?.StreamKeys ?? new List<byte[]> ())
                response.Results.AddRange (CallSubscribe (key, 1));
            foreach (var key in request?.Remove?.StreamKeys ?? new List<byte[]> ())
                response.Results.AddRange (CallSubscribe (key, 0));

            // the active subscriptions of the caller
            response.Active.StreamKeys.AddRange (CallSubscribe (null, 2).Select (e => e.AnchorKey));

            return response;
        }

        private IEnumerable<SubscriptionStatus> CallSubscribe (byte[] anchorkey, int action)
        {
            return Call ("CUBE_P_Subscribe", db =>
            {
                db.AddParameter ("AnchorKey", anchorkey);
                db.AddParameter ("Action", action);
            }).OfType<SubscriptionStatus> ().ToList ();
        }

        //
        // quota and vouchers
        //
        public QuotaResponse Quota (QuotaRequest request)
        {
            var records = Call ("CUBE_P_Quota", db =>
            {
                db.AddParameter ("Action", (int)request.Action);
                db.AddParameter ("AffectedUserName", request.AffectedUserName);
                db.AddParameter ("QuotaRequested", request.QuotaRequested);
                db.AddParameter ("CapacityRequested", request.CapacityRequested);
                db.AddParameter ("VoucherCode", request.VoucherCode);
                db.AddParameter ("UserNameRestriction", request.UserNameRestriction);
            });

            return new QuotaResponse { Items = records.ToList () };
        }

        //
        // group memberships
        //
        public GroupMemberResult[] Manifest (GroupMemberRecord[] records)
        {
            var result = new List<GroupMemberResult> ();
            foreach (var r in records)
            {
                result.AddRange (Call ("CUBE_P_GroupMemberRegister", db =>
                {
                    db.AddParameter ("GroupURI", r.GroupURI);
                    db.AddParameter ("MemberName", r.MemberName);
                    db.AddParameter ("RoleName", r.RoleName);
                    db.AddDateTimeParameter ("NotBefore", r.NotBefore == default (DateTime) ? null : r.NotBefore);
                    db.AddDateTimeParameter ("NotAfter", r.NotAfter == default (DateTime) ? null : r.NotAfter);
                    db.AddParameter ("SignerName", r.SignerName);
                    db.AddParameter ("SignerKeyID", r.SignerKeyID);
                    db.AddParameter ("Evidence", r.Evidence);
                }).OfType<GroupMemberResult> ());
            }
            return result.ToArray ();
        }

        //
        // access control entries: grant, revoke or query
        //
        public AccessControlResult[] Manifest (AccessControlRecord[] records)
        {
            var result = new List<AccessControlResult> ();
            foreach (var r in records)
            {
                result.AddRange (Call ("CUBE_P_AccessControl", db =>
                {
                    db.AddParameter ("AffectedUserName", r.UserName);
                    db.AddParameter ("Privilege", (int)r.Privilege);
                    db.AddParameter ("IsRevoke", r.IsRevoke ? 1 : 0);
                    db.AddParameter ("IsQuery", r.IsQuery ? 1 : 0);
                }).OfType<AccessControlResult> ());
            }
            return result.ToArray ();
        }

        //
        // permissions and groups of a user
        //
        public PermissionUserInfo PermissionsRead (string username)
        {
            var records = Call ("CUBE_P_PermissionsRead", db => db.AddParameter ("AffectedUserName", username));

            return new PermissionUserInfo
            {
                UserName = username,
                GroupURIs = records.OfType<GroupMemberResult> ().Select (e => e.GroupURI).ToList (),
                Permissions = records.OfType<PermissionRecord> ().Select (e => e.Permission).ToList (),
            };
        }

        //
        // host configuration
        //
        public ConfigurationResponse ConfigurationControl (ConfigurationRequest request)
        {
            var records = Call ("CUBE_P_ConfigurationControl", db =>
            {
                db.AddDateTimeParameter ("Timestamp", request.Timestamp);
                db.AddParameter ("Action", (int)request.Action);
                db.AddParameter ("Argument1", request.Argument1);
                db.AddParameter ("Argument2S", request.Argument2S);
                db.AddParameter ("Argument2Key", request.Argument2Key);
            });

            return new ConfigurationResponse { Items = records.ToList () };
        }

        /* 2. Authentication and certificates
        -------------------------------------------------------------- */
        //
        // record a challenge: the verifier the client must show for the token; the client's
        // certificate is registered, so the host finds it for the client's signatures
        //
        public void AuthRequest (byte[] verifier, string accesstoken, AuthRequestParameters p)
        {
            // The certificate shown is registered, so the host finds the signer of what its user attaches.
            if (p?.CertificateContent != null)
                CertificateRegister (p);

            Call ("CUBE_P_AuthRequest", db =>
            {
                db.AddParameter ("Verifier", verifier);
                db.AddParameter ("AccessToken", accesstoken);
                db.AddParameter ("ClientSessionID", Guid.NewGuid ().ToString ("N"));
                db.AddDateTimeParameter ("ExpiresTime", DateTime.UtcNow.AddMinutes (5));
                AddCertificateParameters (db, p);
            });
        }

        //
        // the token of a shown verifier, null where none
        //
        public object AuthValidate (byte[] verifier)
        {
            return Call ("CUBE_P_AuthValidate", db =>
            {
                db.AddParameter ("Verifier", verifier);
                db.AddDateTimeParameter ("ExpiresTime", DateTime.UtcNow.AddHours (1));
            }).FirstOrDefault ();
        }

        //
        // the ticket of a token; an unknown token is anonymous
        //
        public IAuthorizationTicket AuthCheck (string accesstoken)
        {
            var ticket = Call ("CUBE_P_AuthCheck", db => db.AddParameter ("AccessToken", accesstoken))
                .OfType<IAuthorizationTicket> ()
                .FirstOrDefault ();

            return ticket ?? new AuthorizationTicket { UserName = "anonymous" };
        }

        //
        // a TLS session authenticated by its client certificate
        //
        public void AuthClientCertificate (string sessionidentifier, AuthRequestParameters p)
        {
            Call ("CUBE_P_AuthClientCertificate", db =>
            {
                db.AddParameter ("ClientSessionID", sessionidentifier);
                db.AddDateTimeParameter ("ExpiresTime", DateTime.UtcNow.AddHours (1));
                AddCertificateParameters (db, p);
            });
        }

        /* 3. Content and retention
        -------------------------------------------------------------- */
        public ContentContainerStatus ContentContainerRegister (string containeruri)
        {
            var result = Call ("CUBE_P_ContentContainerRegister", db => db.AddParameter ("ContainerURI", containeruri))
                .OfType<ContentContainerStatus> ()
                .FirstOrDefault ();

            Check (result != null, "E4365-21: CUBE content container status was not received.");
            return result;
        }

        public ContentContainerCollection ContentContainers ()
        {
            return new ContentContainerCollection
            {
                Containers = Call ("CUBE_P_ContentContainerRegister", db => db.AddParameter ("ContainerURI", null))
                    .OfType<ContentContainerStatus> ()
                    .ToList (),
            };
        }

        //
        // a page of contents after the cursor (a content id)
        //
        public ContentStatusCollection ContentListing (int cursor, int count)
        {
            var contents = Call ("CUBE_P_ContentListing", db =>
            {
                db.AddParameter ("Cursor", cursor);
                db.AddParameter ("Fetch", count);
            }).OfType<ContentStatus> ().ToList ();

            return new ContentStatusCollection
            {
                Contents = contents,
                LastKey = contents.Count > 0 ? contents.Max (e => e.ContentID) : cursor,
            };
        }

        //
        // one content by its id or key, with its bindings and retentions; null where unknown
        //
        public ContentStatus ContentInfo (int contentid, byte[] contentkey)
        {
            var records = Call ("CUBE_P_ContentInfo", db =>
            {
                db.AddParameter ("ContentID", contentid == 0 ? (int?)null : contentid);
                db.AddParameter ("ContentKey", contentkey);
            });

            var result = records.OfType<ContentStatus> ().FirstOrDefault ();
            if (result != null)
            {
                result.Bindings = records.OfType<ContentBinding> ().ToList ();
                result.Retentions = records.OfType<RetentionStatus> ().ToList ();
            }
            return result;
        }

        public void ContentReport (byte[] contentkey, ContentEventCode code, long? contentlength, string containeruri)
        {
            Call ("CUBE_P_ContentReport", db =>
            {
                db.AddParameter ("ContentKey", contentkey);
                db.AddParameter ("EventCode", (int)code);
                db.AddParameter ("ContentLength", contentlength);
                db.AddParameter ("ContainerURI", containeruri);
            });
        }

        //
        // one retention action on one item; the retentions it then has
        //
        public RetentionResult RetentionControl (byte[] contentkey, RetentionAction action, string policyname, RetentionKind kind)
        {
            var records = Call ("CUBE_P_RetentionControl", db => AddRetentionParameters (db, contentkey, action, policyname, kind));

            return new RetentionResult
            {
                ItemKey = contentkey,
                Entries = records.OfType<RetentionStatus> ().ToList (),
                StreamInfos = records.OfType<RetentionStreamStatus> ().ToList (),
            };
        }

        public void RetentionCollect (int subjectid)
        {
            Call ("CUBE_P_RetentionCollect", db => db.AddParameter ("SubjectID", subjectid));
        }

        /* 4. Backup, replication and jobs
        -------------------------------------------------------------- */
        public BackupStatus BackupSetup (BackupParameters p)
        {
            var result = Call ("CUBE_P_BackupSetup", db =>
            {
                db.AddParameter ("BackupLabel", p.BackupLabel);
                db.AddParameter ("Disposition", (int)p.Disposition);
                db.AddParameter ("MediaURI", p.MediaURI);
                db.AddDateTimeParameter ("Timestamp", p.Timestamp == default (DateTime) ? UniqueTimeSource.GetUniqueTime () : p.Timestamp);
            }).OfType<BackupStatus> ().FirstOrDefault ();

            Check (result != null, "E4365-22: CUBE backup status was not received.");
            return result;
        }

        public BackupStatus BackupInquiry (int? backupid, string backuplabel = null)
        {
            return CallBackupInquiry (backupid, backuplabel).FirstOrDefault ();
        }

        public BackupStatus[] BackupListing ()
        {
            return CallBackupInquiry (null, null).ToArray ();
        }

        private IEnumerable<BackupStatus> CallBackupInquiry (int? backupid, string backuplabel)
        {
            return Call ("CUBE_P_BackupInquiry", db =>
            {
                db.AddParameter ("BackupID", backupid);
                db.AddParameter ("BackupLabel", backuplabel);
            }).OfType<BackupStatus> ().ToList ();
        }

        public void BackupReport (int backupid, BackupDisposition disposition, Exception error = null)
        {
            Call ("CUBE_P_BackupReport", db =>
            {
                db.AddParameter ("BackupID", backupid);
                db.AddParameter ("Disposition", (int)disposition);
                db.AddParameter ("ErrorMessage", error?.ToSummaryString ());
            });
        }

        public ConsensusReplicationStatus ReplicationStatus (string entitykind, byte[] entitykey)
        {
            return Call ("CUBE_P_ReplicationStatus", db =>
            {
                db.AddParameter ("EntityKind", entitykind);
                db.AddParameter ("EntityKey", entitykey);
            }).OfType<ConsensusReplicationStatus> ().FirstOrDefault () ?? new ConsensusReplicationStatus ();
        }

        //
        // jobs due after the given time, the earliest first
        //
        public JobStatusCollection JobFetch (DateTime after, int count)
        {
            var timestamp = DateTime.UtcNow;
            var jobs = Call ("CUBE_P_JobFetch", db =>
            {
                db.AddDateTimeParameter ("After", after);
                db.AddDateTimeParameter ("Before", timestamp);
                db.AddParameter ("Fetch", count);
            }).OfType<JobStatus> ().ToList ();

            return new JobStatusCollection { Jobs = jobs, Timestamp = timestamp };
        }

        public void JobReport (JobResult result)
        {
            Call ("CUBE_P_JobReport", db =>
            {
                db.AddParameter ("JobID", result.JobID);
                db.AddParameter ("ErrorMessage", result.ErrorMessage);
            });
        }

        public void JobSchedule (JobParameters p)
        {
            Call ("CUBE_P_JobSchedule", db =>
            {
                db.AddParameter ("JobType", p.JobType);
                db.AddParameter ("SubjectID", p.SubjectID);
                db.AddParameter ("JobParameters", p.EncodedParameters);
                db.AddDateTimeParameter ("DueTime", UniqueTimeSource.GetUniqueTime ());
            });
        }

        /* 5. Procedure calls
        -------------------------------------------------------------- */
        //
        // run a procedure for the ticket and read its records
        //
        protected List<object> Call (string procname, Action<DbCommandContext> parameters)
        {
            Exception error = null;

            using (DbCommandContext db = OpenDatabase ())
            {
                try
                {
                    db.PrepareProcedure (procname);
                    db.AddParameter ("UserName", Ticket.UserName);
                    db.AddParameter ("SessionIdentifier", Ticket.SessionIdentifier);
                    db.AddDateTimeParameter ("CallTime", UniqueTimeSource.GetUniqueTime ());
                    parameters (db);

                    return ReadRecords (db).ToList ();
                }
                catch (Exception e)
                {
                    error = e;
                    throw e.PreserveStackTrace ();
                }
                finally
                {
                    TraceSQL (db, "M4365-23: CUBE procedure [" + procname + "]", error);
                }
            }
        }

        //
        // a policy is known by its owner and name (default where none)
        //
        private void AddRetentionParameters (DbCommandContext db, byte[] itemkey, RetentionAction action, string policyname, RetentionKind kind)
        {
            db.AddParameter ("ItemKey", itemkey);
            db.AddParameter ("Action", (int)action);
            db.AddParameter ("PolicyName", policyname);
            db.AddParameter ("Kind", (int)kind);
            db.AddParameter ("PolicyKey", (Ticket.UserName + "/" + (policyname ?? "default")).ToSHA256 ());
        }

        private static void AddCertificateParameters (DbCommandContext db, AuthRequestParameters p)
        {
            db.AddParameter ("KeyIdentifier", p?.KeyIdentifier);
            db.AddParameter ("CommonName", p?.UserName);
            db.AddParameter ("CertificateType", p?.CertificateType);
            db.AddParameter ("CertificateContentKey", p?.CertificateContentKey);
            db.AddParameter ("ClientIP", p?.ClientIP);
        }
    }
}
