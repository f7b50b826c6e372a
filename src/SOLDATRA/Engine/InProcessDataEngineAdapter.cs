/*
 * Runs the engine in process on top of the InProcessEngine1Z base, checking the data location and
 * catalog name before open and then doing most work through queued events. On connect it maps the
 * block-device directory, builds a catalog mount instruction list and queues it as an internal
 * execute event; when that event completes, an InitialMountEvent carrying any error is queued, and
 * the mount owns the allocated connection from then on. On close it can queue an unmount whose
 * completion queues a FinalUnmountEvent. SQL parsing and option setting are queued events the
 * caller waits on, while ExecuteWork writes compiled code to a connection and reads the results
 * back into an EngineExecuteResult.
 */
using System;
using System.IO;
using System.Linq;
using Common;
using SOLDATRA.BlockDevices;
using SOLDATRA.BlockDevices.Data;
using SOLDATRA.Diagnostics;
using SOLDATRA.Engine.Implementation;
using SOLDATRA.Exceptions;
using SOLDATRA.Extensions;
using SOLDATRA.Interfaces;
using SOLDATRA.Interop;
using SOLDATRA.Language;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Catalog;
using SOLDATRA.Op.Options;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Engine
{
    internal sealed class InProcessDataEngineAdapter : InProcessEngine1Z, IInProcessDataEngineAdapter, IDataEngineAdapter, IDisposable, ISQLParserEngineCallback
    {
        public override string FilesDirectory { get; set; }

        public override string CatalogName { get; set; }

        /// <summary>
        /// Passed to CatalogMount.Create as the schema DLL name at connect; the constructor sets it
        /// to "default" so a mount always has a value unless a caller clears it.
        /// </summary>
        public string SchemaDLL { get; set; }

        public string LibraryDirectory { get; set; }

        /// <summary>
        /// When true, BeginClose queues a catalog unmount before close can finish; otherwise close
        /// leaves the catalog mounted.
        /// </summary>
        public bool UnMountOnClose { get; set; }

        protected override bool IsInstallationSupported => true;

        /// <summary>
        /// Copied into the block device container parameters at connect, together with the driver
        /// and the files directory.
        /// </summary>
        public ProtectionParameters Protection { get; set; }

        public InProcessDataEngineAdapter()
        {
            // just to set the default.
            this.SchemaDLL = "default";
        }

        /// <summary>
        /// Disposing only closes through the base class, so Dispose and close take the same path.
        /// </summary>
        public void Dispose() => base.Close();

        /// <summary>
        /// Runs the base checks first; the files directory must be set and must exist only when no
        /// block device driver is given, while a missing, empty or whitespace catalog name fails in
        /// every case.
        /// </summary>
        protected override void ValidateBeforeOpen()
        {
            base.ValidateBeforeOpen();

            if (this.BlockDeviceDriver == null)
            { 
                if (this.FilesDirectory == null)
                    throw new ArgumentException("E2124-08: data location (FilesDirectory) was not specified.");

                if (!Directory.Exists(this.FilesDirectory))
                    throw new DirectoryNotFoundException($"E4630-16: data location {this.FilesDirectory.Quote()} "
                        + $"(FilesDirectory) does not exist.");
            }

            if (string.IsNullOrWhiteSpace(this.CatalogName))
                throw new ArgumentException("E2124-10: database name (CatalogName) required.");
        }

        /// <summary>
        /// Returns true when connecting is finished here, and false once a catalog mount has been
        /// queued, leaving completion to the queued events.
        /// </summary>
        protected override bool BeginConnect()
        {
            bool isconnected = true;

            // connection kept as transient, only released at catalog mount.
            LogicalConnection allocatedconnection = null;

            this.ValidateEventProcessing(isprocessing: true);

            try
            {
                allocatedconnection = this.AllocateConnection();

                // ValidateBeforeOpen rejects a blank name, so this branch normally runs; if it is
                // skipped, finally releases the allocated connection and true is returned.
                if (this.CatalogName != null)
                {
                    BlockDeviceContainerParameters bdc = new BlockDeviceContainerParameters();

                    bdc.BlockDeviceDriver = this.BlockDeviceDriver;
                    bdc.FilesDirectory = this.FilesDirectory;
                    bdc.Protection = this.Protection;

                    // MapDirectory returns the directory the mount will use, which is traced next
                    // to FilesDirectory because the two can differ.
                    string createddirectory = BlockDeviceManager.MapDirectory(bdc);

                    this.Trace(Verbose, $"M4336-17: using directory {createddirectory.Quote()} at {FilesDirectory.Quote()}.");

                    Instruction[] instructions = CatalogMount.Create
                        (
                            directory: createddirectory,
                            name: this.CatalogName,
                            schemadll: this.SchemaDLL
                        );

                    // releaselc true hands the allocated connection to the event, which is why the
                    // local reference is cleared once the event is queued.
                    ExecuteEvent @event = this.CreateExecuteEvent
                        (
                            command: instructions,
                            lc: allocatedconnection,
                            isinternal: true,
                            releaselc: true
                        );

                    // Runs after the mount event finishes and forwards its Error, which may be
                    // null, so a mount failure is dealt with by the initial mount step instead of
                    // being thrown from here.
                    @event.OnComplete += ( (sender, _) => {

                        this.QueueEvent(new InitialMountEvent(@event.Error));

                    } );

                    // execution error is to be processed after install
                    this.QueueEvent(@event);
                    isconnected = false;

                    // Clearing the reference stops finally from releasing a connection the queued
                    // mount now owns; if anything throws before this point, finally releases it.
                    allocatedconnection = null; // kept alive at initial mount.
                }
            }
            finally
            {
                if (allocatedconnection != null)
                { 
                    allocatedconnection.Release();
                }
            }

            return isconnected;
        }

        /// <summary>
        /// Returns false when an unmount was queued, so close finishes through FinalUnmountEvent,
        /// and true when close can finish now, including when queuing the unmount threw.
        /// </summary>
        protected override bool BeginClose()
        {
            bool isReturn;

            try
            {
                if (this.UnMountOnClose)
                {
                    this.Trace(Verbose, "M4295-02: close catalog unmounting ...");

                    ExecuteEvent @event = this.CreateExecuteEvent(
                        command: new CatalogUnMount(CatalogUnMountOption.Current),
                        lc: null,
                        isinternal: true,        // command may raise errors; call processing method.
                        releaselc: false   // use shared connection.
                        );

                    @event.OnComplete += ( (sender, _) =>
                    {
                        this.QueueEvent(new FinalUnmountEvent());

                    } );

                    this.QueueEvent(@event);
                    isReturn = false;
                }
                else
                {
                    this.Trace(Verbose, "M4295-01: close keeps catalog mounted.");
                    isReturn = true;
                }
            }
            catch (Exception ex)
            {
                // A failure while queuing the unmount is only logged as a warning, and close goes
                // on as if no unmount were needed.
                this.Warning("W2124-15: SOLDATRA failed to unmount catalog [" + ex?.GetType()?.Name + "]:"
                    , ex);
                isReturn = true;
            }

            return isReturn;
        }

        /// <summary>
        /// Writes the compiled code to the connection and then reads its results; an exception from
        /// either step is stored in Error instead of being thrown, so callers must check Error as
        /// well as RecordSets.
        /// </summary>
        protected sealed override EngineExecuteResult ExecuteWork(LogicalConnection lc, byte[] code)
        {
            EngineExecuteResult result = new EngineExecuteResult();

            try
            {
                this.WriteCommand(lc, code);

                this.ReadResult(lc, result);
            }
            catch (Exception ex)
            {
                result.Error = ex;
            }

            return result;
        }

        /// <summary>
        /// Queues parsing as an event, blocks in WaitAndValidate until it completes, then returns
        /// the codelet the event produced.
        /// </summary>
        public IDataEngineCodelet GenerateDynamicCode(System.Collections.Generic.IEnumerable<IParameterInfo> parameters, string sql, SQLParserOptions options)
        {
            ParseSQLEvent @event = this.QueueEvent( new ParseSQLEvent(sql, parameters, options) );
            @event.WaitAndValidate();

            return @event.Result;
        }

        /// <summary>
        /// Finds the procedure inside a catalog action and wraps it in a SQLParserResult; when no
        /// name matches, it throws a ClientException with E_PROCEDURE_NOT_FOUND.
        /// </summary>
        public IDataEngineCodelet GetProcedureCodelet(string name)
        {
            IProcedure resolved = null;

            this.ExecuteCatalogAction(catalog => {

                // FirstOrDefault keeps only the first match in catalog order, so any later
                // procedure with a matching name is ignored.
                resolved = catalog.Procedures.Where(p => p.MatchName(name)).FirstOrDefault();

            });

            if (resolved == null)
            { 
                throw new ClientException(DB_STATUS.E_PROCEDURE_NOT_FOUND,
                    "E2125-06: stored procedure " + name.Quote() + " was not found.");
            }

            SQLParserResult result = new SQLParserResult(resolved);
            return result;
        }

        /// <summary>
        /// Queues an OptionSet instruction on the shared connection and blocks until it finishes;
        /// it validates with isprocessing false, where BeginConnect passes true.
        /// </summary>
        public void SetOption(string name, string value)
        {
            this.ValidateEventProcessing( isprocessing: false );

            ExecuteEvent @event = this.CreateExecuteEvent
                (
                    command: OptionSet.Create(name, value),
                    lc: null,
                    isinternal: true,
                    releaselc: false
                );

            // QueueEvent returns the queued event, and that returned reference is the one waited
            // on.
            @event = this.QueueEvent(@event);
            @event.WaitAndValidate();
        }

        /// <summary>
        /// Goes straight to the virtual machine without queuing an event.
        /// </summary>
        public void SetTraceOption(string name, int value)
        {
            VirtualMachine.VdbSetTraceOption(name, value);
        }

        /// <summary>
        /// On first connect, turns on the VM trace options that match enabled trace flags; the
        /// log-summary flag also sets verbose, so either of the two flags turns verbose on.
        /// </summary>
        protected override void OnConnectingFirstTime()
        {
            base.OnConnectingFirstTime();

            if (ClassTrace.IsTraceEnabled(typeof(EngineLogReaderTraceFlag)))
            {
                this.Trace(true, "M4474-13: VDB enabling debug log reader ...");
                LibraryLogReader.IsEnabled = true;
            }

            // verbose output
            if (ClassTrace.IsTraceEnabled(typeof(EngineVerboseTraceFlag)))
            {
                VirtualMachine.VdbSetTraceOption("verbose", 1);
            }

            if (ClassTrace.IsTraceEnabled(typeof(EngineLogSummaryTraceFlag)))
            {
                VirtualMachine.VdbSetTraceOption("verbose", 1);
                VirtualMachine.VdbSetTraceOption("log-summary", 1);
            }

            if (ClassTrace.IsTraceEnabled(typeof(EngineLocksTraceFlag)))
            {
                VirtualMachine.VdbSetTraceOption("locks", 1);
            }

            if (ClassTrace.IsTraceEnabled(typeof(EngineTransactionTraceFlag)))
            {
                VirtualMachine.VdbSetTraceOption("transaction", 1);
            }

            if (ClassTrace.IsTraceEnabled(typeof(EngineInstructionTraceFlag)))
            {
                VirtualMachine.VdbSetTraceOption("instrace", 1);
            }
        }

        /// <summary>
        /// Answers only the FilesDirectory variable, matched without regard to case; any other name
        /// leaves e.Value untouched.
        /// </summary>
        protected override void OnEnvironmentVariableRequested(object sender, SQLParserVariableEventArgs e)
        {
            if (e.VariableName.Equals("FilesDirectory", StringComparison.InvariantCultureIgnoreCase))
            {
                e.Value = this.FilesDirectory;
            }
        }
    }
}
