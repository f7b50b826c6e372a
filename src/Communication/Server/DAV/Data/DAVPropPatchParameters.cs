/*
 * Holds the names of properties to set and to remove from a PROPPATCH body; both lists start
 * empty.
 */
namespace Communication.Server.DAV.Data
{
    using System.Collections.Generic;

    public class DAVPropPatchParameters
    {
        public List<DAVPropSet> Set { get; }

        public List<DAVPropRemove> Remove { get; }

        public DAVPropPatchParameters()
        {
            Set = new List<DAVPropSet>();
            Remove = new List<DAVPropRemove>();
        }
    }
}
