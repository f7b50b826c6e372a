/*
 * Reads the key usage BIT STRING into seven boolean flags.
 */
using Security.X500;
using Serialization.BER;
using System;

namespace Security.X509.Extensions
{
    public class KeyUsageExtension : EncodedExtension
    {
        public override ObjectIdentifier ID => ObjectIdentifiers.KeyUsageExtension;

        public bool DigitalSignature { get; set; }
        public bool NonRepudiation { get; set; }
        public bool KeyEncipherment { get; set; }
        public bool DataEncipherment { get; set; }
        public bool KeyAgreement { get; set; }
        public bool CertSign { get; set; }
        public bool CRLSign { get; set; }

        protected override void ReadNode()
        {
            byte[] b = Node.Value;

            // Only a single byte of flag bits after the unused-bits count is handled, so any
            // longer value is refused here.
            if (b.Length > 2)
                throw new NotImplementedException();

            // b[0] holds the BIT STRING's unused-bits count; the flags start in b[1].
            int hd = b[1];

            for (int i = 0; i < 7; i++)
            {
                // Bit i is tested from the most significant end. For b[1] = 0x06, masks 0x04 (i =
                // 5) and 0x02 (i = 6) match, setting CertSign and CRLSign. Flags are only ever set
                // here, never cleared.
                if ((hd & (0x80 >> i)) != 0)
                    switch (i)
                    {
                        case 0: DigitalSignature = true; break;
                        case 1: NonRepudiation = true; break;
                        case 2: KeyEncipherment = true; break;
                        case 3: DataEncipherment = true; break;
                        case 4: KeyAgreement = true; break;
                        case 5: CertSign = true; break;
                        case 6: CRLSign = true; break;
                    }
            }
        }

        protected override void WriteNode()
        {
            throw new NotImplementedException();
        }
    }
}
