/*
 * Base for replication instructions. It collects repository URIs from the command tokens and
 * resolves them to locators; when none were given, it uses every publication's repository instead.
 * It prints the locators and passes them to the subclass's Execute.
 */
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using DORLERIA.Replication;
using DORLERIA.Shell.Commands;
using Common;
using Security.Context;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Shell.Abstract
{
	/// <summary>
	/// Runs a replication operation against the requested repositories, or
	/// against every published repository when none is given.
	/// </summary>
	internal abstract class ReplicationModel : InstructionModel
	{
        #region Properties

        protected List<string> URIs { get; }

		#endregion

		#region Instance

		/// <summary>
		/// Subclasses pass in their new instance and the tokens, and get the same instance back
		/// filled.
		/// </summary>
		protected static T Parse<T>(T result, IEnumerable<string> tokens) where T : ReplicationModel
        {
            // state never changes, so every token is added as a URI.
            int state = 0;
            foreach (string token in tokens)
            {
                switch (state)
                {
                    case 0:
                        result.URIs.Add(token);
                        break;
                }
            }
            return result;
		}

        public ReplicationModel()
        {
			URIs = new List<string>();
		}

        public override void Execute(IInstructionContext ic)
        {
            IFileSystemReplication replication;

            // With no replication on the context, nothing runs and nothing is printed.
            if ((replication = ic.GetReplication()) != null)
            {
                List<IRepositoryLocator> reps;
                if (URIs.Count == 0)
                {
                    // Example: a status with two publications yields two locators, one per
                    // RepositoryURI, duplicates included.
                    reps = replication.GetReplicationStatus().Publications.Select(p => p.RepositoryURI).Select(RM.GetRepositoryLocator).ToList();
                }
                else
                {
                    reps = new List<IRepositoryLocator>(URIs.Select(RM.GetRepositoryLocator));
                }

				ic.Print($"M4336-27: using replication repositories: {reps.ToSeparatorList()}");
                this.Execute(ic, replication, reps);
            }
        }

        protected abstract void Execute(IInstructionContext ic, IFileSystemReplication replication, IEnumerable<IRepositoryLocator> repos);

        #endregion

    }
}
