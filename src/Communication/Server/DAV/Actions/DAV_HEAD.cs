/*
 * HEAD action: only checks that the target exists, throwing 404 otherwise; no headers or body are
 * written here.
 */
namespace Communication.Server.DAV.Actions
{
    internal class DAV_HEAD : DAVAction
    {
        public DAV_HEAD(DAVContext davc)
            : base(davc)
        {}

        public override void Execute()
        {
            var dbinding = Info;
            if (!dbinding.IsExisting)
                throw new DAVException(404, "E4330-16: file not found.");
        }
    }
}
