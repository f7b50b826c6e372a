/*
 * Logs the current user out and accepts no arguments. It requires a default security context,
 * closes the workspace if one was created as a DORLERIAWorkspace, and then clears the context's
 * security.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DORLERIA.Collections;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Security.Context;
using Common;

namespace DORLERIA.Shell.Model
{
	[CommandName("user-logout", "logout")]
	public class UserLogoutInstruction : InstructionModelAsync
	{
		#region Methods

		public static UserLogoutInstruction Parse(IEnumerable<string> tokens)
		{
			UserLogoutInstruction result = new UserLogoutInstruction();
			foreach(string token in tokens)
			{
				// Any token at all throws, so only the bare command parses.
				throw new ArgumentException("E4525-02: argument not accepted.");
			}
			return result;
		}

		public override async Task ExecuteAsync(IInstructionContext ic)
		{
			DORLERIAWorkspace w;
            ISecurityContext security;

            // Fails before touching the workspace when there is no default security.
            if((security = ic.GetSecurity(null, false)) == null)
            {
                throw new InvalidOperationException("E4525-03: no default security.");
            }

            // The workspace is closed only when one was created and it is a DORLERIAWorkspace.
            if(ic.IsWorkspaceCreated && ((w = ic.Collections as DORLERIAWorkspace) != null))
            {
                await w.Close();
            }

            // Cleared only after the workspace close has finished.
            ic.SetSecurity((ISecurityContext)null);
        }

        private bool ShouldUnMountCollection(ICollectionManagerEntry entry, ISecurityContext security)
        {
            return (entry.Security == security) && !entry.IsDefaultApplication;
        }

        #endregion

    }
}
