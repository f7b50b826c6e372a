/*
 * Decodes a chunked request body with a byte-level state machine and forwards only the chunk
 * payload to the request's ProcessContent. Each ProcessData call consumes exactly one byte, except
 * in the data state, where it takes as many bytes as both the buffer and the current chunk allow.
 * The caller must therefore keep calling while j is below its limit and IsCompleted is false. A
 * zero-length chunk sets _terminated, which sends the following CR LF to completion instead of to
 * another length prefix.
 */
using System;
using System.Globalization;
using System.Text;

using Communication.Server.HTTP.Implementation;

namespace Communication.Server.HTTP.Readers
{
    internal class ChunkedReader : HttpContentReader
    {
        private enum ChunkedState
        {
            lengthprefix,
            separator11,
            separator12,
            data,
            separator22,
            separator21,
            trailer,
            separator31,
            separator32,
            completed
        }

        /// <summary>
        /// This counts the hex length bytes collected in _header for the current chunk, and it is
        /// reset before each new prefix.
        /// </summary>
        private int _headerPosition;
        private ChunkedState _chunkstate;
        private long _chunklength;
        private long _chunkremaining;
        private HttpLocalRequest _request;
        /// <summary>
        /// This is set once the zero-length chunk is seen, so separator21 moves on to the end
        /// rather than to another chunk.
        /// </summary>
        private bool _terminated;

        private readonly byte[] _header = new byte[256];

        public override bool IsCompleted => _chunkstate == ChunkedState.completed;

        public ChunkedReader(HttpLocalRequest request)
        {
            _request = request;
        }

        private void Trace(string format, params object[] args)
        {
        }

        private void SetState(ChunkedState newstate)
        {
            if (_chunkstate != newstate)
            {
                Trace("{0} -> {1}", _chunkstate, newstate);
                _chunkstate = newstate;
            }
        }

        /// <summary>
        /// limit marks the end of the caller's bytes, and only the data state reads past j.
        /// </summary>
        public override void ProcessData(byte[] buffer, ref int j, int bytes)
        {
            var limit = j + bytes;

            if (_chunkstate == ChunkedState.lengthprefix)
            {
                // Length digits build up until CR arrives; for example, "1A" followed by CR parses
                // as hex to 26.
                var c = buffer[j++];
                if (c == '\r')
                {
                    var s = Encoding.UTF8.GetString(_header, 0, _headerPosition);
                    // If parsing fails, the out value is 0, so the chunk is treated like the
                    // final, zero-length one.
                    Int64.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                        out _chunkremaining);
                    _chunklength = _chunkremaining;

                    Trace("starting chunk {0}", _chunklength);

                    SetState(ChunkedState.separator11);
                }
                else
                {
                    // This guards the fixed 256-byte prefix buffer from overflow.
                    if (_headerPosition >= _header.Length)
                        throw new Exception("chunked header too long (1).");
                    _header[_headerPosition++] = c;
                }
            }
            else if (_chunkstate == ChunkedState.separator11)
            {
                var c = buffer[j++];
                if (c == '\n')
                {
                    // A chunk of length 0, as in "0\r\n\r\n", ends the body after its closing CR
                    // LF.
                    if (0 < _chunklength)
                        SetState(ChunkedState.data);
                    else
                    {
                        _terminated = true;
                        SetState(ChunkedState.separator21);
                    }
                }
                else
                {
                    throw new Exception("unexpected characted in chunked header (2).");
                }
            }
            else if (_chunkstate == ChunkedState.data)
            {
                // The int cast is safe because count is replaced only when _chunkremaining is
                // smaller than it. For example, with 10 bytes left in the buffer and 26 in the
                // chunk, 10 are forwarded, 16 remain and the state is unchanged.
                var count = limit - j;
                if (count > _chunkremaining) count = (int) _chunkremaining;

                Trace("read {0} ...", count);

                _request.ProcessContent(buffer, j, count);
                j = j + count;
                _chunkremaining -= count;

                if (_chunkremaining == 0) SetState(ChunkedState.separator21);
            }
            else if (_chunkstate == ChunkedState.separator21)
            {
                var c = buffer[j++];
                if (c == '\r')
                {
                    if (!_terminated)
                        SetState(ChunkedState.separator22);
                    else
                        SetState(ChunkedState.separator32);
                }
                else
                {
                    throw new Exception("unexpected characted in chunked header (3).");
                }
            }
            else if (_chunkstate == ChunkedState.separator22)
            {
                var c = buffer[j++];
                if (c == '\n')
                {
                    // Clearing the prefix position lets the next length be parsed from an empty
                    // header.
                    _headerPosition = 0;
                    _chunkremaining = 0;
                    SetState(ChunkedState.lengthprefix);
                }
                else
                {
                    throw new Exception("unexpected characted in chunked header (4).");
                }
            }
            else if (_chunkstate == ChunkedState.separator31)
            {
                var c = buffer[j++];
                if (c == '\r')
                {
                    SetState(ChunkedState.separator32);
                }
                else
                {
                    throw new Exception("unexpected characted in chunked header (3).");
                }
            }
            else if (_chunkstate == ChunkedState.separator32)
            {
                var c = buffer[j++];
                if (c == '\n')
                {
                    SetState(ChunkedState.completed);
                }
            }
        }
    }
}
