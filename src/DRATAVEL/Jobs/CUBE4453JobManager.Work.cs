using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Common;
using Common.Statistics;
using Common.Stateful;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Jobs.Content;
using DRATAVEL.Jobs.Policies;
using DRATAVEL.Network.Abstract;
using DRATAVEL.SQL;
using DRATAVEL.Security;

namespace DRATAVEL.Jobs
{
    public partial class CUBE4453JobManager
    {
        #region Implementation

        // static methods

        // instance methods

        /// <summary>
        /// Executes a work item fetch task in a <see cref="Task"/> on the thread pool.
        /// </summary>
        private void FetchWork()
        {
            try
            {
                // At most one job per fetch, due after LastFetched.
                JobStatusCollection jsc = Database.JobFetch(this.LastFetched, 1);
                Trace(false, $"M4453-06: CUBE job FETCH after {this.LastFetched:O} found {jsc.Jobs?.Count ?? 0} job(s).", ObjectDebugFormatter.ToDebugString(jsc));
                this.QueueEvent(new CUBE4453JobManager.FetchCompleteEvent(jsc));
            }
            catch (Exception ex)
            {
                // The warning is logged first because the ErrorEvent below is not handled by the
                // state machine.
                Warning(true, $"W4453-07: CUBE job FETCH failed: {ex.Message}", ex);

                // dispatch a notification of error condition

                this.QueueEvent(new CUBE4453JobManager.ErrorEvent(ex));

                // The fetch has ended without jobs, so the manager leaves Fetching (for Final when
                // a dispose waits on it).
                this.QueueEvent(new CUBE4453JobManager.FetchCompleteEvent(new JobStatusCollection()));
            }
        }

        // Note:
        // Although this method (like all Task-based asynchronous methods) returns as soon as it encounters the first 
        // await expression, the work continues when the await operation is complete. When you await the result of an 
        // asynchronous task, the awaiting method is suspended until the awaited task is completed. The thread is freed to 
        // perform other work. When the await operation is complete, the remainder of the method completes. See also Threads.
        // ref: https://msdn.microsoft.com/en-us/library/mt674882.aspx?f=255&MSPPError=-2147217396

        /// <summary>
        /// Executes a job object using a job execution task on the thread pool.
        /// </summary>
        /// <param name="job"><see cref="JobStatus"/> object for the next work item.</param>
        private async void ExecuteWork(JobStatus job)
        {
            JobResult result = null;
            Exception error = null;

            // The performance event names the job type, for example CUBE.Job.ContentCleanup.
            PerformanceEvent perfe = new PerformanceEvent($"CUBE.Job.{job.JobType}");

            try
            {
                /*
                 *  BEGIN TASK
                 */
                {
                    // Any exception from here to the report, including an unknown job type, skips
                    // the report and is handled by the outer catch.
                    Trace(this.Verbose, $"M4715-06: CUBE job {job.JobID.ToString()} [{job.JobType}] execute ...");

                    var jobo = CreateJobObject(job.JobType);
                    var jc = new JobContext();

                    jc.Database = Database;
                    jc.Dispatcher = Dispatcher;
                    jc.Status = job;

                    result = new JobResult();
                    result.JobID = job.JobID;

                    try
                    {
                        // A job failure is stored in the result and still reported, so the server
                        // can record it.
                        await jobo.Execute(jc);
                    }
                    catch (Exception ex)
                    {
                        // Pruned to the significant inner exception so the stored summary stays
                        // short.
                        ex = ex.PruneToSignificant();
                        Warning(true, $"W4453-08: CUBE job EXECUTE error: {ex.Message}", ex);
                        result.ErrorMessage = ex.ToSummaryString();
                    }
                }
                /*
                 *  END TASK
                 */
                Database.JobReport(result);
            }
            catch (Exception ex)
            {
                /*
                 * BEGIN ERROR
                 */
                 error = ex.PruneToSignificant();
                // Reached when the job object cannot be created or the report fails; result may
                // then be unreported or null.
                Warning(true, $"W4453-09: CUBE job task error: {error.Message}", error);
                
                // Replaces the timing name with the exception type, for example
                // CUBE.Job.PolicyCollect.SqlException.
                perfe = new PerformanceEvent($"CUBE.Job.{job.JobType}.{error.GetType().Name}");
                /*
                 * END ERROR
                 */
            }
            finally
            {
                // Disposing ends the timing sample for whichever event is current.
                perfe.Dispose();
            }

            /*
             * EXEC COMPLETE
             */
            this.QueueEvent(new CUBE4453JobManager.ExecuteCompleteEvent(error, result));
        }

