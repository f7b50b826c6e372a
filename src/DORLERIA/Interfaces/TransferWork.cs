/*
 * Progress record handed to a transfer context, holding the content, its total and completed bytes
 * and its status; Accumulate starts as true.
 */
namespace DORLERIA.Interfaces
{
    public class TransferWork
    {
        public object       Context;
        public long         TotalBytes;
        public long         CompleteBytes;
        public TransferStatus   Status;
        public bool         Accumulate;

        public TransferWork()
        {
            this.Accumulate = true;
        }

        public override string ToString()
        {
            return this.GetType().Name + "(" + Status + ", " + TotalBytes + ")";
        }
    }
}
