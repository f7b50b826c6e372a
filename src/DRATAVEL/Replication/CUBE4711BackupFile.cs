/*
 * Keeps a backup of replication records in one append-only file made of frames, where each frame
 * is a set of header records followed by a body of serialized records. Every operation runs
 * through a state machine fed by queued events. Open, Write, Close and GetRecords only queue
 * events, the handlers check the current state, and entering a state starts the work, which
 * reports back by queuing LoadedEvent, WriteCompleteEvent or ErrorEvent. Loading scans the file
 * for frame headers and builds an index of frames ordered by RTS. Writing gathers records in an
 * in-memory frame buffer across calls until an effective trailer arrives, then appends the header
 * records and the buffer to the file. Reading replays the records of the frames in an RTS range
 * and restores embedded content through ContentSink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Common;
using Common.Statistics;
using Common.Stateful;

using DRATAVEL.Exceptions;
using DRATAVEL.Converters;
using DRATAVEL.Replication.Data;
using DRATAVEL.Diagnostics;

using Serialization.OBTANOR;

namespace DRATAVEL.Replication
{

    /// <summary>
    /// Callers of Open and Write wait in queues until the matching state transition completes them,
    /// so their tasks end only after loading or writing has finished or failed.
    /// </summary>
    public class CUBE4711BackupFile : StatefulObject, IStorageBackupFile
    {
        /// <summary>
        /// Written as bytes at the very start of the file, before the file header. LoadFileHeader
        /// reads exactly four bytes and compares them with this tag.
        /// </summary>
        public const string FileTag = "CuuB";

        /// <summary>
        /// Shared by all instances. It reads or writes one record object at a time on the binary
        /// reader or writer.
        /// </summary>
        protected static readonly IS4450Serializer Serializer = new CUBE4711ReplicationSerializer();

        /// <summary>
        /// Pending Open and Write callers. They are completed without error on entering Idle or on
        /// a finished write, and with an error on Failed or Final.
        /// </summary>
        private readonly global::Common.WaitableEventQueue<OpenEvent> _openwaiters;
        private readonly global::Common.WaitableEventQueue<WriteEvent> _writewaiters;

        private ReplicationFrameCollection _frames;
        /// <summary>
        /// Keyed by content key with a byte-array comparer, so two arrays with equal bytes hit the
        /// same entry. Access goes through a lock in TryLookupContent and CaptureContentRecord.
        /// </summary>
        private readonly Dictionary<byte[], ContentReplicationRecord> _contentrecords;
        /// <summary>
        /// Keyed by the lower-cased machine name and URI, so each pair is registered once.
        /// </summary>
        private readonly Dictionary<string, ContentBindingRecord> _bindings;
        /// <summary>
        /// Header of the newest frame. It is taken from the last loaded frame and replaced by each
        /// effective header that opens a frame during writing; IsAvailable tests it.
        /// </summary>
        private ReplicationHeader _header;
        /// <summary>
        /// The frame being built, from an effective header until the commit after an effective
        /// trailer. It is null when no frame is open.
        /// </summary>
        private FrameState _fs;

        /// <summary>
        /// ContentSource supplies content bytes by key when writing. ContentSink stores restored
        /// content and returns the key of what it stored, which must equal the recorded key.
        /// </summary>
        public Func<byte[], System.Threading.Tasks.Task<Stream>> ContentSource { get; set; }
        public Func<byte[], Stream, System.Threading.Tasks.Task<byte[]>> ContentSink { get; set; }
        public Func<ContentBindingRecord[]> ContentBindings { get; set; }

        public string FileName { get; private set; }
        /// <summary>
        /// Default dates make GetFrames return every frame, because a default upper bound becomes
        /// DateTime.MaxValue.
        /// </summary>
        public IEnumerable<IReplicationFrame> Frames { get => _frames.GetFrames(default(DateTime), default(DateTime)); }
        public ReplicationHeader Header { get => _header; }
        public int ID { get; }
        public bool IncludeBindings { get; set; }
        public bool IncludeContent { get; set; }
        /// <summary>
        /// A new file or an empty one leaves the header null after loading, so this stays false
        /// until a frame header is loaded or written.
        /// </summary>
        public bool IsAvailable { get => this.Header != null; }
        public DateTime LastRTS { get => _frames.LastRTS; }
        public ReplicationTrailer Trailer { get; private set; }

        public CUBE4711BackupFile ()
        {
            this.ID = ObjectNumberFactory.GetNextID ();

            _openwaiters = new global::Common.WaitableEventQueue<OpenEvent> ();
            _writewaiters = new global::Common.WaitableEventQueue<WriteEvent> ();

            _contentrecords = new Dictionary<byte[], ContentReplicationRecord> (new global::Common.ByteArrayComparer());
            _bindings = new Dictionary<string, ContentBindingRecord> ();

            // Each queued event type is dispatched to one handler. All SetState calls happen
            // inside these handlers.
            this.AddHandler<OpenEvent> (this.ProcessOpen);
            this.AddHandler<LoadedEvent> (this.ProcessLoaded);
            this.AddHandler<CloseEvent> (this.ProcessClose);
            this.AddHandler<WriteEvent> (this.ProcessWrite);
            this.AddHandler<WriteCompleteEvent> (this.ProcessWriteComplete);
            this.AddHandler<ReadEvent> (this.ProcessRead);
            this.AddHandler<ErrorEvent> (this.ProcessError);
        }

        public override string ToString() => $"{this.GetType ().Name}({this.ID})";

        /// <summary>
        /// Each flag is looked up on every access, so switching a trace flag takes effect at once.
        /// ShowWrite and ShowRead are also on whenever ShowIO is.
        /// </summary>
        protected bool Verbose { get => ClassTrace.IsTraceEnabled (typeof (CUBE4711BackupFileVerboseTraceFlag)); }
        protected bool ShowIO { get => ClassTrace.IsTraceEnabled (typeof (CUBE4711BackupFileIOTraceFlag)); }
        protected bool ShowWrite { get => this.ShowIO || ClassTrace.IsTraceEnabled (typeof (CUBE4711BackupFileWriteTraceFlag)); }
        protected bool ShowRead { get => this.ShowIO || ClassTrace.IsTraceEnabled (typeof (CUBE4711BackupFileReadTraceFlag)); }
        protected override bool ShowEvents { get => ClassTrace.IsTraceEnabled (typeof (CUBE4711BackupFileEventsTraceFlag)); }
        protected bool ShowWarnings { get => this.Verbose; }
        protected bool ShowSummary { get => this.Verbose || ClassTrace.IsTraceEnabled (typeof (CUBE4711BackupFileSummaryTraceFlag)); }
        protected bool ShowFrames { get => this.Verbose; }

        /// <summary>
        /// Turns a failed condition into an ApplicationException that carries the message. The
        /// file-format checks and the frame-sequence checks use it.
        /// </summary>
        protected static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new ApplicationException (message);
            }
        }

        /// <summary>
        /// File headers and frame headers are traced at information level so they stand out. Every
        /// other record is traced at debug level.
        /// </summary>
        private LogSeverity GetRecordLogSeverity (ReplicationRecord record)
        {
            return (record is ReplicationHeader ||
                    record is BackupFileHeader) ?
                        LogSeverity.information : LogSeverity.debug;
        }

        /// <summary>
        /// Disposal only queues a CloseEvent. The actual teardown runs later, when the Final state
        /// is entered.
        /// </summary>
        protected override void Dispose (bool disposing)
        {
            this.QueueEvent (new CloseEvent ());
        }

        /// <summary>
        /// Each public operation returns the task of its queued event. The task ends when the
        /// handler, or a later state transition, completes the event.
        /// </summary>
        public Task Open (string filename) => this.QueueEvent (new OpenEvent (filename)).Task;
        public Task Write (ReplicationReadResult records)
        {
            return this.QueueEvent (new WriteEvent (records)).Task;
        }
        public Task Close () => this.QueueEvent (new CloseEvent ()).Task;

        /// <summary>
        /// A null argument is replaced with new parameters, so ReadWork can read their dates
        /// without a null check.
        /// </summary>
        public Task<ReplicationWriteParameters> GetRecords (ReplicationReadParameters p = null)
        {
            p = p ?? new ReplicationReadParameters ();
            return this.QueueEvent (new ReadEvent (p)).Task;
        }

        /// <summary>
        /// Marker states. Entering Loading runs LoadWork, and entering Idle releases the pending
        /// Open callers.
        /// </summary>
        private class Loading : StateBase { }

        private class Idle : StateBase { }

        /// <summary>
        /// Entering a state is what starts the work. Loading scans the file, Writing buffers the
        /// trigger's records, and Idle completes Open callers without error. When the current state
        /// is Failed, pending Open and Write callers receive its error, and Final runs the
        /// teardown.
        /// </summary>
        protected override void OnEnterState (StateBase snew)
        {
            base.OnEnterState (snew);

            if (snew is Loading)
            {
                this.LoadWork ();
            }
            else if (snew is Idle)
            {
                _openwaiters.Complete (null, null);
            }
            else if (snew is Writing q)
            {
                this.WriteWork (q.Trigger);
            }
            else if (this.State is Failed e)
            {
                _openwaiters.Complete (e.Error, null);
                _writewaiters.Complete (e.Error, null);
            }
            else if (this.State is Final)
            {
                this.OnEnterFinal ();
            }
        }

        /// <summary>
        /// Carries the write event so that WriteWork can read its records when the state is
        /// entered.
        /// </summary>
        private class Writing : StateBase
        {
            public WriteEvent Trigger;
            public Writing(WriteEvent e) => this.Trigger = e;
        }
        private class Failed : StateBase
        {
            public Exception Error { get; }

            public Failed(Exception error) => this.Error = error;
        }

        /// <summary>
        /// Fails any remaining Open and Write waiters with ObjectDisposedException and clears the
        /// frame index, if one was ever loaded. Only then does it dispose the base object.
        /// </summary>
        private void OnEnterFinal ()
        {
            var error = new ObjectDisposedException ("CUBE4711BackupFile");
            _openwaiters.Complete (error, null);
            _writewaiters.Complete (error, null);
            _frames?.Clear ();
            base.Dispose (true);
        }

        /// <summary>
        /// Open, Close, Write and Read can be awaited by callers. Loaded, WriteComplete and Error
        /// are internal signals queued by the work methods.
        /// </summary>
        private class OpenEvent : WaitableEventTaskBase<int>
        {
            public string FileName { get; }
            public OpenEvent(string fileName) => this.FileName = fileName;
        }
        private class CloseEvent : WaitableEventTaskBase<int>
        { }
        private class LoadedEvent : EventBase
        {
            public ReplicationFrameCollection Frames { get; }

            public LoadedEvent(ReplicationFrameCollection frames) => this.Frames = frames;
        }

        private class WriteEvent : WaitableEventTaskBase<int>
        {
            public ReplicationReadResult ReadResult;

            public WriteEvent(ReplicationReadResult records) => this.ReadResult = records;
        }
        private class WriteCompleteEvent : EventBase
        {
            public WriteEvent Trigger { get; }
            public WriteCompleteEvent(WriteEvent trigger) => this.Trigger = trigger;
        }

        private class ReadEvent : WaitableEventTaskBase<ReplicationReadParameters, ReplicationWriteParameters>
        {
            public ReadEvent(ReplicationReadParameters p) : base(p)
            { }
        }

        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error) => this.Error = error;
        }

        /// <summary>
        /// Only the first Open starts loading. A repeated Open while Idle succeeds at once if the
        /// file name matches, ignoring case, and fails otherwise. Open in any other state is
        /// rejected.
        /// </summary>
        private void ProcessOpen (OpenEvent e)
        {
            var wanted = false;
            Exception error = null;

            try
            {
                if (this.State is Initial)
                {
                    this.FileName = e.FileName;
                    this.SetState (new Loading ());
                    // When Enqueue returns true, the event stays pending in _openwaiters and is
                    // completed on entering Idle or Failed. When it returns false, the event is
                    // completed at the end of this method.
                    wanted = _openwaiters.Enqueue (e);
                }
                else if (this.State is Idle)
                {
                    if (!this.FileName.Equals (e.FileName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        throw new InvalidOperationException ($"E4715-10: cannot open in state [{this.State}], filename mismatch (" +
                            this.FileName.Quote () + ", " +
                            e.FileName.Quote () + ").");
                    }
                }
                else
                {
                    throw new InvalidOperationException ($"E4711-06: cannot open in state [{this.State}].");
                }
            }
            catch (Exception xx)
            {
                error = xx;
            }

            // Errors and events that were not queued are completed here. A repeated Open of the
            // same file ends here with no error.
            if (error != null ||
                !wanted)
            {
                e.Complete (error);
            }
        }
        /// <summary>
        /// Adopts the loaded frame index and takes the newest frame's header as the current header.
        /// It then registers the bindings carried in the frames' header records and becomes Idle.
        /// </summary>
        private void ProcessLoaded (LoadedEvent e)
        {
            if (this.State is Loading)
            {
                _frames = e.Frames;
                _header = _frames.LastFrame?.Header;
                this.Trace (this.Verbose, $"M5134-22: CUBE backup from {this.LastRTS:O} loaded including {_frames.Count} frame(s).");
                this.LoadHeaderRecords ();
                this.SetState (new Idle ());
            }
            else
            {
                // A LoadedEvent that arrives in any other state, for example after Close has moved
                // the object to Final, is only reported.
                this.ReportUnhandledEvent (e); 
            }
        }
        /// <summary>
        /// Close can be repeated safely: once the object is Final, further CloseEvents change
        /// nothing.
        /// </summary>
        private void ProcessClose (CloseEvent e)
        {
            if (!(this.State is Final))
            {
                this.SetState (new Final ());
            }
        }
        /// <summary>
        /// Writes are accepted only in Idle, so only one write runs at a time. A Write issued while
        /// another is running fails with E4711-07 instead of waiting.
        /// </summary>
        private void ProcessWrite (WriteEvent e)
        {
            var wanted = false;
            Exception error = null;

            try
            {
                if (this.State is Idle)
                {
                    this.SetState (new Writing (e));
                    wanted = _writewaiters.Enqueue (e);
                }
                else
                {
                    throw new InvalidOperationException ($"E4711-07: cannot write in state [{this.State}].");
                }
            }
            catch (Exception xx)
            {
                error = xx;
            }

            if (error != null ||
                !wanted)
            {
                e.Complete (error);
            }
        }
        /// <summary>
        /// Completes the pending Write callers, records the batch's trailer and returns to Idle, so
        /// further writes and reads are accepted again.
        /// </summary>
        private void ProcessWriteComplete (WriteCompleteEvent e)
        {
            if (this.State is Writing)
            {
                _writewaiters.Complete (null, null);
                this.Trailer = e.Trigger.ReadResult.Trailer;
                this.SetState (new Idle ());
            }
            else
            {
                this.ReportUnhandledEvent (e);
            }
        }
        /// <summary>
        /// Reads run synchronously inside the handler and only in Idle. The result, or the error,
        /// completes the event straight away.
        /// </summary>
        private void ProcessRead (ReadEvent e)
        {
            Exception error = null;

            try
            {
                if (this.State is Idle)
                {
                    e.Result = this.ReadWork (e.Parameters);
                }
                else
                {
                    throw new InvalidOperationException ($"E4712-21: cannot read in state [{this.State}].");
                }
            }
            catch (Exception xx)
            {
                error = xx;
            }

            e.Complete (error); 
        }
        /// <summary>
        /// The first error moves the object to Failed. After that, Open, Write and Read are refused
        /// by their state checks, and further errors are only reported.
        /// </summary>
        private void ProcessError (ErrorEvent e)
        {
            if (!(this.State is Failed))
            {
                this.SetState (new Failed (e.Error));
            }
            else
            {
                this.ReportUnhandledEvent (e);
            }
        }

        /// <summary>
        /// A missing file gives an empty index, so a new backup starts from nothing; an existing
        /// file is scanned. Either outcome is handed back as an event instead of being applied
        /// here.
        /// </summary>
        private void LoadWork ()
        {
            using (var pe = new PerformanceEvent (new[] { "CUBE.Repository.Backup.Load" }))
            {
                try
                {
                    this.Trace (this.Verbose, $"R4711-08: CUBE backup loading file {this.FileName.Quote ()} ...");

                    ReplicationFrameCollection frames;
                    if (File.Exists (this.FileName))
                    {
                        frames = this.LoadReplicationFrames ();
                        pe.NumberOfEvents = frames.Count;
                    }
                    else
                    {
                        frames = new ReplicationFrameCollection ();
                    }
                    this.QueueEvent (new LoadedEvent (frames)); 
                }
                catch (Exception xx)
                {
                    this.QueueEvent (new ErrorEvent (xx));
                }
            }
        }

        /// <summary>
        /// Reads only the frame headers. After the file header, each frame starts with a
        /// ReplicationHeader followed by NumberOfHeaderRecords - 1 further header records, then
        /// FrameContentLength bytes of records. Those body bytes are skipped by moving the stream
        /// position.
        /// </summary>
        private ReplicationFrameCollection LoadReplicationFrames ()
        {
            object o;
            ReplicationFrame p = null;
            ReplicationFrameFromFile f = null;
            var frames = new ReplicationFrameCollection ();
            List<object> headers = null;

            using (var stream = File.OpenRead (this.FileName))
            {
                using (var reader = new BinaryReader (stream))
                {
                    frames.SetHeader (this.LoadFileHeader (reader));

                    while (stream.Position < stream.Length)
                    {
                        var position = stream.Position;

                        o = Serializer.DeserializeFromReader (reader);
                        if (o is ReplicationHeader hf)
                        {
                            Check (hf.FrameContentChecksum != null, "E5134-19: missing checksum.");
                            // The count includes the ReplicationHeader itself, so it must be at
                            // least 1. A count of 1 means no further header records follow.
                            Check (hf.NumberOfHeaderRecords > 0, "E5134-19: header record count.");
                            var count = hf.NumberOfHeaderRecords - 1;

                            foreach (var _ in Enumerable.Range (0, count))
                            {
                                (headers = headers ?? new List<object> ()).Add (
                                    Serializer.DeserializeFromReader (reader));
                            }

                            // Example: if the header records end at offset 200 and
                            // FrameContentLength is 500, the next frame starts at 700. That offset
                            // becomes this frame's PositionLimit, while PositionStart is the
                            // offset of its header.
                            var pstart = stream.Position + hf.FrameContentLength;

                            f = new ReplicationFrameFromFile (hf, position, pstart, headers);
                            // Consecutive frames must form a chain: each frame's AfterRTS has to
                            // equal the previous frame's LastRTS.
                            LoadCheckPrevious (ref p, f);
                            frames.AddFrame (f);
                            stream.Position = pstart;
                        }
                        else
                        {
                            // Anything other than a header at a frame boundary means the stored
                            // lengths and the file do not agree, so loading fails.
                            throw new BackupFormatException ("E5134-15: CUBE backup header expected.");
                        }
                    }
                }
            }
            return frames;
        }
        /// <summary>
        /// Deserializes every record between start and limit. Headers and trailers are skipped,
        /// content streams are restored through ContentSink, and content records are remembered for
        /// later lookups. All other records are returned in file order.
        /// </summary>
        private IEnumerable<ReplicationRecord> LoadReplicationRecords (long start, long limit)
        {
            var records = new List<ReplicationRecord> ();
            using (var stream = File.OpenRead (this.FileName))
            {
                using (var reader = new BinaryReader (stream))
                {
                    stream.Position = start;

                    while (stream.Position < limit)
                    {
                        var o = Serializer.DeserializeFromReader (reader);
                        if (o is ReplicationRecord r)
                        {
                            this.Trace (this.ShowRead || o is ReplicationFrameRecord, $"M4711-10: ====> {r.ToDebugString ()}", ObjectDebugFormatter.ToDebugString (o));
                            switch (o)
                            {
                                case ReplicationHeader _:
                                case ReplicationTrailer _:
                                    break;
                                // The content bytes follow this record directly in the stream.
                                // LoadContentStream must therefore move past them before the next
                                // record can be read.
                                case ContentStreamRecord cs:
                                    this.LoadContentStream (cs, reader);
                                    break;
                                case ContentReplicationRecord cr:
                                    this.CaptureContentRecord (cr);
                                    records.Add (r);
                                    break;
                                default:
                                    records.Add (r);
                                    break;
                            }
                        }
                        else
                        {
                            // Objects that are not replication records are skipped with a warning,
                            // and reading continues.
                            this.Warning (true, $"E4711-09: record [{o}] not supported, ignored.");
                        }
                    }
                }
            }
            this.Trace (this.Verbose, $"M5131-04: backup replication-frame including {records.Count} records loaded:", ObjectDebugFormatter.ToDebugString (records));

            return records;
        }
        /// <summary>
        /// previous is passed by ref so that the caller's variable moves on to the checked frame.
        /// The first frame has nothing to compare with.
        /// </summary>
        private void LoadCheckPrevious (ref ReplicationFrame previous, ReplicationFrame frame)
        {
            if (previous != null)
            {
                Check (previous.Header.LastRTS == frame.Header.AfterRTS, "E5134-20: RTS gap.");
            }
            previous = frame;
        }

        /// <summary>
        /// Bindings come only from the header records of loaded frames. The first registration of
        /// each key wins.
        /// </summary>
        private void LoadHeaderRecords ()
        {
            var bindings = _frames.Frames
                .SelectMany (f => f.HeaderRecords ?? Enumerable.Empty<object> ())
                .OfType<ContentBindingRecord> ();

            foreach (var b in bindings)
            {
                this.BindingRegister (b);
            }
        }
        /// <summary>
        /// Hands the content to ContentSink as a stream limited to ContentLength bytes and blocks
        /// on the sink's task. Content longer than 16777216 bytes is rejected before anything is
        /// read.
        /// </summary>
        private void LoadContentStream (ContentStreamRecord csrecord, BinaryReader r)
        {
            Check (this.ContentSink != null, "E5130-05: CUBE content sink required to restore content.");
            Check (csrecord.ContentLength <= 16777216L, "E5133-02: content-length 16M exceeded.");

            var o = r.BaseStream.Position;

            byte[] k;
            using (var c = new PartialReadStream (r.BaseStream, csrecord.ContentLength))
            {
                k = this.ContentSink (csrecord.ContentKey, c).Result;
                // The sink returns the key of what it stored, and that key must equal the recorded
                // key byte by byte.
                Check (k.SequenceEqual (csrecord.ContentKey), "E5130-06: content-key mismatch.");
            }

            // The position is set explicitly to just past the content, however much the sink
            // consumed, so the next record is read from the right offset.
            r.BaseStream.Position = o + csrecord.ContentLength;
        }
        private ContentReplicationRecord TryLookupContent (byte[] contentkey)
        {
            lock (_contentrecords)
            {
                _contentrecords.TryGetValue (contentkey, out var c);
                return c;
            }
        }
        /// <summary>
        /// Decides whether a record goes into the frame buffer; non-content records pass through
        /// unchanged. A content record without inline content is kept when IncludeContent is set,
        /// but it then needs a ContentSource unless a known record for the key already has content.
        /// Any other content record is dropped (null) when a record for its key was already
        /// captured. For example, with IncludeContent off, the second record for key K returns null
        /// because WriteRecord captured the first one.
        /// </summary>
        private ReplicationRecord PopulateRecord (ReplicationRecord record)
        {
            switch (record)
            {
                case ContentReplicationRecord ncr:

                    var crt = this.TryLookupContent (ncr.ContentKey);
                    if (ncr.Content == null &&
                        this.IncludeContent)
                    {
                        if (crt == null ||
                            crt.Content == null)
                        {
                            if (this.ContentSource == null)
                            {
                                throw new NotSupportedException ("E4739-04: content source required.");
                            }
                        }
                        return ncr;
                    }
                    return (crt == null) ? ncr : null;

                default:
                    return record;
            }
        }
        /// <summary>
        /// The first record for a key is stored. A later record replaces it only when the later one
        /// carries content and the stored one does not.
        /// </summary>
        private void CaptureContentRecord (ContentReplicationRecord cr)
        {
            lock (_contentrecords)
            {
                if (!_contentrecords.TryGetValue (cr.ContentKey, out var e) ||
                    (e.Content == null && cr.Content != null))
                {
                    _contentrecords[cr.ContentKey] = cr;
                }
            }
        }

        /// <summary>
        /// Adds one batch to the current frame buffer. A batch with an effective header opens a new
        /// frame, and a batch with an effective trailer closes it. Only a closed frame is appended
        /// to the file, while batches in between only fill the buffer. Success and failure are both
        /// reported back as events.
        /// </summary>
        private void WriteWork (WriteEvent trigger)
        {
            var count = 0;
            var rr = trigger.ReadResult;

            var fincomplete = false;

            try
            {
                this.WriteCheck (rr);

                var fs = this.WriteFrameAcquire (rr.Header);

                using (var w = new BinaryWriter (fs.Buffer, Encoding.UTF8, true))
                {
                    foreach (var r in trigger.ReadResult.Records)
                    {
                        var populated = this.PopulateRecord (r);
                        if (populated != null)
                        {
                            count += this.WriteRecord (w, populated);
                        }
                    }
                    // The trailer is written into the buffer only if the buffer already holds
                    // records. For an empty frame the trailer is recorded but not written.
                    if (rr.Trailer.IsEffective)
                    {
                        fincomplete = true;
                        if (fs.SetTrailer (rr.Trailer))
                        {
                            count += this.WriteRecord (w, rr.Trailer);
                        }
                    }
                }

                this.Trace (this.ShowSummary, $"M4715-11: CUBE backup wrote {count} record(s) into frame buffer ({fs.Buffer.Length}).", ObjectDebugFormatter.ToDebugString (rr.Header), ObjectDebugFormatter.ToDebugString (rr.Trailer));

                // Committing writes the frame and clears _fs, so the next batch must bring an
                // effective header again.
                if (fincomplete)
                {
                    this.WriteFrameCommit ();
                    this.Trailer = rr.Trailer;
                }
                this.QueueEvent (new WriteCompleteEvent (trigger));
            }
            catch (Exception xx)
            {
                // Any failure is logged and moves the object to Failed through an ErrorEvent.
                this.Warning (true, $"W5130-04: backup file writing error: {xx.Message}", xx);
                this.QueueEvent (new ErrorEvent (xx));
            }
        }
        /// <summary>
        /// An effective header may arrive only when no frame is open, and it becomes the current
        /// Header. A batch without one must continue an open frame. For example, two batches in a
        /// row that each carry an effective header, with no trailer between them, fail on the
        /// second with R5134-06.
        /// </summary>
        private FrameState WriteFrameAcquire (ReplicationHeader header)
        {
            if (header.IsEffective)
            {
                Check (_fs == null, "R5134-06: bad sequence.");
                _fs = new FrameState (header);
                _header = header;
            }
            else
            {
                Check (_fs != null, "R5134-07: bad sequence.");
            }
            return _fs;
        }
        /// <summary>
        /// Appends the finished frame and indexes it with its file span. On an empty file the tag
        /// and file header come first, then the header records, then the buffered records. When
        /// PrepareWrite finds an empty buffer, nothing is written or indexed, but the frame state
        /// is still released.
        /// </summary>
        private void WriteFrameCommit ()
        {
            Check (_fs != null, "E5134-09: frame-buffer unavailable.");

            var fs = _fs;
            var mlength = 0L;
            ReplicationFrameFromCatalog f = null;

            var fh = fs.PrepareWrite ();
            if (fh != null)
            {
                f = new ReplicationFrameFromCatalog (fh);
                using (var s = File.Open (this.FileName, FileMode.Append))
                {
                    using (var w = new BinaryWriter (s, Encoding.UTF8, true))
                    {
                        mlength = s.Length;
                        // The start position is the end of the existing file, because the file is
                        // opened in append mode. On a new file it is moved past the file header.
                        f.PositionStart = s.Length;

                        if (mlength == 0)
                        {
                            this.WriteFileHeader (w, f.Header);
                            f.PositionStart = s.Length;
                        }

                        // The frame header is the first header record, and its FrameContentLength
                        // lets the loader skip the body that follows.
                        foreach (var r in fs.HeaderRecords)
                        {
                            this.WriteRecord (w, r);
                        }

                        // PrepareWrite left the buffer at position 0, so the whole frame body is
                        // copied.
                        fs.Buffer.CopyTo (s);
                        f.PositionLimit = s.Length;

                        this.Trace (this.ShowFrames, $"M5134-14: CUBE backup frame written [{mlength}..{s.Length}].");
                    }
                }
                // AddFrame requires the frame's AfterRTS to equal the index's LastRTS, so frames
                // must be committed in RTS order.
                _frames.AddFrame (f);
            }

            _fs.Dispose ();
            _fs = null;
        }
        private void WriteCheck (ReplicationReadResult rr)
        {
            // Every batch needs both a header object and a trailer object, even when they are not
            // effective.
            Check (rr.Header != null && rr.Trailer != null, "E4712-17: replication frame required.");

            // Once the backup has a header and a trailer, later batches must use the same storage
            // key. A batch that opens a frame may not start before the last applied RTS.
            if (this.Header != null && this.Trailer != null)
            {
                Check (ByteArrayComparer.CompareS (this.Header.StorageKey, rr.Header.StorageKey) == 0, "E4712-18: storage key mismatch.");

                if (rr.Header.IsEffective)
                {
                    Check (this.Trailer.LastRTS <= rr.Header.AfterRTS, 
                        $"E4712-19: replication timestamp mismatch: applied: {this.Trailer.LastRTS:O} received: {rr.Header.AfterRTS:O}");
                }
                this.Trace (this.Verbose, $"M4712-20: continue backup ...");
            }
            else
            {
                this.Trace (this.Verbose, $"M4712-20: initiating backup ...");
            }
        }

        /// <summary>
        /// Returns how many records went to the writer: 1 for the record, plus 1 when a content
        /// stream was written before it. A content record without content either gets its bytes
        /// written first (IncludeContent) or triggers a one-time binding inquiry (IncludeBindings).
        /// </summary>
        private int WriteRecord (BinaryWriter writer, ReplicationRecord record)
        {
            int j = 0;
            
            if (record is ContentReplicationRecord ncr &&
                ncr.Content == null)
            {
                if (this.IncludeContent)
                {
                    this.WriteContentStream (writer, ncr);
                    j++;
                }
                else if (this.IncludeBindings)
                {
                    this.WriteInquireBindings ();
                }
            }
            // The stream record comes before its content record, so when reading, the bytes are
            // restored before the content record is captured.
            this.Trace (this.ShowWrite, this.GetRecordLogSeverity (record), $"M4711-05: <==== {record.ToDebugString ()} ...", ObjectDebugFormatter.ToDebugString (record));
            Serializer.SerializeToWriter (writer, record);

            j++;
            if (record is ContentReplicationRecord cr)
            {
                this.CaptureContentRecord (cr);
            }

            return j;
        }
        /// <summary>
        /// Runs at most once per open frame. Bindings from ContentBindings that were not registered
        /// before are added to the frame's header records, which are written ahead of the frame
        /// body.
        /// </summary>
        private void WriteInquireBindings ()
        {
            Check (_fs != null, "M5134-28: frame state required.");

            if (!_fs.WasLocalBindingInquired)
            {
                _fs.WasLocalBindingInquired = true;

                if (this.ContentBindings != null)
                {
                    this.Warning (true, "U4632-03: ##### implementation incomplete #####");
                    var bindings = this.ContentBindings ().Where (this.BindingRegister).ToList ();
                    _fs.AddHeaderRecords (bindings);
                }
            }
        }
        /// <summary>
        /// Writes a ContentStreamRecord holding the key and length, followed directly by the raw
        /// content bytes. The source stream must report its Length, and the source task is waited
        /// on synchronously.
        /// </summary>
        private void WriteContentStream (BinaryWriter writer, ContentReplicationRecord record)
        {
            Check (this.ContentSource != null, "E5130-03: content-source required.");

            using (var s = this.ContentSource(record.ContentKey).Result)
            {
                this.Trace (true, $"R5130-02: CUBE backup include content {DigestFormatter.To20String (record.ContentKey)} ...");

                var cs = new ContentStreamRecord ();
                cs.ContentKey = record.ContentKey;
                cs.ContentLength = s.Length;

                this.Trace (this.ShowWrite, LogSeverity.highlight,
                    $"R5130-02: <==== {cs.ToDebugString ()} ({cs.ContentLength}) ...", ObjectDebugFormatter.ToDebugString (cs));
                Serializer.SerializeToWriter (writer, cs);

                s.CopyTo (writer.BaseStream);
            }
        }

        /// <summary>
        /// Picks the frames whose key lies in [RTSAfter, RTSBefore) and reads the file in one pass,
        /// from the start of the first frame to the end of the last. If no frame matches, First
        /// throws and the read completes with that error.
        /// </summary>
        private ReplicationWriteParameters ReadWork (ReplicationReadParameters parameters)
        {
            var result = new ReplicationWriteParameters ();

            var ff = _frames.GetFrames (parameters.RTSAfter, parameters.RTSBefore);
            var records = this.LoadReplicationRecords (ff.First ().PositionStart, ff.Last ().PositionLimit);
            result.Records = records.ToList ();

            return result;
        }

        /// <summary>
        /// The file header stores the first frame's storage key, a random creator ID and the
        /// creating machine. The tag bytes come before it so that LoadFileHeader can check the file
        /// type first.
        /// </summary>
        private void WriteFileHeader (BinaryWriter writer, ReplicationHeader frameheader)
        {
            var h = new BackupFileHeader ();
            h.Format = 5145;
            h.CreatorID = Guid.NewGuid ().ToByteArray ().ToHex ();
            h.CreationTime = DateTime.UtcNow;
            h.StorageIdentifier = frameheader.StorageKey;
            h.MachineName = Environment.MachineName;

            writer.Write (FileTag.ToUTF8 ());
            this.WriteRecord (writer, h);
        }
        /// <summary>
        /// An empty file gives null instead of an error. Otherwise the four tag bytes must match
        /// FileTag, and the next object must be a BackupFileHeader.
        /// </summary>
        private BackupFileHeader LoadFileHeader (BinaryReader reader)
        {
            var persistent = reader.BaseStream;
            BackupFileHeader h = null;

            if (persistent.Position < persistent.Length)
            {
                h = new BackupFileHeader ();

                var tag = Encoding.UTF8.GetString (reader.ReadBytes (4));
                if (tag != FileTag)
                {
                    throw new BackupFormatException ("E5145-04: CUBE backup file-header tag mismatch.");
                }

                var o = Serializer.DeserializeFromReader (reader);
                if (!(o is BackupFileHeader)) 
                {
                    throw new BackupFormatException ("E5145-02: CUBE backup file-header expected.");
                }
                h = (BackupFileHeader)o;
            }

            return h;
        }

        /// <summary>
        /// A missing machine name or URI is replaced with "." before the two are combined with a
        /// "|" separator and lower-cased. Returns true only for a new key, which lets
        /// WriteInquireBindings keep only the new bindings.
        /// </summary>
        private bool BindingRegister (ContentBindingRecord record)
        {
            var wanted = false;
            var nkey = new[] { record.MachineName ?? ".", record.URI ?? "." }.ToSeparatorList ("|").ToLower ();

            if (!_bindings.ContainsKey (nkey))
            {
                _bindings.Add (nkey, record);
                this.Trace (true, $"M5134-29: CUBE backup binding {record.URI.Quote ()} registered ({nkey}).");
                wanted = true;
            }

            return wanted;
        }

        /// <summary>
        /// Frames sorted by normalized AfterRTS. LastRTS marks the end of the chain, starting at
        /// default(DateTime) for an empty index, and each added frame must begin exactly there.
        /// </summary>
        private class ReplicationFrameCollection
        {
            private readonly SortedList<DateTime, ReplicationFrame> _map;

            public int Count { get => _map.Count; }
            public IEnumerable<ReplicationFrame> Frames { get => _map.Values; }
            public BackupFileHeader Header { get; private set; }
            public ReplicationFrame LastFrame { get => _map.Values.LastOrDefault (); }
            public DateTime LastRTS { get; private set; }

            public ReplicationFrameCollection () => _map = new SortedList<DateTime, ReplicationFrame> ();

            public void SetHeader (BackupFileHeader header)
            {
                this.Header = header;
            }

            public void AddFrame (ReplicationFrame frame)
            {
                var rts = DateTimeConverter.NormalizeTimestamp (frame.Header.AfterRTS);

                // Example: with LastRTS at T1, a frame with AfterRTS T1 and LastRTS T2 is accepted
                // and moves LastRTS to T2. A frame with AfterRTS T0 fails with E5134-23.
                Check (default(DateTime) != frame.LastRTS, "E5134-22: RTS missing.");
                Check (this.LastRTS == rts, "E5134-23: RTS sequence.");

                _map[rts] = frame;
                this.LastRTS = frame.LastRTS;
            }

            /// <summary>
            /// The lower bound is inclusive and the upper bound exclusive; a default upper bound
            /// means no limit. The result is evaluated lazily, so it reflects the map at the time
            /// it is enumerated.
            /// </summary>
            public IEnumerable<ReplicationFrame> GetFrames (DateTime after, DateTime before)
            {
                if (default(DateTime) == before)
                {
                    before = DateTime.MaxValue;
                }

                foreach (var kv in _map)
                {
                    if (after <= kv.Key && kv.Key < before)
                    {
                        yield return kv.Value;
                    }
                }
            }

            public void Clear () => _map.Clear ();
        }

        /// <summary>
        /// PositionStart and PositionLimit are the file offsets of the frame, from its first header
        /// record to the end of its body. ReadWork reads between them.
        /// </summary>
        private abstract class ReplicationFrame : IReplicationFrame
        {
            public long PositionStart;
            public long PositionLimit;

            public ReplicationHeader Header { get; protected set; }
            public DateTime AfterRTS { get => this.Header.AfterRTS; }
            public DateTime LastRTS { get => this.Header.LastRTS; }
            public ReplicationTrailer Trailer { get; set; }
            public abstract string Origin { get; }
            public object[] HeaderRecords { get; protected set; }
        }

        /// <summary>
        /// A frame found while scanning the file, together with the header records that were read
        /// after its frame header.
        /// </summary>
        private class ReplicationFrameFromFile : ReplicationFrame
        {
            public override string Origin => "FILE";

            public ReplicationFrameFromFile (ReplicationHeader header, long position, long limit, List<object> headerecords)
            {
                this.Header = header;
                this.HeaderRecords = headerecords?.ToArray ();
                this.PositionStart = position;
                this.PositionLimit = limit;
            }
        }
        /// <summary>
        /// A frame built by a write in this session. WriteFrameCommit fills in its positions after
        /// appending it to the file.
        /// </summary>
        private class ReplicationFrameFromCatalog : ReplicationFrame
        {
            public override string Origin => "DB";

            public ReplicationFrameFromCatalog (ReplicationHeader header)
            {
                this.Header = header;
            }
        }

        /// <summary>
        /// Holds one frame while it is being written: the header records to write first (starting
        /// with the frame header), a memory buffer for the body and the trailer. The buffer is
        /// created on first access, and a buffer that was never created or has zero length counts
        /// as empty.
        /// </summary>
        private sealed class FrameState : IDisposable
        {
            private readonly Lazy<MemoryStream> _framebuffer;
            private readonly List<ReplicationRecord> _headerecords;
            private ReplicationTrailer _frametrailer;
            private ReplicationHeader _frameheader;

            public Stream Buffer { get => _framebuffer.Value; }
            public IEnumerable<ReplicationRecord> HeaderRecords { get => _headerecords; }
            public bool WasLocalBindingInquired { get; set; }

            public FrameState (ReplicationHeader header)
            {
                _frameheader = header;
                _framebuffer = new Lazy<MemoryStream> (() => new MemoryStream ());

                // Marks the frame that starts at the default timestamp, which is the first frame
                // of a backup.
                _frameheader.IsFirstHeader = (default(DateTime) == DateTimeConverter.NormalizeTimestamp (_frameheader.AfterRTS));
                _headerecords = new List<ReplicationRecord> { _frameheader };
            }
            public void Dispose ()
            {
                if (_framebuffer.IsValueCreated)
                {
                    _framebuffer.Value.Dispose ();
                }
            }
            private bool IsEmptyBuffer ()
            {
                return _framebuffer.IsValueCreated ? _framebuffer.Value.Length == 0 : true;
            }

            public void AddHeaderRecords (IEnumerable<ReplicationRecord> records)
            {
                if (records?.Any () == true)
                {
                    _headerecords.AddRange (records);
                }
            }
            /// <summary>
            /// Accepts one effective trailer per frame. It returns whether the buffer holds
            /// records, which tells the caller whether to write the trailer into it.
            /// </summary>
            public bool SetTrailer (ReplicationTrailer trailer)
            {
                Check (_frametrailer == null, "E5134-08: bad sequence.");
                Check (trailer.IsEffective, "E5134-13: bad trailer argument.");

                _frametrailer = trailer;
                return (this.IsEmptyBuffer () == false);
            }
            /// <summary>
            /// Completes the frame header from the buffer: body length, checksum, the trailer's
            /// LastRTS and the header record count. It returns null for an empty buffer so that
            /// nothing is written, and otherwise leaves the buffer at position 0.
            /// </summary>
            public ReplicationHeader PrepareWrite ()
            {
                ReplicationHeader result = null;

                Check (_frametrailer != null, "E5134-08: bad sequence.");
                Check (_headerecords.Count > 0, "E5134-08: bad record count.");

                if (!this.IsEmptyBuffer ())
                {
                    this.Buffer.Position = 0;
                    var checksum = this.Buffer.ToSHA256 ();
                    this.Buffer.Position = 0;

                    _frameheader.FrameContentLength = this.Buffer.Length;
                    _frameheader.LastRTS = _frametrailer.LastRTS;
                    _frameheader.FrameContentChecksum = checksum;
                    // The count includes the frame header itself, which matches how the loader
                    // reads NumberOfHeaderRecords - 1 further records.
                    _frameheader.NumberOfHeaderRecords = _headerecords.Count;

                    result = _frameheader;
                }
                return result;
            }
        }
    }
}
