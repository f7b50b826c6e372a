/*
 * Abstract base pairing a property name with its XML namespace URI, both fixed at construction.
 */
namespace Communication.Server.DAV.Abstract
{
    public abstract class DAVPropAction
    {
        public string Name { get; }

        public string NamespaceURI { get; }

        public DAVPropAction(string name, string namespaceuri)
        {
            Name = name;
            NamespaceURI = namespaceuri;
        }
    }
}
