/*
 * Keeps the local cache file for one stream key as an event-driven state machine. Public calls
 * become queued events, and the registered handlers move the entry between Initial, Closed,
 * Opened, NotFound, Installing and Failed. Readers register through ReaderOpenEvent, which opens
 * one shared FileStream; each read seeks that handle, and the last reader to close takes the entry
 * back to Closed, which closes the file. An install hashes the temporary file with SHA-256 against
 * the key on a background task, moves it into place and completes every queued install waiter.
 * Unload deletes the file and leaves the entry in NotFound.
 */
namespace DORLERIA.Streams.Caching
{
    using DORLERIA.Diagnostics;
    using DORLERIA.Streams.Data;
    using Common;
    using Common.Stateful;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
  
    

    internal class LocalStreamEntry : StatefulObject, Common.IMultiplexStreamSourceAsync, Common.IMultiplexStreamSource
    {
        public StreamKey Key { get; }
        /// <summary>
        /// The raw digest bytes of the key; it is used for naming the file, for the SHA-256 check
        /// and in every result.
        /// </summary>
        public byte[] StreamKey => Key.Digest;
        public LocalStreamRepository Parent { get; }

        public string LocalFileName => _localfilename.Value;

        public LocalStreamEntry(LocalStreamRepository parent, StreamKey key)
        {
            Key = key;
            Parent = parent;
            _readers = new HashSet<MultiplexReadStream>();
            // The file name is derived from the parent only on first use and then reused.
            _localfilename = new Lazy<string>(() => Parent.DeriveCacheFileName(Key.Digest));
            // Holds install requests that arrived while an install was running, so they all
            // complete together when it ends.
            _installwaiters = new WaitableEventQueue<InstallFileEvent>();

            // Each event type is routed to its handler below; an event is handled only by the
            // handler registered for its type.
            AddHandler<ReaderOpenEvent>(ProcessReaderOpen);
            AddHandler<ReaderCloseEvent>(ProcessReaderClose);
            AddHandler<ReadStreamEvent>(ProcessReadStream);
            AddHandler<InstallFileEvent>(ProcessInstallFile);
            AddHandler<InstallCompletedEvent>(ProcessInstallComplete);
            AddHandler<UnloadEvent>(ProcessUnload);
            AddHandler<ErrorEvent>(ProcessError);
        }

        /// <summary>
        /// The readers currently registered; reaching zero while Opened closes the shared file.
        /// </summary>
        private readonly HashSet<MultiplexReadStream> _readers;
        private readonly WaitableEventQueue<InstallFileEvent> _installwaiters;
        private readonly Lazy<string> _localfilename;

        public override string ToString() => base.ToString() + "(" + Parent.ID.ToString() + ": " + DigestFormatter.To7String(StreamKey) + ")";

