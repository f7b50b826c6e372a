using DORLERIA.Streams;
using Security.Certificates;

namespace DORLERIA.Replication.Data
{
    /// <summary>
    /// Instances of the <see cref="ReplicationBindParameters"/> class provide
    /// state and parameters for the durable binding of a replication daemon.
    /// </summary>
    public class ReplicationBindParameters
    {
        /// <summary>
        /// True lets the bind create missing collection security.
        /// </summary>
        public bool AllowCreate;
        public bool RefreshBinding;
    }
}
