/*
 * An immutable lock request carrying a lock type, a lock mode and optional schema and table IDs.
 * ToString renders it for listings, adding the IDs only for schema and table locks.
 */
using Common;

using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;

using System.Text;

namespace SOLDATRA.Language.Locking
{
    internal class LockRequestData : ILockRequest
    {
        public LOCK_TYPE LockType { get; }

        public LOCK_MODE LockMode { get; }

        public int SchemaID { get; }

        public int TableID { get; }

        /// <summary>
        /// An ID of -1 means not given. A schema lock reads only SchemaID, while a table lock reads
        /// both SchemaID and TableID.
        /// </summary>
        public LockRequestData(LOCK_TYPE lockType, LOCK_MODE lockMode, int schemaID = -1, int tableID = -1)
        {
            this.LockType = lockType;
            this.LockMode = lockMode;
            this.SchemaID = schemaID;
            this.TableID = tableID;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            // The type name passes through TrimPrefix("Lock") and is upper-cased, so LockSchema is
            // written as SCHEMA.
            sb.Append(this.LockType.ToString().TrimPrefix("Lock").ToUpper());
            switch (this.LockType)
            {
                case LOCK_TYPE.LockSchema:
                    sb.AppendFormat(" <{0}>", this.SchemaID);
                    break;
                case LOCK_TYPE.LockTable:
                    // For example, a table lock with SchemaID 2 and TableID 7 adds " <2.7>".
                    // Database and procedure locks add no ID part.
                    sb.AppendFormat(" <{0}.{1}>", this.SchemaID, this.TableID);
                    break;
            }

            sb.Append(" " + this.LockMode.ToString().TrimPrefix("Lock").ToUpper());

            return sb.ToString();
        }
    }
}
