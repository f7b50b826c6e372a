/*
 * Reads BER data from a byte array or a stream by parsing each top-level element whole into a
 * BERNode tree and then walking that tree. A stack of containers, each with the index of its next
 * child, tracks the position, and a constructed element is only pushed on the following Read so
 * that Skip can cancel the step. From a stream, exactly one element's octets are copied by
 * following its identifier, length and, for indefinite length, its nested elements up to the
 * end-of-contents marker. Typed helpers build tag and primitive checks on top of Read, and enums
 * for tag class, tag mode and parse events sit alongside.
 */
namespace Serialization.BER
{
    using System;

    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Reads BER elements one at a time, in document order. Read returns the tag of the next
    /// element and sets Node to it; a constructed element is entered by the next Read (unless
    /// Skip is called), and its end is returned as Tag.EndTag. The end of the input is returned
    /// as Tag.EndTag too.
    /// </summary>
    public class BERReader
    {
        /// <summary>
        /// Array source; exactly one of _data and _stream is set, by whichever constructor ran, and
        /// both reject null.
        /// </summary>
        private readonly byte[] _data;
        private readonly Stream _stream;
        /// <summary>
        /// Position in _data at which the next top-level element is parsed; reaching _data.Length
        /// ends the input.
        /// </summary>
        private int _offset;
        /// <summary>
        /// Containers being walked, innermost on top; empty means the reader sits between top-level
        /// elements.
        /// </summary>
        private readonly Stack<Level> _levels = new Stack<Level>();
        /// <summary>
        /// Constructed element just returned by Read, whose children become a new level on the
        /// following Read; Skip clears it.
        /// </summary>
        private BERNode _enter;

        /// <summary>
        /// One open container and the index of its next child to return.
        /// </summary>
        private sealed class Level
        {
            public BERNode Container;
            public int Index;
        }

        public BERReader(byte[] data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
        }

