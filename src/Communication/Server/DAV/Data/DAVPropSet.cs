/*
 * Names one property, by local name and namespace, listed under a PROPPATCH set element.
 */
namespace Communication.Server.DAV.Data
{
    using Communication.Server.DAV.Abstract;
    using System.Xml.Serialization;

    public class DAVPropSet : DAVPropAction
    {
        public DAVPropSet(string name, string namespaceuri) : base(name, namespaceuri)
        {
        }
    }
}
