/*
 * Pull-parses a byte array of BER tag-length-value data, one event per call. Each Read first
 * unwinds finished elements from a stack of open elements, then runs a byte-by-byte state machine
 * over the next tag and length header. Constructed elements are reported as ENTER and later as
 * LEAVE when the position reaches their end. Primitives are reported as VALUE; Value copies the
 * top element's content before the next Read skips it. Input must be set before Read.
 */
using System.Collections.Generic;

namespace Serialization.BER
{
    public class TLVParserBase
    {
        #region Properties
        public TagMode Mode { get; set; }

        public Tag Tag { get; private set; }

        public TLVParseEvent Event { get; private set; }

        public byte[] Input { get => _data; set => SetData(value); }

        public byte[] Value { get => GetValue(); }
        #endregion

        public TLVParserBase()
        {
            _stack = new Stack<Bucket>();
        }
        #region PublicMethods
        public bool Read()
        {
            Event = TLVParseEvent.READ;
            // A primitive on top was reported by the previous call, so its content is skipped by
            // jumping to its limit. A constructed element is left only once the position reaches
            // its limit; otherwise its next child is parsed.
            while (0 < _stack.Count)
            {
                var b = _stack.Peek();
                if (b.Tag.IsConstructed)
                {
                    if (b.Limit <= _position)
                    {
                        Tag = b.Tag;
                        _stack.Pop();
                        Event = TLVParseEvent.LEAVE;
                    }
                    break;
                }
                else
                {
                    _position = b.Limit;
                    _stack.Pop();
                }
            }
            // The increment still runs after an event is set, so on ENTER or VALUE the position
            // ends on the first content byte. E.g. 30 03 02 01 05 gives ENTER (position 2), VALUE
            // with Value 05, LEAVE, then EOF.
            for (; (_position < _data.Length)
                 && (TLVParseEvent.READ == Event)
                 ; _position++)
            {
                var step = 0;
                var b = _data[_position];
                switch (_state)
                {
                    case State.Initial:
                        {
                            _tagStart = _position;
                            // All five low bits set means the tag continues in following bytes,
                            // the last of which has its high bit clear.
                            if (0x1f == (0x1f & b))
                            {
                                _state = State.AdditionalTagBytes;
                            }
                            else
                            {
                                Tag = Tag.Parse(Mode, _data, _tagStart, 1);
                                _state = State.LengthField0;
                            }
                            break;
                        }
                    case State.AdditionalTagBytes:
                        {
                            if (0 == (0x80 & b))
                            {
                                Tag = Tag.Parse(Mode, _data, _tagStart, _position - _tagStart + 1);
                                _state = State.LengthField0;
                            }
                            break;
                        }
                    case State.LengthField0:
                        {
                            if (0 == (0x80 & b))
                            {
                                _length = (int)b;
                                step = 1;
                            }
                            else
                            {
                                // Long form: the low bits give the count of big-endian length
                                // bytes that follow.
                                _lengthBytes = (int)b & 0x3f;
                                _length = 0;
                                _state = State.LengthFieldN;
                            }
                            break;
                        }
                    case State.LengthFieldN:
                        {
                            _length <<= 8;
                            _length |= (int)b;
                            if (0 == --_lengthBytes)
                            {
                                step = 1;
                            }
                            break;
                        }
                }
                switch (step)
                {
                    case 1:
                        {
                            _stack.Push(new Bucket(Tag, _position + 1, _length));
                            _state = State.Initial;
                            Event = Tag.IsConstructed ? TLVParseEvent.ENTER : TLVParseEvent.VALUE;
                            break;
                        }
                }
            }
            // EOF only when all input is consumed at an element boundary with nothing left open.
            // Running out mid-header or inside an element leaves READ, so Read returns false.
            if (TLVParseEvent.READ == Event && _position == _data.Length && State.Initial == _state && 0 == _stack.Count)
            {
                Event = TLVParseEvent.EOF;
            }
            switch (Event)
            {
                case TLVParseEvent.ENTER: break;
                case TLVParseEvent.LEAVE: break;
                case TLVParseEvent.VALUE: break;
                default:
                    return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// One open element: Offset is its first content byte and Limit is one past its last.
        /// </summary>
        private struct Bucket
        {
            public Tag Tag { get; }
            public int Limit { get; }
            public int Offset { get; }

            public Bucket(Tag tag, int offset, int length)
            {
                Tag = tag;
                Offset = offset;
                Limit = offset + length;
            }
        }

        #region PrivateMethods
        /// <summary>
        /// Resets the header state machine and position; the stack of open elements is not cleared
        /// here.
        /// </summary>
        private void SetData(byte[] value)
        {
            _state = State.Initial;
            _data = value;
            _position = 0;
        }

        /// <summary>
        /// Returns null when no element is open. Otherwise returns the top element's content, cut
        /// to the bytes actually present, or empty if it starts past the end.
        /// </summary>
        private byte[] GetValue()
        {
            byte[] result = null;
            if (0 < _stack.Count)
            {
                var bucket = _stack.Peek();
                int count = bucket.Limit - bucket.Offset;
                if (bucket.Offset + count > _data.Length)
                {
                    if (bucket.Offset > _data.Length)
                    {
                        count = 0;
                    }
                    else
                    {
                        count = _data.Length - bucket.Offset;
                    }
                }
                result = new byte[count];
                System.Array.Copy(_data, bucket.Offset, result, 0, count);
            }
            return result;
        }

        enum State
        {
            Initial, AdditionalTagBytes, LengthField0, LengthFieldN, Emit
        }
        #endregion
        #region PrivateFields
        byte[] _data;
        /// <summary>
        /// _position is the next byte to examine; _tagStart is the first byte of the tag being
        /// read.
        /// </summary>
        int _tagStart, _position;
        /// <summary>
        /// Length bytes still to read, and the length accumulated so far.
        /// </summary>
        int _lengthBytes, _length;
        State _state;
        Stack<Bucket> _stack;
        #endregion
    }
}
