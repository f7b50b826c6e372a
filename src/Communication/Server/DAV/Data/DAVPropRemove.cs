/*
 * Names one property, by local name and namespace, listed under a PROPPATCH remove element.
 */
namespace Communication.Server.DAV.Data
{
    using Communication.Server.DAV.Abstract;
    using System.Xml.Serialization;

    public class DAVPropRemove : DAVPropAction
    {        
        public DAVPropRemove(string name, string namespaceuri) : base(name, namespaceuri)
        {
        }
    }
}
