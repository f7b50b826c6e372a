/*
 * Collection entry backed by one local file. It exposes that file as a single-element change set
 * and completes acquisition at once with no projector.
 */
using System;
using System.IO;
using System.Linq;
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
    internal class SingleFileCollectionEntry : CollectionEntry {
        public override bool IsLocal => true;

        public string LocalPath { get; }

        public SingleFileCollectionEntry(ICollectionPresenter parent, Uri uri, string localpath):base(parent, uri.ToString()) {
            LocalPath = localpath;
            AddHandler<AcquireEvent>(ProcessAcquire);
        }

        public ChangeSet GetChangeSet() {
            var cs = ChangeSetFactory.CreateChangeSet();
            var content = new AdHocStreamContent(File.OpenRead(LocalPath), true);
            var c = ChangeSetFactory.File(this.URI.Segments.Last(), content, default(DateTime?), default(DateTime?));
            cs.AddElement(c);
            return cs;
        }

        private void ProcessAcquire(AcquireEvent e) {
            e.Complete(null);
        }




    }

}
