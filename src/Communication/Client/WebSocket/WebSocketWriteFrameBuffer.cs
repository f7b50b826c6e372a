using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Common;
using Communication.Client.WebSocket.Abstract;

namespace Communication.Client.WebSocket {
    /// <summary>Holds the bytes to transmit over a WebSocket.</summary>

    public class WebSocketWriteFrameBuffer : WebSocketFrameBuffer
        {
            /// <summary>
            /// Room at the front of the buffer for the longest header: 2 + 8 length bytes + 4 mask
            /// bytes = 14, which fits in 20.
            /// </summary>
            private const int Reserve = 20;

            public WebSocketWriteFrameBuffer(bool isclient)
                {
                    this.IsClient = isclient;
                    this.RNG = RandomNumberGenerator.Create();
                }

            public bool IsClient { get; }

            protected RandomNumberGenerator RNG { get; }

            /// <summary>Appends buffer bytes to the end of the buffer.</summary>
            public void Write(byte[] buffer, int offset, int count)
                {
                    PrepareBuffer();
                    Buffer.Position = Buffer.Length;
                    Buffer.Write(buffer, offset, count);
                }

            /// <summary>Appends buffer bytes to the end of the buffer.</summary>
            public void Write(byte[] buffer)
                {
                    if (buffer != null)
                        {
                            Write(buffer, 0, buffer.Length);
                        }
                }

            /// <summary>
            /// Prepares the buffer to be send over the web socket.
            /// Adds the frame header before the current buffer content received from the client and/or payload bytes.
            /// </summary>
            public ArraySegment<byte> PrepareToSend(WebSocketCode code, bool endofmessage = true)
                {
                    ArraySegment<byte> result;

                    /// The payload is written after a reserved region and the frame header is then written right before it.
                    /// The frame header length depends on the payload length and whether masking is required (client only).
                    /// Doing so avoids copying the payload into an interim buffer and the ensuing garbage collection.
                    PrepareBuffer();
                    int frameheaderlength, lengthbytecount;
                    long payloadlength;
                    byte[] maskingkey = null;

                    WebSocketFrameHeader frameheader = new WebSocketFrameHeader();
                    frameheader.Code = code;
                    frameheader.IsFinal = endofmessage;

                    /// The reserved region can accommodate the longest possible frame header. Once we work out
                    /// the payload length we will use the exact number of bytes required for the frame header.
                    payloadlength = Buffer.Length - Reserve;

                    byte payloadlengthcode;
                    // Example: 300 payload bytes use code 126 plus 2 length bytes; 70000 use code
                    // 127 plus 8.
                    if (payloadlength < 126)
                        {
                            lengthbytecount = 0;
                            payloadlengthcode = (byte)payloadlength;
                        }
                    else if (payloadlength < 0x10000)
                        {
                            lengthbytecount = 2;
                            payloadlengthcode = 126;
                        }
                    else
                        {
                            lengthbytecount = 8;
                            payloadlengthcode = 127;
                        }

                    // Client frames add a 4-byte masking key; e.g. a 300-byte client payload needs
                    // 2 + 2 + 4 = 8 header bytes.
                    frameheaderlength = 2 + lengthbytecount + ((IsClient) ? 4 : 0);
                    // Write the frame header into the reserved region of the buffer ending immediately before the payload.
                    Position = Reserve - frameheaderlength;
                    // First frame header byte is the FIN bit (1 on a message's last frame) RSV3 RSV2 RSV1 and frame type code
                    byte b0 = (byte)((frameheader.IsFinal ? 0x80 : 0) | (int)frameheader.Code);
                    WriteByte(b0);
                    // Second frame header byte is the MASK bit and the payload length code [or embedded payload length].
                    if (IsClient)
                        {
                            // We mask all data written by a client.
                            byte b1 = (byte)(0x80 | payloadlengthcode);
                            WriteByte(b1);
                            maskingkey = new byte[4];
                            // A fresh random key is drawn per frame from a cryptographic
                            // generator.
                            RNG.GetBytes(maskingkey);
                        }
                    else
                        {
                            WriteByte(payloadlengthcode);
                        }
                    if (0 < lengthbytecount)
                        {
                            // The payload is longer than 125 so encode its length.
                            EncodeLength(payloadlength, lengthbytecount);
                        }
                    if (maskingkey != null)
                        {
                            // We are a client so write the masking key.
                            this.Buffer.Write(maskingkey);
                        }
                    // ToArray copies the buffer, so the segment stays valid after ResetBuffer
                    // clears the stream.
                    result = new ArraySegment<byte>(this.Buffer.ToArray(), Reserve - frameheaderlength, (int)(frameheaderlength + payloadlength));
                    if (maskingkey != null)
                        {
                            int index = result.Offset + frameheaderlength;
                            byte[] array = result.Array;
                            // Masking is applied to the copy, after the header, leaving the header
                            // bytes unmasked.
                            for (int count = 0; count < payloadlength; count++, index++)
                                {
                                    array[index] ^= maskingkey[count & 3];
                                }
                        }
                    // Clear the buffer for the next frame.
                    ResetBuffer();

                    return result;
                }

            private void PrepareBuffer()
                {
                    if (Buffer.Length < Reserve) {
                        // Keeps the reserved header region present before any payload is appended.
                        Buffer.SetLength(Reserve);
                    }
                }

            private void EncodeLength(long payloadlength, int lengthbytes)
                {
                    byte[] buffer = new byte[lengthbytes];
                    int at = lengthbytes;
                    // Writes big-endian into a zeroed array, so unused high bytes stay zero; e.g.
                    // 300 with 2 bytes gives 0x01 0x2C.
                    while (0 < payloadlength)
                        {
                            buffer[--at] = (byte)(payloadlength & 0xFF);
                            payloadlength >>= 8;
                        }
                    this.Buffer.Write(buffer);
                }
    }
}
