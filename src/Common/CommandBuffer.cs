/*
 * Accumulates raw client bytes in a fixed 4096-byte array and splits them into text lines, raw
 * line blocks or dot-terminated content. A producer calls GetBuffer, which first moves unread
 * bytes to the front of the array. It then writes into Buffer at the returned offset and calls
 * CommitBytes to advance the write position. ReadLine, ReadLines and ReadContent scan from the
 * read position with a small line-state machine and move the read position only past what they
 * consumed, so a partial line waits for a later call. Each of them needs the state NewLine on
 * entry and sets it back to NewLine before returning. ReadLine and PeekCurrent turn bytes into
 * text through NormalizeLine, which applies the editing keys and the non-ASCII handling chosen by
 * Settings.
 */
using Common.Exceptions;
using System;
using System.Diagnostics;
using System.Text;

namespace Common
{
    /// <summary>
    /// A buffer storing client commands.
    /// </summary>
    public class CommandBuffer
    {
        // Provide a reasonable default buffer size.
        public const int DefaultBufferSize = 4096;

        /// <summary>
        /// The raw command buffer array.
        /// </summary>
        public byte[] Buffer { get { return _buffer; } }

        /// <summary>
        /// The command buffer settings.
        /// </summary>
        public CommandBufferSettings Settings { get; set; }

        /// <summary>
        /// The current write position inside the buffer.
        /// </summary>
        public int WPosition { get { return _wpos; } }

        /// <summary>
        /// The available number of bytes, that can be committed.
        /// </summary>
        public int WCount { get { return _buffer.Length - _wpos; } }
        /// <summary>
        /// True while committed bytes remain unread, that is while the read position is behind the
        /// write position.
        /// </summary>
        public bool DataAvailable { get { return _rpos < _wpos; } }
        /// <summary>
        /// Counts only free space after the write position; space held by bytes already read is
        /// reclaimed by the next GetBuffer, so false here does not mean GetBuffer will find no
        /// room.
        /// </summary>
        public bool SpaceAvailable { get { return _wpos < _buffer.Length; } }

        /// <summary>
        /// The last used read position.
        /// </summary>
        public int RLast { get { return _rlast; } }

        /// <summary>
        /// The last used read length.
        /// </summary>
        public int RLength { get { return _rlength; } }


        /// <summary>
        /// Creates a new command buffer.
        /// </summary>
        public CommandBuffer()
        {
            Settings = new CommandBufferSettings();
            _buffer = new byte[DefaultBufferSize];
            // The read methods throw unless the state is NewLine on entry, so the buffer must
            // start in that state.
            _state = LineState.NewLine;
        }

        /// <summary>
        /// Calls to Trace, including the evaluation of their arguments such as the string.Format in
        /// CommitBytes, are left out of builds that do not define VERBOSE.
        /// </summary>
        [Conditional("VERBOSE")]
        private void Trace(string message) { Log.Debug("{0}", message); }

        /// <summary>
        /// Calls to Warning exist only in builds that define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        private void Warning(string message) { Log.Warning("{0}", message); }

        /// <summary>
        /// Compacts the array and returns the free region after the committed data: offset is the
        /// write position, count is the number of bytes that fit there, and the result is false
        /// when the array is full. For example, with read position 10 and write position 30, the 20
        /// unread bytes move to index 0 and the call returns offset 20 and count 4076. After such a
        /// move, a position taken earlier, such as RLast, no longer points at the same bytes.
        /// </summary>
        public bool GetBuffer(out int offset, out int count)
        {
            // Ensure not to override buffer content.
            if (0 < _rpos)
            {
                if (_rpos < _wpos)
                {
                    // Copy remaining bytes.
                    System.Array.Copy(_buffer, _rpos, _buffer, 0, _wpos - _rpos);
                    _wpos -= _rpos;
                    _rpos = 0;
                }
                else
                {
                    // Reset buffer.
                    _rpos = _wpos = 0;
                }
            }

            // Return buffer content.
            count = _buffer.Length - _wpos;
            offset = _wpos;
            return 0 < count;
        }

        /// <summary>
        /// Commits data after GetBuffer was executed and the data were written to the buffer.
        /// </summary>
        /// <param name="count">The number of bytes to commit.</param>
        public void CommitBytes(int count)
        {
            // Committing more bytes than remain after the write position throws and leaves both
            // positions unchanged.
            if (_wpos + count <= _buffer.Length)
            {
                _wpos += count;
                Trace(string.Format("M2473-30: command buffer commits {0} bytes.", count));
            }
            else
            { throw new ArgumentException("E2279-07: number of bytes exceeds buffer length."); }
        }

