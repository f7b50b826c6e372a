namespace Communication.Server.DAV.Data
{
    using System.Collections.Generic;

    public class DAVPropFindParameters
    {
        public bool AllProperties { get; internal set; }

        /// <summary>
        /// Null unless set elsewhere. The request parser copies the Depth header in only when this
        /// already holds a value below int.MaxValue.
        /// </summary>
        public int? Depth { get; internal set; }

        public List<DAVPropQuery> Properties { get; }

        public DAVPropFindParameters()
        {
            // Properties starts empty and keeps request order. Duplicates are kept.
            Properties = new List<DAVPropQuery>();
        }

        public void AddProperty(string name, string namespaceuri)
        {
            Properties.Add(new DAVPropQuery(name, namespaceuri));
        }
    }
}
