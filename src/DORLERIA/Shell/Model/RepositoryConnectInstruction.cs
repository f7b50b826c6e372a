/*
 * Connects to one or more repositories. It checks each one's status and manifest at the same time
 * and reports any that are not connected. It can make the last repository the default, records
 * monitor status in repository preferences, and can print a status table. Parse is a two-state
 * scan where "-a" makes the next token the actor user name, and other non-option tokens are
 * resolved into repository locators. After a run the statuses are kept in Status for callers, and
 * WithSetDefault lets code set the default flag without parsing.
 */
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using Common;
using Security.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell;

namespace DORLERIA.Shell.Model
{
    [CommandName("repository-connect", "connect")]
    public class RepositoryConnectInstruction : InstructionModelAsync
    {
        public string ActorUserName { get; set; }
        public bool SetDefault { get; set; }
        public bool ShowManifest { get; set; }
        public List<IRepositoryLocator> Repositories { get; }
        /// <summary>
        /// Assigned only as the last step of ExecuteAsync, so it stays null before a run or when an
        /// earlier step throws.
        /// </summary>
        public RepositorySessionStatus[] Status { get; private set; }
        public RepositoryConnectInstruction()
        {
            Repositories = new List<IRepositoryLocator>();
        }
        public RepositoryConnectInstruction WithSetDefault(bool argument)
        {
            SetDefault = argument;
            return this;
        }
        public static RepositoryConnectInstruction Parse(IEnumerable<string> tokens)
        {
            // i is the parser state: 1 reads options and repositories, 2 stores the next token as
            // ActorUserName after "-a".
            int i = 1;
            var self = new RepositoryConnectInstruction();
            foreach (var arg in tokens)
            {
                switch (i)
                {
                    case 1:
                        if (arg.StartsWith("-"))
                        {
                            switch (arg)
                            {
                                case "-d":
                                    self.SetDefault = true;
                                    break;
                                case "-p":
                                    self.ShowManifest = true;
                                    break;
                                case "-a":
                                    i = 2;
                                    break;
                                default:
                                    throw new ArgumentException($"E4515-14: option {arg.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                            }
                        }
                        else
                        {
                            // Locators are resolved at parse time and kept in command-line order,
                            // which matters because "-d" picks the last one.
                            self.Repositories.Add(RM.GetRepositoryLocator(arg));
                        }
                        break;
                    case 2:
                        self.ActorUserName = arg;
                        // A later "-a name" replaces an earlier one, since only the last
                        // assignment remains.
                        i = 1;
                        break;
                }
            }
            return self;
        }
        public override async Task ExecuteAsync(IInstructionContext ic)
        {

            var repositories = this.GetRepositories(ic);
            if (false == repositories.Any())
            {
                throw new ArgumentException($"E4511-04: no repositories specified.");
            }
            // All connection checks run at the same time; Result blocks until every one completes,
            // and status keeps the order of repositories.
            var status = Task.WhenAll(repositories.Select(e => this.CheckConnection(ic, e))).Result;
            // Disconnected repositories are reported, but the command goes on to set the default
            // and update preferences.
            foreach (var rs in status.Where(s => false == s.IsConnected))
            {
                ic.Print($"E5125-13: repository {rs.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} is NOT connected:\n" + rs.Error.ToSummaryString(), Common.LogSeverity.error);
            }
            // For example, "connect a b -d" makes b the default both for the current context and
            // as the parent's DefaultRepository.
            if (this.SetDefault && (repositories.LastOrDefault() is IRepositoryLocator repository))
            {
                ic.SetRepository(repository);
                ic.Parent.DefaultRepository = repository;
            }
            await this.UpdatePreferences(ic, repositories);
            if (this.ShowManifest)
            {
                ic.PrintRepositoryStatus(status);
            }
            this.Status = status;
        }
        private IEnumerable<IRepositoryLocator> GetRepositories(IInstructionContext ic)
        {
            if (this.Repositories.Any())
            {
                return this.Repositories;
            }
            else
            {
                if (ic.GetRepository(null, false) is IRepositoryLocator repository)
                {
                    return new IRepositoryLocator[] { repository };
                }
                else
                {
                    throw new ArgumentException($"E4518-10: default repository was not specified.");
                }
            }
        }
        /// <summary>
        /// The status comes from the repository's status-inquiry service, called with the security
        /// context for ActorUserName, plus a one-letter manifest marker. That marker is the first
        /// letter of the manifest kind text, "-" when the trust store has no entry or manifest, and
        /// "E" when the lookup throws. Only the manifest step is inside try, so an exception from
        /// GetStatus reaches ExecuteAsync and faults the whole check.
        /// </summary>
        private async Task<RepositorySessionStatus> CheckConnection(IInstructionContext ic, IRepositoryLocator repository)
        {
            IPublicationManifest manifest = null;
            var security = ic.GetSecurity(this.ActorUserName, false);
            var rsmr = repository.GetRepositoryService<IRepositoryStatusInquiry>(security); 
            var result = await rsmr.GetStatus(null);
            try
            {
                var mentry = await GetManifestFromTrustManager(ic, repository, security);
                if ((null != mentry)&&(null != (manifest = mentry.Manifest)))
                {
                    result.ManifestStatus = manifest.ManifestKindText.Substring(0, 1);
                    result.IsManifestAvailable = true;
                }
                else
                {
                    result.ManifestStatus = "-";
                }
            }
            catch (Exception ex)
            {
                this.Warning(this.ShowWarnings, $"W4993-18: DORLERIA repository {repository.Location.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} manifest unavailable [{ex.GetType().Name}]:", ex);
                result.ManifestStatus = "E";
            }
            return result;
        }
        private Task<Manifest.IManifestEntry> GetManifestFromManifestResolver(IInstructionContext ic, IRepositoryLocator repository, ISecurityContext security)
        {
            return new Manifest
                .DORLERIARepositoryManifestResolver(ic.Collections)
                .SearchRepositoryManifest(repository, security);
        }
        private Task<Manifest.IManifestEntry> GetManifestFromTrustManager(IInstructionContext ic, IRepositoryLocator repository, ISecurityContext security)
        {
            // The manifest entry is looked up in the collections' trust store by the repository's
            // location under the Repository trust relation.
            return ic.Collections.Trust.Lookup(repository.Location, DORLERIA.Security.TrustRelation.Repository);
        }
        /// <summary>
        /// Does nothing when the collections offer no IRepositoryPreferences service; otherwise
        /// monitor statuses are fetched at the same time and then applied one by one in repository
        /// order.
        /// </summary>
        private async Task UpdatePreferences(IInstructionContext ic, IEnumerable<IRepositoryLocator> repositories)
        {
            var collections = ic.Collections;
            if (collections.TryGetService<IRepositoryPreferences>(out var rpm))
            {
                foreach (var mstatus in await Task.WhenAll(repositories.Select(r => collections.Repositories.GetMonitorStatus(r, false))))
                {
                    await rpm.Update(mstatus);
                }
            }
        }
    }
}