        /// <summary>
        /// Returns the next line as normalized text. It returns null when the unread data holds no
        /// complete line yet; nothing is consumed then, and a later call rescans from the same
        /// place. LF ends a line, and CR followed by LF ends it as one terminator. With CROnly, a
        /// CR ends the line at once. Without CROnly, a CR followed by any other byte keeps the line
        /// going and is later dropped by NormalizeLine.
        /// </summary>
        public string ReadLine()
        {
            string result = null;
            bool complete = false;
            ValidateEntryState();

            int i;
            int length = _wpos - _rpos;
            int endOfLine = 0, skip = 0;

            // The loop stops right after the first line end, so one call consumes at most one
            // line.
            for (i = 0; i < length && !complete; ++i)
            {
                int current = _buffer[_rpos + i];
                LineState nextState = _state;

                switch (_state)
                {
                    case LineState.NewLine:
                        if (13 == current)
                        {
                            // With CROnly a following LF is not part of the terminator, so the
                            // next call meets it at a line start and returns an empty string.
                            if (Settings.CROnly)
                            { nextState = LineState.NewLine; }
                            else
                            { nextState = LineState.EndOfLine; }
                        }
                        else if (10 == current)
                        { nextState = LineState.NewLine; }
                        else
                        { nextState = LineState.Content; }
                        break;

                    case LineState.Content:
                        if (13 == current)
                        {
                            if (Settings.CROnly)
                            { nextState = LineState.NewLine; }
                            else
                            { nextState = LineState.EndOfLine; }
                        }
                        else if (10 == current)
                        { nextState = LineState.NewLine; }
                        break;

                    case LineState.EndOfLine:
                        if (10 == current)
                        { nextState = LineState.NewLine; }
                        else
                        { nextState = LineState.Content; }
                        break;
                }

                // Entering NewLine completes a line even when coming from NewLine itself, so an LF
                // at the start of the data yields an empty line instead of being skipped.
                if (nextState != _state || LineState.NewLine == nextState)
                {
                    if (LineState.NewLine == nextState)
                    {
                        // endOfLine is the line length without its terminator, and skip is the
                        // number of bytes to consume. For the bytes a, b, CR, LF without CROnly,
                        // the LF at index 3 completes the line. The CR before it gives endOfLine
                        // 2, skip is 4, and the call returns "ab".
                        endOfLine = (0 < i && 13 == _buffer[_rpos + i - 1]) ? i - 1 : i;
                        skip = i + 1;
                        complete = true;
                    }

                    _state = nextState;
                }
            }

            if (complete)
            {
                _rlast = _rpos;
                _rlength = endOfLine;
                result = NormalizeLine(_buffer, _rpos, endOfLine);

                _rpos += skip;
            }
            else
            { result = null; }

            _state = LineState.NewLine;
            return result;
        }

        /// <summary>
        /// Returns all unread bytes as normalized text without moving the read position, so a line
        /// not yet terminated is included.
        /// </summary>
        public string PeekCurrent()
        {
            return NormalizeLine(_buffer, _rpos, _wpos - _rpos);
        }

        /// <summary>
        /// Copies whole lines ending in CR LF from the unread data into output, starting at
        /// offset0. It sets count to the number of bytes written and returns true when that is more
        /// than zero. A bare LF does not end a line here. The read position moves past the last
        /// complete line, so a partial line stays for a later call.
        /// </summary>
        public bool ReadLines(byte[] output, int offset0, ref int count)
        {
            ValidateEntryState();

            int i;
            int offset = offset0;
            // Only indexes below count minus 2 are scanned: with count 10 at most 8 bytes are
            // examined, and a copied line plus its added LF never exceeds the bytes scanned plus
            // one, so it fits in the output.
            int countToRead = count;

            int length = _wpos - _rpos;
            int lastCopyPos = 0, lastReadPos = 0;

            // We need two bytes more to be on the safe side.
            for (i = 0; i < length && i + 2 < countToRead; ++i)
            {
                int current = _buffer[_rpos + i];
                LineState nextState = _state;

                switch (_state)
                {
                    case LineState.NewLine:
                        if (13 == current)
                        { nextState = LineState.EndOfLine; }
                        else
                        { nextState = LineState.Content; }
                        break;

                    case LineState.Content:
                        if (13 == current)
                        { nextState = LineState.EndOfLine; }
                        break;

                    case LineState.EndOfLine:
                        if (10 == current)
                        { nextState = LineState.NewLine; }
                        else
                        { nextState = LineState.Content; }
                        break;
                }

                if (nextState != _state)
                {
                    if (LineState.NewLine == nextState)
                    {
                        // Got line, copy to output.
                        if (lastCopyPos + 1 < i)
                        {
                            // The copied range runs from the line start to just before the LF, so
                            // it keeps the CR and the LF written after it restores the CR LF pair;
                            // for a, CR, LF it copies a and CR.
                            Array.Copy(_buffer, _rpos + lastCopyPos, output, offset, i - lastCopyPos);
                            offset += i - lastCopyPos;

                            if (Settings.CROnly)
                            {
                                output[offset++] = 10;
                            }
                            else
                            {
                                output[offset++] = 10;
                            }
                        }

                        // Both marks move past the LF also for a line with nothing before its CR,
                        // so such empty lines are consumed but never copied.
                        lastCopyPos = lastReadPos = i + 1;
                    }

                    _state = nextState;
                }
            }

            count = offset - offset0;
            // Bytes after the last complete line stay unread for the next call.
            _rpos += lastReadPos;

            _state = LineState.NewLine;
            return 0 < count;
        }

