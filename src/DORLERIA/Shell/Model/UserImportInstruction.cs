/*
 * Implements "user-import", the counterpart of user-export: it fetches a credential by its
 * transfer code and stores it on this device. Parse treats bare tokens as the transfer code and
 * reads -u and -r options. ExecuteAsync acquires the credential through a P4585CubePfxTransfer and
 * registers it with ic.Certificates. It then saves the registered credential through
 * ic.Protection, in a file named after its common name and protected with Password, and exposes it
 * as Credential.
 */
using DORLERIA.Collections;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Security;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("user-import")]
    public class UserImportInstruction : InstructionModelAsync
    {
        public string TransferCode { get; set; }
        public string Password { get; set; }
        public ISecurityContext Credential { get; private set; }
        public IRepositoryLocator Repository { get; set; }
        public string UserName { get; set; }

        public static UserImportInstruction Parse(IEnumerable<string> tokens)
        {
            var phase = 1;
            var result = new UserImportInstruction();
            foreach (var token in tokens)
            {
                if (1 == phase)
                {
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
                        result.TransferCode = token;
                }
                else if (2 == phase)
                {
                    result.UserName = token;
                    phase = 1;
                }
                else if (3 == phase)
                {
                    result.Repository = RepositoryManager.Lookup(token);
                    phase = 1;
                }
            }
            return result;
        }

        public async override Task ExecuteAsync(IInstructionContext ic)
        {
            var token = new SecurityTransferToken();
            token.TransferCode = this.TransferCode;
            var transfer = new P4585CubePfxTransfer();
            transfer.Provider = ic.Protection as ISecurityTransfer;
            // the acting user of this device (-u, else the session's), where one is signed in,
            // fetches from the repository; else it is fetched anonymously
            transfer.Security = ic.GetSecurity(UserName, false);
            // Without -r, the session's current repository is used.
            transfer.Repository = this.Repository ?? ic.GetRepository();
            transfer.Password = Password;
            var result = await transfer.Acquire(token);
            // The registered instance returned here replaces the acquired one, and that instance
            // is what gets saved and exposed.
            result = ic.Certificates.RegisterContext(result);
            CredentialParameters cp = new CredentialParameters();
            // The file is named after the credential's CommonName, not the -u user name.
            cp.FileName = result.CommonName;
            // The same Password given to the transfer protects the saved credential file.
            cp.Password = PasswordFactory.FromPlainText(this.Password);
            this.Trace(true, "M5115-14: DORLERIA import credential " +
                result.UserName.Quote() + " ...");
            ic.Protection.Save(result, cp);
            // Set only after the save returns, so it stays null if any earlier step throws.
            Credential = result;
        }
    }
}
