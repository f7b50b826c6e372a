/*
 * Management source that exposes an ICollectionManager. A query without path segments returns a
 * record for the manager itself and a listing of the two nested collections, Collections and
 * Locks. A first segment of Collections or Locks returns the matching entries, and any other name
 * throws.
 */
using System;
using System.Linq;


using DORLERIA.Management.Data;
using DORLERIA.Management.Abstract;
using DORLERIA.Collections;

using Common;
using MIF.Data;
using MIF.Converters;
using MIF;

namespace DORLERIA.Management
{
    internal class CollectionManagerMISource
        : AONMISourceBase
    {
        protected ICollectionManager Collections
        {
            get;
        }

        public CollectionManagerMISource(ICollectionManager collection) : base()
        {
            // Null is rejected at construction, so every query can use Collections without a
            // check.
            Collections = collection
                ?? throw new ArgumentNullException(nameof(collection));
        }

        protected override MIResult Query(MIResult result, MIQueryAnalyzer qa)
        {
            // The origin is the short name of the runtime type, not of the interface.
            result.Origin= Collections.GetType().Name;

            if (qa.NumberOfSegments==0)
            {
                // Send this,Collections and Locks if asked.
                result= result.WithRecordSet(GetSelfRS())
                              .WithRecordSet(GetNestedCollectionsRS())
                              ;
            }
            else
            {
                // Only the first segment chooses the record set; any further segments are ignored.
                string name= qa.Names.First();
                switch (name)
                {
                    case "Collections": result= result.WithRecordSet(GetCollectionsRS()); break;
                    case "Locks": result= result.WithRecordSet(GetLocksRS()); break;
                    default:
                        throw new NotSupportedException("E4333-07: AONMI query " + qa.Path.Quote() + " was not supported.");
                }
            }

            Trace(Verbose, "M4862-11: query "+qa.Path+":", result.ToDebugString());
            return result;
        }

        private CollectionEntryMI ConvertCollectionEntry(ICollectionManagerEntry entry)
        {
            CollectionEntryMI rc;

            rc= new CollectionEntryMI();
            rc.CollectionURI= entry.CollectionURI;
            rc.FileName= entry.FileName;

            return rc;
        }

        private LockEntryMI ConvertLockEntry(ILockEntry entry)
        {
            LockEntryMI rc;

            rc= new LockEntryMI();
            rc.Path= entry.Path;

            return rc;
        }

        private MIRecordSet GetSelfRS()
        {
            MIRecordSet rc;
            CollectionManagerMI cmi;

            cmi= new CollectionManagerMI();
            // The null-conditionals leave these fields null when no default repository or default
            // security is set.
            cmi.DefaultRepository= Collections.DefaultRepository?.Location;
            cmi.DefaultUserName= Collections.DefaultSecurity?.UserName;
            cmi.Implementation= Collections.GetType().FullName;
            // The inventory and host fields are filled only for managers that are also workspaces;
            // otherwise they stay false and null.
            if (Collections is IWorkspace)
            {
                cmi.IsInventoryMounted= ((IWorkspace)Collections).IsInventoryMounted;
                cmi.ApplicationHostURI= ((IWorkspace)Collections).ApplicationHostURI;
            }
            rc= MIRecordSetFactory.CreateSelf(cmi);

            return rc;
        }

        private MIRecordSet GetCollectionsRS()
        {
            // Select is deferred, so the entries are converted only when the factory enumerates
            // them.
            return MIRecordSetFactory.Create("Collections", Collections.Entries.Select(ConvertCollectionEntry));
        }

        private MIRecordSet GetNestedCollectionsRS()
        {
            // Lists the two names a follow-up query can use as its first segment, matching the
            // switch in Query.
            return MIRecordSetFactory.CreateCollection(new MICollection("Collections"),
                                                       new MICollection("Locks"));
        }

        private MIRecordSet GetLocksRS()
        {
            return MIRecordSetFactory.Create("Locks", Collections.GetLockEntries().Select(ConvertLockEntry));
        }
    }
}