        /// <summary>
        /// Reads a block of lines ended by a line holding only a dot, that is dot, CR, LF at a line
        /// start; only CR LF ends a line. The result is true only once that terminator is reached,
        /// and the terminator is consumed but not copied. Before that, the bytes copied and
        /// consumed are those in front of the start of the latest line that began with a byte other
        /// than a dot or CR. Scanning stops after count bytes, so a larger block arrives over
        /// several calls.
        /// </summary>
        public bool ReadContent(byte[] output, int offset, ref int count, bool binary = false)
        {
            ValidateEntryState();

            int i;
            int countToRead = count;

            int length = _wpos - _rpos;
            int forwardReadOffset = 0, outputOffset = 0;
            bool isComplete = false, eodMarkerIsS01 = false;

            for (i = 0; i < length && i < countToRead && !isComplete; ++i)
            {
                int current = _buffer[_rpos + i];
                LineState nextState = _state;

                switch (_state)
                {
                    case LineState.NewLine:
                        // In binary mode the state never leaves NewLine and both offsets follow
                        // the scan index, so no terminator is recognized and the call returns
                        // false.
                        if (binary)
                        {
                            // We are in defined-length block mode, appending lines is disabled.
                            forwardReadOffset = outputOffset = i;
                        }
                        else if (46 == current)
                        { nextState = LineState.DotAtStartOfLine; }
                        else if (13 == current)
                        { nextState = LineState.EndOfLine; }
                        else
                        { nextState = LineState.Content; }
                        break;

                    case LineState.Content:
                        if (13 == current)
                        { nextState = LineState.EndOfLine; }
                        break;

                    case LineState.DotAtStartOfLine:
                        // A dot at a line start followed by CR arms the terminator; any other byte
                        // after the dot makes the line an ordinary one.
                        if (13 == current)
                        {
                            eodMarkerIsS01 = true;
                            nextState = LineState.EndOfLine;
                        }
                        else
                        { nextState = LineState.Content; }
                        break;

                    case LineState.EndOfLine:
                        if (10 == current)
                        { nextState = LineState.NewLine; }
                        else
                        {
                            // A CR not followed by LF disarms a pending terminator.
                            eodMarkerIsS01 = false;
                            nextState = LineState.Content;
                        }
                        break;
                }

                if (nextState != _state)
                {
                    // The start of a new ordinary line marks every byte before it as finished,
                    // ready to be copied and consumed.
                    if (LineState.NewLine == _state && LineState.Content == nextState)
                    {
                        forwardReadOffset = outputOffset = i;
                    }

                    // At the LF of dot, CR, LF the dot lies two bytes back. For a, b, CR, LF, dot,
                    // CR, LF, the LF at index 6 gives 7 bytes consumed and 4 bytes copied: a, b,
                    // CR, LF.
                    if (eodMarkerIsS01 && LineState.EndOfLine == _state && LineState.NewLine == nextState)
                    {
                        isComplete = true;
                        forwardReadOffset = i + 1;
                        outputOffset = i - 2;
                    }
                    
                    _state = nextState;
                }
            }

            Array.Copy(_buffer, _rpos, output, offset, outputOffset);
            count = outputOffset;

            _rpos += forwardReadOffset;
            _state = LineState.NewLine;
            Trace(string.Format("M2473-31: content has {0} bytes.", count));
            return isComplete;
        }

