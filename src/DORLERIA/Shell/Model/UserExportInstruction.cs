/*
 * Implements "user-export", which publishes a user's credential to a repository and prints a
 * transfer code for it. Parse accepts only -u (user name) and -r (repository). ExecuteAsync needs
 * ic.Protection to support ISecurityTransfer. It checks the credential's password when the
 * credential has one, then establishes a P4585CubePfxTransfer into the chosen repository. The
 * transfer code and the repository location are kept on the instance after the await completes.
 */
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("user-export")]
    public class UserExportInstruction : InstructionModelAsync
    {
        public string Password { get; set; }
        public IRepositoryLocator Repository { get; set; }
        public string UserName { get; set; }
        public string TransferCode { get; private set; }
        public string Location { get; private set; }
		
        public UserExportInstruction()
        {
            // Parse never sets Password, so unless a caller assigns it, the empty string is what
            // is checked against the credential and given to the transfer.
            Password = string.Empty;
        }

        public static UserExportInstruction Parse(IEnumerable<string> tokens)
        {
            var phase = 1;
            var result = new UserExportInstruction();
            foreach (var token in tokens)
            {
                if (1 == phase)
                {
                    // Every bare token is rejected, because this command takes values only after
                    // -u or -r.
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                        case "-u":
                            phase = 2;
                            break;
                        case "-r":
                            phase = 3;
                            break;
                        default:
                            throw new ArgumentException("E4586-15: option " +
                                token.Quote() + " was not supported.");
                        }
                    }
                    else
                        throw new ArgumentException("E4586-14: argument not accepted.");
                }
                else if (2 == phase)
                {
                    result.UserName = token;
                    phase = 1;
                }
                else if (3 == phase)
                {
                    // Repository names are resolved through RepositoryManager.Lookup while
                    // parsing.
                    result.Repository = RepositoryManager.Lookup(token);
                    phase = 1;
                }
            }
            return result;
        }
		
        public async override Task ExecuteAsync(IInstructionContext ic)
        {
            var source = ic.Protection as ISecurityTransfer;
            if (source == null)
                throw new NotSupportedException("E4586-16: security transfer not supported.");
            var credential = ic.GetSecurity(UserName);
            // A mismatch stops the export before any transfer object is created.
            if (!CheckPassword(credential, Password ?? string.Empty))
                throw new ArgumentException("E4588-25: credential password mismatch.");
            var transfer = new P4585CubePfxTransfer();
            transfer.Provider = source;
            transfer.Security = credential;
            // Without -r, the session's current repository is used.
            transfer.Repository = this.Repository ?? ic.GetRepository();
            transfer.Password = Password;
            var result = await transfer.Establish();
            // Kept on the instance so a caller can read the code and location once the task
            // completes.
            TransferCode = result.TransferCode;
            Location = transfer.Repository.Location;
            ic.Print("Q4586-17: security transfer code " + result.TransferCode.Quote() + ".");
        }

        /// <summary>
        /// Only a PfxSecurityCredential that has a password is actually checked. Any other
        /// credential passes, with a warning.
        /// </summary>
        private bool CheckPassword(global::Security.Context.ISecurityContext credential, string password)
        {
            if (credential is PfxSecurityCredential pred && pred.HasPassword)
                return pred.CheckPassword(PasswordFactory.FromPlainText(password));
            else
            {
                Warning(true, "W4588-24: credential [" + credential + "] does not " +
                    "support password, not checking.");
                return true;
            }
        }
    }
}