        /// <summary>
        /// Reads elements from a stream, taking each top-level element whole from the current
        /// position; nothing behind the element is read.
        /// </summary>
        public BERReader(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        /// <summary>
        /// The element last read; after an end tag, the element that was closed.
        /// </summary>
        public BERNode Node { get; private set; }

        public Tag Read()
        {
            // Entry happens here rather than when the element was returned, so Skip called between
            // the two Reads can cancel it.
            if (_enter != null)
            {
                _levels.Push(new Level { Container = _enter });
                _enter = null;
            }

            BERNode node;
            // No open container: fetch the next top-level element, where null means the input is
            // used up.
            if (_levels.Count == 0)
            {
                node = ReadTopLevel();
                if (node == null)
                {
                    Node = null;
                    return Tag.EndTag;
                }
            }
            else
            {
                var level = _levels.Peek();
                // All children returned: close the container and report its end with Node pointing
                // back at it. E.g. SEQUENCE {INTEGER, OCTET STRING} reads as SEQUENCE, INTEGER,
                // OCTET STRING, then EndTag once Index reaches 2.
                if (level.Index >= level.Container.Nodes.Count)
                {
                    _levels.Pop();
                    Node = level.Container;
                    return Tag.EndTag;
                }
                node = level.Container.Nodes[level.Index++];
            }

            Node = node;
            if (node.Tag.IsConstructed)
            {
                _enter = node;
            }
            return node.Tag;
        }

        /// <summary>
        /// Reads the next element and requires the given tag.
        /// </summary>
        public Tag Read(Tag expected)
        {
            var tag = Read();
            if (tag != expected)
            {
                throw new BERException($"E2041-60: expected BER element {expected}, found {(tag.IsEndTag ? "end of element" : tag.ToString())}.");
            }
            return tag;
        }

        /// <summary>
        /// Leaves the children of the constructed element just read unread.
        /// </summary>
        public void Skip()
        {
            // Only a pending entry is cancelled; the children are then never returned and no end
            // tag is reported for this element, so the next Read returns its sibling.
            _enter = null;
        }

        public void ReadStartSequence()
        {
            Read(UniversalTags.SEQUENCE);
        }

        public void ReadStartElement(Tag tag)
        {
            Read(tag);
        }

        public void ReadEndElement()
        {
            // Throws if any child of the current container is still unread, since Read returns
            // that child instead of the end.
            var tag = Read();
            if (!tag.IsEndTag)
            {
                throw new BERException($"E2041-61: expected the end of a BER element, found {tag}.");
            }
        }

        public int ReadInt32()
        {
            return ReadPrimitive().GetInt32();
        }

        public long ReadInt64()
        {
            return ReadPrimitive().GetInt64();
        }

        public byte[] ReadOctetString()
        {
            return ReadPrimitive().Value;
        }

        public string ReadUTF8String()
        {
            return ReadPrimitive().GetUTF8String();
        }

        public ObjectIdentifier ReadObjectIdentifier()
        {
            return ReadPrimitive().GetObjectIdentifier();
        }

        /// <summary>
        /// Any primitive tag is accepted here; the expected type is left to the conversion called
        /// on the returned node.
        /// </summary>
        private BERNode ReadPrimitive()
        {
            var tag = Read();
            if (tag.IsEndTag)
            {
                throw new BERException("E2041-62: a BER element was expected, found the end of its container.");
            }
            // By the time this throws, Read has already set _enter, so a later Read would enter
            // this element.
            if (tag.IsConstructed)
            {
                throw new BERException($"E2041-63: a primitive BER element was expected, found {tag}.");
            }
            return Node;
        }

        private BERNode ReadTopLevel()
        {
            // Array input: elements are parsed one after another until _offset reaches the end of
            // the array.
            if (_data != null)
            {
                if (_offset >= _data.Length)
                {
                    return null;
                }
                return BERNode.Parse(_data, ref _offset, _data.Length, 0);
            }

            // Stream input: an end of stream before any identifier octet yields null and ends the
            // input; otherwise the complete element's bytes are parsed.
            var bytes = ReadElementBytes(_stream, true);
            if (bytes == null)
            {
                return null;
            }
            return BERNode.Parse(bytes);
        }

        /// <summary>
        /// Copies one whole element (identifier, length, content) from the stream.
        /// </summary>
        private static byte[] ReadElementBytes(Stream stream, bool allowEnd)
        {
            // Collects identifier, length and content octets so the result can be parsed as one
            // standalone element.
            var ms = new MemoryStream();
            int b = stream.ReadByte();
            if (b < 0)
            {
                if (allowEnd)
                {
                    return null;
                }
                throw new BERException("E2041-64: BER stream is truncated (tag expected).");
            }
            ms.WriteByte((byte)b);
            // Bit 0x20 of the identifier marks a constructed encoding; only constructed elements
            // may use indefinite length.
            bool constructed = 0 != (b & 0x20);
            // All five low bits set means the tag number follows in extra octets, each with bit
            // 0x80 set except the last; e.g. 1F 81 05 copies 81, then stops after 05.
            if (0x1f == (b & 0x1f))
            {
                do
                {
                    b = NextByte(stream);
                    ms.WriteByte((byte)b);
                } while (0 != (b & 0x80));
            }

            // A length octet below 0x80 is the length itself (short form).
            int lb = NextByte(stream);
            ms.WriteByte((byte)lb);
            // Indefinite length: copy inner elements whole, recursing for nested ones, until the
            // two-octet end-of-contents 00 00 is copied at this level. E.g. 30 80 02 01 05 00 00
            // copies 02 01 05, then 00 00, and returns all seven bytes.
            if (lb == 0x80)
            {
                if (!constructed)
                {
                    throw new BERException("E2041-38: indefinite length on a primitive BER element.");
                }
                while (true)
                {
                    // allowEnd is false here, so a stream ending before 00 00 throws instead of
                    // returning null.
                    var inner = ReadElementBytes(stream, false);
                    ms.Write(inner, 0, inner.Length);
                    if (inner.Length == 2 && inner[0] == 0 && inner[1] == 0)
                    {
                        break;
                    }
                }
                return ms.ToArray();
            }

            long length = lb;
            // Long form: the low seven bits count the big-endian length octets, at most four. E.g.
            // 82 01 2C gives count 2 and length 0x012C = 300.
            if (lb > 0x80)
            {
                int count = lb & 0x7f;
                if (count > 4)
                {
                    throw new BERException("E2041-35: BER length of " + count + " octets is not supported.");
                }
                length = 0;
                for (int i = 0; i < count; ++i)
                {
                    b = NextByte(stream);
                    ms.WriteByte((byte)b);
                    length = (length << 8) | (uint)b;
                }
                // Four octets can reach 0xFFFFFFFF, beyond int range; e.g. 84 80 00 00 00 is
                // 2147483648 and is rejected.
                if (length > int.MaxValue)
                {
                    throw new BERException("E2041-37: BER length " + length + " is too large.");
                }
            }

            // Content is copied in chunks of up to 4096 bytes; Stream.Read may return fewer, so
            // the loop runs until left is zero. E.g. 10000 bytes take at least three reads.
            var buffer = new byte[4096];
            long left = length;
            while (left > 0)
            {
                int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                // Zero bytes from Stream.Read means the stream ended before the content was
                // complete.
                if (n <= 0)
                {
                    throw new BERException($"E2041-65: BER stream is truncated ({left} of {length} content bytes missing).");
                }
                ms.Write(buffer, 0, n);
                left -= n;
            }
            return ms.ToArray();
        }

        private static int NextByte(Stream stream)
        {
            // ReadByte returns -1 at end of stream, which inside a tag or length is a truncation.
            int b = stream.ReadByte();
            if (b < 0)
            {
                throw new BERException("E2041-66: BER stream is truncated inside a tag or length.");
            }
            return b;
        }
    }

    public enum TLVParseEvent
	{
		ERROR,
		READ,
		ENTER,
		LEAVE,
		VALUE,
        EOF,
	}

	/// <summary>
	/// Declared in X.690 class order, so each member's value equals its two-bit class number,
	/// UNIVERSAL 0 through PRIVATE 3.
	/// </summary>
	public enum TagClass
	{
		UNIVERSAL,
		APPLICATION,
		CONTEXT,
		PRIVATE
	}

	public enum TagMode
	{
		X690,
		EMV
	}	
}
