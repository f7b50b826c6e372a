/*
 * Runs a list of write tasks one after another, in the order they were added. It merges each
 * child's segments and digest into its own Result. The next child starts only after the previous
 * one has succeeded. The first failure completes the composite with that error, and the children
 * after it are never started.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;

namespace DORLERIA.Streams.IO.Write
{
    internal class RepositoryWriteCompositeTask : RepositoryWriteTask
    {
        protected List<RepositoryWriteTask> Tasks { get; }

        public RepositoryWriteCompositeTask()
        {
            Tasks = new List<RepositoryWriteTask>();
        }

        public override string ToDebugString(int depth = 0)
        {
            var builder = new StringBuilder();
            // Each nesting level indents by one more space, so child tasks show up under their
            // parent.
            builder.Append(new string(' ', depth) + GetType().Name);
            foreach (var e in Tasks)
            {
                builder.AppendLine();
                builder.Append(e.ToDebugString(depth + 1));
            }
            return builder.ToString();
        }

        public RepositoryWriteCompositeTask WithTask(RepositoryWriteTask argument)
        {
            // Tasks can be added only before OnStart builds the queue. Once started, this check
            // throws.
            Check(_queue == null);
            Tasks.Add(argument);
            return this;
        }

        #region Overrides

        protected override void OnStart()
        {
            Check(_queue == null);
            // Takes a snapshot of the task list, so one run dequeues each task once. An empty list
            // completes immediately.
            _queue = new Queue<RepositoryWriteTask>(Tasks);
            TaskTriggerNext();
        }

        private void TaskTriggerNext()
        {
            if (0 < _queue.Count)
            {
                var task = _queue.Dequeue();
                task.Start().ContinueWith(TaskCompleted);
            }
            else
            {
                SetComplete(null);
            }
        }

        private void TaskCompleted(System.Threading.Tasks.Task<RepositoryWriteResult> task)
        {
            if (task.Exception == null)
            {
                // Segments accumulate in child order. A child's non-null digest replaces any
                // earlier one, so the last child that reports a digest decides the final value.
                Result.Segments.AddRange(task.Result.Segments);
                if (task.Result.Digest != null)
                {
                    Result.Digest = task.Result.Digest;
                }
                TaskTriggerNext();
            }
            else
            {
                SetComplete(task.Exception);
            }
        }

        #endregion Overrides

        private Queue<RepositoryWriteTask> _queue;
    }
}
