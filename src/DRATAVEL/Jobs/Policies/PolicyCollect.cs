/*
 * Job that passes the job's SubjectID to the database's RetentionCollect and returns an already
 * completed task.
 */
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;
using Common.Statistics;
using DRATAVEL.Data;
using DRATAVEL.SQL;
using DRATAVEL.Security;

namespace DRATAVEL.Jobs.Policies
{
    /// <summary>
    /// Evaluates retention rules and deletes matching content items.
    /// Arguments: None
    /// </summary>
    class PolicyCollect : ICUBE4453Job
    {
        public PolicyCollect()
        {
        }

        public Task Execute(JobContext jc)
        {
            // Any exception here is thrown directly from Execute, not through the returned task.
            jc.Database.RetentionCollect(jc.Status.SubjectID);
            return Task.FromResult(0);
        }
    }
}
