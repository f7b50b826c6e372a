namespace Communication.Server.DAV.Data
{
    using System.Collections.Generic;

    public class DAVPropFindParameters
    {
        public bool AllProperties { get; internal set; }

        /// <summary>
        /// The Depth header's value; for a request body, null when the header says infinity (the
        /// request parser does not copy that in).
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
