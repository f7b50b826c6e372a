/*
 * Runs a list of read tasks one after another and reports the sum of their byte counts as its own
 * result. Children are added with WithTask before the start. OnStart copies them into a queue, and
 * each completion adds that child's bytes and starts the next one, so children never overlap. The
 * first child that fails stops the chain and completes the composite with its exception. An empty
 * list completes at once with nothing added.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DORLERIA.Streams.Abstract;


namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadCompositeTask : RepositoryReadTask
    {
        protected List<RepositoryReadTask> Tasks { get; }

        public RepositoryReadCompositeTask()
        {
            Tasks = new List<RepositoryReadTask>();
        }

        public override string ToDebugString(int depth = 0)
        {
            StringBuilder sb = new StringBuilder();
            // Each nesting level indents by one more space, so a child at depth 2 starts with two
            // spaces.
            sb.Append(new string(' ', depth) + GetType().Name);
            
            foreach (var task in Tasks)
            {
                sb.AppendLine();
                sb.Append(task.ToDebugString(depth + 1));
            }
            return sb.ToString();
        }


        private Queue<RepositoryReadTask> _queue = null;


        public RepositoryReadCompositeTask WithTask(RepositoryReadTask task)
        {
            // Tasks can be added only until OnStart creates the queue.
            Check(null == this._queue);
            Tasks.Add(task);
            return this;
        }

        protected override void OnStart()
        {
            // A composite can be started only once; a second start finds the queue already set.
            Check(null == _queue);
            _queue = new Queue<RepositoryReadTask>(Tasks);
            TaskTriggerNext();
        }

        private void TaskTriggerNext()
        {
            if (0 < _queue.Count)
            {
                _queue.Dequeue().Start().ContinueWith(TaskCompleted);
            }
            else
            {
                SetComplete(null);
            }
        }

        private void TaskCompleted(Task<RepositoryReadResult> task)
        {
            
            if (null == task.Exception)
            {
                Result.Bytes += task.Result.Bytes;
                TaskTriggerNext();
            }
            else
            {
                SetComplete(task.Exception);
            }
        }

        private void TasksCompleted(Task<RepositoryReadResult[]> t)
        {
            if (null == t.Exception)
            {
                Result.Bytes = t.Result.Sum(r => r.Bytes);
            }
            SetComplete(t.Exception);
        }
    }
}
