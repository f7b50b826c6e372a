/*
 * Converts an AccessToken to and from a compact binary record of tagged fields: one tag byte, then
 * the field value, ending with tag 0. Writing skips a null access_token and a zero expires_in.
 * Reading accepts the fields in any order until it meets tag 0.
 */
using System;
using System.IO;
using System.Text;

namespace Security.OAuth
{
    public class WebAuthenticationSerializer
    {
        public byte[] SerializeToken(AccessToken token)
        {
            byte[] data;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms, Encoding.UTF8))
            {
                this.SerializeToken(writer, token);
                data = ms.ToArray();
            }
            return data;
        }

        public AccessToken DeserializeToken(Stream source)
        {
            ElementTag tag;

            AccessToken token = new AccessToken();
            // The reader is disposed with the source attached, so the caller's stream is closed on
            // return. A stream that ends before tag 0 throws EndOfStreamException.
            using (BinaryReader reader = new BinaryReader(source, Encoding.UTF8))
            {
                while ((tag = this.ReadTag(reader)) != ElementTag.EndOfRecord)
                {
                    switch (tag)
                    {
                        case ElementTag.Token:
                            token.access_token = reader.ReadString();
                            break;

                        case ElementTag.ExpiresIn:
                            token.expires_in = reader.ReadInt32();
                            break;

                        default:
                            // Any tag byte other than 0, 1 or 2 throws, so unknown fields cannot
                            // be skipped.
                            throw new NotSupportedException("E4286-13: element tag " + tag + " was not accepted.");
                    }
                }
            }
            return token;
        }

        /// <summary>
        /// For access_token "ab" and expires_in 3600 the bytes are 01 02 61 62, then 02 10 0E 00
        /// 00, then 00. That makes ten bytes, with the string length-prefixed and the integer
        /// little-endian.
        /// </summary>
        private void SerializeToken(BinaryWriter writer, AccessToken token)
        {
            if (token.access_token != null)
            {
                this.WriteTag(writer, ElementTag.Token);
                writer.Write(token.access_token);
            }

            if (token.expires_in != 0)
            {
                this.WriteTag(writer, ElementTag.ExpiresIn);
                writer.Write(token.expires_in);
            }

            this.WriteTag(writer, ElementTag.EndOfRecord);
        }

        private void WriteTag(BinaryWriter writer, ElementTag tag)
        {
            writer.Write((byte) tag);
        }

        private ElementTag ReadTag(BinaryReader reader)
        {
            return (ElementTag) reader.ReadByte();
        }

        private enum ElementTag : int
        {
            EndOfRecord = 0,
            Token       = 1,
            ExpiresIn   = 2
        }
    }
}
