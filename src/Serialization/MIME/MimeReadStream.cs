/*
 * Reads a MIME message from a byte stream as a sequence of header blocks and decoded bodies,
 * following multipart nesting. A stack of contexts tracks the position: each header block pushes a
 * header context, and when it completes it pushes either a multipart context or a body context
 * whose reader undoes the transfer encoding. Input goes into one shared buffer, first through a
 * byte-order-mark parser and then through the top context's parser. Parsers call back through
 * IMimeParsingContext, which queues events whose handlers change the stack. MoveNext requests wait
 * until a completed header exists, and content is served only once the caller has moved to the
 * latest header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using Serialization.MIME.Exceptions;
using Serialization.MIME.Headers;
using Serialization.MIME.Transforms;
using Serialization.MIME.Parsers;

namespace Serialization.MIME
{
   public class MimeReadStream : Serialization.MIME.Implementation.ReadStream.MimeReadStream0Z, IMimeParsingContext
   {
      #region Nested
      /// <summary>
      /// These states derive from InternetStream.Processing, so OnMoveNext treats every one of them
      /// as a processing state.
      /// </summary>
      protected abstract class Content : InternetStream.Processing
      {
      }

      protected class ByteOrderMark : InternetStream.Processing
      {
      }

      protected class Header : InternetStream.Processing
      {
      }
      private class BoundedContent : Content
      {
      }

      private class SimpleContent : Content
      {
      }

      private class HeaderBeginEvent : InternetStream.InternetStreamEvent
      {
      }

      private class HeaderCompletedEvent : InternetStream.InternetStreamEvent
      {
      }

      private class BoundaryCompletedEvent : InternetStream.InternetStreamEvent
      {
      }

      private class BoundaryEvent : InternetStream.InternetStreamEvent
      {
         public readonly string Boundary;

         public BoundaryEvent(string b)
         {
            Boundary = b;
         }

         public override string ToString()
         {
            return GetType().Name + "(" + Boundary + ")";
         }
      }

      private class EndOfInputEvent : InternetStream.InternetStreamEvent
      {
      }

      private class ParsingErrorEvent : InternetStream.ErrorEvent
      {
         public ParsingErrorEvent(Exception error) : base(error)
         {
         }
      }

      /// <summary>
      /// One level of the nesting stack: a parser for header or multipart input, or a reader for
      /// body bytes, plus the state that becomes current when the context is pushed. State builds a
      /// new instance on each access.
      /// </summary>
      protected abstract class Context
      {
         public IMimeParser Parser;
         public IMimeReader Reader;
         public InternetStream.StateBase Previous;

         public abstract InternetStream.StateBase State { get; }

         public virtual void ClearBoundary()
         {
            // no op; overridden by ContextWithBoundary to clear its parser's internal state.
         }
      }

      private class BomContext : Context
      {
         public BomContext() 
         {
            Parser = new BomContentParser();
         }

         public override InternetStream.StateBase State => new ByteOrderMark();
      }

      private class HeaderContext : Context
      {
         public HeaderContext(MimeReadStream parent)
         {
            // EnableUTF8 is read from the stream when the context is created, so a later change
            // affects only header blocks that start afterwards.
            Parser = new HeaderContentParser(parent) { EnableUTF8 = parent.EnableUTF8 };
         }
         public override InternetStream.StateBase State => new Header();
      }

      private abstract class ContentContext : Context
      {
         public readonly Encoding Encoding;

         protected ContentContext(Encoding encoding)
         {
            // A null argument leaves Encoding null, and the stream's Encoding property reports it
            // unchanged.
            if (encoding != null)
               Encoding = encoding;
         }

      }

      /// <summary>
      /// Used for a single body while some multipart context is on the stack; unlike
      /// SimpleContentContext, its reader is given the stream itself.
      /// </summary>
      private class NestedContentContext : ContentContext
      {
         public NestedContentContext(MimeReadStream parent,
                                     IMimeTransferEncodingTransform transform, 
                                         Encoding encoding)
                                     : base(encoding)
         {
            Reader = new ContentReaderWithBoundary(parent, transform);
         }

         public override InternetStream.StateBase State => new BoundedContent();
      }

      /// <summary>
      /// Used for a single body when no multipart context is open; its SimpleContent state makes
      /// OnMoveNext refuse further moves.
      /// </summary>
      private class SimpleContentContext : ContentContext
      {
         public SimpleContentContext(MimeReadStream parent,
                                     IMimeTransferEncodingTransform transform,
                                         Encoding encoding)
                                     : base(encoding)
         {
            Reader = new SimpleContentReader(transform);
         }

         public override InternetStream.StateBase State => new SimpleContent();
      }

      /// <summary>
      /// A multipart body delimited by Boundary; First stays true until ProcessBoundary handles the
      /// first boundary of this body.
      /// </summary>
      protected class ContextWithBoundary : Context
      {
         private readonly string _boundary;

         private readonly BoundedContentParser _parser;

         public bool First;

         public ContextWithBoundary(MimeReadStream parent, string boundary, bool first = true)
         {
            _boundary = boundary;
            Parser = _parser = new BoundedContentParser(parent);
            First  = first;
         }

         public string Boundary => _boundary;

         /// <summary>
         /// Only the closing form counts as final: for boundary "abc", "abc--" is final and "abc"
         /// is not.
         /// </summary>
         public bool IsFinal(string boundary) => (_boundary + "--").Equals(boundary);

         public bool Match(string boundary)
         {
            // Accepts only the exact boundary or the boundary plus "--": for "abc", both "abc" and
            // "abc--" match, while "abcd" and "abc-" do not.
            if (boundary.StartsWith(_boundary))
            {
               string trail = boundary.Substring(_boundary.Length); ;
               if (trail == "" || trail == "--")
                  return true;
               return false;
            }
            return false;
         }

         public override void ClearBoundary()
         {
            _parser.Clear();
         }

         public override InternetStream.StateBase State => new BoundedContent();
      }


      /// <summary>
      /// Initial means no end of input yet, Input means a read returned zero bytes, and Received
      /// means the end-of-input event has been handled. The declared order matters, because
      /// WasEofReceived compares against Initial.
      /// </summary>
      private enum EofState
      {
         Initial, Input, Received

      }
      #endregion

      #region Members
      private readonly Stack<Context> _stack; // nesting stack.
      private readonly Stream _input;
      /// <summary>
      /// The unread bytes in _buffer lie between _rpos and _wpos.
      /// </summary>
      private int _rpos;
      private int _wpos;
      /// <summary>
      /// Totals of bytes read from input and bytes consumed over the whole stream, kept across
      /// buffer resets. TrySatisfyMovers compares them to detect that every input byte was
      /// consumed.
      /// </summary>
      private long _gwpos;
      private long _grpos;
      /// <summary>
      /// Runs before any context parser and is dropped once it reports completion.
      /// </summary>
      private IMimeParser _bom;
      private int _buffersize;
      private byte[] _buffer;
      /// <summary>
      /// _rheader counts header blocks handed to MoveNext callers, and _wheader counts header
      /// blocks the parser completed. Both start at -1, and content is read only while they are
      /// equal.
      /// </summary>
      private int _rheader;
      private int _wheader;
      #endregion


      #region Construction and Destruction
      public MimeReadStream(Stream input)
      {
         _input = input ?? throw new ArgumentNullException();
         _stack = new Stack<Context>();
         _buffersize = DefaultBufferSize;
         _wpos = 0;
         _rheader = -1;
         _wheader = -1;
         _bom = new BomContentParser();
         // Parser callbacks only queue these events, so the context stack changes inside these
         // handlers.
         AddHandler<HeaderCompletedEvent>(ProcessHeaderCompleted);
         AddHandler<BoundaryEvent>(ProcessBoundary);
         AddHandler<HeaderBeginEvent>(ProcessHeaderBegin);
         AddHandler<EndOfInputEvent>(ProcessEndOfInput);

      }

      public override string ToString()
      {
         return "MIMER(" + ID + ")";
      }

      #endregion
      #region Queues
      /// <summary>
      /// MoveNext requests that could not be answered yet; ReadHeader or a failure completes them.
      /// </summary>
      private readonly Queue<InternetReadStream.MoveNextEvent> _movers = new Queue<InternetReadStream.MoveNextEvent>();
      #endregion
      #region Stack
      /// <summary>
      /// Each push replaces the stream state with the new context's state; popping does not restore
      /// a state.
      /// </summary>
      protected void PushContext(Context c)
      {
         _stack.Push(c);
         if (ShowStack)
            Common.Log.Network("==== PUSH {0} {1,-30} {2}", _stack.Count, Parser, Reader);

         SetState(c.State);   
      }

      private void PopContext()
      {
         if (_stack.Any())
         {
            if (ShowStack)
               Common.Log.Network("==== POP  {0} {1,-30} {2}", _stack.Count, Parser, Reader);

            _stack.Pop();
         }
      }
      #endregion

      #region Helpers
      /// <summary>
      /// Top, Parser and Reader are null on an empty stack. Bounds is the innermost multipart
      /// context, because enumerating a Stack starts at the most recently pushed item.
      /// </summary>
      private Context    Top    => _stack.Count > 0 ? _stack.Peek()     : null;
      private IMimeParser Parser => Top?.Parser;
      private IMimeReader Reader => Top?.Reader;
      private ContextWithBoundary Bounds => _stack.OfType<ContextWithBoundary>().FirstOrDefault();
      private byte[] Buffer => AcquireBuffer();

      #endregion

      #region Properties
      /// <summary>
      /// Only settable before the first access to Buffer, which allocates the buffer at this size.
      /// </summary>
      public int BufferSize
      {
         get { return _buffersize; }
         set
         {
            if (_buffer != null)
               throw new InvalidOperationException("3114-01: MIME stream cannot set buffer size once buffer was created.");
            _buffersize = value;
         }
      }

      /// <summary>
      /// Non-null only while the top context is a body context; during headers, or when a multipart
      /// context is on top, it is null.
      /// </summary>
      public Encoding Encoding => GetEncoding();

      private Encoding GetEncoding()
      {
         if (Top is ContentContext content)
            return content.Encoding;
         return null;
      }
      #endregion

      #region Processing

      protected override int ReadInput(byte[] buffer, int offset, int length)
      {
         int count = _input.Read(buffer, offset, length);
         return count;
      }

      #endregion

      #region Raise and Process Handlers

      protected override void OnBeginProcessing()
      {
         PushContext(new HeaderContext(this));
      }

      protected override void OnDataAvailable()
      {
         FeedParser();
      }

      /// <summary>
      /// Each level adds two contexts: a header context and the context pushed when that header
      /// completes. During the top headers the count is 1 (level 0), with a multipart body open it
      /// is 2 (level 1), and inside a part's body it is 4 (level 2).
      /// </summary>
      public sealed override int NestingLevel => _stack.Count / 2;

      protected sealed override void OnMoveNext(InternetReadStream.MoveNextEvent e)
      {
         if (State is InternetStream.Initial)
            SetState(new InternetStream.Processing());

         // EndOfFile is set only after a read returned zero bytes and no unread bytes remain; the
         // move then takes the final false branch.
         if (WasEofReceived && WereAllBytesProcessed)
            SetState(new InternetStream.EndOfFile());

         // SimpleContent also derives from Processing, so this test must come before the next one.
         if (State is SimpleContent)
         {  
            // Cannot produce new headers now.
            e.Result = false;
            e.Complete(null);
         }
         else if (State is InternetStream.Processing && _stack.Any())
         {
            // The request may complete at once in TrySatisfyMovers or stay queued until a later
            // header completes.
            _movers.Enqueue(e);
            TrySatisfyMovers();
         }
         else
         {
            e.Result = false;
            e.Complete(null);
         }
      }


      /// <summary>
      /// Every failure, including the positioning check, is handed to e.Complete rather than thrown
      /// to the caller.
      /// </summary>
      protected sealed override void OnReadContent(InternetStream.ReadEvent e)
      {
         Exception error = null;
         try
         {
            if (State is InternetStream.Initial)
               throw new InvalidOperationException("E2584-10: MIME reader is not positioned at the beginning of a content item; did you forget to call [MoveNext]?");


            // Content is served only after the caller's MoveNext has reached the last completed
            // header; otherwise the event completes without a result being set.
            if (_rheader != _wheader)
            {
               // Cannot produce now.
               // We can get to this point on headers.
            }
            else
            {
               if (Reader == null)
               {
                  // This is unusual situation, but it can happen during test.
                  FeedParser();
               }
               if (Reader != null)
                  SatisfyReader(e);
            } 
         }
         catch (Exception ex)
         {
            error = ex;
         }
         e.Complete(error);
      }

      protected override void OnStateChanged(InternetStream.StateBase sold, InternetStream.StateBase snew)
      {
         base.OnStateChanged(sold, snew);

         // When we reach header state the connection is already setup.
         if (snew is Header)
         {
            StartHeaders();
         }

         if (sold is Header)
         {

            // Leaving a header state can answer moves that were queued while that header was still
            // being parsed.
            if (_movers.Any())
               ReadHeader();
         }

         // A failure completes every waiting move with false and the failure's error.
         if (snew is InternetStream.Failed)
         {
            CompleteMoveWaiters(false, ((InternetStream.Failed)snew).Error);
         }
      }
      #endregion
      #region Events and Handlers
      /// <summary>
      /// Finds the innermost multipart context matching the reported boundary, pops every context
      /// above it and clears its parser. On a closing boundary, that context and the header context
      /// beneath it are popped as well, and handling moves to the next outer multipart context, if
      /// any. While a multipart context remains, a new header block is started.
      /// </summary>
      private void ProcessBoundary(BoundaryEvent e)
      {
         ContextWithBoundary b = _stack.OfType<ContextWithBoundary>().Where(u => u.Match(e.Boundary)).FirstOrDefault();
         if (b == null)
            return;

         // Match allows only the bare boundary or the boundary plus "--", so greater length means
         // the closing form: for "abc", "abc--" has length 5, which is greater than 3.
         bool finished = e.Boundary.Length > b.Boundary.Length;

         while (Top != b)
            PopContext(); // removes inner bounds, tentatively(volatile).

         Top.ClearBoundary(); // clear the current stop bounds.

         
         if (finished)
         {
            FeedParser();

            PopContext(); // content context nested.
            PopContext(); // multipart context.

            b = _stack.OfType<ContextWithBoundary>().FirstOrDefault();
         }

         if (b != null)
         {
            // The first boundary of a body only clears First; each later one feeds the parser once
            // more before the next header block begins.
            if (b.First)
            {
               b.First = false;
            }
            else
            {
               FeedParser();
            }

            QueueEvent(new HeaderBeginEvent());
         }
      }

      private void ProcessHeaderBegin(HeaderBeginEvent e)
      {
         // The new header context becomes the top, the buffered bytes are parsed as headers, and
         // waiting moves get a chance to complete.
         EnterHeader(); // whatever will be the top of the context is the state.
         FeedParser();  // find all remaining headers and process them (headers are ALLWAYS fully setup).
         TrySatisfyMovers();
      }

      private void ProcessHeaderCompleted(HeaderCompletedEvent e)
      {
         try
         {
            // The first completed block takes _wheader from -1 to 0 and is reported through
            // OnHeaderCompleted.
            _wheader++;

            if (_wheader == 0)
            {
               OnHeaderCompleted(_headers);
            }

            // When Content-Type appears more than once the last one wins; without it the body is
            // treated as application/octet-stream.
            ContentTypeHeader cth = _headers.OfType<ContentTypeHeader>().LastOrDefault() ?? CreateDefaultContentTypeHeader();

            if (cth.IsMultiPart)
            {
               string boundary = cth.Boundary;
               // A multipart type with an empty or whitespace boundary raises an error, which the
               // catch below turns into a warning and an error event.
               if (string.IsNullOrWhiteSpace(boundary))
                  throw new MimeHeaderSemanticException("E2655-04: MIME multipart content-type specification is missing the boundary attribute.");

               PushContext(new ContextWithBoundary(this, cth.Boundary));

            }
            else
            {
               ContentTransferEncodingHeader teh = _headers.OfType<ContentTransferEncodingHeader>().LastOrDefault();
               IMimeTransferEncodingTransform t = CreateTransform(teh);

               Encoding encoding = CreateEncoding(cth.CharSet);

               // Any enclosing multipart context selects the nested reader, also for bodies
               // several levels deep.
               if (Bounds != null) 
                  PushContext( new NestedContentContext(this, t, encoding));
               else 
                  PushContext( new SimpleContentContext(this, t, encoding));
            }

            // Waiting moves can now complete, because _wheader has advanced.
            ReadHeader();

         }
         catch (Exception ex) 
         {
            Warning("W2655-03: MIME header error:\n" + ex.ToSummaryString());
            QueueEvent(new InternetStream.ErrorEvent(ex));
         }
      }

      private void ProcessEndOfInput(EndOfInputEvent e)
      {
         // Acts only on the first such event after input ran out; moving to Received makes any
         // repeat do nothing. Running out inside an unfinished header block or multipart body is
         // reported as premature end of file.
         if (_eof == EofState.Input)
         {
            SetEOFState(EofState.Received);
            if (State is Header 
             || State is BoundedContent)
               QueueEvent(new InternetStream.ErrorEvent(new MimeFormatException("E3114-02: MIME read stream found premature end of file.")));
         }
      }
      #endregion
      #region Noteworthy Methods
      /// <summary>
      /// Answers waiting moves from already completed headers; if there are none, it parses more
      /// input and retries once. After input has ended and every byte read has been consumed, it
      /// queues an end-of-input event.
      /// </summary>
      private void TrySatisfyMovers()
      {
         if (!ReadHeader())
         {
            FeedParser();
            ReadHeader();
         }

         if (WasEofReceived && _grpos == _gwpos)
            QueueEvent(new EndOfInputEvent());
      }


      private EofState _eof;
      /// <summary>
      /// True for both Input and Received.
      /// </summary>
      private bool WasEofReceived => _eof > EofState.Initial;
      /// <summary>
      /// Compares buffer offsets only, so bytes consumed before earlier buffer resets are not
      /// counted.
      /// </summary>
      private bool WereAllBytesProcessed => _wpos == _rpos;

      private void SetEOFState(EofState snew)
      {
         if (!(_eof == snew))
         {
            if (ShowEvents) 
               Log.Highlight("[{0,-30}] eofin [{1,-40}] ----> [{2}]", this, _eof, snew);
            _eof = snew;
         }
      }

      /// <summary>
      /// If we have an active Headers mover, increase it's count and complete it. 
      /// </summary>
      /// <param name="heof"> true if we just saw an EOF marker. </param>
      private bool ReadHeader(bool heof = false)
      {
         if (!_movers.Any())
            return false;

         // One newly completed header block answers all queued moves at once with true, and
         // _rheader still advances by only one.
         if (_rheader < _wheader)
         {
            _rheader++;
            CompleteMoveWaiters(true);
            return true;
         }

         // With heof set and end of input already seen, the moves are answered with false instead.
         if (heof && _eof != EofState.Initial)
         {
            CompleteMoveWaiters(false);
            return true;
         }

         return false;
      }

      private void CompleteMoveWaiters(bool result, Exception error = null)
      {
         while (_movers.Any())
         {
            InternetReadStream.MoveNextEvent e = _movers.Dequeue();
            e.Result = result;
            e.Complete(error);
         }
      }
      #endregion

      #region Content Type Creation
      private Headers.ContentTypeHeader CreateDefaultContentTypeHeader()
      {
         return new Headers.ContentTypeHeader(null, "application/octet-stream");
      }
      #endregion
      #region Charset Load Methods
      private Encoding CreateEncoding(string charset)
      {
         // A missing charset falls back to us-ascii, and a name that Encoding.GetEncoding rejects
         // logs a warning and yields ASCII, so the result is never null.
         charset = charset ?? "us-ascii";

         Encoding result;
         try
         {
            result = System.Text.Encoding.GetEncoding(charset);
         }
         catch (Exception ex)
         {
            Warning("W2642-13: MAIL reader [" + this + "] charset " + 
                                                      charset.Quote() + " not supported, default to ASCII:\n" + ex.ToSummaryString());
            result = System.Text.Encoding.ASCII;
         }
         return result;
      }
      #endregion

      #region Transform methods

      private IMimeTransferEncodingTransform CreateTransform(Headers.ContentTransferEncodingHeader teh)
      {
         // Null means no transform: when the header is absent, for 7bit and 8bit, and, with a
         // warning, for any other mechanism. The mechanism must match exactly as written, since a
         // string switch is case-sensitive.
         if (teh != null)
            switch (teh.Mechanism)
            {
               case "7bit":
               case "8bit":
                  return null;

               case "base64":
                  return new Base64DecodeTransform();

               case "quoted-printable":
                  return new QuotedPrintableDecodeTransform();

               default:
                  Log.Warning("[{0}] transfer encoding {1} is not supported.", this, teh.Mechanism.Quote());
                  return null;
            }

         return null;
      }
      #endregion

      #region Buffering and Parser creation
      private void EnterHeader()
      {
         // Previous records the state that was current before this push.
         PushContext(new HeaderContext(this) { Previous = State });
         SetState(new Header());
      }

      private bool PopulateBuffer()
      {
         // Reads as much input as fits after _wpos and returns true once end of input is known; a
         // full buffer returns false without reading. For example, with a 4096-byte buffer and
         // _wpos at 1000, up to 3096 bytes are read. The first zero-byte read sets EofState.Input,
         // and after that no more reads are attempted.
         if (_eof == EofState.Initial)
         {
            int length = Buffer.Length - _wpos;
            if (0 < length)
            {
               length = ReadInput(Buffer, _wpos, length);

               _wpos  += length;
               _gwpos += length;

               if (length == 0)
               {
                  SetEOFState(EofState.Input);
                  return true;
               }
               return false;
            }
            else
               return false;
         }
         else
            return true;
      }


      private byte[] AcquireBuffer()
      {
         if (_buffer == null)
            _buffer = new byte[_buffersize];
         return _buffer;
      }
      #endregion
      #region Content Parsing
      /// <summary>
      /// Runs the byte-order-mark parser while it exists, then the top context's parser, over the
      /// buffered bytes. Each pass refills the buffer, lets the parser consume a prefix and passes
      /// those bytes to OnMessageBodyContent. Returns the last parser's result, or true when no
      /// parse ran because no parser or no bytes were available.
      /// </summary>
      private bool FeedParser()
      {
         IMimeParser p;
         {
            bool result = true;
            while ((p = _bom ?? Parser) != null)
            {
               PopulateBuffer();
               int avail = _wpos - _rpos;
               if (avail == 0)
                  break;

               int length = avail;
               bool stop = false;
               result = p.Parse(Buffer, _rpos, ref length);
               if(ShowIO) Log.Debug("[{0}] parser {1} [{2}] processed {3} bytes {4}:\n{5}",
                                                                                                           this,
                                                                                                           _stack.Count,
                                                                                                           p, 
                                                                                                           length,
                                                                                                           result ? "stop" : "continue",
                                                                                                           Common.HexDump.Convert(Buffer, _rpos, length));

               OnMessageBodyContent(Buffer, _rpos, length);
               _grpos += length;

               // Consuming everything resets the buffer to its start. A partial consumption ends
               // the loop after the result check: with 100 bytes available and 40 consumed, _rpos
               // moves ahead by 40 and the other 60 bytes wait for the next call.
               if (length == avail)
                  _rpos = _wpos = 0;
               else if (length < avail)
               {
                  _rpos += length;
                  stop = true;
               }
               else
                  throw new ArgumentException("E2584-15: MIME content parser [" + p + "] has returned an invalid length.");

               // A finished byte-order-mark parser is dropped, and the loop continues with the
               // context parser on the remaining bytes. A finished context parser ends the loop,
               // while an unfinished one that took every byte gets another refill.
               if (result)
               {
                  if (p == _bom)
                  {
                     _bom = null;
                     stop = false;
                  }
                  else
                     break;
               }
               else if (stop)
                  break;
            }
            return result;
         }
      }


      /// <summary>
      /// Fills the read request from the top context's reader, refilling and compacting the buffer
      /// each round, until the request is full, the reader reports done, or no progress is
      /// possible.
      /// </summary>
      private void SatisfyReader(InternetStream.ReadEvent e)
      {
         int bytesproduced  = 0;
         int bytesconsumed  = 0;
         bool done = false;

         while(Reader != null)
         {
            bool eof = PopulateBuffer();

            bytesconsumed  = _wpos - _rpos;
            bool indone = (bytesconsumed == 0);

            // outcount is the space left in the caller's buffer, and Read replaces it with the
            // number of bytes actually written.
            int outcount = e.Count - bytesproduced;

            done = Reader.Read(Buffer, _rpos, ref bytesconsumed,
                                         e.Buffer, e.Offset + bytesproduced, ref outcount, eof);

            OnMessageBodyContent(Buffer, _rpos, bytesconsumed);

            if (ShowIO) Log.Information("[{0}] reader [{1}] processed {2} bytes {3}:\n{4}", 
                                                                                                     this,
                                                                                                     Reader.GetType().Name,
                                                                                                     bytesconsumed,
                                                                                                     done ? "stop" : "continue",
                                                                                                     Common.HexDump.Convert(Buffer, _rpos, bytesconsumed));

            _rpos  += bytesconsumed;
            _grpos += bytesconsumed;

            // Moves the unread bytes to the front so the next refill has the most room: with _wpos
            // at 100 and 60 bytes consumed, 40 bytes move to offset 0 and _wpos becomes 40.
            Array.Copy(Buffer, _rpos, Buffer, 0, _wpos - _rpos);
            _wpos -= _rpos;
            _rpos  = 0;

            bytesproduced  += outcount;

            // A round also ends the loop when nothing was consumed and less than four bytes of
            // output space were left.
            indone = indone || (outcount < 4 && bytesconsumed == 0);

            if (bytesproduced == e.Count || done || indone /* weird case might lead to endless loop. */)
               break;
         }

         // The result is the total output across all rounds and can be zero.
         e.Result = bytesproduced;
      }
      #endregion

      #region IMIME_Collaborator methods

      void IMimeParsingContext.AddHeader(string name, string value)
      {
         AddHeader(name, value);
      }

      void IMimeParsingContext.HeaderCompleted()
      {
         // Queued rather than handled here, so the context stack changes only when the event is
         // processed.
         QueueEvent(new HeaderCompletedEvent());
      }

      #region Boundary
      bool IMimeParsingContext.CheckBoundary(string boundary, bool trigger)
      {
         // Returns true for any boundary that matches an open multipart context, innermost first.
         // The event is queued only when trigger is set or the boundary is the closing form, so
         // closing boundaries are always acted on.
         ContextWithBoundary b = _stack.OfType<ContextWithBoundary>().Where(e => e.Match(boundary)).FirstOrDefault();
         if (b != null)
         {
            trigger = trigger || b.IsFinal(boundary);

            if (trigger)
               QueueEvent(new BoundaryEvent(boundary));

            return true;
         }
         return false;
      }

      void IMimeParsingContext.ContentCompleted(bool finalboundary)
      {
      }
      #endregion

      void IMimeParsingContext.ParsingError(object source, Exception error)
      {
         // The error becomes an event, and the parser is not stopped here.
         QueueEvent(new ParsingErrorEvent(error));
      }

      void IMimeParsingContext.ParsingWarning(object source, string message)
      {
          Common.Log.Warning("{0} (from {1})", message, source);
      }

      #endregion
   }


} // namespace Serialization.MIME
