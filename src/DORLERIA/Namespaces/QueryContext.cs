/*
 * Holds the read options and the current namespace position of a query; it starts at the root with
 * Parent and NameInParent unset.
 */
using DORLERIA.Interfaces;

namespace DORLERIA.Namespaces
{
    class QueryContext
    {
        public ReadOptions Query { get; private set; }

        public Namespace Current { get; set; }

        public Namespace Parent { get; set; }

        public string NameInParent { get; set; }

        public QueryContext(Namespace root, ReadOptions q)
        {
            Query = q;
            Current = root;
        }
    }
}
