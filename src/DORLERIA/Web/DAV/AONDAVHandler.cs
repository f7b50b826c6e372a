/*
 * Registers a DAV handler with the object factory at importance 100; its behaviour comes from
 * DAVHandler4330, since the class adds nothing.
 */
using DORLERIA.Collections;
using DORLERIA.Messages;
using DORLERIA.Web.DAV;
using Common;
using Communication;
using Communication.Server.DAV;
using Communication.Server.DAV.Factory;
using Serialization;
using static Communication.Server.DAV.Factory.DAVActionSelector;

namespace DORLERIA.Web.DAV
{
    [ObjectFactory(importance: 100)]
    public class AONDAVHandler : DAVHandler4330
    {
        public AONDAVHandler()
        {
        }

    }
}
