using Common;
using DRATAVEL.Data;
using DRATAVEL.Jobs;
using DRATAVEL.SQL.Abstract;
using System;
using System.Threading.Tasks;

namespace DRATAVEL.Replication.Jobs
{
  /// <summary>
  /// Represents the job that backs up and generates a replication stream for the target storage
  /// repository.  Target sources are implemented using implementations of <see cref="IStorageBackupFile"/>; the
  /// replication function will populate the media, as required, when it is opened.
  /// </summary>
  class BackupReplicationJob : ICUBE4453Job
  {
    /// <inheritdoc/>
    public async Task Execute(JobContext jc)
    {
      var backupid = jc.Status.SubjectID;
      var cs = (IDatabaseConnectionSource)jc.Database;
      var status = jc.Database.BackupInquiry(backupid);

      CUBE4711BackupFile bup;
      try
      {
        // Opening and backing up share one try, so a bad media URI is reported as a failed backup
        // rather than escaping the job.
        bup = await BackupFileManager.OpenFile(status.MediaURI);
        await BackupOperations.Backup(cs.ConnectionFactory, bup);
        jc.Database.BackupReport(backupid, BackupDisposition.Active);
      }
      catch (Exception x)
      {
        Log.CreateWarning().WithHeader("W4715-09: CUBE backup replication error: " + x.Message).WithExceptionData(x).Submit();
        // Any failure is logged and recorded as Failed for this backup; the job itself never
        // throws.
        jc.Database.BackupReport(backupid, BackupDisposition.Failed, x);
      }

    }
  }
}
