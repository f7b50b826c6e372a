/*
 * Collects the attachment results returned for an anchor key.
 */
using System.Collections.Generic;

namespace DRATAVEL.Data
{
    public class QueryResponse
    {
        public byte[] AnchorKey = null;
        public List<AttachResult> Attachments = null;

        public QueryResponse() { }

        /// <summary>
        /// Null results are ignored, so Attachments stays null until the first non-null result
        /// arrives. Returns the same instance for chaining.
        /// </summary>
        public QueryResponse WithAttachResult(AttachResult result)
        {
            if (result != null)
            {
                this.Attachments = this.Attachments ?? new List<AttachResult>();
                this.Attachments.Add(result);
            }
            return this;
        }
    }
}
