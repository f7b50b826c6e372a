/*
 * Implements replication-status, which turns option flags and collection paths into a status
 * report. Every non-local path is opened as a collection and kept when its file system supports
 * replication. The command can retransmit and/or synchronize those replications before it prints
 * each one's status. GetCollections and GetReplication are iterators that yield zero or one item,
 * so SelectMany drops local paths, collections that are not found and non-replicating file systems
 * without raising an error.
 */
using DORLERIA.Collections;
using DORLERIA.Extensions;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell;

namespace DORLERIA.Shell.Model
{
    [CommandName("replication-status", "replstat")]
    internal class ReplicationStatusInstruction : InstructionModelAsync
    {
        public List<PathSpecModel> PathList { get; }
        public bool Synchronize { get; set; }
        public bool InquireUsage { get; set; }
        public bool Retransmit { get; set; }
        public ReplicationStatusInstruction()
        {
            PathList = new List<PathSpecModel>();
        }
        public static ReplicationStatusInstruction Parse(IEnumerable<string> tokens)
        {
            // i never leaves 1 in this parser, so every token goes through the option-or-path
            // branch.
            int i = 1;
            var self = new ReplicationStatusInstruction();
            foreach (var arg in tokens)
            {
                if (1 == i)
                {
                    if (arg.StartsWith("-"))
                    {
                        switch (arg)
                        {
                            case "-s":
                            case "--synchronize":
                                self.Synchronize = true;
                                break;
                            case "--retransmit":
                                self.Retransmit = true;
                                break;
                            case "-q":
                            case "--inquire":
                                self.InquireUsage = true;
                                break;
                            default:
                                throw new ArgumentException($"E4522-04: option {arg.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not accepted.");
                        }
                    }
                    else
                    {
                        // Paths are added in order and duplicates are kept, so a collection named
                        // twice is opened twice and reported twice.
                        self.PathList.Add(new PathSpecModel(arg, false));
                    }
                }
            }
            return self;
        }
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            // ToArray materializes both stages, so collections are opened once rather than again
            // on each later pass over the sequence.
            var collections = PathList.SelectMany(p => GetCollections(ic, p)).ToArray();
            var replications = collections.SelectMany(c => GetReplication(c)).ToArray();
            // Retransmission finishes for every replication before synchronization begins, because
            // each Task.WhenAll is awaited in turn.
            if (this.Retransmit)
                await Task.WhenAll(replications.Select(r => r.Retransmit()));
            if (this.Synchronize)
                await Task.WhenAll(replications.Select(r => r.SynchronizeAsync(null, false)));
            if (this.InquireUsage)
            {
                this.Warning(true, $"W4931-04: TODO: inquire replication(s) usage");
            }
            // When no paths were given or none matched, the array is empty and an empty status
            // list is printed.
            ic.PrintReplicationStatus(replications.Select(u => u.GetReplicationStatus()));
        }
        IEnumerable<ICollectionManagerEntry> GetCollections(IInstructionContext ic, PathSpecModel pathspec)
        {
            if (false == pathspec.IsLocal)
            {
                // A local spec or a collection that OpenCollection does not return yields nothing,
                // so that path is skipped instead of failing the command.
                var entry = ic.Collections.OpenCollection(PathBuilder.Parse(pathspec.PathString), false);
                if (entry != null)
                {
                    yield return entry;
                }
            }
            yield break;
        }
        IEnumerable<DORLERIA.FileSystems.IFileSystemReplication> GetReplication(ICollectionManagerEntry entry)
        {
            // The pattern match tests the collection's file system; one that does not implement
            // IFileSystemReplication contributes no item.
            if (entry.FS is DORLERIA.FileSystems.IFileSystemReplication replication)
            {
                yield return replication;
            }
            yield break;
        }
    }
}
