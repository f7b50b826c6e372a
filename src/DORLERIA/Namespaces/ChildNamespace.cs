/*
 * Namespace nested under an entry of another namespace: it takes its root from that entry's parent
 * and refuses all content transfers.
 */
using System;
using System.Runtime.CompilerServices;
using Common;
using Common.Collections;

using DORLERIA.Streams;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Changes;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.IO;
using DORLERIA.Exceptions;
using System.Runtime.Versioning;

namespace DORLERIA.Namespaces
{
    #region ChildNamespace

    internal sealed class ChildNamespace : Namespace
    {
        public ChildNamespace(NamespaceEntry entry) : base(entry)
        {
        }

        protected override void Transfer(StreamContentTransfer transfer)
        {
            // Throws on every call, so content must be transferred into some other kind of
            // namespace.
            throw new InvalidOperationException("E2123-03: cannot transfer content into a child namespace.");
        }
    }
    #endregion
}
