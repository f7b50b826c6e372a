/*
 * Builds a one-line log string for any replication record. The string is a kind label from the
 * runtime type name, followed by a few identifying fields picked by a chain of type tests. Keys
 * are written through To20String and times in the round-trip "O" format.
 */
using Common;
using DRATAVEL.Replication.Data;
using System;
using System.Text;

namespace DRATAVEL.Replication
{
  /// <summary>
  /// A set of extension methods that apply to replication record instances.
  /// </summary>
  public static class ReplicationRecordExtensions
  {
    /// <summary>
    /// For debugging purposes, transforms the record into a string for log output formatting.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <returns>A string.</returns>
    public static string ToDebugString(this ReplicationRecord record)
    {
      StringBuilder sb = new StringBuilder();

      // The label is the type name passed through TrimSuffix with "ReplicationRecord", then
      // upper-cased.
      var kind = record.GetType().Name.TrimSuffix("ReplicationRecord").ToUpper();
      // The label is left-aligned in 24 characters so the fields line up across log lines; a
      // longer label is kept whole, not cut.
      sb.AppendFormat("{0,-24}", kind);
      // A retention end time equal to DateTime.MinValue prints as empty text. Content records show
      // only whether Content is null, never the bytes.
      if (record is ReplicationHeader h)
        sb.AppendFormat("{0} {1} {2}", h.AfterRTS.ToString("O"), h.StorageKey.To20String(), h.FrameContentLength);
      else if (record is ReplicationTrailer t)
        sb.AppendFormat("{0}", t.LastRTS.ToString("O"));
      else if (record is AnchorReplicationRecord a)
        sb.AppendFormat("{0}", a.AnchorKey.To20String());
      else if (record is AttachmentReplicationRecord ar)
        sb.AppendFormat("{0} {1} {2}", ar.AnchorKey.To20String(), ar.ContentKey.To20String(), ar.ContentType);
      else if (record is RetentionReplicationRecord r)
        sb.AppendFormat("{0} {1} {2} {3}", r.ItemKey.To20String(), r.ItemKind, r.StartTime.ToString("O"), r.EndTime != DateTime.MinValue ? r.EndTime.ToString("O") : "");
      else if (record is AccessControlReplicationRecord po)
        sb.AppendFormat("{0} {1}", po.UserName, po.Privilege);
      else if (record is SignatureReplicationRecord s)
        sb.AppendFormat("{0} {1} {2}", s.KeyIdentifier, s.SignatureMethod, s.CertificateContentKey.To20String());
      else if (record is PolicyReplicationRecord p)
        sb.AppendFormat("{0} {1} {2}", p.PolicyKey.To20String(), p.PolicyOwner, p.StorageGroup);
      else if (record is ContentReplicationRecord c)
        sb.AppendFormat("{0} {1} {2}", c.ContentKey.To20String(), c.ContentLength, c.Content == null ? "(no content)" : "(available)");
      else if (record is ContentStreamRecord cs)
        sb.AppendFormat("{0} {1}", cs.ContentKey.To20String(), cs.ContentLength);
      else if (record is ContentBindingRecord cb)
        sb.AppendFormat("{0} {1}", cb.MachineName, cb.URI);

      // Types not matched above, such as BackupFileHeader, return just the padded label.
      return sb.ToString();
    }
  }

}
