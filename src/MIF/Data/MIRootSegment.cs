/*
 * Segment that also carries an untyped Header object.
 */
namespace MIF.Data
{
    public class MIRootSegment : MISegment
    {
        public object Header
        {
            get;
            set;
        }
    }
}
