/*
 * OPTIONS action: advertises DAV compliance classes 1 and 2, and lists the supported methods
 * comma-joined in the Allow header.
 */
using Common;

using Communication.Server.DAV.Factory;

namespace Communication.Server.DAV.Actions
{
    internal class DAV_OPTIONS : DAVAction
    {
        public DAV_OPTIONS(DAVContext davc)
            : base(davc)
        {}

        public override void Execute()
        {
            Response.Headers.Add("DAV", "1,2");
            Response.Headers.Add("Allow", DAVActionSelector.GetSupportedActions().ToSeparatorList(","));
        }
    }
}
