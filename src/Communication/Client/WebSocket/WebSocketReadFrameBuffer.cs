using System;
using System.Linq;

using Communication.Client.WebSocket.Abstract;

namespace Communication.Client.WebSocket {
    /// <summary>Holds the bytes received from a WebSocket so far.</summary>

    public class WebSocketReadFrameBuffer : WebSocketFrameBuffer
        {
            /// <summary>
            /// Lazily parsed header of the frame at the start of the buffer; a null value means not
            /// enough bytes have arrived yet to parse it.
            /// </summary>
            private Lazy<WebSocketFrameHeader> _currentframe;

            public WebSocketReadFrameBuffer()
                {
                    InvalidateCurrentFrame();
                }

            /// <summary>Indicates whether all bytes of the current frame are present in the buffer.</summary>
            public bool IsFrameComplete { get { return GetIsFrameComplete(); } }

            /// <summary>Indicates whether the current frame is at its end and has no more bytes to read.</summary>
            public bool IsAtEof { get { return GetIsAtEof(); } }

            public WebSocketFrameHeader CurrentFrame { get { return _currentframe.Value; } }

            /// <summary>Appends bytes to the end of the buffer.</summary>
            public void Write(byte[] buffer, int offset, int count)
                {
                    long oldposition = this.Position;
                    try
                        {
                            if (0 < count)
                                {
                                    Position = Length;
                                    Buffer.Write(buffer, offset, count);
                                    // A header that parsed as null may now be complete, so a fresh
                                    // lazy is created to retry parsing on the next access.
                                    if (_currentframe.IsValueCreated && _currentframe.Value == null) {
                                        InvalidateCurrentFrame();
                                    }
                                }
                        }
                    finally
                        {
                            // Appending never moves the read position; callers keep reading from
                            // where they were.
                            Position = oldposition;
                        }
                }

            /// <summary>Reads bytes from the buffer until its exhausted.</summary>
            public int Read(byte[] buffer, int offset, int count)
                {
                    int result;

                    WebSocketFrameHeader currentframe = CurrentFrame;
                    if (currentframe != null)
                        {
                            // Check that the frame is complete in the buffer.
                            Check(currentframe.Limit <= Length);
                            // Return only up to the limit of the current frame.
                            long limit = currentframe.PayloadOffset + currentframe.PayloadLength;
                            // Example: a 2-byte header and a 10-byte payload give a limit of 12;
                            // at position 5 at most 7 bytes are returned.
                            long remaining = limit - Position;
                            count = (int)Math.Min(remaining, (long)count);
                            // Index into the payload, so the masking key stays aligned when a
                            // frame is read in several calls.
                            long payloadindex = Position - currentframe.PayloadOffset;
                            // Read the payload bytes.
                            result = Buffer.Read(buffer, offset, count);
                            Check(result == count);
                            // Apply any masking key if masked data.
                            if (currentframe.IsMasked)
                                {
                                    // Unmasking uses the payload index modulo 4, so key byte i%4
                                    // applies to payload byte i whatever the read offset.
                                    for (long i = payloadindex, ie = payloadindex + result; i < ie; i++)
                                        {
                                            buffer[offset - payloadindex + i] ^= currentframe.MaskingKey[i % 4];
                                        }
                                }
                        }
                    else
                        {
                            result = 0;
                        }
                    return result;
                }

            /// <summary>Returns the content of the current frame starting at the current buffer position.</summary>
            public byte[] ReadContent()
                {
                    byte[] result;

                    if (CurrentFrame != null)
                        {
                            // The current frame must be complete before its content is copied out.
                            Check(CurrentFrame.Limit <= Length);
                            // Copies everything from the current position to the frame limit, so a
                            // partly read frame yields only its remaining bytes.
                            int chunkcount = (int)(CurrentFrame.Limit - Position);
                            result = new byte[chunkcount];
                            Read(result, 0, chunkcount);
                        }
                    else
                        {
                            /// Nothing to read; return am empty array.
                            result = new byte[0];
                        }

                    return result;
                }

            /// <summary>
            /// Removes all the bytes of the (complete) current frame leaving just the bytes following it.
            /// </summary>
            public void ClearFrame()
                {
                    long newlength = 0;
                    if (CurrentFrame != null)
                        {
                            // The frame must have been read to its end before it can be dropped.
                            Check(CurrentFrame.Limit == Position);
                            // The current frame must be complete.
                            Check(CurrentFrame.Limit <= Length);
                            long framesize;
                            if (Position < Length)
                                {
                                    // The beginning of the next frame, if any, is moved to the beginning of this buffer.
                                    framesize = Length - Position;
                                    byte[] bytes = Buffer.GetBuffer();
                                    // Any bytes of the following frame are shifted to offset 0 in
                                    // the same backing array, without a new allocation.
                                    Array.Copy(bytes, Position, bytes, 0, framesize);
                                    Buffer.SetLength(framesize);
                                }
                            else
                                {
                                    framesize = 0;
                                }
                            Position = 0;
                            Buffer.SetLength(framesize);
                        }

                    // Always re-parses, so the next frame (if already buffered) becomes current.
                    InvalidateCurrentFrame();
                }

