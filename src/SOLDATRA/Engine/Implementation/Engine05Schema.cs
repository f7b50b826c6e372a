using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;

using SOLDATRA.PhysicalSchema;
using SOLDATRA.Parser;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;
using SOLDATRA.BlockDevices.Data;
using SOLDATRA.Exceptions;
using SOLDATRA.Factory;
using SOLDATRA.Op.Schema;

namespace SOLDATRA.Engine.Implementation
{
    /// <summary>
    /// The <see cref="Engine05Schema"/> class ensures a valid system catalog is readily available
    /// for parsers connected to this connection context. This will reload the catalog
    /// from the VDB when the schema is modified ...
    /// </summary>
    internal abstract class Engine05Schema : Engine04IO
    {
        /// <summary>
        /// Parse requests that are completed with the error when the engine fails.
        /// </summary>
        private Queue<ParseSQLEvent> _parsewaiters;

        /// <summary>
        /// The <see cref="Engine05Schema"/> function ...
        /// </summary>
        protected Engine05Schema()
        {
            _parsewaiters = new Queue<ParseSQLEvent>();

            AddHandler<ValidateSchemaEvent>(ProcessValidateSchema);
            AddHandler<SchemaReceivedEvent>(ProcessSchemaReceived);
            AddHandler<SchemaLoadedEvent>(ProcessSchemaLoaded);
            AddHandler<ParseSQLEvent>(ProcessParseSQL);
        }

        protected override void OnStateChanged(StateBase? sold, StateBase? snew)
        {
            base.OnStateChanged(sold, snew);

            // Entering SchemaWait starts a schema read, which completes through
            // SchemaReceivedEvent and then SchemaLoadedEvent back to Opened.
            if (snew is Opened)
            {
               
            }
            else if (State is SchemaWait)
            {
                SchemaReadRequest();
            }
           
        }

        protected override void OnEnterFailed(Failed failed)
        {
            // Pending parse requests are completed with the failure's error before the base class
            // handles the Failed state.
            while (0 < _parsewaiters.Count)
            {
                _parsewaiters.Dequeue().Complete(failed.Error);
            }
            base.OnEnterFailed(failed);
        }

