/*
 * Parses the replication-bind command into one collection path and an optional list of
 * repositories, then binds that collection's replication to each repository. Parse is a two-state
 * scan: in state 1 a token is either an option or the collection path, and "-r" switches to state
 * 2 so that the next token is resolved as a repository locator. ExecuteAsync opens the collection
 * and requires it to replicate. It falls back to the context's current repository when none were
 * given, starts all binds together and prints the publisher status they return.
 */
using DORLERIA.Extensions;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell;
using System.IO;

namespace DORLERIA.Shell.Model
{
    [CommandName("replication-bind", "bind")]
    internal class ReplicationBindInstruction : InstructionModelAsync
    {
        public PathSpecModel Affected { get; set; }
        public List<IRepositoryLocator> Repositories { get; }
        public ReplicationBindInstruction()
        {
            Repositories = new List<IRepositoryLocator>();
        }
        protected override bool IsVerbose()
        {
            return true;
        }
        public static ReplicationBindInstruction Parse(IEnumerable<string> tokens)
        {
            // i is the parser state: 1 expects an option or the collection path, 2 expects the
            // repository named after "-r".
            int i = 1;
            var self = new ReplicationBindInstruction();
            foreach (var arg in tokens)
            {
                if (1 == i)
                {
                    if (arg.StartsWith("-"))
                    {
                        switch (arg)
                        {
                            case "-r":
                                i = 2;
                                break;
                            default:
                                throw new ArgumentException($"E4522-07: option {arg.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not accepted.");
                        }
                    }
                    else if (self.Affected == null)
                    {
                        // Only the first non-option token becomes the collection; a second one is
                        // rejected by the else branch below.
                        self.Affected = new PathSpecModel(arg, false);
                    }
                    else
                    {
                        throw new ArgumentException($"E4522-08: collection was already specified.");
                    }
                }
                else if (2 == i)
                {
                    // The repository is resolved through the shared RepositoryManager instance,
                    // then parsing returns to state 1; e.g. "coll -r a -r b" gives Affected "coll"
                    // and two locators, a then b.
                    var r = DORLERIA.Repositories.RepositoryManager.Instance.GetRepositoryLocator(arg);
                    self.Repositories.Add(r);
                    i = 1;
                }
            }
            return self;
        }
        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            // A local path spec is rejected with the same message as a missing one, since only
            // collections opened through ic.Collections are used here.
            if((null == Affected) || (Affected.IsLocal))
            {
                throw new ArgumentException("E4522-52: collection not specified.");
            }
            var entry = ic.Collections.OpenCollection(Affected.Segments, false);
            if (null == entry)
            {
                throw new FileNotFoundException("E4522-09: collection not found.");
            }
            if (null == entry.Replication)
            {
                throw new NotSupportedException("E4522-12: collection does not replicate.");
            }
            var repositories = Repositories
                .AsEnumerable();
            if (false == repositories.Any())
            {
                // OfType drops a null result from GetRepository, so a missing default leaves the
                // sequence empty and the next check throws.
                repositories = new IRepositoryLocator[] { ic.GetRepository(null, false) }
                    .OfType<IRepositoryLocator>();
            }
            if (false == repositories.Any())
            {
                throw new ArgumentException("E4522-11: no repositories specified.");
            }
            Trace(this.Verbose, $"M4522-10: bind to {repositories.Count()} repositories ...");
            // Select is lazy; Task.WhenAll enumerates it once, starting every bind at the same
            // time, and waits for all before printing the results in repository order.
            var tasks = repositories.Select(r => entry.Replication.BindToRepositoryAsync(r, null));
            var rp = await Task.WhenAll(tasks);
            ic.PrintPublisherStatus(rp);
        }
    }
}
