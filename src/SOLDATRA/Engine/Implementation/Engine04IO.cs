using System.Collections.Generic;
using System.Linq;
using System.IO;

using Common;

using SOLDATRA.Records;
using SOLDATRA.Factory;
using SOLDATRA.Exceptions;
using SOLDATRA.Interfaces;
using SOLDATRA.Interop;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Catalog;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Engine.Implementation
{
    /// <summary>
    /// The <see cref="Engine04IO"/> class writes command codes to the engine and reads the
    /// results back; the <see cref="ResultReader"/> produces managed objects
    /// (<see cref="SOLDATRA.Records.RecordSet"/>) as output.
    /// </summary>
    internal abstract class Engine04IO : Engine03Execute
    {
        protected Engine04IO()
        {
        }

        /// <summary>
        /// The method <see cref="WriteCommand(LogicalConnection, byte[])" />
        /// sends a command code to the engine. <paramref name="commandcode" /> might be an empty sequence.
        /// The lower-level implementation handles the particulars.
        /// </summary>
        protected void WriteCommand(LogicalConnection lc, byte[] commandcode)
        {
            ValidateEventProcessing(false);

            WriteLowLevel(lc, commandcode);
        }

        /// <summary>
        /// The method <see cref="ReadResult(LogicalConnection, EngineExecuteResult)" /> 
        /// reads the result of a previous command. The result and response might include messages.
        /// The lower-level implementation handles the particulars. ...
        /// </summary>
        protected void ReadResult(LogicalConnection lc, EngineExecuteResult result)
        {
            ValidateEventProcessing(false);

            // Each read gets its own ResultReader bound to this connection, so print and schema
            // callbacks are reported against the connection that produced them.
            var read = ReadLowLevel(lc); var reader = new ResultReader(this, lc);

            reader.Decode(read);

            result.RecordSets = reader.GetResults();
            // Messages are copied into an array, so the result no longer depends on the
            // connection's list after it is released.
            result.Messages = lc.Messages.ToArray();
        }

        void OnSchemaModified(LogicalConnection lc)
        {
            Trace(ShowSchema, $"M4633-09: schema modified [{lc}] ...");

            // The schema change is posted as an event, not handled inline, because decoding can
            // run on an execute worker thread.
            QueueEvent(new SchemaModifiedEvent());
        }

        private void OnSchemaReceived(LogicalConnection lc, string sql)
        {
            if (ShowSchema)
            {
                const string format = "M4196-01: database schema received:";
                Log.CreateDebug().WithEventCode(this).WithHeader(format, sql).WithData(sql).Submit();
            }
            // The schema text is stored as a SchemaOutput message, which is where
            // ProcessSchemaReceived looks it up.
            lc.AddResultMessage(EngineMessageKind.SchemaOutput, sql);
        }

        void OnPrintOutputReceived(LogicalConnection lc, DataTypeIdentifier typeid, byte[] data)
        {
            var datatype = DataTypeFactory.Create(typeid);
            // An empty payload stands for a SQL NULL and prints as "NULL".
            var bareobj = data.Length != 0 ? datatype.ExtractBareValue(data) : null;
            var text = (bareobj?.ToString()) ?? "NULL";
            ReportPrint(text);
        }

        /// <summary>
        /// <see cref="ResultReader"/> ...
        /// </summary>
        private class ResultReader : VmCodeReader
        {
            Engine04IO Parent { get; }
            LogicalConnection LC { get; }

            /// <summary>
            /// Constructs a new <see cref="ResultReader"/> instance given a
            /// logical connection and context. ...
            /// </summary>
            public ResultReader(Engine04IO parent, LogicalConnection context)
            {
                Parent = parent;
                LC = context;
            }

            /// <summary>
            /// The detached record sets are handed to the result.
            /// </summary>
            public IReadOnlyList<RecordSet> GetResults() => DetachResults();

            protected override void Print(DataTypeIdentifier typeid, byte[] data)
            {
                Parent.OnPrintOutputReceived(LC, typeid, data);
            }

            protected override void OnSchemaReceived(string sql)
            {
                Parent.OnSchemaReceived(LC, sql);
            }

            protected override void OnSchemaModified()
            {
                Parent.OnSchemaModified(LC);
            }
        }
    }

}
