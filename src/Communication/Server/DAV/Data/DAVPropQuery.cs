/*
 * Names one property, by local name and namespace, that a PROPFIND body requests.
 */
namespace Communication.Server.DAV.Data
{
    using Communication.Server.DAV.Abstract;

    public class DAVPropQuery : DAVPropAction
    {
        public DAVPropQuery(string name, string namespaceuri) : base(name, namespaceuri)
        {
        }
    }
}
