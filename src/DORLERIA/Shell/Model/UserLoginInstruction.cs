/*
 * Implements "user-login" (also "login"), which opens a credential and can make it the session's
 * user. Parse reads flags, a user identifier and then a password. Unless Security was preset,
 * Execute opens the credential through ic.Protection, re-prompting for the password in an
 * interactive shell, and registers it with ic.Certificates. The credential must have a private
 * key. With -d, or when nobody is signed in yet, it becomes the session's user. Another user's
 * open workspace is closed first, the first repository of the credential becomes current, and all
 * its repositories are enlisted.
 */
using DORLERIA.Collections;
using DORLERIA.Exceptions;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Validation;
using Common;
using Security;
using Security.Context;
using Security.Interfaces.Passwords;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Shell.Model
{
    [CommandName("user-login", "login")]
    public class UserLoginInstruction : InstructionModel
    {
        /// <summary>
        /// Typed as object so it can hold either the string from Parse or an IPasswordHandle set by
        /// a caller; GetPasswordHandle converts it.
        /// </summary>
        public object Password { get; set; }
        public ISecurityContext Security { get; set; }
        public string SecurityDirectory { get; set; }
        public bool SetDefault { get; set; }
        public bool UseMachineStore { get; set; }
        public string UserName { get; set; }
        public bool UseStore { get; set; }
		
        public UserLoginInstruction()
        {
        }
		
        public static UserLoginInstruction Parse(IEnumerable<string> tokens)
        {
            int phase = 1;
            var result = new UserLoginInstruction();
            foreach (var token in tokens)
            {
                if (1 == phase)
                {
                    if (token.StartsWith("-"))
                    {
                        switch (token)
                        {
                        case "-d":
                            result.SetDefault = true;
                            break;
                        case "-s":
                            result.UseStore = true;
                            break;
                        case "-ms":
                            result.UseStore = true;
                            result.UseMachineStore = true;
                            break;
                        case "-c":
                            phase = 2;
                            break;
                        default:
                            throw new ArgumentException("E4504-10: login option " +
                            token.Quote() + " unsupported.");
                        }
                    }
                    else if (result.UserName != null)
                        result.Password = token;
                    else if (NameValidation.ValidateIdentifier(token) ||
                        NameValidation.IsQualifiedName(token))
                        result.UserName = token;
                    else
                        throw new ArgumentException("E4503-10: " +
                            "expected user identifier.");
                }
                else if (2 == phase)
                {
                    // -c sets the security directory for the next token, not a command as in sql.
                    result.SecurityDirectory = token;
                    phase = 1;
                }
            }
            return result;
        }

        public override void Execute(IInstructionContext ic)
        {
            // A caller that presets Security skips opening and registration, but the private-key
            // check below still applies.
            if (this.Security == null)
            {
                CredentialParameters cp = new CredentialParameters();
                cp.Name = this.UserName;
                cp.UseStore = this.UseStore;
                cp.Password = this.GetPasswordHandle(this.Password);
                cp.UseMachineStore = this.UseMachineStore;
                cp.SecurityDirectory = this.SecurityDirectory;
                Security = TryOpenCredential(ic, cp);
                // The registered instance replaces the opened one, so later steps use what
                // ic.Certificates holds.
                Security = ic.Certificates.RegisterContext(Security);
                Trace(Verbose, "M4521-01: user " + 
                    Security.UserName + " credential [" + Security + "] opened.");
            }
            // The private key is checked for preset and newly opened credentials alike.
            if (!this.Security.HasPrivateKey)
                throw new NotSupportedException("E4830-09: credential private-key required.");
            // Without -d, logging in while another user is signed in only opens and registers the
            // credential; the session's user is not switched.
            if (this.SetDefault || ic.GetSecurity() == null)
            {
                // Another signed-in user's inventory is closed first, as a logout does, so that
                // this user's inventory mounts.
                if (ic.GetSecurity() is ISecurityContext previous && previous.UserName != this.Security.UserName &&
                    ic.IsWorkspaceCreated && ic.Collections is DORLERIAWorkspace workspace)
                {
                    // Blocks on the asynchronous close, because Execute is synchronous.
                    workspace.Close().Wait();
                }
                ic.SetSecurity(this.Security);
                Trace(Verbose, "M4521-02: user " + Security.UserName + " is default.");
                var repos = this.Security.GetRepositoryURIs()
                    .Select(GetRepository).ToArray();
                // The first repository URI becomes the current repository. With none, the current
                // repository is left unchanged and Enlist receives an empty array.
                if (repos.Length > 0)
                    ic.SetRepository(repos.First());
                ic.Collections.Repositories.Enlist(repos);
            }
            return;
        }

        /// <summary>
        /// An InvalidPasswordException in an interactive shell leads to a new prompt and another
        /// attempt, repeated until a credential opens. Outside an interactive shell it is rethrown
        /// with its stack trace preserved, and any other exception propagates unchanged.
        /// </summary>
        ISecurityContext TryOpenCredential(IInstructionContext ic, 
            CredentialParameters p)
        {
            ISecurityContext result;
            do
            {
                try
                {
                    result = ic.Protection.OpenCredential(p);
                }
                catch (InvalidPasswordException ex)
                {
                    if (ic.IsInteractiveShell)
                    {
                        result = null;
                        p.Password = PasswordFactory.FromPlainText(
                            ic.ReadPasswordFromConsole(null));
                    }
                    else
                        throw ex.PreserveStackTrace();
                }
            }
            while(null == result);
            return result;
        }
        
        /// <summary>
        /// A string becomes a plain-text handle, an existing handle is passed through, null stays
        /// null, and any other type throws NotSupportedException.
        /// </summary>
        IPasswordHandle GetPasswordHandle(object password)
        {
            IPasswordHandle result;
            if (password is string sl)
                result = PasswordFactory.FromPlainText(sl);
            else if (password is IPasswordHandle ph)
                result = ph;
            else if (password == null)
                result = null;
            else
                throw new NotSupportedException("E4661-13: password argument [" + 
                    password.GetType().Name + "] was not supported.");
            return result;
        }

        /// <summary>
        /// Used as the method group in Execute's Select, resolving each repository URI through the
        /// shared locator on InstructionModelAsync.RM.
        /// </summary>
        IRepositoryLocator GetRepository(string uri)
        {
            return InstructionModelAsync.RM.GetRepositoryLocator(uri);
        }
    }
}
