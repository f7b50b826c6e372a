using System;
using System.Collections.Generic;

using Common;
using Communication.Server.DAV.Actions;

namespace Communication.Server.DAV
{
    /// <summary>
    /// The default DAV actions; each is keyed by its name after "DAV_" (the request method).
    /// </summary>
    public class DAVActionTypeSet : ITypeSet
    {
        private static readonly Type[] _types =
        {
            typeof(DAV_COPY), typeof(DAV_DELETE), typeof(DAV_GET), typeof(DAV_HEAD), typeof(DAV_LOCK), typeof(DAV_MKCOL),
            typeof(DAV_MOVE), typeof(DAV_OPTIONS), typeof(DAV_PROPFIND), typeof(DAV_PROPPATCH), typeof(DAV_PUT), typeof(DAV_UNLOCK),
        };

        public IEnumerable<Type> GetTypes() => _types;
    }
}