            private void InvalidateCurrentFrame()
                {
                    // A lazy that was never evaluated is kept; replacing it would gain nothing.
                    if (_currentframe?.IsValueCreated ?? true) {
                        _currentframe = new Lazy<WebSocketFrameHeader>(TryParseHeader);
                    }
                }

            /// <summary>
            /// Parses the next frame header unless insufficient bytes are present in the buffer.
            /// Does not advance the buffer position.
            /// </summary>
            private WebSocketFrameHeader TryParseHeader()
                {
                    WebSocketFrameHeader result = null;

                    // Two bytes are the minimum header: FIN/opcode and MASK/length.
                    if (Length < 2)
                        {
                            // Insufficient bytes are available; message continues.
                        }
                    else
                        {
                            Position = 0;   // Start parsing from the beginning of the buffer.
                            // The single-pass do/while lets "break" abandon parsing when the
                            // header is incomplete.
                            do
                                {
                                    byte b0 = ReadByte();
                                    byte b1 = ReadByte();
                                    result = new WebSocketFrameHeader();
                                    // First byte, the FIN flag and the frame type code.
                                    result.IsFinal = (b0 & 0x80) != 0;
                                    result.Code = (WebSocketCode)(b0 & 0x0F);
                                    // Second byte, the masked flag and the payload length.
                                    result.IsMasked = (b1 & 0x80) != 0;
                                    result.PayloadOffset = 2;   // 2 bytes so far
                                    int firstlengthbyte = b1 & 0x7F;
                                    int lengthbytecount;
                                    switch (firstlengthbyte) {
                                        // 126 means a 16-bit length follows; 127 means a 64-bit
                                        // length follows.
                                        case 0x7E:
                                            result.PayloadOffset += 2;   // 2-byte length follows
                                            lengthbytecount = 2;
                                            break;
                                        case 0x7F:
                                            result.PayloadOffset += 8;   // 8-byte length follows
                                            lengthbytecount = 8;
                                            break;
                                        default:
                                            // Values 0 to 125 are the payload length itself.
                                            result.PayloadLength = firstlengthbyte;
                                            lengthbytecount = 0;
                                            break;
                                    }
                                    if (0 < lengthbytecount) {
                                        // Decode extended payload length.
                                        if (Length < Position + (long)lengthbytecount) {
                                            // More bytes are needed; exit loop.
                                            result = null;
                                            break;
                                        } else {
                                            result.PayloadLength = DecodeLength(lengthbytecount);
                                            // The most significant bit of the length must be zero and the frame limit must be representable.
                                            Check(0 <= result.PayloadLength && result.PayloadLength <= long.MaxValue - result.PayloadOffset);
                                        }
                                    }
                                    if (result.IsMasked)
                                        {
                                            if (Length < Position + 4) {
                                                // More bytes are needed; exit loop.
                                                result = null;
                                                break;
                                            } else {
                                                result.PayloadOffset += 4;
                                                result.MaskingKey = DecodeMaskingKey();
                                            }
                                        }
                                }
                            while (false);
                        }
                    // On an incomplete header the position is rewound so the next attempt starts
                    // from the first byte.
                    if (result == null) {
                        Position = 0;
                    }
                    return result;
                }

            /// <summary>Extracts and decodes the four masking key bytes.</summary>
            private byte[] DecodeMaskingKey()
                {
                    byte[] result = new byte[4];
                    for (int i = 0; i < 4; i++)
                        {
                            result[i] = ReadByte();
                        }
                    return result;
                }

            /// <summary>Extracts and decodes the big-endian extended payload length.</summary>
            private long DecodeLength(int nbytes)
                {
                    long result = 0;
                    while (0 < nbytes--)
                        {
                            // Big-endian: example bytes 0x01 0x00 give 256.
                            result <<= 8;
                            result |= ReadByte();
                        }
                    return result;
                }

            private bool GetIsFrameComplete()
                {
                    bool result;

                    WebSocketFrameHeader currentframe = CurrentFrame;
                    if (currentframe != null)
                        {
                            // Limit is the offset just past the payload, so the frame is complete
                            // once the buffer holds that many bytes.
                            result = currentframe.Limit <= Length;
                        }
                    else
                        {
                            /// No bytes to parse so no frame is complete.
                            result = false;
                        }

                    return result;
                }

            private bool GetIsAtEof()
                {
                    bool result = false;

                    WebSocketFrameHeader frameheader = CurrentFrame;
                    if (frameheader != null)
                        {
                            // At EOF exactly when the whole payload has been read; false when no
                            // header is parsed yet.
                            result = Position == frameheader.Limit;
                        }

                    return result;
                }
    }
}
