/*
 * Implements the replication-push command on top of ReplicationModel's shared token parsing: Parse
 * passes a new instance to the base parser, and Execute pushes the given replication to each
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
    [CommandName("replication-push", "push")]
    internal class ReplicationPushModel : ReplicationModel
    {
        public static ReplicationPushModel Parse(IEnumerable<string> tokens)
        {
            return Parse(new ReplicationPushModel(), tokens);
        }
        protected override void Execute(IInstructionContext ic, DORLERIA.FileSystems.IFileSystemReplication replication, IEnumerable<IRepositoryLocator> repos)
        {
            foreach (var repository in repos)
            {
                // Pushes run one after another in sequence order, so an exception from Push ends
                // the loop before later repositories are reached.
                replication.Push(repository);
            }
        }
    }
}
