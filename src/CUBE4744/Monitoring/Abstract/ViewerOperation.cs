/*
 * Base class for the viewer's POST actions. The web handler builds a subclass for each request
 * action, sets Request, and awaits Start, which runs the subclass's Run. Run appends its output
 * objects to Results, and the handler's continuation copies them into the JSON reply. Subclasses
 * reach contingents through the process-wide ContingentManager singleton. Error and Completed
 * change only through SetComplete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

using Common;

namespace CUBE4744.Monitoring.Abstract
{
    abstract class ViewerOperation
    {
        #region Life Cycle

        public X509Certificate2 Credential { get; }

        public CUBE4744ContingentManager ContingentManager   => CUBE4744ContingentManager.Instance;

        public CUBE4744.Monitoring.Data.ViewerRequest    Request     { get; set; }

        public ViewerOperation()
        {
            // Results starts empty so Run implementations can add to it without a null check.
            // Items keep the order they were added in, typically a record-set descriptor followed
            // by its records.
            Results = new List<object>();
        }
        #endregion

        #region Follower Members

        public List<object>              Results     { get; }

        public Exception                   Error     { get; private set; }

        #endregion

        #region Completion

        public event EventHandler Completed;

        #endregion

        #region Debug Methods

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Logs only when condition is true. The header pads the operation's type name (from
        /// ToString) to 30 characters before the message.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        #endregion

        #region Operation

        public async Task Start()
        {
            await Run();
        }

        protected abstract Task Run();
        
        /// <summary>
        /// Error is assigned before Completed is raised, so handlers that read Error see the final
        /// value; null means success.
        /// </summary>
        protected void SetComplete(Exception error)
        {
            Error = error;

            Completed?.Invoke(this, null);
        }
        #endregion

        #region Conversion

        /// <summary>
        /// Maps a contingent entry to a status row. IsSimulator is true when the manifest carries a
        /// simulator configuration, and IsRunning and IsConnected keep their default false.
        /// </summary>
        protected Data.ContingentStatusResult ConvertToStatusResult(IContingentEntry entry)
        {
            Data.ContingentStatusResult   r = new Data.ContingentStatusResult();

            r.ContingentName = entry.ContingentName;
            r.IsSimulator = entry.Manifest.SimulatorConfiguration != null;
            
            r.DisplayName = entry.Manifest.DisplayName;

            r.Actions = "Properties";

            return r;
        }
        #endregion
    }
}
