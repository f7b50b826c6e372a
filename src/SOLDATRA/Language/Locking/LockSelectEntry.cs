/*
 * One entry of a lock selection, naming a database, schema, table or procedure to lock. Validate
 * resolves the entry's Name through the resolution context and expands it into the concrete lock
 * requests to take. The IDs are held as nullable fields so that "not yet resolved" differs from a
 * resolved value, and the public ID properties report -1 while unresolved. Because Validate is an
 * iterator, all lookups and exceptions happen only when its result is enumerated.
 */
using System;
using System.Collections.Generic;

using Common;

using SOLDATRA.Exceptions;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Language.Locking
{
    internal class LockSelectEntry : ILockRequest
    {
        public string Name;
        public LOCK_TYPE LockType { get; set; }
        public LOCK_MODE LockMode { get; set; }
        public int SchemaID => this._schemaid ?? -1;
        public int TableID => this._tableid ?? -1;

        /// <summary>
        /// A null value means the ID has not been resolved yet. ValidateSchema and ValidateTable
        /// look up the Name only while the field is null.
        /// </summary>
        private int? _schemaid;
        private int? _tableid;

        public LockSelectEntry()
        {
        }

        /// <summary>
        /// The copied IDs are always non-null, even when they are -1. A copied entry therefore
        /// never looks its Name up again.
        /// </summary>
        public LockSelectEntry(ILockRequest lreq)
        {
            this.LockType = lreq.LockType;
            this.LockMode = lreq.LockMode;
            this._schemaid = lreq.SchemaID;
            this._tableid = lreq.TableID;
        }

        /// <summary>
        /// Logs only when the condition is true. The header pads this entry's ToString output
        /// left-aligned to 30 characters before the message.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        public override string ToString()
        {
            // For example, a schema entry named x in shared mode renders as "SCHEMA SHARED x". A
            // null Name adds nothing.
            return this.LockType.ToString().TrimPrefix("Lock").ToUpper()
                      + " "
                      + this.LockMode.ToString().TrimPrefix("Lock").ToUpper()
                      + (this.Name == null ? "" : " " + this.Name);
        }

        /// <summary>
        /// A database lock passes through unchanged. A schema lock is resolved and then yielded.
        /// Tables and procedures may expand into other requests. An unsupported type throws
        /// E4411-15, but only on the first MoveNext.
        /// </summary>
        public IEnumerable<ILockRequest> Validate(ISQLResolutionContext nc, bool enabletablelocks)
        {
            switch(this.LockType)
            {
                case LOCK_TYPE.LockDatabase:
                    {
                        yield return this;
                    }
                    break;

                case LOCK_TYPE.LockSchema:              // lock schema
                    {
                        this.ValidateSchema(nc);
                        yield return this;
                    }
                    break;

                case LOCK_TYPE.LockTable:               // lock table, and optionally lock schema
                    foreach (var request in this.ValidateTable(nc, enabletablelocks))
                        yield return request;
                    break;

                case LOCK_TYPE.LockProcedure:           // lock procedure's tables
                    foreach (var request in this.ValidateProcedure(nc))
                        yield return request;
                    break;

                default:
                    throw new NotSupportedException("E4411-15: lock type " + this.LockType + " was not supported.");
            }

        }

        /// <summary>
        /// Resolves both IDs from the table definition on first use. With table locks enabled it
        /// yields the table lock plus a shared lock on the table's schema. Otherwise it widens the
        /// lock to the whole schema in this entry's own mode. For example, a table 2.7 entry with
        /// table locks off yields a SCHEMA &lt;2&gt; lock.
        /// </summary>
        private IEnumerable<ILockRequest> ValidateTable(ISQLResolutionContext nc, bool enabletablelocks)
        {
            if (this._tableid == null)
            {
                var table = nc.GetTable(this.Name);

                if (table != null)
                {
                    this._schemaid = table.Schema.ID;
                    this._tableid = table.ID;
                }
            }

            if (enabletablelocks)
            {
                yield return this;
                yield return new LockRequestData(LOCK_TYPE.LockSchema, LOCK_MODE.LockShared, this.SchemaID);
            }
            else
            {
                yield return new LockRequestData(LOCK_TYPE.LockSchema, this.LockMode, this.SchemaID);
            }
        }

        /// <summary>
        /// Resolves the schema ID once from the Name. An unknown schema throws E4411-14.
        /// </summary>
        private void ValidateSchema(ISQLResolutionContext nc)
        {
            if (this._schemaid == null)
            {
                var schema = nc.GetSchema(this.Name);

                if (schema != null)
                {
                    this._schemaid = schema.ID;
                }
                else
                {
                    throw new ArgumentException("E4411-14: schema " + this.Name.Quote() + " was not found.");
                }
            }
        }

        /// <summary>
        /// Procedure locks are the called procedure's own lock set. The context must also resolve
        /// procedures, or E4414-15 is thrown.
        /// </summary>
        private IEnumerable<ILockRequest> ValidateProcedure(ISQLResolutionContext nc)
        {
            if (nc is ISQLProcedureResolutionContext pnc)
            {
                return pnc.GetProcedure(this.Name).Locks;
            }
            else
            {
                throw new NotSupportedException("E4414-15: procedure resolve not supported.");
            }
        }
    }
}
