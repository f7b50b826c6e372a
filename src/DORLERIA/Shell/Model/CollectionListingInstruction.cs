/*
 * Runs the collection-listing command, which prints either the mount manager's records or the
 * status of each collection entry known to the instruction context. Parse accepts only "-m".
 * ExecuteAsync branches on it, and the mount-table branch goes through ExecuteMountTableListing,
 * which needs an IMountManager service.
 */
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    /// <summary> 
    /// Instruction-Model for 'collection-listing' command.  
    /// </summary>
    [CommandName("collection-listing", "lscol")]
    public class CollectionListingInstruction : InstructionModelAsync
    {
        /// <summary>  Specify whether mount-manager should be used.  </summary>
        public bool UseMountTable { get; set; }

        public static CollectionListingInstruction Parse(IEnumerable<string> tokens)
        {
            var instance = new CollectionListingInstruction();
            foreach (var token in tokens)
            {
                // Every token must be "-m"; anything else, such as a path, throws, and repeating
                // "-m" has no further effect.
                switch (token)
                {
                    case "-m":
                        instance.UseMountTable = true;
                        break;

                    default:
                        throw new ArgumentException($"E4939-01: command switch {token.Quote()} was not supported.");
                }
            }
            return instance;
        }

        /// <summary> Presents collection-mount-table content. </summary>
        /// <param name="ic">  Managed/protected command-context-abstraction.  </param>
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            var collectiontable = default(List<ICollectionManagerEntry>);
            // With -m, only the mount table is printed; collectiontable stays unset on this path.
            if (this.UseMountTable)
            {
                var mounttable = await this.ExecuteMountTableListing(ic);
                ic.PrintMountTable(mounttable);
            }
            else
            {
                // Entries are copied into a list, so the count check and the status listing use
                // the same snapshot; zero entries prints a hint to mount instead.
                collectiontable = ic.Collections.Entries.ToList();
                if (collectiontable.Count == 0)
                {
                    ic.Print(
                        $"M4336-24: no collections available, use mount command.",
                        LogSeverity.unspecified);
                }
                else
                {
                    ic.PrintCollectionStatus(
                        collectiontable.Select(e => e.Status));
                }
            }
        }

        /// <summary> Query mount-manager for mount-table listing. </summary>
        private async Task<MountTableRecord[]> ExecuteMountTableListing(IInstructionContext ic)
        {
            // When the collection manager offers no IMountManager, the command fails with
            // NotSupportedException instead of printing an empty table.
            if (ic.Collections.TryGetService<IMountManager>(out IMountManager manager))
            {
                return await manager.ReadMountRecords();
            }
            throw new NotSupportedException($"E4938-21: mount-manager unavailable.");
        }
    }
}
