using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Content;
using DORLERIA.Messages;
using DORLERIA.Operators;
using DORLERIA.Sessions;
using Communication;
using Communication.Interfaces;
using Communication.Server.DAV;
using Communication.Server.DAV.Factory;
using Communication.Server.Modules;
using Projections.Content;

namespace DORLERIA.Web.DAV
{
    /// <summary>
    /// Uses the base action selector unchanged.
    /// </summary>
    internal class AONDAVActionSelector: DAVActionSelector
    {
        public AONDAVActionSelector()
        {

        }
    }
}
