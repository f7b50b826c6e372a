/*
 * Plain data record for one user: names, key identifier, private-key and default flags, linked
 * repository URIs and the user's security context.
 */
using System.Collections.Generic;

using Security.Context;

namespace DORLERIA.Shell.Data
{
    /// <summary>
    /// Describes a result of <see cref="UserStatusInstruction.ListUsers"/> command.
    /// </summary>
	public class UserStatus
	{
        #region Data

        public string UserName;

        public string KeyIdentifier;

        public string DisplayName;

        public bool HasPrivateKey;

        public bool IsDefault;

        public List<string> RepositoryURIs;

        public ISecurityContext Credential;

        #endregion
    }
}
