/*
 * Mounts a collection, or the workspace inventory, from the mount command's tokens. Parse reads
 * switches and a collection URI, with "-r" and "-f" taking the next token as a repository or a
 * mount path. ExecuteAsync mounts the workspace inventory when neither a URI nor a path is given.
 * Otherwise it fills whichever is missing from the mount manager's records, and
 * ExecuteMountCollection then checks the path, makes up a random URI if none remains, requires a
 * repository for most URI schemes and mounts with the collected parameters. Mount-table lookups
 * work only once the workspace inventory is available.
 */
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;
using DORLERIA.Repositories;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    /// <summary>
    /// Holds the parsed mount options; ExecuteAsync may overwrite CollectionURI and MountPath with
    /// looked-up or generated values, so the instance reflects its last run.
    /// </summary>
    [CommandName("collection-mount", "mount")]
    public class CollectionMountInstruction : InstructionModelAsync
    {
        public string CollectionURI { get; set; }
        public bool CreateIf { get; set; }
        /// <summary>
        /// Set by "-a-" or "--no-aggregation" and copied into the mount parameters.
        /// </summary>
        public bool DisableAggregation { get; set; }
        public bool IsDefaultApplication { get; set; }
        public bool IsDefaultDocument { get; set; }
        public bool IsHidden { get; set; }
        public bool IsPersistent { get; set; }
        /// <summary>
        /// Set by "-w-" and copied into the mount parameters.
        /// </summary>
        public bool IsReadOnly { get; set; }
        public string MountPath { get; set; }
        /// <summary>
        /// One locator is added per "-r" argument, in the order given; ExecuteMountCollection
        /// passes them to ic.GetRepositories.
        /// </summary>
        public List<IRepositoryLocator> Repositories { get; }
        public string UserName { get; }

        public CollectionMountInstruction()
        {
            this.Repositories = new List<IRepositoryLocator>();
        }

        public static CollectionMountInstruction Parse(IEnumerable<string> tokens)
        {
            // State 0 reads switches or the URI, 1 means the next token is a repository name, and
            // 2 means it is a mount path; states 1 and 2 return to 0 after one token, so "-r a -r
            // b" adds two repositories.
            var partState = 0;
            var instance = new CollectionMountInstruction();
            foreach (var token in tokens)
            {
                switch (partState)
                {
                    case 0:
                        switch (token)
                        {
                            case "-r":
                                partState = 1;
                                break;

                            case "-f":
                                partState = 2;
                                break;

                            case "-h":
                                instance.IsHidden = true;
                                break;

                            case "-d":
                                instance.IsDefaultDocument = true;
                                break;

                            case "-a":
                                instance.IsDefaultApplication = true;
                                break;

                            case "-p":
                                instance.IsPersistent = true;
                                break;

                            case "-c":
                                instance.CreateIf = true;
                                break;

                            case "-w-":
                                instance.IsReadOnly = true;
                                break;

                            case "-a-":
                            case "--no-aggregation":
                                instance.DisableAggregation = true;
                                break;

                            default:
                                // A dash token not matched above is rejected, and a second bare
                                // token is rejected rather than replacing the first URI.
                                if (token.StartsWith("-"))
                                {
                                    throw new ArgumentException($"E4337-23: mount switch {token.Quote()} was not accepted.");
                                }
                                if (instance.CollectionURI != null)
                                {
                                    throw new ArgumentException($"E4377-26: collection-uri can be specified only once.");
                                }
                                instance.CollectionURI = token;
                                break;
                        }
                        break;

                    case 1:
                        // The repository is resolved through RepositoryManager.Lookup while
                        // parsing, before any mount work starts.
                        instance.Repositories.Add(RepositoryManager.Lookup(token));
                        partState = 0;
                        break;

                    case 2:
                        // A later "-f" replaces an earlier mount path.
                        instance.MountPath = token;
                        partState = 0;
                        break;
                }
            }
            return instance;
        }

        /// <param name="ic">  Managed/protected command-context-abstraction.  </param>
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            // With neither value set, the workspace inventory is mounted instead of a collection,
            // and the other options are not used.
            if (this.CollectionURI == null && this.MountPath == null)
            {
                await this.ExecuteMountInventory(ic);
            }
            else
            {
                // With only a mount path, the URI comes from the mount table; if no record is
                // found it stays null, and CheckCollectionURI later creates a new random one.
                if (this.CollectionURI == null && this.MountPath != null)
                {
                    this.CollectionURI = await this.TryLookupCollectionURIFromMM(ic, this.MountPath);
                }
                // With only a URI, the mount path comes from the mount table; if none is found,
                // MountPath stays null and ExecuteMountCollection throws E4943-04.
                if (this.CollectionURI != null && this.MountPath == null)
                {
                    this.MountPath = await this.TryLookupMountPathFromMM(ic, this.CollectionURI);
                }
                await this.ExecuteMountCollection(ic);
            }
        }

        private async Task ExecuteMountInventory(IInstructionContext ic)
        {
            var manager = ic.Collections;
            if (manager is DORLERIAWorkspace workspace)
            {
                // An inventory that is already available is left alone, so repeating the command
                // does not mount it again.
                if (!workspace.IsInventoryAvailable)
                {
                    this.Trace(this.Verbose, $"M4377-26: mount workspace ...");
                    await workspace.Mount();
                }
            }
            else
            {
                throw new ApplicationException("E4520-01: workspace unavailable.");
            }
        }

        private async Task ExecuteMountCollection(IInstructionContext ic)
        {
            var repositories = default(IEnumerable<IRepositoryLocator>);
            var colluri = default(Uri);
            var mp = default(CollectionMountParameters);
            // The mount path is checked first, before any URI is generated or parsed.
            if (this.MountPath == null)
            {
                throw new ArgumentException("E4943-04: mount-path required.");
            }
            this.CollectionURI = this.CheckCollectionURI(this.CollectionURI);
            // The URI must be absolute; a relative string makes the Uri constructor throw.
            colluri = new Uri(this.CollectionURI);
            repositories = ic.GetRepositories(this.Repositories);
            if (repositories.Any() == false && this.IsRepositoryRequired(colluri))
            {
                throw new ApplicationException($"E4520-03: repository required for mounting collection {colluri.OriginalString.Quote()}.");
            }
            mp = new CollectionMountParameters();
            mp.Repositories = repositories.Select(r => r.Location).ToList();
            mp.IsDefaultApplication = this.IsDefaultApplication;
            mp.IsDefaultDocument = this.IsDefaultDocument;
            mp.IsPersistent = this.IsPersistent;
            mp.IsReadOnly = this.IsReadOnly;
            mp.IsHidden = this.IsHidden;
            mp.MountPath = this.MountPath;
            mp.CreateIf = this.CreateIf;
            mp.DisableAggregation = this.DisableAggregation;
            // Only a workspace supplies a connection string; other managers leave it unset.
            if (ic.Collections is DORLERIAWorkspace workspace)
            {
                mp.ConnectionString = workspace.DefaultConnectionString;
            }
            this.Trace(this.Verbose,
                $"M4329-13: collection {colluri.OriginalString.Quote()} mounting ...",
                mp.ToDebugString());
            // The URI's original text is passed to Mount, not a normalized form of it.
            var entry = await ic.Collections.Mount(colluri.OriginalString, mp);
            var projector = entry.FS;
            // The second trace reports where the entry was presented and which projector backs it.
            this.Trace(this.Verbose,
                $"M4329-13: mount {entry.PresentationPath.ToRootedPath().Quote()}",
                this.CollectionURI,
                new { Projector = projector?.ToString(), entry.IsHidden, entry.IsPersistent }.ToDebugString());
        }

        private IMountManager TryGetMountManager(IInstructionContext ic)
        {
            // Returns null unless the manager is a workspace whose inventory is available and
            // which offers IMountManager, so lookups made before the inventory is mounted find
            // nothing.
            if (ic.Collections is DORLERIAWorkspace workspace)
            {
                if (workspace.IsInventoryAvailable)
                {
                    if (workspace.TryGetService(out IMountManager mm))
                    {
                        return mm;
                    }
                }
            }
            return null;
        }

        private async Task<string> TryLookupCollectionURIFromMM(IInstructionContext ic, string mountpath)
        {
            var result = default(string);
            var record = await this.TryLookupMountTableRecord(ic,
                new MountTableQuery
                {
                    MountPath = mountpath,
                });
            if (record != null)
            {
                result = record.CollectionURI;
            }
            return result;
        }

        private async Task<MountTableRecord> TryLookupMountTableRecord(IInstructionContext ic, MountTableQuery query)
        {
            var result = default(MountTableRecord);
            var mountmanager = this.TryGetMountManager(ic);
            if (mountmanager != null)
            {
                var mountrecords = await mountmanager.ReadMountRecords(query);
                // With several matching records a warning is logged and the first one is used;
                // with none, the result stays null.
                if (mountrecords.Length > 0)
                {
                    if (mountrecords.Length > 1)
                    {
                        this.Warning(true,
                            $"W4940-06: multiple mount records found for query:",
                            query.ToDebugString());
                    }
                    result = mountrecords.First();
                }
            }
            return result;
        }

        private async Task<string> TryLookupMountPathFromMM(IInstructionContext ic, string colluri)
        {
            var result = default(string);
            var record = await this.TryLookupMountTableRecord(ic,
                new MountTableQuery
                {
                    CollectionURI = colluri,
                });
            if (record != null)
            {
                result = record.MountPath;
            }
            return result;
        }

        /// <summary>
        /// A blank URI gets a new "quasadex:collection:" identifier from 20 random bytes in Base32, so
        /// each mount without a URI makes a different collection.
        /// </summary>
        private string CheckCollectionURI(string argument)
        {
            var bytes = new byte[20];
            var result = default(string);
            if (string.IsNullOrWhiteSpace(argument))
            {
                new RNGCryptoServiceProvider().GetBytes(bytes);
                result = $"quasadex:collection:{bytes.ToBase32()}";
            }
            else
            {
                // A non-blank argument is returned unchanged; the Uri constructor in
                // ExecuteMountCollection is what rejects a malformed one.
                result = argument;
            }
            return result;
        }

        private bool IsRepositoryRequired(Uri colluri)
        {
            // Uri.Scheme is lower case; the listed schemes mount without a repository, and every
            // other scheme needs at least one.
            switch (colluri.Scheme)
            {
                case "file":
                case "http":
                case "https":
                case "res4476":
                case "resource":
                case "project":
                    return false;
            }
            return true;
        }
    }
}
