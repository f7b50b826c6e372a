/*
 * Implements "user-create", which creates a new user credential. Parse maps flags and up to two
 * bare tokens (common name, then password) onto the properties. Execute validates the common name
 * and makes sure a password exists, prompting twice in an interactive shell when none was given
 * and no store is used. It then copies every setting into a CredentialParameters object and passes
 * it to ic.Protection.CreateCredential. The returned status is kept in Status and logged at
 * verbose level.
 */
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Validation;
using Common;
using Newtonsoft.Json.Linq;
using Security;
using Security.Interfaces.Passwords;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Shell.Model
{
    [CommandName("user-create")]
    public class UserCreateInstruction : InstructionModel
    {
        public string Algorithm { get; set; }
        public string CommonName { get; set; }
        public List<string> ExtendedKeyUsage { get; private set; }
        public int NumberOfBits { get; set; }
        public bool OverwriteExisting { get; set; }		
        public IPasswordHandle Password { get; set; }
        public IRepositoryLocator Repository { get; set; }
        public string SecurityDirectory { get; set; }
        /// <summary>
        /// Filled only by Execute with the result from CreateCredential; it stays null until a
        /// creation has succeeded.
        /// </summary>
        public SecurityStatusResult Status { get; private set; }
        public bool UseMachineStore { get; set; }
        public bool UseStore { get; set; }
		
        public static UserCreateInstruction Parse(IEnumerable<string> tokens)
        {
            // Phase 1 reads flags and bare tokens. Each of phases 2 to 7 consumes exactly one
            // value token and then returns to 1: 2 is the key size, 3 the algorithm, 4 the
            // repository, 5 an extended key usage, 6 the security directory and 7 the password.
            var phase = 1;
            var result = new UserCreateInstruction();
            foreach (var token in tokens)
            {
                if (1 == phase)
                {
                    switch (token)
                    {
                    case "-s":
                        result.UseStore = true;
                        break;
                    case "-ms":
                        result.UseMachineStore = true;
                        // -ms also turns on the store, so -ms alone implies -s.
                        result.UseStore = true;
                        break;
                    case "-m":
                        phase = 3;
                        break;
                    case "-b":
                        phase = 2;
                        break;
                    case "-r":
                        phase = 4;
                        break;
                    case "-u":
                        phase = 5;
                        break;
                    case "-c":
                        phase = 6;
                        break;
                    case "-p":
                        phase = 7;
                        break;
                    case "-p-":
                    case "--no-password":
                        // An empty password is still a non-null handle, so CheckPasswordSpecified
                        // will not prompt for one.
                        result.Password = PasswordFactory.FromPlainText(string.Empty);
                        break;
                    case "-ox":
                        result.OverwriteExisting = true;
                        break;
                    default:
                        // Unknown options are rejected. The first bare token is the common name
                        // and the second the password; any later bare token is rejected. For
                        // example, "alice -p x y" sets alice and x, then fails on y because
                        // Password is already set.
                        if (token.StartsWith("-"))
                            throw new ArgumentException("E4504-10: option " +
                                token.Quote() + " unsupported.");
                        else if (result.CommonName == null)
                            result.CommonName = token;
                        else if (result.Password == null)
                            result.Password = PasswordFactory.FromPlainText(token);
                        else
                            throw new ArgumentException("E4518-01: parameter [CommonName] " +
                                "was already specified.");
                        break;
                    }
                }
                else if (2 == phase)
                {
                    int nbits;
                    // "2048" is accepted, but "2k" throws. Without -b, NumberOfBits stays 0.
                    if (int.TryParse(token, out nbits))
                        result.NumberOfBits = nbits;
                    else
                        throw new ArgumentException("E4518-04: number of bits " +
                            "must be integral.");
                    phase = 1;
                }
                else if (3 == phase)
                {
                    result.Algorithm = token;
                    phase = 1;
                }
                else if (4 == phase)
                {
                    // The repository is resolved while parsing, through the shared locator on
                    // InstructionModelAsync.RM.
                    result.Repository = InstructionModelAsync.RM.GetRepositoryLocator(token);
                    phase = 1;
                }
                else if (5 == phase)
                {
                    // -u may repeat, and each use appends one entry in order.
                    result.ExtendedKeyUsage.Add(token);
                    phase = 1;
                }
                else if (6 == phase)
                {
                    result.SecurityDirectory = token;
                    phase = 1;
                }
                else if (7 == phase)
                {
                    result.Password = PasswordFactory.FromPlainText(token);
                    phase = 1;
                }
            }
            return result;
        }
        
        public UserCreateInstruction()
        {
            // The setter is private and Parse calls Add directly, so the list must exist before
            // parsing starts.
            ExtendedKeyUsage = new List<string>();
        }

        public override void Execute(IInstructionContext ic)
        {
            var usret = new Security.Data.CredentialParameters();
            // Validation runs first, so an empty or malformed name fails before any prompt or
            // credential work.
            usret.Name = CheckCommonName(CommonName);
            usret.SecurityDirectory = SecurityDirectory;
            usret.OverwriteExisting = OverwriteExisting;
            // This must come before Password is copied, because in an interactive shell it may
            // fill Password by prompting.
            CheckPasswordSpecified(ic);
            usret.Password = Password;
            usret.Algorithm = Algorithm;
            usret.NumberOfBits = NumberOfBits;
            usret.UseStore = UseStore;
            usret.UseMachineStore = UseMachineStore;
            // Without -r, RepositoryURI is null.
            usret.RepositoryURI = Repository?.Location;
            usret.ExtendedKeyUsage = ExtendedKeyUsage.ToArray();
            this.Trace(Verbose, "M4831-11: user " + this.CommonName.Quote() +
                " creating ...", usret.ToDebugString());
            // The success message and the second trace are reached only if CreateCredential
            // returns without throwing.
            this.Status = ic.Protection.CreateCredential(usret);
            ic.Print("M4830-10: user " + CommonName.Quote() + " created.");
            this.Trace(Verbose, "M4831-12: user " + CommonName.Quote() +
                " created:", Status.ToDebugString());
        }
        
        /// <summary>
        /// An empty or whitespace-only name is reported as required, and a name that
        /// UserNameValidator rejects as malformed; otherwise the name is returned unchanged.
        /// </summary>
        string CheckCommonName(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument))
                throw new ArgumentException("E4525-15: username required.");
            else if (!UserNameValidator.IsValidCommonName(argument))
                throw new ArgumentException("E4525-16: username malformed.");
            else
                return argument;
        }

        void CheckPasswordSpecified(IInstructionContext ic)
        {
                // Runs only when no password was given and no store is used; with -s or -ms the
                // password may stay null. A non-interactive shell throws. An interactive one keeps
                // asking until the two entries match.
                if (Password == null && !UseStore)
                    if (!ic.IsInteractiveShell)
                        throw new NotSupportedException("E4831-14: " +
                            "credential password required.");
                    else
                        while (true)
                        {
                            // The password is read twice and compared; the first entry is used
                            // only after both agree.
                            var chosen = ic.ReadPasswordFromConsole("? choose password:");
                            var repeated = ic.ReadPasswordFromConsole("? repeat password:");
                            if (chosen == repeated)
                            {
                                Password = PasswordFactory.FromPlainText(chosen);
                                break;
                            }
                            else
                                Warning(true, "M4525-14: password confirmation " +
                                    "mismatch; please repeat.");
                        }
        }
    }
}
