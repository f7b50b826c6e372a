/*
 * Pairs one version's radical with the child namespace of its incarnation; both are required, and
 * a null for either throws ArgumentNullException.
 */
using DORLERIA.Changes;
using System;

namespace DORLERIA.Namespaces
{
    class NamespaceItem
    {
        public readonly ChangeRadical R;

        public readonly Namespace Namespace;

        public NamespaceItem(Namespace n, ChangeRadical r)
        {
            this.Namespace = n ?? throw new ArgumentNullException();
            this.R = r ?? throw new ArgumentNullException();
        }
    }
}
