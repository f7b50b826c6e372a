/*
 * Implements "user-listing" (also "lu" and "user-list"), which prints user credentials from one of
 * several sources. Parse lets flags pick the source and turn on manifest output; bare tokens are
 * collected as user names. ExecuteAsync dispatches on Source: protection credentials, PFX files in
 * the credential directory, validator certificate entries, or by default the named users or all
 * registered contexts. The two security-context sources go through PrintSecurityContexts, which
 * builds a UserStatus for each context concurrently and prints them together.
 */
using DORLERIA.Collections;
using DORLERIA.Configuration;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Security.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("user-listing", "lu", "user-list")]
    class UserListingInstruction : InstructionModelAsync
    {
        public bool ShowManifest { get; set; }
        public string Source { get; set; }
        public List<string> UserNames { get; }
        public UserListingInstruction()
        {
            UserNames = new List<string>();
        }
        public static UserListingInstruction Parse(IEnumerable<string> tokens)
        {
            var result = new UserListingInstruction();
            foreach (var token in tokens)
            {
                if (token.StartsWith("-"))
                {
                    // -c, -f and -s each overwrite Source, so the last one given wins.
                    switch (token)
                    {
                    case "-p":
                        result.ShowManifest = true;
                        break;
                    case "-c":
                        result.Source = "protection";
                        break;
                    case "-f":
                        result.Source = "pfx-listing";
                        break;
                    case "-s":
                        result.Source = "validator";
                        break;
                    default:
                        throw new ArgumentException("E4504-10: option " + token.Quote()
                            + " unsupported.");
                    }
                }
                else
                    result.UserNames.Add(token);
            }
            return result;
        }
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            switch (this.Source)
            {
            case "protection":
                await PrintSecurityContexts(ic, ic.Collections.Protection.
                    Credentials.OfType<ISecurityContext>());
                break;
            case "pfx-listing":
                this.PrintPfxListing(ic);
                break;
            case "validator":
                this.PrintCertificateEntries(ic, 
                    ic.Collections.Protection.Validator.AllEntries);
                break;
            default:
                // Named users are each resolved with ic.GetSecurity; with no names, every context
                // registered in ic.Certificates is listed.
                await PrintSecurityContexts(ic, this.UserNames.Any() ?
                    this.UserNames.Select(e => ic.GetSecurity(e)) :
                    ic.Certificates.Contexts);
                break;
            }
        }
        /// <summary>
        /// Lists the *.pfx files at the top level of the credential directory, with each name taken
        /// without its extension and the kind set to "PFX". A missing directory makes
        /// Directory.GetFiles throw.
        /// </summary>
        public static IEnumerable<SecurityContainerResult> GetPfxContainers()
        {
            var result = Directory.GetFiles(DORLERIAConfiguration.CredentialDirectory, 
                "*.pfx").Select(e => new SecurityContainerResult()
                {
                    Name = Path.GetFileNameWithoutExtension(e),
                    ContainerKind = "PFX"
                }).ToList();
            return result;
        }
        private async Task<Shell.Data.UserStatus> GetUserStatus(IInstructionContext ic, 
            ISecurityContext security)
        {
            var username = security.UserName;
            var result = new Data.UserStatus();
            result.UserName = username;
            result.KeyIdentifier = security.KeyIdentifier;
            result.HasPrivateKey = security.HasPrivateKey;
            // Marks the context that the session currently uses as its default user.
            result.IsDefault = security == ic.GetSecurity();
            result.Credential = security;
            result.RepositoryURIs = security.GetRepositoryURIs().ToList();
            try
            {
                // A failed manifest lookup does not fail the listing. A FileNotFoundException is
                // passed over silently, while other errors give a warning, and in both cases
                // DisplayName stays unset.
                var mentry = await ic.Collections.Trust.Lookup(username, TrustRelation.User);
                IPublicationManifest manifest = mentry.Manifest;
                if (manifest != null)
                {
                    result.DisplayName = manifest.DisplayName;
                }
            }
            catch (Exception ex)
            {
                // The pruned exception is the one whose type is tested and whose message is
                // reported.
                ex = ex.PruneToSignificant();
                if (!(ex is FileNotFoundException))
                    Warning(true, "W4521-06: user manifest unavailable: " 
                        + ex.Message, ex);
            }
            return result;
        }
        private void PrintPfxListing(IInstructionContext ic)
        {
            ic.Print("D4692-01: PFX container directory " + 
                DORLERIAConfiguration.CredentialDirectory.Quote());
            foreach (var item in GetPfxContainers())
                ic.Print(string.Format("D4691-01: {0,-10} {1}",
                    item.ContainerKind, item.Name));
        }
        private async Task PrintSecurityContexts(IInstructionContext ic, 
            IEnumerable<ISecurityContext> source)
        {
            // Materialized so the source is enumerated only once before the per-context lookups
            // start.
            source = source.ToList();
            // Task.WhenAll runs all the status lookups concurrently and returns the results in
            // source order.
            var slist = (await Task.WhenAll(source.Select(
                s => GetUserStatus(ic, s)))).AsEnumerable();
            // ShowManifest is passed for both display options.
            ic.PrintUserStatus(slist, this.ShowManifest, 
                this.ShowManifest);
        }
        private void PrintCertificateEntries(IInstructionContext ic, 
            IEnumerable<Security.Abstract.ICertificateEntry> entries)
        {
            foreach (var e in entries)
                ic.Print("D5073-15: certificate " + e.Chain[0].Subject.Quote() +
                    (e.Credential?.HasPrivateKey == true ? " with private key" : "") +
                    ":\n" + e.Chain.ToDebugString());
        }
    }
}