        #region Logging
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIALocalStreamEntryTraceFlag));

        protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(DORLERIALocalStreamEntryEventsTraceFlag));

        protected void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "M4375-08: local stream check.");
            }
        }

        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            switch (snew)
            {
                // Entering Installing starts the background hash-and-move work for the file named
                // in the triggering event.
                case Installing installing:
                    OnEnterInstalling(installing);
                    break;
                // Entering Closed completes the waiters; WasInstalled is true only when the
                // install work has just finished.
                case Closed closed:
                    OnEnterClosed(closed.WasInstalled);
                    break;
                case ErrorStateBase errored:
                    // Every install waiter queued so far completes with this error, also when an
                    // unload ends the install (NotFound).
                    _installwaiters.Complete(errored.Error);
                    break;
            }
        }

        /// <summary>
        /// Leaving Opened for any state closes the shared FileStream, so reads that arrive after
        /// the transition fail with InvalidOperationException.
        /// </summary>
        protected override void OnExitState(StateBase sold)
        {
            base.OnExitState(sold);

            switch (sold)
            {
                case Opened opened:
                    opened.FS.Close();
                    break;
            }
        }

        private void OnEnterInstalling(Installing installing)
        {
            // The work runs off the event path, and its outcome comes back only as a queued event,
            // so the state changes inside the handlers. A failure arrives as the task's
            // AggregateException, which ProcessError prunes.
            Task.Run(() =>
            {
                InstallFileWork(installing.Trigger.TemporaryFileName);
            }).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    this.QueueEvent(new ErrorEvent(t.Exception));
                }
                else
                {
                    this.QueueEvent(new InstallCompletedEvent());
                }
            });
        }

        private void OnEnterClosed(bool wasinstalled)
        {
            // Detach takes the waiters queued so far, so requests queued later are not part of
            // this completion.
            var tocomplete = _installwaiters.Detach();
            var result = GetInstallResult(wasinstalled);

            if (result.WasInstalled)
            {
                Trace(Verbose, "M5014-13: LSR stream " + DigestFormatter.To20String(result.StreamKey) + " installed in " + result.ContainerURI.Quote() + ".");
            }

            // All detached waiters are completed on DeferredCompletionWorker with a callback that
            // assigns each of them the same result object.
            DeferredCompletionWorker.Instance.QueueWork(() =>
            {
                tocomplete.Complete(null, (e) => e.Result = result);
            });
        }
        #endregion

        public bool Exists()
        {
            // Checks the disk directly and ignores the entry's state.
            return File.Exists(LocalFileName);
        }

        public Stream GetStream()
        {
            // A call made during event processing is only logged with a stack trace; it still
            // returns a stream.
            if (IsProcessing)
            {
                Log.CreateRestraint().WithHeader("E4375-09: LSR must not be event-processing:").WithStackTrace().Submit();
            }
            Trace(Verbose, LogSeverity.pimp, "M5015-02: @GetStream " + DigestFormatter.To20String(Key.Digest) + " ...");
            return new MultiplexReadStream(this);
        }

        public CacheInstallResult InstallFile(string filename)
        {
            // Blocks until the install event completes and returns its result; for a running
            // install it waits until that install finishes.
            return this.QueueEvent(new InstallFileEvent(filename)).WaitAndValidate().Result;
        }

        public Task<CacheInstallResult> InstallFileAsync(string filename)
        {
            return this.QueueEvent(new InstallFileEvent(filename)).Task;
        }
        public Task<bool> Unload()
        {
            // The task result is true only when a cache file was actually deleted; when no file
            // existed it stays false.
            return this.QueueEvent(new UnloadEvent()).Task;
        }

        /// <summary>
        /// Goes to Opened when the file opens, to Failed when opening throws, and to NotFound with
        /// the file and directory names when the file is absent.
        /// </summary>
        private void TryOpenLocalFile()
        {
            if (File.Exists(LocalFileName))
            {
                try
                {
                    var fs = new FileStream(LocalFileName, FileMode.Open, FileAccess.Read);
                    SetState(new Opened(fs));
                }
                catch (Exception e)
                {
                    Warning(true, "W4292-03: local file " + LocalFileName.Quote() + " failed to open [" + e.GetType().Name + "]:", e);
                    SetState(new Failed(e));
                }
            }
            else
            {
                SetState(new NotFound("W4739-03: stream " + Path.GetFileName(LocalFileName).Quote() + " was not not found\n in " + Path.GetDirectoryName(LocalFileName).Quote() + "."));
            }
        }

        private void InstallFileWork(string temporaryfilename)
        {
            // The using block closes the hashing handle before the temporary file is moved or
            // deleted below.
            using (var fs = File.OpenRead(temporaryfilename))
            {
                byte[] computed = fs.ToSHA256();
                // On a key mismatch the exception ends the install before anything is moved, so
                // the temporary file stays where it is.
                if (ByteArrayComparer.CompareS(StreamKey, computed) != 0)
                {
                    throw new ApplicationException("E4291-11: stream-key mismatch.");
                }
            }

            EnsureDirectory(LocalFileName);

            // When the target already exists, the temporary copy is deleted rather than moved. The
            // completion event still leads to Closed(true), so WasInstalled is reported true in
            // this case too.
            if (File.Exists(LocalFileName))
            {
                Trace(Verbose, "M4279-11: DORLERIA stream " + DigestFormatter.To20String(StreamKey) + " already in [" + Parent?.ToString() + "].", Log.GetStackTrace());
                File.Delete(temporaryfilename);
            }
            else
            {
                File.Move(temporaryfilename, LocalFileName);
                Trace(Verbose, "M4279-11: DORLERIA stream " + DigestFormatter.To20String(StreamKey) + " imported into [" + Parent?.ToString() + "].");
            }
        }

        private void EnsureDirectory(string filename)
        {
            var dirname = Path.GetDirectoryName(filename);
            if (!Directory.Exists(dirname))
            {
                Directory.CreateDirectory(dirname);
            }
        }
        public long RegisterReader(MultiplexReadStream reader)
        {
            // Blocks until the open event completes and returns the length of the shared file;
            // errors from the open surface here.
            return this.QueueEvent(new ReaderOpenEvent(reader)).WaitAndValidate().ContentLength;
        }

        public void UnRegisterReader(MultiplexReadStream reader)
        {
            // Queued without waiting; the reader is removed from the set whatever state the entry
            // is in.
            this.QueueEvent(new ReaderCloseEvent(reader));
        }

        public int ReadAcquiredStream(long position, byte[] buffer, int offset, int count)
        {
            var evt = new ReadStreamEvent(position, buffer, offset, count);
            var result = this.QueueEvent(evt).WaitAndValidate().Result;
            return result;
        }

        public Task<int> ReadAcquiredStreamAsync(long position, byte[] buffer, int offset, int count)
        {
            var evt = new ReadStreamEvent(position, buffer, offset, count);
            var completionsource = new TaskCompletionSource<int>();
            // The completion handler is attached before the event is queued, so the completion
            // cannot happen before the task is wired to it.
            evt.OnComplete += (sender, args) =>
               {
                   if (evt.Error != null)
                   {
                       completionsource.SetException(evt.Error);
                   }
                   else
                   {
                       completionsource.SetResult(evt.Result);
                   }
               };
            this.QueueEvent(evt);
            return completionsource.Task;
        }

        private void ProcessInstallFile(InstallFileEvent e)
        {
            var isdeferred = false;
            Exception error = null;
            try
            {
                // A fresh entry first moves to Closed; that completes an empty waiter queue and
                // has no other effect.
                if (State is Initial)
                {
                    SetState(new Closed());
                }

                if (State is Closed || State is NotFound || State is Failed)
                {
                    // An install starts only when no cache file exists. Otherwise the request is
                    // not deferred and completes at once with WasInstalled false.
                    if (!File.Exists(LocalFileName))
                    {
                        SetState(new Installing(e));
                        isdeferred = _installwaiters.Enqueue(e);
                    }
                }
                else
                {
                    // A request arriving during a running install joins the waiters and shares
                    // that install's result.
                    if (State is Installing)
                    {
                        isdeferred = _installwaiters.Enqueue(e);
                    }
                }
                if (!isdeferred)
                {
                    // Results that are not deferred are reported as not installed, which covers
                    // Opened, an existing file and an Installing state whose queue refuses the
                    // event.
                    e.Result = GetInstallResult(false);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            if (!isdeferred)
            {
                // Completion goes through DeferredCompletionWorker with the caught error, if any.
                DeferredCompletionWorker.Instance.QueueWork(() => e.Complete(error));
            }
        }

        private void ProcessInstallComplete(InstallCompletedEvent e)
        {
            if (State is Installing)
            {
                SetState(new Closed(true));
            }
            else
            {
                // A completion that arrives after the entry has left Installing, for example after
                // an unload, is only reported.
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessReadStream(ReadStreamEvent e)
        {
            Exception error = null;
            try
            {
                if (State is Opened opened && (opened.FS is Stream fs))
                {
                    // Every read seeks the one shared handle to the event's own position, so
                    // readers at different positions can share it. Read may return fewer bytes
                    // than asked, and 0 at the end.
                    fs.Position = e.Position;
                    e.Result = fs.Read(e.Buffer, e.Offset, e.Length);
                }
                else
                {
                    throw new InvalidOperationException("E4292-05: cannot read in state [" + State + "].");
                }
            }
            catch (Exception ex)
            {
                Warning(true, "M4302-17: LSR ReadStream failed: " + ex.Message, ex);
                error = ex;
            }
            e.Complete(error);
        }

        private void ProcessReaderOpen(ReaderOpenEvent e)
        {
            Exception error = null;

            try
            {
                // NotFound is reset so that a file installed after a miss can be opened; Failed is
                // not reset, and its stored error is returned.
                if (State is Initial || State is NotFound)
                {
                    SetState(new Closed());
                }

                if (State is Closed)
                {
                    TryOpenLocalFile();
                }

                // When Opened, the reader is added, so a second reader reuses the open handle and
                // gets the same length.
                if (State is Opened opened)
                {
                    _readers.Add(e.Reader);
                    e.ContentLength = opened.FS.Length;
                }
                else if (State is NotFound failed)
                {
                    error = new FileNotFoundException("E5015-17: stream " + DigestFormatter.To20String(StreamKey) + " content unavailable.", failed.Error);
                }
                else if (State is ErrorStateBase errored)
                {
                    error = errored.Error;
                }
                else
                {
                    // Installing and any other state end here, so readers cannot open during an
                    // install.
                    throw new InvalidOperationException("E4313-04: can not open stream in state [" + State + "]");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            e.Complete(error);
        }

        private void ProcessReaderClose(ReaderCloseEvent e)
        {
            _readers.Remove(e.Reader);

            if (State is Opened)
            {
                // Only the last reader to unregister closes the file; a duplicate unregister
                // changes nothing in the set.
                if (_readers.Count == 0)
                {
                    SetState(new Closed());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessUnload(UnloadEvent e)
        {
            Exception failed = null;

            try
            {
                // The file name is derived again here rather than taken from the lazy
                // LocalFileName.
                var filename = Parent.DeriveCacheFileName(StreamKey);
                if (File.Exists(filename))
                {
                    Trace(Verbose, "M4375-02: DORLERIA stream " + DigestFormatter.To20String(StreamKey) + " delete ...", filename);
                    File.Delete(filename);
                    e.Result = true;
                }
                // The directory cleanup and the move to NotFound run whether or not a file was
                // found.
                Parent.TryCleanupCacheDirectory(StreamKey);
                // NotFound(null) takes the default not-found message. Leaving Installing this way
                // completes the waiters with it; leaving Opened closes the shared handle.
                SetState(new NotFound(null));
            }
            catch (Exception ex)
            {
                Warning(true, "W4312-03: LSR unload cache error:", ex);
                failed = ex;
            }
            e.Complete(failed);
        }

        private void ProcessError(ErrorEvent e)
        {
            // A failed install ends in Failed, which completes its waiters with the error; any
            // other state is left unchanged.
            var error = e.Error.PruneToSignificant();
            Warning(true, "E4539-10: local stream error: " + error.Message, error);
            if (State is Installing)
            {
                SetState(new Failed(error));
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private CacheInstallResult GetInstallResult(bool wasinstalled)
        {
            // The container location comes from the parent, so every result names the repository
            // the file belongs to.
            var ir = new CacheInstallResult();
            ir.StreamKey = StreamKey;
            ir.ContainerURI = Parent.PhysicalLocation;
            ir.WasInstalled = wasinstalled;
            return ir;
        }

        #region States
        /// <summary>
        /// States that carry an exception; entering any of them fails the install waiters with it.
        /// </summary>
        protected class ErrorStateBase : StateBase
        {
            public Exception Error { get; }
            public ErrorStateBase(Exception error)
            {
                Error = error;
            }
        }

        private class Closed : StateBase
        {
            public bool WasInstalled;
            public Closed(bool wasinstalled = false)
            {
                WasInstalled = wasinstalled;
            }
        }
        private class Opening : StateBase
        {
            public Opening()
            {
            }
        }
        private class Opened : StateBase
        {
            public FileStream FS { get; }
            public Opened(FileStream stream)
            {
                FS = stream;
            }
        }

        private class NotFound : ErrorStateBase
        {
            /// <summary>
            /// Without a message, the stored FileNotFoundException uses the default text.
            /// </summary>
            public NotFound(string message = null) : base(new FileNotFoundException(message ?? "E4313-03: repository stream was not found in local cache."))
            {
            }
        }

        private class Installing : StateBase
        {
            /// <summary>
            /// The install request that started the install; its temporary file name feeds the
            /// background work.
            /// </summary>
            public InstallFileEvent Trigger;
            public Installing(InstallFileEvent e)
            {
                Trigger = e;
            }
        }
        private class Failed : ErrorStateBase
        {
            public Failed(Exception error) : base(error)
            {

            }
        }
        #endregion

        #region Events
        private class ReaderOpenEvent : WaitableEventBase
        {
            /// <summary>
            /// Filled by ProcessReaderOpen with the shared file's length.
            /// </summary>
            public long ContentLength;
            public readonly MultiplexReadStream Reader;
            public ReaderOpenEvent(MultiplexReadStream reader)
            {
                Reader = reader;
            }
        }
        private class ReaderCloseEvent : EventBase
        {
            public readonly MultiplexReadStream Reader;
            public ReaderCloseEvent(MultiplexReadStream reader)
            {
                Reader = reader;
            }
        }
        private class InstallFileEvent : WaitableEventTask<CacheInstallResult>
        {
            public InstallFileEvent(string filename)
            {
                TemporaryFileName = filename;
            }
            public string TemporaryFileName { get; }
        }

        private class InstallCompletedEvent : EventBase
        {
            public InstallCompletedEvent()
            {

            }
        }

        private class UnloadEvent : WaitableEventTaskBase<bool>
        {
            public UnloadEvent()
            {
            }
        }
        private class ReadStreamEvent : WaitableEventBase
        {
            public long Position;
            public byte[] Buffer;
            public int Offset, Length;
            /// <summary>
            /// The number of bytes actually read, set by ProcessReadStream.
            /// </summary>
            public int Result;
            public ReadStreamEvent(long position, byte[] buffer, int offset, int length)
            {
                this.Position = position;
                this.Buffer = buffer;
                this.Offset = offset;
                this.Length = length;
            }
        }
        private class ErrorEvent : EventBase
        {
            public Exception Error { get; }
            public ErrorEvent(Exception error)
            {
                Error = error;
            }
        }
        #endregion
    }
}