        /// <summary>
        /// Processes the task result of <see cref="ExecuteWork"/> continuations.
        /// </summary>
        private void ExecuteResult(Task<JobResult> task)
        {
            // A faulted task reports its error with a null result.
            if (task.Exception is Exception ex)
            {
                ex = ex.PruneToSignificant();
                Warning(true, $"W4453-09: CUBE job task error: {ex.Message}", ex);
                this.QueueEvent(new CUBE4453JobManager.ExecuteCompleteEvent(ex, null));
            }
            else
            {
                this.QueueEvent(new CUBE4453JobManager.ExecuteCompleteEvent(null, task.Result));
            }
        }

        /// <summary>
        /// Resolve the type for a given CUBE job type.
        /// Throws <see cref="NotSupportedException"/> if a type was not found.
        /// </summary>
        private Type GetJobRuntimeType(string jobtype)
        {
            // Left null when both the map and the resolver miss, which is what raises the
            // exception below.
            Type type;

            // The map is static and shared across managers, so both lookup and insert happen under
            // the lock.
            lock (_jobtypemap)
            {
                if (!_jobtypemap.TryGetValue(jobtype, out type))
                {
                    // we only resolve CUBE typemap lookups when not found, which should be seldom.

                    if (Common.PartialTypeResolver.TryResolve(jobtype, null, out type))
                    {
                        Trace(this.Verbose, $"M4715-02: CUBE job type {jobtype.Quote()} -> {type.FullName.SQLIDQuote()}");
                        // Resolved types are cached so later jobs of the same type skip the
                        // resolver.
                        _jobtypemap.Add(jobtype, type);
                    }
                }
            }

            if (null == type)
            {
                // The job's type string must match a map key or be resolvable by the resolver.
                throw new NotSupportedException($"E4453-06: CUBE job {jobtype.Quote()} was not supported.");
            }

            return type;
        }

        /// <summary>
        /// Resolve the runtype type for a given CUBE job type and
        /// create an instance; throws <see cref="NotSupportedException"/>
        /// if a type was not found.
        /// </summary>
        private ICUBE4453Job CreateJobObject(string jobtype)
        {
            // resolves and throws if unknown

            Type type = GetJobRuntimeType(jobtype);

            // create it and return;
            // construction can also throw, so let the
            // exception pass up the caller's stack

            var instance = Activator.CreateInstance(type);

            // A resolved type that does not implement ICUBE4453Job fails this cast with
            // InvalidCastException.
            return (ICUBE4453Job)instance;
        }

        /// <summary>
        /// Evaluated on each access, so trace switches take effect at runtime.
        /// </summary>
        protected bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(CUBE4453JobManagerVerboseTraceFlag));
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(CUBE4453JobManagerEventsTraceFlag));

        #endregion

        // static fields

        private static readonly Dictionary<string, Type> _jobtypemap = new Dictionary<string, Type>()
        {
            { nameof(PolicyCollect), typeof(PolicyCollect) },

            { nameof(ContentCleanup), typeof(ContentCleanup) }
        };

        // instance fields

        private readonly Lazy<IDRATAVELDA> _database;
        private readonly WaitableEventQueue<SynchronizeEvent> _syncwaiters;
        private readonly WaitableEventQueue<DisposeEvent> _disposewaiters;

        private readonly Queue<JobStatus> _jobqueue;
    }
}
