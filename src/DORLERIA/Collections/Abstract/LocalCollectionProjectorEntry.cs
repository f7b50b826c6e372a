/*
 * Abstract base for projector entries backed by a local path. It always reports IsLocal, hands the
 * URI to the base class as a string and keeps the local path for subclasses.
 */
#nullable enable

using System;
using DORLERIA.FileSystems;
using DORLERIA.Security;
using Common;

namespace DORLERIA.Collections.Abstract
{
    internal abstract class LocalCollectionProjectorEntry : CollectionProjectorEntry
    {
        public override bool IsLocal => true;

        protected string LocalPath {
            get;
        }

        protected LocalCollectionProjectorEntry (ICollectionPresenter parent, Uri uri, string localpath)
            : base(parent,uri.ToString()) {
            LocalPath = localpath;
        }
    }
}
