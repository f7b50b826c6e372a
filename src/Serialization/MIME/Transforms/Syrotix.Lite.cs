using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace Serialization.MIME.Transforms
{
    /// <summary>
    /// Decodes quoted-printable one byte at a time with a small state machine: 0 copies literal
    /// bytes, 1 follows '=', 2 holds the first hex digit, 3 has a decoded byte ready, 7 follows
    /// "=\r" and 8 ends a soft line break.
    /// </summary>
    internal class QuotedPrintableDecodeTransform : IMimeTransferEncodingTransform
    {
        /// <summary>
        /// Persists between calls, so an escape such as "=4" at the end of one buffer is finished
        /// by the "A" at the start of the next.
        /// </summary>
        int _state;
        /// <summary>
        /// Holds the high nibble when a buffer ends between the two hex digits of an escape.
        /// </summary>
        int _hexValue;

        /// <summary>
        /// On return icount is the number of input bytes consumed and ocount the number of bytes
        /// written; each input byte yields at most one output byte.
        /// </summary>
        public void Transform(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            int consumed;
            var produced = 0;
            // Works on a local copy that is written back after the loop, together with the state.
            var hexValue = _hexValue;
            // Stops when the input runs out or the output is full, so unconsumed bytes are left
            // for the next call.
            for (consumed = 0; consumed < icount && produced < ocount; ++consumed)
            {
                int b = ibuffer[ioffset + consumed];
                // First pass: advance the state for the current byte; the second switch below
                // decides what, if anything, is written.
                switch (_state)
                {
                    case 0:
                        // Byte 61 is '='; it moves to state 1 and is not copied, because state 1
                        // falls into the default branch of the second switch.
                        if (b == 61)
                        {
                            _state = 1;
                        }

                        break;
                    case 1:
                        var highDigit = MimeCharacterSets.HexIndex(b);
                        // A non-hex byte after '=' is valid only as the CR of a soft line break;
                        // any other byte throws, leaving icount and ocount unchanged.
                        if (0 > highDigit)
                        {
                            if (b == 13)
                            {
                                _state = 7;
                            }
                            else
                            {
                                throw new Serialization.MIME.Exceptions.MimeEncodingException("E2590-16: [" + ToString() + "] unexpected character code " + b + ".");
                            }
                        }
                        else
                        {
                            // Keeps the first digit until the second arrives.
                            hexValue = highDigit;
                            _state = 2;
                        }

                        break;
                    case 2:
                        var lowDigit = MimeCharacterSets.HexIndex(b);
                        if (0 > lowDigit)
                        {
                            throw new Serialization.MIME.Exceptions.MimeEncodingException("E2590-15: [" + ToString() + "] unexpected character code " + b + ".");
                        }
                        else
                        {
                            // Combines the nibbles; "=4A" gives 4 << 4 + 10 = 74.
                            hexValue = (hexValue << 4) + lowDigit;
                            _state = 3;
                        }

                        break;
                    case 7:
                        // LF completes "=\r\n", which writes nothing; any other byte returns to
                        // state 0 and is then copied as a literal by the second switch, while the
                        // CR is dropped.
                        if (b == 10)
                        {
                            _state = 8;
                        }
                        else
                        {
                            _state = 0;
                        }

                        break;
                }

                // Second pass: state 0 copies the byte, state 3 writes the decoded value, state 8
                // discards the LF, and each of these returns to state 0.
                switch (_state)
                {
                    case 0:
                        // Bytes outside escapes, including the CR and LF of hard line breaks, pass
                        // through unchanged.
                        obuffer[ooffset + produced++] = (byte)b;
                        continue;
                    case 3:
                        obuffer[ooffset + produced++] = (byte)hexValue;
                        _state = 0;
                        continue;
                    case 8:
                        _state = 0;
                        continue;
                    default:
                        continue;
                }
            }

            // Saves the partial hex value so the next call can resume mid-escape.
            _hexValue = hexValue;
            icount = consumed;
            ocount = produced;
        }
    }
}

namespace Serialization.MIME.Transforms
{
    /// <summary>
    /// Encodes to quoted-printable, escaping bytes as "=XY" and inserting the soft line break
    /// "=\r\n" before any byte that would push the line past MaximumLineLength.
    /// </summary>
    internal class QuotedPrintableEncodeTransform : IMimeTransferEncodingTransform
    {
        /// <summary>
        /// Counts output characters on the current line; reset by a soft break or by a literal CR
        /// or LF.
        /// </summary>
        int _column;
        /// <summary>
        /// True when the last literal byte written was a space; cleared by breaks and escapes.
        /// </summary>
        bool _whitespace;
        public const int MaximumLineLength = 64;

