/*
 * Job that looks up the content named by the job's SubjectID, refuses to remove it while
 * retentions remain, deletes it from the dispatcher's LSR store, then records a Delete content
 * event with the store's physical location.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;
using Common.Statistics;
using DRATAVEL.Data;

namespace DRATAVEL.Jobs.Content
{
    /// <summary>
    /// Deletes matching item content from LSR; reports and
    /// commits the item to deleted state.
    /// Arguments: None
    /// </summary>
    class ContentCleanup : ICUBE4453Job
    {
        public ContentCleanup()
        {
        }

        public Task Execute(JobContext jc)
        {
            try
            {
                var info = jc.Database.ContentInfo(jc.Status.SubjectID, null);

                if (null != info)
                {
                    // With null Retentions the comparison yields false, so a missing list counts
                    // as no retentions.
                    if (0 < info.Retentions?.Count)
                    {
                        throw new
                        InvalidOperationException("E4918-13: retentions exist.");
                    }

                    // The store delete runs before the report, so if it throws no Delete event is
                    // recorded.
                    jc.Dispatcher.LSR.Delete(info.ContentKey);

                    jc.Database.ContentReport(info.ContentKey,
                        ContentEventCode.Delete,
                        null,
                        jc.Dispatcher.LSR.PhysicalLocation);
                }
                else
                {
                    throw new
                    ArgumentException($"E4917-03: content ID {jc.Status.SubjectID} not found.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including both checks above, is logged and rethrown, so the job
                // manager records it as the job's error message.
                Log.CreateWarning()
                   .WithHeader("W4917-04: CUBE content cleanup error:", ex)
                   .Submit();

                throw ex.PreserveStackTrace();
            }

            return Task.FromResult(0);
        }
    }
}
