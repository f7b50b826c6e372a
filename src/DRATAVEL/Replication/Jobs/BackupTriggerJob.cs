using Common;
using DRATAVEL.Data;
using DRATAVEL.Jobs;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DRATAVEL.Replication.Jobs
{
  /// <summary>
  /// Represents a job that produces a new job type that causes a backup to be performed for
  /// all active backup definition records.  Each active backup will be scheduled with a subject
  /// value that identifies the backup definition.
  /// </summary>
  public class BackupTriggerJob : ICUBE4453Job
  {
    /// <summary>
    /// Boolean; <c>true</c> when no active backups are listed in the database.
    /// </summary>
    public static bool NoActiveJobs { get; private set; }

    /// <inheritdoc/>
    public Task Execute(JobContext jc)
    {
      // Only Active definitions are scheduled; definitions left Failed by a backup job are skipped
      // on later runs.
      var backups = jc.Database.BackupListing().Where(s => s.Disposition == BackupDisposition.Active).ToList();

      if (!backups.Any())
      {
        // The warning is written once per stretch with no active backups, not on every run; the
        // flag resets as soon as one appears.
        if (!NoActiveJobs)
        {
          // The flag is static, so it is shared by all instances in the process.
          NoActiveJobs = true;
          Log.CreateWarning().WithHeader("W5133-03: backup trigger job found no active backups.").Submit();
        }
      }
      else
        NoActiveJobs = false;

      foreach (var backup in backups)
      {
        // One replication job is queued per active backup, with the backup ID as the subject the
        // backup job reads back.
        jc.Database.JobSchedule(new JobParameters { SubjectID = backup.BackupID, JobType = nameof(BackupReplicationJob) });
      }
      return Task.FromResult(0);
    }
  }
}