        /// <summary>
        /// The method <see cref="ProcessValidateSchema(ValidateSchemaEvent)" /> validates a schema
        /// when asked; if the schema is already present then no action is taken other than to complete
        /// the validation event. Otherwise, the validation event is marked as requested ...
        /// </summary>
        void ProcessValidateSchema(ValidateSchemaEvent e)
        {
            try
            {   // ... NOTE, this expects the schema read operation not to fail ...
                // ValidateSchemaPresent here always queues an asynchronous read and returns false,
                // so the event is marked as requested.
                if (ValidateSchemaPresent(e))
                {
                    Check(false, "E4632-22: never reached?");
                    if (State is SchemaInitialization)
                    {
                        SetState(new Opened());
                    }
                }
                else
                {   // This asks the engine to validate the schema at a later time. If it
                    // succeeds normally, then we will reload the schema ...
                    e.SetRequested();
                }
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// The method <see cref="ProcessSchemaReceived"/> reacts to a received schema. In the
        /// initialization and schema wait states the engine loads the schema with
        /// <see cref="LoadSchema(string)"/> ...
        /// </summary>
        void ProcessSchemaReceived(SchemaReceivedEvent e)
        {
            string sql = null;

            // Once failed, a late schema result is dropped.
            if (State is Failed)
            {
            }
            else
            {
                try
                {
                    var result = e.Completed.Result; var error = result.Error;
                    {
                        if (error != null)
                        {
                            throw error;
                        }
                        if (result.Messages != null)
                        {
                            // The first SchemaOutput message holds the schema SQL; if none exists,
                            // sql stays null and only a warning is logged.
                            sql = (from m in result.Messages where m.Kind == EngineMessageKind.SchemaOutput select m.Text).FirstOrDefault();
                        }
                        if (!(sql != null))
                        {
                            Warning($"W2125-23: SOLDATRA [{nameof(SchemaReceivedEvent)}] had no associated SQL.");
                        }
                        if (State is SchemaInitialization)
                        {
                            if (result.Error is null)
                            {
                                LoadSchema(sql);
                            }
                            else
                            {
                                throw new SchemaException(DB_STATUS.E_SCHEMA_NOT_FOUND,
                                    "E4243-13: schema receiving error.", result.Error);
                            }
                        }
                        else if (State is SchemaWait)
                        {
                            LoadSchema(sql);
                        }
                        else
                        {
                            ReportUnhandledEvent(e);
                        }
                        // The validation that started the read is queued again, so it sees the
                        // reloaded schema.
                        var initiator = e.Validate?.Initiator;
                        if (initiator != null)
                        {
                            QueueEvent(initiator);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A schema that cannot be received or loaded fails the whole engine.
                    SetState(new Failed(State, ex));
                }
            }
        }

        void ProcessSchemaLoaded(SchemaLoadedEvent e)
        {
            if (State is SchemaInitialization)
            {
                SetState(new Opened());
            }
            else if (State is SchemaWait)
            {
                SetState(new Opened());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        protected override void ProcessCatalogAction(CatalogActionEvent e)
        {
            var queued = false;
            Exception error = null;
            try
            {   // Properly synchronizes with event processing thread ...
                if (State is Opened)
                {
                    ExecuteCatalogAction(e);
                }
                else if (State is SchemaWait || State is SchemaPending)
                {
                    // Catalog actions arriving while the schema reloads are parked until it is
                    // available again.
                    queued = _schemawaiters.Enqueue(e);
                }
                else throw new InvalidOperationException("E2125-07: bad engine state.");
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (!queued)
            {
                e.Complete(error);
            }
        }

        private void ProcessParseSQL(ParseSQLEvent e)
        {
            bool queued = false;
            Exception error = null;

            try
            {
                if (State is Opened)
                {
                    // Parsing runs on a worker thread, so the event loop keeps running while the
                    // parser works.
                    Task.Factory.StartNew(() => ParseSQLWork(e));
                    queued = true;
                }
                else if (State is SchemaWait)
                {
                    queued = _schemawaiters.Enqueue(e);
                }
                else throw new InvalidOperationException($"E4632-23: SOLDATRA schema not available in state [{State}].");
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (!queued)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// The method <see cref="ParseSQLWork"/> parses the context SQL code on a worker thread so
        /// script and database related events can continue while the input handler runs ...
        /// </summary>
        private void ParseSQLWork(ParseSQLEvent e)
        {
            Exception error = null;

            try
            {
                var p = new SQLCompilerParameters
                {
                    SQLText = e.SQLText,
                    Options = e.Options,
                    Parameters = e.Parameters,
                    SourceFileURI = e.Options?.SourceFileURI
                };

                e.Result = Parser.GenerateDynamicCode(p);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // The event is always completed, with the error on failure; the result is set only on
            // success.
            e.Complete(error);
        }


        protected override void LoadSchema(string sql)
        {
            // ValidateEventProcessing(true) is required before the schema is loaded.
            ValidateEventProcessing(true);

            try
            {
                Parser.ParseSchema(sql);

                Trace(ShowSchema, $"M4222-19: catalog loaded " +
                    $"{Parser.Catalog.Schemas.Count()} schema(s) with {Parser.Catalog.Tables.Count()} table(s).");

                QueueEvent(new SchemaLoadedEvent());
            }
            catch (Exception error)
            {
                // A parse failure is posted as an ErrorEvent and does not throw into the caller.
                QueueEvent(new ErrorEvent(error));
            }
        }

        private void ExecuteCatalogAction(CatalogActionEvent e)
        {
            e.Action.Invoke(Parser.Catalog);
        }

        private void SchemaReadRequest()
        {
            // The read is internal and marked as a schema read, the only kind CanExecuteNow lets
            // run in SchemaWait.
            var schemaread = CreateExecuteEvent(new SchemaRead(), null, true, schemaread: true);
            schemaread.OnComplete += (sender, u) =>
            {
                if (schemaread.Error is Exception error)
                {
                    QueueEvent(new ErrorEvent(error));
                }
                else
                {
                    QueueEvent(new SchemaReceivedEvent(schemaread, null));
                }
            };
            Trace(ShowSchema, $"M4632-24: schema read request ...");

            QueueEvent(schemaread);
        }
    }
}
