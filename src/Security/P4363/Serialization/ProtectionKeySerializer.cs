/*
 * Converts key material to and from bytes: one version byte, a 7-bit-encoded length, then the key
 * bytes. Example: a 32-byte key becomes 1 + 1 + 32 = 34 bytes.
 */
using System.Text;
using System.IO;

namespace Security.P4363.Serialization
{
    public
    class ProtectionKeySerializer
    {
        public static
        byte[] SerializeKeyMaterial(ProtectionKeyMaterial argument)
        {
            using (var s = new MemoryStream())
            using (var w = new Writer(s))
            {
                w.Write((byte)1);   // version.
                w.WriteBuffer(argument.EncryptionKey);
                var result = s.ToArray();

                return result;
            }
        }

        public static
        ProtectionKeyMaterial DeserializeKeyMaterial(byte[] argument)
        {
            var result = new ProtectionKeyMaterial();

            using (var s = new MemoryStream(argument))
            using (var r = new Reader(s))
            {
                // The version byte is read past; the length and the key follow.
                int vers = r.ReadByte();
                result.EncryptionKey = r.ReadBuffer();
            }
            return result;
        }

        class Writer : BinaryWriter
        {
            /// <summary>
            /// leaveOpen keeps the MemoryStream usable after the writer is disposed; the outer
            /// using disposes it.
            /// </summary>
            public Writer(Stream s)
                : base(s, Encoding.UTF8, leaveOpen: true)
            {
            }

            public
            void WriteBuffer(byte[] argument)
            {
                this.Write7BitEncodedInt(argument.Length);
                this.Write(argument, 0, argument.Length);
            }
        }

        class Reader : BinaryReader
        {
            public Reader(Stream s)
                : base(s, Encoding.UTF8, leaveOpen:true)
            {
            }

            public
            byte[] ReadBuffer()
            {
                var length = this.Read7BitEncodedInt();
                // ReadBytes returns fewer bytes if the input ends early, so a truncated input
                // yields a short key that LoadKey then rejects.
                var buffer = this.ReadBytes(length);

                return buffer;
            }
        }
    }
}
