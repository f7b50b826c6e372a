/*
 * Carries what DAVRequestParser reads from a request: the Depth, If-None-Match, Timeout and
 * Lock-Token headers, the loaded XML document, and whichever body section the root element
 * selected.
 */
namespace Communication.Server.DAV.Data
{
    using System;
    using System.Linq;
    using System.Text;

    using Communication.Interfaces.DAV;

    public class DAVRequestParameters
    {
        public int Depth { get; internal set; }

        public string Destination { get; private set; }

        public DAVXmlDocument Document { get; internal set; }

        /// <summary>
        /// True once Document is set, which DAVRequestParser does when it loads a body.
        /// </summary>
        public bool HasBody => Document != null;

        public string[] IfNoneMatch { get; internal set; }

        public DAVLockSpec LockInfo { get; internal set; }

        public string LockToken { get; internal set; }

        public DAVPropPatchParameters PropertyPatch { get; internal set; }

        public DAVPropFindParameters PropertyFind { get; internal set; }

        public TimeSpan? Timeout { get; internal set; }

        public DAVRequestParameters()
        {
        }

        /// <summary>
        /// Starts with the type name and the general formatter's dump, then appends each header and
        /// section only when it holds a value. Depth appears only above 0, so the default 0 is left
        /// out. The document is printed as indented XML through its own ToDebugString.
        /// </summary>
        public string ToDebugString()
        {
            var builder = new StringBuilder();
            builder.Append("[" + GetType().Name + "]:\n" + Common.ObjectDebugFormatter.ToDebugString(this));

            if (0 < Depth)
            {
                builder.AppendLine();
                builder.Append("Depth: " + Depth);
            }

            // The null-conditional makes a null array compare false, so it is skipped just like an
            // empty one.
            if (0 < IfNoneMatch?.Length)
            {
                builder.AppendLine();
                builder.Append("IfNoneMatch: " + Common.StringExtensions.ToSeparatorList(IfNoneMatch, null));
            }

            if (Timeout != null)
            {
                builder.AppendLine();
                builder.Append("Timeout: " + Timeout);
            }

            if (LockToken != null)
            {
                builder.AppendLine();
                builder.AppendLine("LockToken: " + LockToken);
            }

            if (PropertyFind != null)
            {
                builder.AppendLine();
                builder.AppendLine("[PropertyFind]");
                builder.Append(Common.ObjectDebugFormatter.ToDebugString(PropertyFind));
            }

            if (PropertyPatch != null)
            {
                builder.AppendLine();
                builder.AppendLine("[PropertyPatch]");
                builder.Append(Common.ObjectDebugFormatter.ToDebugString(PropertyPatch));
            }

            if (LockInfo != null)
            {
                builder.AppendLine();
                builder.AppendLine("[LockInfo]");
                builder.Append(Common.ObjectDebugFormatter.ToDebugString(LockInfo));
            }

            if (Document != null)
            {
                builder.AppendLine();
                builder.AppendLine("[Document]");
                builder.Append(Document.ToDebugString());
            }

            return builder.ToString();
        }
    }
}