        /// <summary>
        /// Drops all buffered bytes and puts the state back to NewLine.
        /// </summary>
        public void Clear()
        {
            _rpos = _wpos = 0;
            _state = LineState.NewLine;
        }

        /// <summary>
        /// Throws InvalidOperationException unless the state is NewLine, which every read method
        /// sets before it returns.
        /// </summary>
        private void ValidateEntryState()
        {
            if (LineState.NewLine != _state)
            { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// Converts raw line bytes into text. DEL and backspace remove the last character. ESC
        /// either clears the line, when EscapeClears is set, or starts an escape sequence that is
        /// skipped. Tab and bytes 32 to 126 are appended as characters, and other control bytes, CR
        /// and LF among them, are dropped. Bytes of 128 and above follow Settings.Normalization.
        /// </summary>
        private string NormalizeLine(byte[] buffer, int offset, int count)
        {
            // state 0 is plain text, 1 follows ESC, 2 follows ESC O, and 3 is inside a multi-byte
            // UTF-8 character.
            int state = 0;
            int buchar = 0, supplement = 0;
            var line = new StringBuilder();

            for (int pos = 0; pos < count; ++pos)
            {
                byte current = buffer[offset + pos];

                switch (state)
                {
                    case 0:
                        if (127 == current || 8 == current)
                        {
                            // delete or backspace
                            if (0 < line.Length)
                            { line.Remove(line.Length - 1, 1); }
                        }
                        else if (27 == current)
                        {
                            // ESC character.
                            if (Settings.EscapeClears)
                            { line.Clear(); }
                            else
                            { state = 1; }
                        }
                        else if (32 <= current || 9 == current)
                        {
                            if (128 <= current)
                            {
                                // An extended ASCII or unicode character.
                                switch (Settings.Normalization)
                                {
                                    case CommandBufferNormalization.IgnoreNonAscii:
                                        // Leave out character.
                                        break;

                                    case CommandBufferNormalization.FailNonAscii:
                                        throw new CommandBufferException(String.Format("E2643-15: command buffer input byte {0} was not accepted.", current.ToString("X2")));

                                    case CommandBufferNormalization.Unicode:
                                        state = 3;
                                        // The lead byte's low five bits start the code point, and
                                        // supplement counts the continuation bytes still due.
                                        buchar = (current & 0x1F);

                                        // A byte matching none of the lead patterns, such as a
                                        // lone continuation byte from 0x80 to 0xBF, throws.
                                        if (0xC0 == (current & 0xE0))
                                        {
                                            // 2 bytes
                                            supplement = 1;
                                        }
                                        else if (0xE0 == (current & 0xF0))
                                        {
                                            // 3 bytes
                                            supplement = 2;
                                        }
                                        else if (0xF0 == (current & 0xF1))
                                        {
                                            // 4 bytes
                                            supplement = 3;
                                        }
                                        else
                                        { throw new CommandBufferException(String.Format("E2643-14: command buffer input byte {0} was not accepted.", current.ToString("X2"))); }
                                        break;
                                }
                            }
                            else
                            { line.Append((char)current); }
                        }
                        break;

                    case 1:
                        // The byte after ESC is always dropped; when it is O, one more byte is
                        // dropped, so ESC O A removes all three bytes.
                        if ('O' == current)
                        { state = 2; }
                        else
                        { state = 0; }
                        break;

                    case 2:
                        // Escape sequence: single char after O.
                        state = 0;
                        break;

                    case 3:
                        // Each continuation byte adds six bits: C3 A9 starts with 0x03, and (0x03
                        // << 6) | 0x29 gives 0xE9. A character still incomplete at the end of the
                        // line is not appended.
                        buchar = (buchar << 6) | (current & 0x3F);

                        if (0 == --supplement)
                        {
                            Log.Debug("M2643-12: command buffer received unicode character U-{0:X4}.", buchar);
                            line.Append((char)buchar);
                            state = 0;
                        }
                        break;
                }
            }

            return line.ToString();
        }

        private enum LineState
        {
            NewLine,
            Content,
            EndOfLine,
            DotAtStartOfLine,
            EndOfDotLine,
            NewLineAfterDot
        }

        private enum Result
        {
            Continue,
            Stop,
            Done
        }

        /// <summary>
        /// Holds the buffer data.
        /// </summary>
        private readonly byte[] _buffer;

        // The read and write positions inside the buffer.
        private int _rpos;
        private int _wpos;

        private LineState _state;

        /// <summary>
        /// Set only by ReadLine when a line completes: the offset of the raw line in Buffer and its
        /// length without the terminator.
        /// </summary>
        private int _rlast;
        private int _rlength;
    }
}
