/*
 * Implements the replication-pull command on top of ReplicationModel's shared token parsing: Parse
 * passes a new instance to the base parser, and Execute pulls into the given replication from each
 * repository in turn.
 */
using DORLERIA.Extensions;
using Common;
using System.Collections.Generic;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell;

namespace DORLERIA.Shell.Model
{
    [CommandName("replication-pull", "pull")]
    internal class ReplicationPullModel : ReplicationModel
    {
        public static ReplicationPullModel Parse(IEnumerable<string> tokens)
        {
            return Parse(new ReplicationPullModel(), tokens);
        }
        protected override void Execute(IInstructionContext ic, DORLERIA.FileSystems.IFileSystemReplication replication, IEnumerable<IRepositoryLocator> repos)
        {
            foreach (var repository in repos)
            {
                // Pulls run one after another in sequence order, so an exception from Pull ends
                // the loop before later repositories are reached.
                replication.Pull(repository);
            }
        }
    }
}
