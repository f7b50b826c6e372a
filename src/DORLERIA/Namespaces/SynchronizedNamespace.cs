/*
 * A namespace built on Namespace1Z that reports no repository as preferred and exposes an
 * interchange context IC, which only its private setter can assign.
 */
using DORLERIA.Interfaces;

namespace DORLERIA.Namespaces
{
    public class SynchronizedNamespace : Implementation.Namespace1Z
    {
        public IInterchangeContext IC { get; private set; }

        public SynchronizedNamespace() : base()
        {
        }

        protected override bool IsPreferredRepository(object repository) => false;
    }
}
