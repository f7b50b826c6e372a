/*
 * Builds a sorted list of contact records for a workspace path. If the manifest entry at the path
 * is itself a contact, that one entry is used. Otherwise the container is read, each change
 * carrying a manifest.xml element gives a full path, and the manifest entries for those paths are
 * fetched concurrently. Every entry is turned into a ContactRecord through its presentation. The
 * records are then filtered by the caller's callback and any filtering parameters, and ordered
 * with groups before other kinds and then by display name.
 */
using DORLERIA;
using DORLERIA.Collections.Abstract;
using DORLERIA.Collections.Data;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security.Data;
using DORLERIA.Web;
using DORLERIA.Web.DAV;
using Communication;
using Communication.Interfaces;
using Applications.Chat.Data;
using Applications.Chat.Data.Abstract;
using Applications.Chat.Services;
using QUASADEX.Commands.Database;
using QUASADEX.Commands.Database.Parameters;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Applications.Chat.Manifest {
   using DORLERIA.Changes;
   using DORLERIA.Collections;
   using DORLERIA.Extensions;
   using DORLERIA.Security;
   using Applications.Chat.Manifest;
   using static Common.LogMessageExtensions;

   class ContactCollectionFactory {
      public static async Task<ContactCollection> GetContacts(ICollectionManager workspace, IEnumerable<string> containerpath, RecordSetFilteringParameters filteringparameters = null, Func<ContactRecord, bool> filtercallback = null) {
         var mlist =  new List<IManifestEntry>() ;

         // A null callback becomes an accept-all predicate, so ApplyFilterParameters always has a
         // non-null function to wrap.
         var filter = filtercallback ?? ((ContactRecord r) => true);
         filter = ApplyFilterParameters(filteringparameters, filter);

         var result = new ContactCollection();
         result.Records = new List<ContactRecord>();
         var cmentry = await workspace.ManifestCache.GetEntry(containerpath);
         // A path that is itself a contact yields just that contact, and the container read is
         // skipped.
         if (cmentry.IsContact())
            mlist.Add(cmentry);
         else {
            var cset = ReadContainerContents(workspace, containerpath);

            var pathlist = new List<string[]>();
            // Each change's path is relative to the container, so it is prefixed with
            // containerpath before its manifest entry is looked up.
            cset.Filter(f => { 
               if (f.Change.Elements.Any(e => e.Name == "manifest.xml")) {
                  pathlist.Add(containerpath.Concat(f.Path).ToArray());
                  return false;
               }
               else
                  return true;
            });

            // Task.WhenAll runs the lookups concurrently and returns the entries in pathlist
            // order.
            mlist.AddRange(await Task.WhenAll(from p in pathlist select workspace.ManifestCache.GetEntry(p)));
         }

         // OfType drops null records, so entries whose presentation yields no ContactRecord are
         // left out before filtering and sorting.
         result.Records = (from m in mlist 
                              select GetContactRecord(m)).OfType<ContactRecord>().Where(filter).OrderBy(GetOrderingKey).ToList();

         return result;
      }

      /// <summary>
      /// Null filtering parameters return fun unchanged. A ServiceKind entry wraps the predicate so
      /// that a contact must pass fun and offer a service of that kind. Any other property name
      /// throws ArgumentException.
      /// </summary>
      static Func<ContactRecord, bool> ApplyFilterParameters(RecordSetFilteringParameters filtering, Func<ContactRecord, bool> fun) {
         var result = fun;
         if (filtering != null) {
            foreach (var p in filtering.Filters) {
               switch (p.Property) {
                  case "ServiceKind":
                     result = c => fun(c) && SupportsService(c, p.Condition);
                  break;
                  default:
                     throw new ArgumentException("E4953-04: contact filtering property " + p.Property.Quote() + " was not supported.");
               }
            }
         }
         return result;
      }

      private static bool SupportsService(ContactRecord c, string kind) {
         bool supports = false;
         // A contact with no Services, or with null Entries, never matches a service kind.
         var list = c.Services?.Entries;
         if (list != null)
            supports = list.Any(s => s.ServiceKind == kind);

         return supports;
      }

      public static ContactRecord GetContactRecord(IManifestEntry mentry) {
         ContactRecord record = null;

         var p = PresentationFactory.GetPresentation(mentry);
         record = (ContactRecord)p.GetProperties(typeof(ContactRecord));

         return record;
      }

      private static bool IsUserOrGroupManifest(string argument) {
         switch (argument) {
            case "UserManifest":
            case "GroupManifest":
               return true;

            default:
               return false;
         }
      }

      private static string GetOrderingKey(ContactRecord record) {
         // Groups get the prefix 1 and every other kind gets 5. For example, a group named Team
         // gives "1:Team" and a user named Ann gives "5:Ann", so the group sorts first.
         int count = 5;
         switch (record.Kind) {
            case "GroupManifest":
               count = 1;
               break;
         }
         return count.ToString() + ":" + record.DisplayName;

      }

      static ChangeSet ReadContainerContents(ICollectionManager workspace, IEnumerable<string> path) {
         ChangeSet cset;

         // Read folder's children.
         var readoptions = new ReadOptions(path);
         // The read is capped at depth 2 rather than walking everything under the container.
         readoptions.MaximumDepth = 2;                
         cset = workspace.Read(readoptions);

         return cset;
      }
   }
}