        public void Transform(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            int consumed;
            var position = ooffset;
            // Exclusive end of the output area; every write checks against it before storing.
            var end = ooffset + ocount;
            for (consumed = 0; consumed < icount && position < end; ++consumed)
            {
                var b = ibuffer[ioffset + consumed];
                // An escaped byte takes 3 columns and a literal takes 1; at column 62 an escaped
                // byte needs 65 > 64, so a soft break is written first.
                if (_column + (ShouldEncode(b) ? 3 : 1) > MaximumLineLength)
                {
                    // A soft break needs three output bytes; without room the loop stops and the
                    // byte stays unconsumed for the next call.
                    if (position + 3 <= end)
                    {
                        obuffer[position++] = (byte)61;
                        obuffer[position++] = (byte)13;
                        obuffer[position++] = (byte)10;
                        _column = 0;
                        _whitespace = false;
                        // Undoes the loop increment so the same input byte is processed again, now
                        // at column 0.
                        --consumed;
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // Writes '=' followed by the hex characters of the high and low nibble, so
                    // 0xE9 becomes '=' plus HexCharacter(14) and HexCharacter(9).
                    if (ShouldEncode(b))
                    {
                        // The three bytes of an escape are written only together, so an escape is
                        // never split across output buffers.
                        if (position + 3 <= end)
                        {
                            obuffer[position++] = (byte)61;
                            obuffer[position++] = MimeCharacterSets.HexCharacter(b >> 4);
                            obuffer[position++] = MimeCharacterSets.HexCharacter(b & 15);
                            _column += 3;
                            _whitespace = false;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else if (position < end)
                    {
                        obuffer[position++] = (byte)b;
                        // Literal CR and LF restart the column count, so hard line breaks in the
                        // input also end the current line.
                        switch (b)
                        {
                            case 10:
                            case 13:
                                _column = 0;
                                _whitespace = false;
                                break;
                            default:
                                ++_column;
                                _whitespace = MimeCharacterSets.IsSpace(b);
                                break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // Reports consumed and produced counts under the shared transform contract.
            icount = consumed;
            ocount = position - ooffset;
        }

        /// <summary>
        /// Decides escaping: '=' is always escaped, printable characters 33 to 126 stay literal,
        /// and other bytes are escaped unless IsSpaceOrEndOfLine accepts them.
        /// </summary>
        bool ShouldEncode(int b)
        {
            if (b == 61)
            {
                return true;
            }
            else if (b == 46)
            {
                return false;
            }
            else if (33 <= b && b <= 126)
            {
                return false;
            }

            return !MimeCharacterSets.IsSpaceOrEndOfLine(b);
        }
    }
}

namespace Serialization.MIME.Transforms
{
    /// <summary>
    /// Copies bytes unchanged while requiring each to pass IsSevenBitCharacter; the first byte that
    /// fails throws, and icount and ocount are then left unchanged although earlier bytes of this
    /// call were already copied.
    /// </summary>
    internal class SevenBitEncodeTransform : IMimeTransferEncodingTransform
    {
        public void Transform(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            int consumed;
            var produced = 0;
            // Copies at most min(icount, ocount) bytes; the counts on return give how many.
            for (consumed = 0; consumed < icount && produced < ocount; ++consumed)
            {
                var v = ibuffer[ioffset + consumed];
                if (!MimeCharacterSets.IsSevenBitCharacter(v))
                {
                    throw new Serialization.MIME.Exceptions.MimeCharacterSetException("[" + ToString() + "] unexpected character " + v.ToString("X2") + ".");
                }

                obuffer[ooffset + produced++] = v;
            }

            icount = consumed;
            ocount = produced;
        }
    }
}

namespace Serialization.MIME.Parsers
{
    /// <summary>
    /// Detects the UTF-8 byte order mark EF BB BF (239, 187, 191) at the start of a stream and
    /// reports how many of its bytes to skip.
    /// </summary>
    internal class BomContentParser : IMimeParser
    {
        /// <summary>
        /// Kept across calls so a mark split over two buffers can still be recognised.
        /// </summary>
        BomContentParser.BomState _state;

        /// <summary>
        /// Returns true once the prefix is decided either way; count on return is the number of
        /// mark bytes to skip in this call.
        /// </summary>
        public bool Parse(byte[] buffer, int offset, ref int count)
        {
            int index;
            var bomLength = 0;
            for (index = 0; index < count; ++index)
            {
                int b = buffer[offset + index];
                switch (_state)
                {
                    case BomContentParser.BomState.Initial:
                        if (b == 239)
                        {
                            _state = BomContentParser.BomState.First;
                            break;
                        }

                        // Any byte that breaks the sequence ends detection; count stays 0, so that
                        // byte is left for the next parser.
                        _state = BomContentParser.BomState.Final;
                        break;
                    case BomContentParser.BomState.First:
                        if (b == 187)
                        {
                            _state = BomContentParser.BomState.Second;
                            break;
                        }

                        _state = BomContentParser.BomState.Final;
                        break;
                    case BomContentParser.BomState.Second:
                        if (b == 191)
                        {
                            _state = BomContentParser.BomState.Match;
                            break;
                        }

                        _state = BomContentParser.BomState.Final;
                        break;
                }

                if (_state != BomContentParser.BomState.Final)
                {
                    if (_state == BomContentParser.BomState.Match)
                    {
                        // For input EF BB BF 41 in one call, the match happens at index 2 and
                        // count becomes 3; if EF BB arrived in an earlier call, BF at index 0
                        // gives count 1.
                        bomLength = index + 1;
                        _state = BomContentParser.BomState.Final;
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            count = bomLength;
            // False means the input ended partway through a possible mark, so more bytes are
            // needed before deciding.
            return _state == BomContentParser.BomState.Final;
        }

        enum BomState
        {
            Initial,
            First,
            Second,
            Match,
            Final,
        }
    }
}

namespace Serialization.MIME.Parsers
{
    /// <summary>
    /// Scans bytes line by line for lines of the form "--value" ending in CRLF; the value is
    /// collected in _boundary and, when the line ends, offered to OnBoundaryFound, which derived
    /// classes override to accept or reject it.
    /// </summary>
    internal abstract class BoundaryParser
    {
        /// <summary>
        /// Scan position, kept across calls so a boundary line split between buffers is still
        /// found.
        /// </summary>
        BoundaryParser.BoundaryState _state;
        /// <summary>
        /// Fixed 256-byte store for the candidate value; a longer candidate is treated as content.
        /// </summary>
        readonly byte[] _boundary;
        /// <summary>
        /// Number of value bytes collected; reset when the state leaves NewLine and when a
        /// candidate is rejected.
        /// </summary>
        int _position;

        /// <summary>
        /// Selects what Parse reports in count: true reports every byte scanned, including an
        /// accepted boundary line, and false reports only up to the last content byte.
        /// </summary>
        protected virtual bool Left => false;
        /// <summary>
        /// Decides how a CR not followed by LF is handled: true goes back to content, false sets
        /// Malformed.
        /// </summary>
        public bool IsBinary = true;

        public BoundaryParser()
        {
            _boundary = new byte[256];
            _state = BoundaryParser.BoundaryState.Initial;
        }

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Returns true when a boundary line was accepted in this call; count is then set according
        /// to Left.
        /// </summary>
        public bool Parse(byte[] buffer, int offset, ref int count)
        {
            int index;
            var contentEnd = 0;
            for (index = 0; index < count; ++index)
            {
                int b = buffer[offset + index];
                switch (_state)
                {
                    case BoundaryParser.BoundaryState.Initial:
                    case BoundaryParser.BoundaryState.NewLine:
                    case BoundaryParser.BoundaryState.Complete:
                        // At the start of a line, '-' (45) may begin "--", CR may end an empty
                        // line, and anything else makes the line content.
                        if (b == 45)
                        {
                            SetState(BoundaryParser.BoundaryState.DashOne);
                            break;
                        }

                        if (b == 13)
                        {
                            SetState(BoundaryParser.BoundaryState.EndOfLine);
                            break;
                        }

                        SetState(BoundaryParser.BoundaryState.Content);
                        break;
                    case BoundaryParser.BoundaryState.DashOne:
                        if (b == 45)
                        {
                            // A second dash starts collecting the boundary value.
                            SetState(BoundaryParser.BoundaryState.Value);
                            break;
                        }

                        SetState(BoundaryParser.BoundaryState.Content);
                        break;
                    case BoundaryParser.BoundaryState.Value:
                        // Boundary characters are stored until the buffer is full, after which the
                        // line is treated as content.
                        if (MimeCharacterSets.IsBoundaryCharacter(b))
                        {
                            if (_position < _boundary.Length)
                            {
                                _boundary[_position++] = (byte)b;
                                break;
                            }

                            SetState(BoundaryParser.BoundaryState.Content);
                            break;
                        }

                        // CR after the value starts the end of a boundary line, which is checked
                        // once the LF arrives.
                        if (b == 13)
                        {
                            SetState(BoundaryParser.BoundaryState.EndOfBoundaryLine);
                            break;
                        }

                        // Spaces are skipped without being stored; any other character turns the
                        // line into content.
                        if (MimeCharacterSets.IsSpace(b))
                            break;
                        SetState(BoundaryParser.BoundaryState.Content);
                        break;
                    // Inside content only CR matters, as the possible start of the next line.
                    case BoundaryParser.BoundaryState.Content:
                        if (b == 13)
                        {
                            SetState(BoundaryParser.BoundaryState.EndOfLine);
                            break;
                        }

                        break;
                    case BoundaryParser.BoundaryState.EndOfLine:
                    case BoundaryParser.BoundaryState.EndOfBoundaryLine:
                        // LF after a boundary line completes it; after any other line it leads to
                        // NewLine, where a new candidate can begin.
                        if (b == 10)
                        {
                            if (_state == BoundaryParser.BoundaryState.EndOfBoundaryLine)
                            {
                                SetState(BoundaryParser.BoundaryState.Complete);
                                break;
                            }

                            SetState(BoundaryParser.BoundaryState.NewLine);
                            break;
                        }

                        if (IsBinary)
                        {
                            SetState(BoundaryParser.BoundaryState.Content);
                            break;
                        }

                        SetState(BoundaryParser.BoundaryState.Malformed);
                        break;
                }

                // A complete "--value\r\n" line is offered to the subclass; if accepted, the LF is
                // counted and scanning stops, otherwise the line is treated as content and the
                // collected value discarded.
                if (_state == BoundaryParser.BoundaryState.Complete)
                {
                    if (CheckBoundary())
                    {
                        ++index;
                        break;
                    }

                    SetState(BoundaryParser.BoundaryState.Content);
                    _position = 0;
                }

                // Marks the end of the last content byte, so a line break and a following
                // candidate boundary line are not reported as content; for "ab\r\n--x", contentEnd
                // is 2.
                if (_state == BoundaryParser.BoundaryState.Content)
                {
                    contentEnd = index + 1;
                }
            }

            var complete = _state == BoundaryParser.BoundaryState.Complete;
            if (Left)
            {
                count = index;
            }
            else
            {
                // Reports only the content before any candidate line, then restarts at line start
                // so the withheld bytes are scanned again as the start of a line.
                count = contentEnd;
                SetState(BoundaryParser.BoundaryState.NewLine);
            }

            return complete;
        }

        /// <summary>
        /// Resets the scan to the state it had after construction, so the parser can be reused.
        /// </summary>
        public void Clear()
        {
            _position = 0;
            _state = BoundaryParser.BoundaryState.Initial;
        }

        /// <summary>
        /// Default hook that rejects every candidate, so a plain subclass never reports a boundary.
        /// </summary>
        protected virtual bool OnBoundaryFound(string boundary)
        {
            return false;
        }

        /// <summary>
        /// Decodes the collected value as ASCII and trims trailing whitespace before offering it.
        /// </summary>
        bool CheckBoundary() => OnBoundaryFound(System.Text.Encoding.ASCII.GetString(_boundary, 0, _position).TrimEnd());

        /// <summary>
        /// Leaving NewLine clears _position, so every new candidate starts empty; setting the
        /// current state again does nothing.
        /// </summary>
        void SetState(BoundaryParser.BoundaryState snew)
        {
            if (_state == snew)
                return;
            if (_state == BoundaryParser.BoundaryState.NewLine)
            {
                _position = 0;
            }

            _state = snew;
        }

        enum BoundaryState
        {
            Initial,
            NewLine,
            DashOne,
            Value,
            Content,
            Complete,
            EndOfLine,
            EndOfBoundaryLine,
            Malformed,
        }
    }
}

namespace Serialization.MIME.Parsers
{
    /// <summary>
    /// Boundary scan that reports all scanned bytes, including the boundary line, and counts
    /// accepted boundaries in Index.
    /// </summary>
    internal class BoundedContentParser : BoundaryParser, IMimeParser
    {
        readonly IMimeParsingContext _mpc;

        protected override bool Left => _left;

        public int Index => _index;
        bool _left = true;
        int _index;

        public BoundedContentParser(IMimeParsingContext mpc)
        {
            _mpc = mpc;
        }

        /// <summary>
        /// Passes true for the first boundary only, letting the context treat the opening boundary
        /// differently; each accepted boundary advances Index.
        /// </summary>
        protected override bool OnBoundaryFound(string boundary)
        {
            var matches = _mpc.CheckBoundary(boundary, _index == 0);
            if (matches)
            {
                ++_index;
            }

            return matches;
        }
    }
}

namespace Serialization.MIME.Parsers
{
    /// <summary>
    /// Base for readers that combine a boundary scan with a transfer-encoding transform; a null
    /// transform is replaced by IdentityTransform.
    /// </summary>
    internal abstract class ContentReader : BoundaryParser
    {
        public readonly IMimeTransferEncodingTransform Transform;

        protected ContentReader(IMimeTransferEncodingTransform transform)
        {
            Transform = transform ?? new Serialization.MIME.Transforms.IdentityTransform();
        }
    }
}

namespace Serialization.MIME.Parsers
{
    internal class ContentReaderWithBoundary : ContentReader, IMimeReader
    {
        readonly IMimeParsingContext _mpc;

        public ContentReaderWithBoundary(IMimeParsingContext mpc, IMimeTransferEncodingTransform transform)
            : base(transform)
        {
            _mpc = mpc;
        }

        /// <summary>
        /// Parse first trims icount to the content before any boundary line, the count is then
        /// capped at the output capacity, and the transform finally sets icount and ocount to the
        /// bytes it consumed and produced; the return value tells whether a boundary line was
        /// accepted.
        /// </summary>
        public bool Read(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            var complete = Parse(ibuffer, ioffset, ref icount);
            icount = Math.Min(icount, ocount);
            Transform.Transform(ibuffer, ioffset, ref icount, obuffer, ooffset, ref ocount, final);
            return complete;
        }

        /// <summary>
        /// Every candidate is checked with the flag set to true, unlike BoundedContentParser, which
        /// sets it only for its first boundary.
        /// </summary>
        protected override bool OnBoundaryFound(string boundary)
        {
            return _mpc.CheckBoundary(boundary, true);
        }
    }
}

namespace Serialization.MIME.Parsers
{
    /// <summary>
    /// Parses a header block byte by byte into field name, colon, value and folded continuation
    /// lines, handing each finished field to the context with AddHeader and calling HeaderCompleted
    /// when the empty line is read; errors are reported through the context and set the state to
    /// Failed.
    /// </summary>
    public class HeaderContentParser : IMimeParser
    {
        /// <summary>
        /// When set, values may contain UTF-8 multi-byte bytes and the collected bytes are decoded
        /// as UTF-8 rather than ASCII.
        /// </summary>
        public bool EnableUTF8 { get; set; }
        /// <summary>
        /// Collects the bytes of the current name, then of its value; ConvertBuffer empties it each
        /// time it is read.
        /// </summary>
        readonly System.IO.MemoryStream _buffer;
        readonly IMimeParsingContext _mpc;
        HeaderContentParser.HeaderState _state;
        /// <summary>
        /// Name of the field whose value is being collected; non-null means a header is still
        /// waiting to be emitted.
        /// </summary>
        string _fieldname;
        /// <summary>
        /// Counts every byte seen across calls and is used only to locate errors in messages.
        /// </summary>
        int _position;

        public HeaderContentParser(IMimeParsingContext mpc)
        {
            _mpc = mpc ?? throw new ArgumentNullException();
            _buffer = new System.IO.MemoryStream();
            _state = HeaderContentParser.HeaderState.StartOfStream;
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Stops right after the empty line that ends the block, so count excludes body bytes that
        /// follow it in the same buffer.
        /// </summary>
        public bool Parse(byte[] buffer, int offset, ref int count)
        {
            int index = 0;
            while (index < count && _state != HeaderContentParser.HeaderState.Final)
            {
                int b = buffer[offset + index];
                // Handlers return None to keep the current state, or the state to move to; some
                // also call SetState themselves before capturing a byte.
                HeaderContentParser.HeaderState next = HeaderContentParser.HeaderState.None;
                switch (_state)
                {
                    case HeaderContentParser.HeaderState.StartOfStream:
                    case HeaderContentParser.HeaderState.StartOfLine:
                        next = StartOfLine(b);
                        break;
                    case HeaderContentParser.HeaderState.FieldName:
                        next = FieldName(b);
                        break;
                    case HeaderContentParser.HeaderState.FieldValueBefore:
                        next = FieldValueBefore(b);
                        break;
                    case HeaderContentParser.HeaderState.FieldValue:
                        next = FieldValue(b);
                        break;
                    case HeaderContentParser.HeaderState.EndOfEmptyLine:
                    case HeaderContentParser.HeaderState.EndOfLineAfterFieldValue:
                    case HeaderContentParser.HeaderState.EndOfLine:
                        next = EndOfLine(b);
                        break;
                }

                SetState(next);
                ++index;
                ++_position;
            }

            count = index;
            return _state == HeaderContentParser.HeaderState.Final;
        }

        void SetState(HeaderContentParser.HeaderState next)
        {
            if (next == HeaderContentParser.HeaderState.None || _state == next)
                return;
            var previous = _state;
            _state = next;
            // A field is emitted only when the next line turns out not to be a continuation; for
            // "A: 1\r\n b\r\nC: 2" the value "1\r\n b" is emitted when "C" starts.
            if (previous == HeaderContentParser.HeaderState.StartOfLine && next != HeaderContentParser.HeaderState.FieldValue && _fieldname != null)
            {
                _mpc.AddHeader(_fieldname, ConvertBuffer());
                _fieldname = null;
            }

            // Entering Final signals that the block has ended, after the last pending field was
            // emitted above.
            if (next != HeaderContentParser.HeaderState.Final)
                return;
            _mpc.HeaderCompleted();
        }

        HeaderContentParser.HeaderState StartOfLine(int b)
        {
            // Chooses what a new line is: CR begins the empty line, a leading tab or space
            // continues the pending value, and a printable character other than ':' starts a new
            // name.
            switch (b)
            {
                case 13:
                    return HeaderContentParser.HeaderState.EndOfEmptyLine;
                case 9:
                case 32:
                    if (_fieldname != null)
                    {
                        // Folding keeps its line break, so CR, LF and the leading whitespace are
                        // stored in the value.
                        Capture(13);
                        Capture(10);
                        Capture(b);
                        return HeaderContentParser.HeaderState.FieldValue;
                    }

                    return Unexpected(b);
                case 45:
                    return Unexpected(b);
            }

            if (!MimeCharacterSets.IsPrintable(b) || b == 58)
                return Unexpected(b);
            // Changing state first emits the pending field and empties the buffer, so the new
            // name's first byte is not mixed into the old value.
            SetState(HeaderContentParser.HeaderState.FieldName);
            Capture(b);
            return HeaderContentParser.HeaderState.None;
        }

        HeaderContentParser.HeaderState EndOfLine(int b)
        {
            // After CR only LF is valid; the empty line leads to Final, and any other line leads
            // to StartOfLine.
            if (b != 10)
                return Unexpected(b);
            if (_state == HeaderContentParser.HeaderState.EndOfEmptyLine)
                return HeaderContentParser.HeaderState.Final;
            return HeaderContentParser.HeaderState.StartOfLine;
        }

        HeaderContentParser.HeaderState FieldValue(int b)
        {
            // Value bytes are kept as they are, including inner spaces; CR ends the line without
            // being stored.
            if (MimeCharacterSets.IsPrintableOrWhiteSpace(b) || EnableUTF8 && MimeCharacterSets.IsUTF8MultiByte(b))
                return Capture(b);
            if (b == 13)
                return HeaderContentParser.HeaderState.EndOfLineAfterFieldValue;
            return Unexpected(b);
        }

        HeaderContentParser.HeaderState FieldValueBefore(int b)
        {
            // Whitespace after the colon is skipped; the first printable byte begins the value.
            if (MimeCharacterSets.IsSpace(b))
                return HeaderContentParser.HeaderState.None;
            if (MimeCharacterSets.IsPrintable(b))
            {
                SetState(HeaderContentParser.HeaderState.FieldValue);
                Capture(b);
                return HeaderContentParser.HeaderState.None;
            }

            // CR right after the colon gives an empty value, which is still emitted.
            if (b == 13)
                return HeaderContentParser.HeaderState.EndOfLineAfterFieldValue;
            return Unexpected(b);
        }

        HeaderContentParser.HeaderState FieldName(int b)
        {
            // The colon ends the name; ConvertBuffer also empties the buffer for the value.
            if (b == 58)
            {
                _fieldname = ConvertBuffer();
                return HeaderContentParser.HeaderState.FieldValueBefore;
            }

            if (MimeCharacterSets.IsPrintable(b))
            {
                Capture(b);
                return HeaderContentParser.HeaderState.None;
            }

            if (b == 13)
            {
                // A line without a colon is reported as a warning and dropped, because building
                // the message reads and empties the buffer and no name is set.
                _mpc.ParsingWarning(this, "W2373-28: MIME header " + ConvertBuffer().Quote(Common.QuoteFormat.SingleQuoteEscapeDuplicate) + " malformed.");
                return HeaderContentParser.HeaderState.EndOfLineAfterFieldValue;
            }

            return Unexpected(b);
        }

        HeaderContentParser.HeaderState Unexpected(int b)
        {
            // Control and non-ASCII bytes are shown in hex, so byte 7 appears as "0x07".
            string character = b < 32 || b > 126 ? "0x" + b.ToString("X2") : ((char)b).ToString().Quote(Common.QuoteFormat.SingleQuoteEscapeDuplicate);
            Exception ex = new Serialization.MIME.Exceptions.MimeHeaderParsingException("E2349-03: MIME unexpected character " + character + " in state [" + _state.ToString() + "] position 0x" + _position.ToString("X") + ".");
            _mpc.ParsingError(this, ex);
            return HeaderContentParser.HeaderState.Failed;
        }

        HeaderContentParser.HeaderState Capture(int b)
        {
            _buffer.WriteByte((byte)b);
            return HeaderContentParser.HeaderState.None;
        }

        /// <summary>
        /// Reads and empties the buffer in one step, so each name and each value starts from empty.
        /// </summary>
        string ConvertBuffer()
        {
            var encoding = EnableUTF8 ? System.Text.Encoding.UTF8 : System.Text.Encoding.ASCII;
            var value = encoding.GetString(_buffer.ToArray());
            _buffer.SetLength(0L);
            return value;
        }

        enum HeaderState
        {
            None,
            StartOfStream,
            StartOfLine,
            BoundaryIndicator,
            EndOfEmptyLine,
            EndOfLineAfterFieldValue,
            EndOfLine,
            FieldName,
            AfterBoundary,
            JustBeforeHeader,
            Boundary,
            FieldValueBefore,
            FieldValue,
            Final,
            Failed,
        }
    }
}

namespace Serialization.MIME.Parsers
{
    /// <summary>
    /// Reader for content that has no boundary: all input goes straight to the transform.
    /// </summary>
    internal class SimpleContentReader : ContentReader, IMimeReader
    {
        public SimpleContentReader(IMimeTransferEncodingTransform transform)
            : base(transform) { }

        public bool Read(byte[] ibuffer, int ioffset, ref int icount, byte[] obuffer, int ooffset, ref int ocount, bool final)
        {
            Transform.Transform(ibuffer, ioffset, ref icount, obuffer, ooffset, ref ocount, final);
            // Reports completion only on the final call, once the transform produces no more
            // output.
            return final && ocount == 0;
        }
    }
}

namespace Serialization.MIME.Implementation.ReadStream
{
    /// <summary>
    /// Base read stream with no-op hooks for completed headers and body content, which subclasses
    /// override.
    /// </summary>
    public abstract class MimeReadStream00 : HeaderedInternetReadStream
    {
        public abstract int NestingLevel { get; }
        public abstract void PrepareDigest(string algorithm, string method);
        public abstract byte[] GetDigest(string algorithm, string method);

        protected virtual void OnHeaderCompleted(IEnumerable<IMimeHeader> headers)
        {
        }

        protected virtual void OnMessageBodyContent(byte[] buffer, int offset, int length)
        {
        }
    }
}

namespace Serialization.MIME.Implementation.ReadStream
{
    /// <summary>
    /// Keeps DKIM body digestors keyed by algorithm and method, creates them for signatures found
    /// in the headers, and writes body content to each of them.
    /// </summary>
    public abstract class MimeReadStream03Digesting : MimeReadStream00
    {
        readonly Dictionary<string, Serialization.MIME.Abstract.Digestor> _digesting;

        public MimeReadStream03Digesting()
        {
            _digesting = new Dictionary<string, Serialization.MIME.Abstract.Digestor>();
        }

        /// <summary>
        /// Creates the digestor for this pair if it does not yet exist, so body content written
        /// later reaches it.
        /// </summary>
        public override void PrepareDigest(string algorithm, string method)
        {
            GetDigestor(algorithm, method, true);
        }

        /// <summary>
        /// Returns the digest value, or null with a warning when no digestor was prepared for this
        /// pair.
        /// </summary>
        public override byte[] GetDigest(string algorithm, string method)
        {
            byte[] digest;
            var digestor = GetDigestor(algorithm, method);
            if (digestor != null)
            {
                digest = digestor.Value;
            }
            else
            {
                Warning("W3101-11: MIME stream [" + ToString() + "] digest " + algorithm + ":" + method + " unavailable.");
                digest = null;
            }

            return digest;
        }

        Serialization.MIME.Abstract.Digestor GetDigestor(string algorithm, string method, bool create = false)
        {
            // The key combines both names, so each algorithm and method pair has at most one
            // digestor.
            string key = new[] { algorithm, method }.ToSeparatorList(":");
            if (!_digesting.TryGetValue(key, out var digestor))
            {
                if (create)
                {
                    digestor = DigestorFactory.CreateDkimDigestor(algorithm, method);
                    // Marks the new digestor as wanting body data before it is stored.
                    digestor.WantBody = true;
                    _digesting.Add(key, digestor);
                    Trace("M3101-17: digestor " + key.Quote(Common.QuoteFormat.SingleQuoteEscapeDuplicate) + " created.");
                }
            }

            return digestor;
        }

        protected override void OnHeaderCompleted(IEnumerable<IMimeHeader> headers)
        {
            base.OnHeaderCompleted(headers);
            // Signatures are only collected from headers at nesting level zero.
            if (NestingLevel != 0)
                return;
            // A pair the factory cannot handle is logged as a warning, and the remaining
            // signatures are still processed.
            foreach (Serialization.MIME.Headers.DkimSignatureHeader signatureHeader in headers.OfType<Serialization.MIME.Headers.DkimSignatureHeader>())
            {
                try
                {
                    GetDigestor(signatureHeader.HashAlgorithm, signatureHeader.BodyCanon, true);
                }
                catch (Exception ex)
                {
                    Common.Log.CreateWarning().WithHeader("E3103-19: MIME digestor DKIM algorithm (" + signatureHeader.HashAlgorithm + ", " + signatureHeader.BodyCanon + ") was not supported:").WithExceptionData(ex).WithData(signatureHeader.Value).Submit();
                }
            }
        }

        protected override void OnMessageBodyContent(byte[] buffer, int offset, int length)
        {
            base.OnMessageBodyContent(buffer, offset, length);
            // Body bytes are digested only when NestingLevel is above zero and the chunk is not
            // empty.
            if (0 >= NestingLevel || 0 >= length)
                return;
            foreach (var digestor in _digesting.Values)
            {
                digestor.Write(buffer, offset, length);
            }
        }
    }
}

namespace Serialization.MIME.Implementation.ReadStream
{
    public abstract class MimeReadStream0Z : MimeReadStream03Digesting
    {
        protected MimeReadStream0Z() { }
    }
}

namespace Serialization.MIME.Headers
{
    public class CcHeader : ToHeader
    {
        public CcHeader(string key, string value)
            : base(key, value) { }
    }
}

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Parses the first token as the disposition kind and the optional ";"-separated attributes;
    /// the filename is decoded with RFC 2047 on first access and cached.
    /// </summary>
    public class ContentDispositionHeader : InternetHeaderWithAttributes
    {
        readonly Lazy<string> _filename;
        public const string Tag = "Content-Disposition";
        public string Kind { get; }
        public string ElementName => Attributes["name"];
        public string FileName => _filename.Value;

        public ContentDispositionHeader(string key, string value)
            : base(key, value)
        {
            var headerParser = new HeaderParser(value, true);
            Kind = headerParser.Read<Common.Tokens.GeneralString>();
            if (headerParser.TryRead<Common.Tokens.Semicolon>())
            {
                SetAttributes(headerParser.ReadAttributes());
            }

            _filename = new Lazy<string>(ValidateFileName);
        }

        /// <summary>
        /// Builds the value from the lower-cased enum name, adding a quoted filename parameter when
        /// one is given.
        /// </summary>
        public ContentDispositionHeader(ContentDispositionKind kind, string filename = null)
            : this(Tag, BuildValue(kind, filename)) { }

        public override string ToString()
        {
            return GetType().Name + "(" + Kind + ")";
        }

        static string BuildValue(ContentDispositionKind kind, string filename)
        {
            return kind.ToString().ToLower() + (filename == null ? null : "; filename=" + filename.CQuote());
        }

        string ValidateFileName()
        {
            // Returns null when there is no filename attribute; otherwise the encoded-word form is
            // decoded.
            var attribute = Attributes["filename"];
            if (attribute != null)
            {
                attribute = new global::Serialization.Encodings.Rfc2047Encoding().Decode(attribute);
                return attribute;
            }
            else
            {
                return null;
            }
        }
    }
}

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Joins every general-string token of the value and lower-cases the result, so "Base64" is
    /// stored as "base64".
    /// </summary>
    public class ContentTransferEncodingHeader : InternetHeader
    {
        public const string Tag = "Content-Transfer-Encoding";
        public readonly string Mechanism;

        public ContentTransferEncodingHeader(string key, string value)
            : base(key, value)
        {
            var headerParser = new HeaderParser(value, true);
            string token;
            var mechanism = string.Empty;
            while (headerParser.TryRead<Common.Tokens.GeneralString>(out token)) mechanism += token;
            Mechanism = mechanism.ToLower();
        }

        /// <summary>
        /// Each access builds a new header instance.
        /// </summary>
        public static ContentTransferEncodingHeader Base64TransferEncodingHeader => new ContentTransferEncodingHeader(Tag, "base64");

        public static ContentTransferEncodingHeader QuotedPrintableTransferEncodingHeader => new ContentTransferEncodingHeader(Tag, "quoted-printable");

        public static ContentTransferEncodingHeader SevenBitTransferEncodingHeader => new ContentTransferEncodingHeader(Tag, "7bit");

        public ContentTransferEncodingHeader(string value)
            : this(Tag, value) { }
    }
}

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Stores the media type lower-cased, so the "multipart/" check does not depend on the case
    /// used in the message; parameters such as boundary and charset come from the attributes.
    /// </summary>
    public class ContentTypeHeader : InternetHeaderWithAttributes
    {
        public const string Tag = "Content-Type";
        public readonly string ContentType;

        /// <summary>
        /// The base value is the media type alone, without parameters.
        /// </summary>
        public override string BaseValue => ContentType;

        public string Boundary => Attributes["boundary"];

        public bool IsMultiPart => ContentType.StartsWith("multipart/");

        public string CharSet => Attributes["charset"];

        public ContentTypeHeader(string key, string value)
            : base(key, value)
        {
            var headerParser = new HeaderParser(value, true);
            ContentType = headerParser.Read<Common.Tokens.GeneralString>().ToLower();
            if (headerParser.TryRead<Common.Tokens.Semicolon>())
            {
                SetAttributes(headerParser.ReadAttributes());
            }
        }

        public ContentTypeHeader(string value)
            : this(Tag, value) { }

        public override string ToString()
        {
            return GetType().Name + "(" + Value + ")";
        }
    }
}

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Holds the parsed date in universal time, and IsValid tells whether a usable date was found.
    /// </summary>
    public class DateHeader : InternetHeader
    {
        public readonly DateTime T;
        public readonly bool IsValid;

        public DateHeader(DateTime argument)
            : base("Date", new Rfc822DateTimeConverter().FormatDateTime(argument))
        {
            // A default DateTime argument is marked invalid, though the header text is still
            // formatted from it.
            IsValid = argument != default;
            T = argument.ToUniversalTime();
        }

        public DateHeader(string key, string value)
            : base(key, value)
        {
            // Removes parenthesised comments such as a trailing "(UTC)" before parsing, so they do
            // not make the parse fail.
            value = new System.Text.RegularExpressions.Regex("\\([^\\)]+\\)").Replace(value, e => "");
            IsValid = DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out T);
        }
    }
}

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Parses the DKIM-Signature tag list; the a, c and h tags are split lazily on '-', '/' and ':'
    /// respectively.
    /// </summary>
    public class DkimSignatureHeader : InternetHeaderWithAttributes
    {
        readonly Lazy<string[]> _algorithm;
        readonly Lazy<string[]> _canons;
        readonly Lazy<string[]> _fields;

        public string[] Algorithm => _algorithm.Value;

        public string[] Canonicalization => _canons.Value;

        public string[] HeaderNames => _fields.Value;
        /// <summary>
        /// For a=rsa-sha256 the signature algorithm is "rsa" and the hash algorithm "sha256".
        /// </summary>
        public string SignatureAlgorithm => Algorithm.FirstOrDefault();
        public string HashAlgorithm => Algorithm.Skip(1).FirstOrDefault();
        /// <summary>
        /// A missing c tag gives "simple" for both; c=relaxed gives a relaxed header and a simple
        /// body.
        /// </summary>
        public string HeaderCanon => Canonicalization.FirstOrDefault() ?? "simple";
        public string BodyCanon => Canonicalization.Skip(1).FirstOrDefault() ?? "simple";

        public DkimSignatureHeader(string key, string value)
            : base(key, value)
        {
            SetAttributes(new HeaderParser(value, true).ReadAttributes());
            _algorithm = new Lazy<string[]>(() => ValidateSeparated("a", '-'));
            _canons = new Lazy<string[]>(() => ValidateSeparated("c", '/'));
            _fields = new Lazy<string[]>(() => ValidateSeparated("h", ':'));
        }

        public override string ToString() => GetType().Name + "(" + Attributes["d"] + ":" + Attributes["s"] + ")";

        string[] ValidateSeparated(string attribute, char separator)
        {
            var attributeValue = Attributes[attribute];
            // A missing tag yields an empty array rather than null, so the accessors above only
            // see empty sequences.
            return attributeValue == null ? new string[0] : attributeValue.Split(separator);
        }
    }
}

namespace Serialization.MIME.Headers
{
    public class FromHeader : ParticipantHeader
    {
        public FromHeader(string key, string value)
            : base(key, value) { }

        public FromHeader(string key, IEnumerable<MimeMailAddress> arguments)
            : base(key, arguments) { }

        public FromHeader(params MimeMailAddress[] arguments)
            : base("From", arguments) { }

        public FromHeader(string value)
            : base("From", value) { }
    }
}

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Stores the value with angle brackets and surrounding whitespace or line breaks removed from
    /// both ends, so " &lt;abc&gt;\r\n" becomes "abc".
    /// </summary>
    public abstract class IdentificationHeader : InternetHeader
    {
        public readonly string Identifier;
        protected static readonly char[] TrimableCharacters = new char[6] { '<', '>', ' ', '\t', '\r', '\n' };

        public IdentificationHeader(string key, string value)
            : base(key, value)
        {
            Identifier = value.Trim(TrimableCharacters);
        }
    }
}

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Stores the name and value as given; BaseValue defaults to the full value, and subclasses may
    /// narrow it.
    /// </summary>
    public abstract class InternetHeader : IMimeHeader
    {
        public string Name { get; }
        public string Value { get; }

        public virtual string BaseValue => Value;

        public InternetHeader(string key, string value)
        {
            Name = key;
            Value = value;
        }

        public override string ToString()
        {
            return Name + ": " + Value;
        }
    }
}

namespace Serialization.MIME.Headers
{
    public class SomeInternetHeader : InternetHeader
    {
        public SomeInternetHeader(string key, string value)
            : base(key, value) { }
    }
}

namespace Serialization.MIME.Headers
{
    public class ReplyToIdentificationHeader : IdentificationHeader
    {
        public ReplyToIdentificationHeader(string key, string value)
            : base(key, value) { }
    }
}

namespace Serialization.MIME.Headers
{
    public class ReturnPathHeader : IdentificationHeader
    {
        public ReturnPathHeader(string key, string value)
            : base(key, value) { }
    }
}

namespace Serialization.MIME.Headers
{
    /// <summary>
    /// Starts with an empty attribute collection; subclasses replace it wholesale with the parsed
    /// parameters.
    /// </summary>
    public class InternetHeaderWithAttributes : InternetHeader
    {
        public System.Collections.Specialized.NameValueCollection Attributes { get; private set; }

        public InternetHeaderWithAttributes(string key, string value)
            : base(key, value)
        {
            Attributes = new System.Collections.Specialized.NameValueCollection();
        }

        protected virtual void SetAttributes(System.Collections.Specialized.NameValueCollection collection)
        {
            Attributes = collection;
        }
    }
}

namespace Serialization.MIME.Headers
{
    public class MessageIdentificationHeader : IdentificationHeader
    {
        public MessageIdentificationHeader(string key, string value)
            : base(key, value) { }
    }
}

namespace Serialization.MIME.Headers
{
    public class MessageReferenceHeader : IdentificationHeader
    {
        public MessageReferenceHeader(string key, string value)
            : base(key, value) { }
    }
}

namespace Serialization.MIME.Headers
{
    public class MIMEVersionHeader : InternetHeader
    {
        public MIMEVersionHeader(string key, string value)
            : base(key, value) { }

        /// <summary>
        /// Builds the header with the fixed value "1.0".
        /// </summary>
        public MIMEVersionHeader()
            : this("MIME-Version", "1.0") { }
    }
}
