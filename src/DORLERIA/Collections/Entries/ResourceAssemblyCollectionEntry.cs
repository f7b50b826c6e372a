/*
 * Collection entry that serves files from resources embedded in an assembly loaded by name.
 * GetStats maps a name to a resource and wraps its stream as a file change. Acquiring it completes
 * at once with no projector and leaves the state unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DORLERIA.Changes;
using DORLERIA.Collections.Abstract;
using DORLERIA.Content;
using DORLERIA.Diagnostics;
using DORLERIA.FileSystems;
using DORLERIA.Namespaces;
using DORLERIA.Security;
using DORLERIA.Extensions;
using Common;
using Common.Stateful;
using Security.Context;

namespace DORLERIA.Collections.Entries {
    internal class ResourceAssemblyCollectionEntry : CollectionEntry {
        public override bool IsLocal => true;

        public Assembly ResourceAssembly { get; }

        public ResourceAssemblyCollectionEntry(ICollectionPresenter parent, string uri):base(parent, uri) {
            AddHandler<AcquireEvent>(ProcessAcquire);
            // Loaded in the constructor, so an assembly that cannot be loaded makes construction
            // fail.
            ResourceAssembly = Assembly.Load("dorleria.host");
        }

        /// <summary>
        /// Only the first path segment is used, after BuiltInResourceMapper translates it; returns
        /// null when no resource matches.
        /// </summary>
        public Change GetStats(IEnumerable<string> path) {
            string s = path.First();
            Change result = null;
            s = BuiltInResourceMapper.TranslateResourceName(s);
            var resource_stream = ResourceAssembly.GetResourceStream(s);
            if (resource_stream != null) {
                result = ChangeSetFactory.File(s, new AdHocStreamContent(resource_stream, true), default(DateTime?), default(DateTime?));
            }

            return result;
        }

        private void ProcessAcquire(AcquireEvent e) {
            e.Complete(null);
        }




    }

}
