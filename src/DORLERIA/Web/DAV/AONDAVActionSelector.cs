/*
 * An internal DAVActionSelector subclass that adds no members, so it behaves exactly like its base
 * selector.
 */
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Content;
using DORLERIA.Messages;
using Communication;
using Communication.Interfaces;
using Communication.Server.DAV;
using Communication.Server.DAV.Factory;

namespace DORLERIA.Web.DAV
{
    internal class AONDAVActionSelector: DAVActionSelector
    {
        public AONDAVActionSelector()
        {

        }
    }
}
