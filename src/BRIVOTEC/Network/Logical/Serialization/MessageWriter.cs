/*
 * Writes subjects, signatures and certificates onto a UTF-8 frame stream as fixed sequences of
 * primitive fields. MessageReader must read these fields back in the same order.
 */
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Abstract;

namespace BRIVOTEC.Network.Logical.Serialization
{
public class MessageWriter : NetworkFrameWriter
{
    public MessageWriter(Stream output, bool leaveOpen)
        : base(output, Encoding.UTF8, leaveOpen)
    {
    }
    
    //------------------------------------------------------------<CUSTOM TYPES>
    public void WritePublicKey(CUBEPublicKeyInfo pkinfo) => this.WriteBuffer(pkinfo.Encoded);

    public void WriteSubject(Subject subject)
    {
        this.Write(subject.NetworkName);
        this.WritePublicKey(subject.PublicKey);
    }

    public void WriteSignature(Signature signature)
    {
        int flags = 0;
        this.WriteTimestamp(signature.TimeCreated);
        this.WriteBuffer(signature.Verifier);
        // Bit 0 is set only when a public key is present. The reader checks the same bit to decide
        // whether to read a key after the flags byte.
        flags |= (signature.PublicKey == null? 0 : 1);
        this.Write((byte)flags);
        if (0 != (1 & flags)) this.WritePublicKey(signature.PublicKey);
    }

    public void WriteCertificate(Certificate certificate)
    {   Signature[] signatures = certificate.Signatures?? new Signature[0];
        int numSig = signatures.Length;
        // The disposition goes out as a single byte, which the reader casts back to
        // CertificateDisposition, so its values must fit in 0 to 255.
        this.Write((byte)certificate.Disposition);
        this.WriteSubject(certificate.Subject);
        this.WriteRecordCount(numSig);
        for (int i=0; i<numSig; i++)
        {   this.WriteSignature(signatures[i]);
        }        
    }
    //------------------------------------------------------------</CUSTOM TYPES>
}
}
