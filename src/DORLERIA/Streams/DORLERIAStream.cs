/*
 * Presents repository content as a seekable Stream whose operations run as events on the
 * StatefulStream base. Each public call such as Read, Write, Seek or SetLength queues an event and
 * waits on it, and the matching Process handler does the work. Reads go through a StreamSegmentMap
 * that first maps the original locator's content; they are issued asynchronously to the repository
 * reader and finish through a second, internally queued ReadCompleteEvent. Writes append bytes to
 * a memory buffer and lay a segment for them over the map at the current position. A write or a
 * length change drops the original locator, so Locator is then rebuilt lazily from the segment
 * map.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Repositories;
using System;
using Common;
using Common.Stateful;
using System.IO;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.IO.Contexts;
using DORLERIA.Streams.Segments;
using System.Threading.Tasks;
using System.Linq;
using Security.Context;

namespace DORLERIA.Streams
{
  /// <summary>
  /// The DORLERIA stream I/O class.
  /// </summary>
  public class DORLERIAStream : StatefulStream
  {
    #region Fields

    /// <summary>
    /// Current stream offset. Completed reads and writes advance it and seeks set it; it can lie
    /// beyond Length, because seeks clamp only at zero.
    /// </summary>
    private long _position;
    private long _bp;
    /// <summary>
    /// Holds every written byte in append order. The StaticSegments in the map point into it by
    /// offset, so bytes already written are never overwritten here.
    /// </summary>
    private readonly Lazy<MemoryStream> _wb;

    /// <summary>
    /// Not readonly, because InvalidateStreamLocator and ReportStreamLocator replace the Lazy to
    /// force the locator to be recomputed or reported.
    /// </summary>
    private Lazy<IStreamLocator> _locator;
    private readonly Lazy<IRepositoryWriter> _writer;
    private readonly Lazy<IRepositoryReader> _reader;
    private readonly Lazy<IRepositoryLocator> _repository;
    private readonly Lazy<StreamSegmentMap> _segmentmap;
    private readonly Lazy<IRepositoryBindingSource> _bs;

    /// <summary>
    /// The read whose repository read is in flight; while it is set, any further ReadEvent fails
    /// until its ReadCompleteEvent clears it.
    /// </summary>
    private ReadEvent _activeread;
    private bool _wasmodified;

    /// <summary>
    /// Turns on event tracing through ShowEvents without the class trace flag.
    /// </summary>
    public bool _showevent5099 = false;

    public static bool F5052;
    #endregion

    #region Properties

    /// <summary>
    /// Caller-supplied bindings; CreateRepositoryContext adds them after the bindings taken from
    /// the original locator.
    /// </summary>
    private IRepositoryBindingSource BindingSourceGiven { get; }

    protected IRepositoryBindingSource BindingSourceLocator => _bs.Value;

     public override bool CanRead => true;

    public override bool CanSeek => true;

    /// <summary>
    /// Fixed at construction from forreadonly; ProcessWrite rejects writes when it is false.
    /// </summary>
    public override bool CanWrite { get; }

    /// <summary>
    /// Taken from the segment map, so it reflects writes past the end and length changes.
    /// </summary>
    public override long Length => SegmentMap.Limit;

    /// <summary>
    /// The setter goes through Seek, so it queues a SeekEvent and blocks until that event
    /// completes.
    /// </summary>
    public override long Position { get => _position; set => Seek(value, SeekOrigin.Begin); }

    public IRepositoryLocator Repository => _repository.Value;

    /// <summary>
    /// The user the stream's downloads ask the repositories as; null asks anonymously.
    /// </summary>
    public ISecurityContext Security { get; set; }

    /// <summary>
    /// Stream locator.
    /// </summary>
    public IStreamLocator Locator => _locator.Value;

    protected static IRepositoryManager Manager => RepositoryManager.Instance;

    protected IStreamLocator OriginalLocator { get; }

    /// <summary>
    /// Passes the current Locator to the repository writer on every access and returns the result;
    /// nothing is cached here.
    /// </summary>
    public IStreamLocator PersistedLocator => Writer.Write(Locator);

    private IRepositoryReader Reader => _reader.Value;

    private StreamSegmentMap SegmentMap => _segmentmap.Value;

    private void SetWasModified(bool argument)
    {
      if (_wasmodified != argument)
      {
        _wasmodified = argument;
      }
    }

    /// <summary>
    /// True only while a stream opened from a locator is unmodified; once InvalidateStreamLocator
    /// clears it, nothing shown sets it back.
    /// </summary>
    private bool UseOriginalLocator { get; set; }

    /// <summary>
    /// Starts true for a stream with no locator, is set by writes and length changes, and is
    /// cleared by ReportStreamLocator.
    /// </summary>
    public bool WasModified { get => _wasmodified; protected set => SetWasModified(value); }

    private MemoryStream WB => _wb.Value;

    private IRepositoryWriter Writer => _writer.Value;

    protected int ID { get; }

    #endregion

    #region Initializers

    /// <summary>
    /// Create a Stream-I/O object for the ContentAddress. Bind to a copy of the 
    /// chunklist referenced by the locator, or to an empty pending chunklist if 
    /// the locator is empty. This implies read-write access.
    /// </summary>
    public DORLERIAStream(IStreamLocator locator,
      bool forreadonly = false, 
      IRepositoryBindingSource bindingsource = null)
    {
      // Used by ToString, and so it appears in every log header and repository context name for
      // this instance.
      ID = ObjectIDFactory.Allocate();
      if (F5052 && this.GetType() == typeof(DORLERIAStream))
      {
      }

      OriginalLocator = locator;
      // A stream without a locator counts as modified from the start, so its Locator is always
      // built from the segment map.
      WasModified = OriginalLocator == null;
      UseOriginalLocator = OriginalLocator != null;
      CanWrite = !forreadonly;
      BindingSourceGiven = bindingsource;

      // initialize (lazy) fields....
      _repository = new Lazy<IRepositoryLocator>(ValidateRepository);
      _segmentmap = new Lazy<StreamSegmentMap>(ValidateSegmentMap);
      // The writer is obtained with a null argument; the reader is obtained with no argument.
      _writer = new Lazy<IRepositoryWriter>(() => Manager.GetWriter(null));
      _reader = new Lazy<IRepositoryReader>(() => Manager.GetReader());
      _bs = new Lazy<IRepositoryBindingSource>(ValidateLocatorBindings);
      _wb = new Lazy<MemoryStream>(ValidateWriteBuffer);
      _bp = -1L;

      // ensure invariant locator
      InvalidateStreamLocator(forwrite: false);

      // internal handlers
      AddHandler<SeekEvent>(ProcessSeek);
      // Each event type the public methods queue gets one handler; ReadCompleteEvent is only
      // queued by ProcessRead's continuation.
      AddHandler<ReadEvent>(ProcessRead);
      AddHandler<ReadCompleteEvent>(ProcessReadCompleted);
      AddHandler<SetLengthEvent>(ProcessSetLength);
      AddHandler<WriteEvent>(ProcessWrite);
      AddHandler<DisposeEvent>(ProcessDispose);
    }

    /// <summary>
    /// Creates an empty, writable stream with no original locator.
    /// </summary>
    public DORLERIAStream() : this((IStreamLocator)null, forreadonly: false, bindingsource: null)
    {
    }

    /// <summary>
    /// Delegates with a null locator, so the stream counts as modified and its Locator is derived
    /// from the copied map.
    /// </summary>
    public DORLERIAStream(StreamSegmentMap map,
      bool forreadonly = false,
      IRepositoryBindingSource bindingsource = null)
      : this(locator: null, forreadonly: forreadonly, bindingsource: bindingsource)
    {
      CanWrite = !forreadonly;
      // The first SegmentMap access builds an empty map (there is no locator), which Copy then
      // fills from the argument.
      SegmentMap.Copy(map);
    }

    #endregion

    #region Trace flags

    protected override bool ShowEvents => _showevent5099 || ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamEventsTraceFlag));

    protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamStateTraceFlag));

    protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamIOTraceFlag));

    protected virtual bool ShowLocator => ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamLocatorTraceFlag));

    protected virtual bool ShowCalls => false;

    protected virtual bool ShowModified => false;

    #endregion

    #region Implementation

    /// <summary>
    /// For example, an instance with ID 7 yields "DORLERIAStream(7)".
    /// </summary>
    public override string ToString() => this.GetType().Name + "(" + ID.ToString() + ")";

    [System.Diagnostics.Conditional("DEBUG")]
    protected void Trace(bool condition, string message, params object[] data)
    {
      if (condition)
      {
      }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
    {
      // Marked Conditional("DEBUG"), so in other builds the call is removed entirely, including
      // the evaluation of its arguments.
      if (condition)
      {
        Log.Create(severity)
          .WithHeader("[{0,-30}] {1}", this, message)
          .WithData(data)
          .Submit();
      }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    protected void Warning(bool condition, string message, params object[] data)
    {
      if (condition)
      {
        Log.CreateWarning()
          .WithHeader("[{0,-30}] {1}", this, message)
          .WithData(data)
          .Submit();
      }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    protected void TraceBS(string prefix)
    {
    }

    [System.Diagnostics.Conditional("DEBUG")]
    protected void TraceCall(string message)
    {
    }

    /// <summary>
    /// Not conditional, so it throws in every build. The default message is used when none is
    /// given.
    /// </summary>
    protected void Check(bool condition, string message = null)
    {
      if (!condition)
      {
        throw new ApplicationException(message ?? "M4253-02: DORLERIA stream CHECK failed.");
      }
    }

    public string ToDebugString()
    {
      return SegmentMap.ToDebugString();
    }

    // Validate or create the write buffer.
    private MemoryStream ValidateWriteBuffer()
    {
      return CacheStreamManager.Instance.Allocate();
    }

    // Validate the repository of the original locator.
    private IRepositoryLocator ValidateRepository()
    {
      // Null for streams created without a locator.
      return OriginalLocator?.Repository;
    }

    private IRepositoryBindingSource ValidateLocatorBindings()
    {
      // Wraps the original locator's repositories in a binding source; it stays null when there
      // are none.
      IRepositoryBindingSource result = null;
      var locators = OriginalLocator?.Repositories;
      if (locators != null)
      {
        result = new RepositoryLocatorList(locators);
      }
      return result;
    }

    // Validate the segment map of the persisted stream.
    private StreamSegmentMap ValidateSegmentMap()
    {
      // An original locator of length 1000 yields one LocatorSegment mapping stream bytes 0 to
      // 1000. A null or zero-length locator gives an empty map, and so Length 0.
      StreamSegmentMap result = new StreamSegmentMap();
      var locator = OriginalLocator;
      if (locator != null && 0 < locator.ContentLength)
      {
        result.Write(0, locator.ContentLength, 0, new LocatorSegment(locator), 0);
      }
      return result;
    }

    // Ensure the read status.
    private void EnsureReading()
    {
      // Initial moves to Reading; Reading and Writing are kept as they are, so reading after a
      // write stays in Writing. Any other state, such as Final after dispose, throws.
      if (State is StatefulStream.Initial)
      {
        SetState(new Reading());
      }
      else if (State is Reading || State is Writing)
      {
        return;
      }
      else
      {
        throw new InvalidOperationException("E4262-27: DORLERIA stream cannot read in state [" +
          State + "].");
      }
    }

    // Ensure the write status.
    private void EnsureWriting()
    {
      // Initial or Reading moves to Writing. Because EnsureReading keeps Writing, a stream never
      // returns to Reading once written.
      if (State is StatefulStream.Initial || State is Reading)
      {
        SetState(new Writing());
      }
      else if (State is Writing)
      {
        return;
      }
      else
      {
        throw new InvalidOperationException("E4262-28: DORLERIA stream cannot write in state [" + 
          State + "].");
      }
    }

    // Process the read event.
    private void ProcessRead(ReadEvent e)
    {
      Exception error = null;
      bool pending = false;
      // Length is sampled once so that the clamp below uses a consistent size.
      long size = Length;
      int bytes = e.Count;
      try
      {
        EnsureReading();

        // we cannot do nested/parallel reads....
        if (_activeread != null)
        {
          throw new InvalidOperationException("E4291-27: another read operation is currently pending.");
        }

        // cannot read beyond end of stream
        if (size < _position + bytes)
        {
          // With Length 100, position 90 and count 20, bytes becomes 10. With the position at 120
          // it becomes -20, and the else branch reports 0 bytes.
          bytes = (int)(size - _position);
        }

        // if bytes left... read the block
        if (0 < bytes)
        {
          // The repository context wraps only the call that starts the read, not its completion.
          using (CreateRepositoryContext())
          {
            // The continuation queues a ReadCompleteEvent instead of completing e directly, so
            // _activeread and _position are updated by an event handler. A faulted read reports 0
            // bytes along with its exception.
            Reader.ReadAsync(SegmentMap, _position, e.Buffer, e.Offset, bytes)
              .ContinueWith(t => QueueEvent(new ReadCompleteEvent(e, t.Exception, t.Exception == null ? t.Result.Bytes : 0)));
          }

          _activeread = e;
          pending = true;
        }
        else
        {
          e.Result = 0;
        }
      }
      catch (Exception x)
      {
        error = x;
      }

      // defer the completion if necessary
      if (!pending)
      {
        // Reached only when no repository read was started, either because zero bytes remain or
        // because an error occurred.
        DeferCompletion(e, error);
      }
    }

    // Process the read complete event.
    private void ProcessReadCompleted(ReadCompleteEvent e)
    {
      // Position and result are updated only for the pending read; the original event is still
      // completed with the reported error either way.
      if (e.Previous == _activeread)
      {
        _activeread = null;
        
        e.Previous.Result = e.Bytes;
        _position += e.Bytes;
      }

      DeferCompletion(e.Previous, e.Error);
    }

    // Process the write event.
    private void ProcessWrite(WriteEvent e)
    {
      long offset;
      StaticSegment segment;
      Exception error = null;
      int bytes = e.Count;
      try
      {
        EnsureWriting();
        Check(CanWrite, "E4253-06: stream is read-only.");
        // A zero count changes nothing beyond entering the Writing state.
        if (0 < bytes)
        {
          // Write content to write buffer
          offset = WB.Position = WB.Length;
          WB.Write(e.Buffer, e.Offset, bytes);

          // Create a new write segment. The previous segment may be replaced since the contiguous
          // segment cannot be extended beyond the end of the buffer
          segment = new StaticSegment(WB, offset, bytes, SegmentFormat.Content);

          // Apply the segment to the content mapping.
          SegmentMap.Write(_position, bytes, 0, segment, 0);
          _position += bytes;

          // Create a new locator that is invariant to any previously distributed locators
          InvalidateStreamLocator(forwrite: true);
        }
      }
      catch (Exception x)
      {
        error = x;
      }
      // Unlike read, seek and set-length, a write is completed synchronously in the handler, and
      // its error surfaces through WaitAndValidate.
      e.Complete(error);
    }

    /// <summary>
    /// Carries the original ReadEvent and the outcome of its repository read back through the event
    /// queue.
    /// </summary>
    private class ReadCompleteEvent : EventBase
    {
      #region Properties

      public ReadEvent Previous { get; }

      public Exception Error { get; }

      public int Bytes { get; }

      #endregion

      #region Initializers

      public ReadCompleteEvent(ReadEvent previous, Exception error, int bytes)
      {
        Previous = previous;
        Error = error;
        Bytes = bytes;
      }

      #endregion

      #region Implementation

      public override string ToString() => base.ToString() + "(" + Bytes + ")";

      #endregion
    }

    private class SetLengthEvent : WaitableEventBase
    {
      #region Properties

      /// <summary>
      /// The requested length.
      /// </summary>
      public long Argument { get; }

      #endregion

      #region Initializers

      public SetLengthEvent(long argument)
      {
        Argument = argument;
      }

      #endregion
    }

    // Process the set length event.
    private void ProcessSetLength(SetLengthEvent e)
    {
      Exception error = null;
      try
      {
        EnsureWriting();

        SegmentMap.Truncate(0, e.Argument);
        
        // Marks the stream modified even when the requested length equals the current one.
        InvalidateStreamLocator(forwrite: true);
      }
      catch (Exception x)
      {
        error = x;
      }
      DeferCompletion(e, error);
    }

    // Process the seek event.
    private void ProcessSeek(SeekEvent e)
    {
      long position;
      long seekpos = e.Position;
      Exception error = null;
      try
      {
        // Uses the read transition, so seeking on a stream in Writing keeps it in Writing.
        EnsureReading();
        switch (e.Origin)
        {
          case SeekOrigin.Begin: position = seekpos; break;
          // With Length 100, End and -10 gives 90; Current adds the offset to _position.
          case SeekOrigin.End: position = Length + seekpos; break;
          case SeekOrigin.Current: position = _position + seekpos; break;
          default: throw new ArgumentException("E4256-11: seek origin unsupported.");
        }
        // Negative results clamp to 0. There is no upper clamp, and a later read beyond the end
        // returns 0.
        position = Math.Max(position, 0);
        SetPosition(position);
        e.Result = _position;
      }
      catch (Exception x)
      {
        error = x;
      }
      DeferCompletion(e, error);
    }

    // Process the dispose event.
    private void ProcessDispose(DisposeEvent e)
    {
      // Once in Final, EnsureReading and EnsureWriting throw, and Seek fails its own Check.
      SetState(new Final());
    }

    #endregion

    #region Operators

    public override void Flush()
    {
    }

    /// <summary>
    /// Refuses to run while IsProcessing is set, since it blocks waiting for its own event.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
      Check(!IsProcessing);
      ReadEvent e = new ReadEvent(buffer, offset, count, user: true);
      return QueueEvent(e).WaitAndValidate().Result;
    }

    public override IAsyncResult BeginRead(
      byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
      ReadEvent e = new ReadEvent(buffer, offset, count, user: true);
      if (callback != null)
      {
        // The callback receives the event itself as the IAsyncResult, which EndRead then casts
        // back.
        e.OnComplete += (sender, args) => callback(e);
      }
      return QueueEvent(e);
    }

    public override int EndRead(IAsyncResult ar)
    {
      int result;
      // Only the ReadEvent returned by BeginRead is accepted.
      if (ar is ReadEvent e)
      {
        result = e.WaitAndValidate().Result;
      }
      else
      {
        throw new ArgumentException("E4291-30: async result argument [" + ar + "] was not accepted.");
      }
      return result;
    }

    public override Task<int> ReadAsync(
      byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
    {
      // Bridges the Begin/End pair through FromAsync; the cancellation token is not passed on.
      return Task<int>.Factory.FromAsync(BeginRead, EndRead, buffer, offset, count, null);
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      Check(!IsProcessing);
      Check(!(State is Final));
      SeekEvent e = new SeekEvent(origin, offset);
      return QueueEvent(e).WaitAndValidate().Result;
    }

    public override void SetLength(long value)
    {
      SetLengthEvent e = new SetLengthEvent(value);
      QueueEvent(e).WaitAndValidate();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      Check(!IsProcessing);
      WriteEvent e = new WriteEvent(buffer, offset, count, user: true);
      QueueEvent(e).WaitAndValidate();
    }

    public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
      WriteEvent e = new WriteEvent(buffer, offset, count, user: true);
      if (callback != null)
      {
        e.OnComplete += (sender, args) => callback(e);
      }
      return QueueEvent(e);
    }

    public override void EndWrite(IAsyncResult ar)
    {
      if (ar is WriteEvent e)
      {
        e.WaitAndValidate();
      }
      else
      {
        throw new ArgumentException("E4291-18: async result argument [" + ar + "] was not accepted.");
      }
    }

    public override Task WriteAsync(
      byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken)
    {
      return Task.Factory.FromAsync(BeginWrite, EndWrite, buffer, offset, count, null);
    }

    protected override void Dispose(bool disposing)
    {
      // Disposes the buffer only if a write created it, so no buffer is allocated just to be
      // disposed.
      if (_wb.IsValueCreated) _wb.Value.Dispose();
      base.Dispose(disposing);
    }

    private void InvalidateStreamLocator(bool forwrite = false)
    {
      // The first change to the locator causes a loss of the persisted locator ...
      // and the forerightly bound repository
      _locator = new Lazy<IStreamLocator>(ValidateStreamLocator);
      // Once WasModified is true it stays true here; forwrite false only replaces the lazy
      // locator.
      WasModified |= forwrite;
      if (WasModified && UseOriginalLocator)
      {
        UseOriginalLocator = false;
      }
    }

    protected void ReportStreamLocator(IStreamLocator persistedlocator)
    {
      // Lets a derived class install the locator it persisted. WasModified is cleared but
      // UseOriginalLocator is not, so a later change rebuilds from the map.
      _locator = new Lazy<IStreamLocator>(() => persistedlocator);
      WasModified = false;
    }

    protected virtual IStreamLocator ValidateStreamLocator()
    {
      IStreamLocator result;

      // If unmodified... use origina locator such that redundant storage can be prevented.
      // If when a modification are applied.... a new locator will be crETED FROM THE SEGMENT MAP... and populate the WasModified flag.
      if (!UseOriginalLocator)
      {
        // A modified stream gets a new locator built from the whole current segment map.
        result = new LocatorFactory(null).Create(SegmentMap, null, null);
      }
      else
      {
        result = OriginalLocator;
      }

      return result;
    }

    protected virtual RepositoryReadContext CreateRepositoryContext()
    {
      // Bindings from the original locator are applied before the caller's, and Security is copied
      // so the repository read runs as that user.
      var result = new RepositoryReadContext(ToString(), null);
      result = result.WithRepositoryBindings(BindingSourceLocator);
      result = result.WithRepositoryBindings(BindingSourceGiven);
      result.Security = Security;
      return result;
    }

    private void SetPosition(long value)
    {
      if (value != _position)
      {
        _position = value;
      }
    }

    private void DeferCompletion(WaitableEventBase e, Exception error)
    {
      // Completes the event on a separate task, so waiters and OnComplete callbacks do not run
      // inside the event handler.
      Task.Factory.StartNew(() => e.Complete(error));
    }
    #endregion
  }
}
