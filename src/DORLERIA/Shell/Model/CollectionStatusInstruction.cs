/*
 * Prints the mount status of one collection and, where it replicates, the status of each of its
 * publications. Parse accepts a single path token. ExecuteAsync defaults the path, opens the
 * collection, records the mount status in Results and writes both reports at unspecified severity.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using DORLERIA.Collections.Data;
using DORLERIA.FileSystems;
using DORLERIA.Replication.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using Common;

using static Common.StringExtensions;


namespace DORLERIA.Shell.Model
{
    [CommandName("collection-status", "colstat", "cs")]
    class CollectionStatusInstruction : InstructionModelAsync
    {
        private readonly List<object> _results = new List<object>();
        public PathSpecModel Path { get; set; }
        /// <summary>
        /// Keeps every mount status added by ExecuteAsync; the list is never cleared, so repeated
        /// executions accumulate entries.
        /// </summary>
        public IEnumerable<Object> Results => _results; 


        /// <summary>
        /// No options are recognised: any token, even one starting with "-", becomes the path, and
        /// a second token throws.
        /// </summary>
        public static CollectionStatusInstruction Parse(IEnumerable<String> tokens)
        {
            var cm = new CollectionStatusInstruction();
            foreach (var token in tokens)
            {
                if (cm.Path == null)
                {
                    cm.Path = new PathSpecModel(token);
                }
                else
                {
                    throw new ArgumentException("E4948-05: path was already specified.");
                }
            }
            return cm;
        }


        public override Task ExecuteAsync(IInstructionContext ic)
        {
            if (null == Path) Path = new PathSpecModel("@");

            var entry = ic.Collections.OpenCollection(Path.Segments, true);
            if (null != entry)
            {
                CollectionMountStatus cstat = entry.Status;
                _results.Add(cstat);
                ic.Print("D4948-07: collection " + cstat.CollectionURI.Quote() + " mount status:\n" + cstat.ToDebugString(), LogSeverity.unspecified);

                // Replication output appears only when the entry exposes replication and that
                // replication returns a non-null status.
                IFileSystemReplication fsr = entry.Replication;
                if (fsr != null)
                {
                    CollectionReplicationStatus crstat = fsr.GetReplicationStatus();
                    if (crstat != null)
                        foreach (var cpstat in crstat.Publications)
                            ic.Print("D5054-04: collection " + cpstat.CollectionURI.Quote() + " replication to " + cpstat.RepositoryURI.Quote() + ":\n" + cpstat.ToDebugString(), LogSeverity.unspecified);
                }
            }
            else throw new System.IO.FileNotFoundException("E4948-06: collection not found.");
            // All the work is synchronous, so an already completed task is returned.
            return Task.FromResult(0);
        }
    }
}
