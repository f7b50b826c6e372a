/*
 * A top-level namespace built on Namespace0Z that reports no repository as preferred.
 */
namespace DORLERIA.Namespaces
{
    public class RootNamespace : Implementation.Namespace0Z
    {
        public RootNamespace() : base()
        {

        }

        protected override bool IsPreferredRepository(object repository) => false;
    }
}
