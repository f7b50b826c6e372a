/*
 * Reads subjects, signatures and certificates from a UTF-8 frame stream. Each value consumes its
 * fields in the same order that MessageWriter writes them, so the two must change together.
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
public class MessageReader : NetworkFrameReader
{
    public MessageReader(Stream input, bool leaveOpen)
        : base(input, Encoding.UTF8, leaveOpen) 
    {
    }

    //------------------------------------------------------------<CUSTOM TYPES>    
    public CUBEPublicKeyInfo ReadPublicKey() => new RawPublicKeyInfo(ReadBuffer());

    public Subject ReadSubject()
    {   string networkname = ReadString();
        var pkinfo = ReadPublicKey();
        return new Subject(networkname, pkinfo);
    }

    public Signature ReadSignature()
    {   Signature result = new Signature();
        result.TimeCreated = this.ReadTimestamp();
        result.Verifier = this.ReadBuffer();
        int flags = this.ReadByte();
        // Bit 0 of the flags byte says whether a public key follows, and the other bits are
        // ignored. With flags 1 the key is read; with flags 0, PublicKey is left unset.
        if ((1 & flags) != 0) result.PublicKey = this.ReadPublicKey();
        return result;
    }

    public Certificate ReadCertificate()
    {   Certificate result = new Certificate();
        result.Disposition = (CertificateDisposition) this.ReadByte();
        result.Subject = ReadSubject();
        // The record count sets the number of signatures, and a count of zero gives an empty
        // array. Because the writer sends 0 for a null list, a certificate with no signatures
        // reads back with an empty array, not null.
        int numsig = this.ReadRecordCount();
        Signature[] sigs = new Signature[numsig];
        for (int i=0; i<numsig; i++)
        {   sigs[i] = this.ReadSignature();
        }
        result.Signatures = sigs;
        return result;
    }
    //------------------------------------------------------------</CUSTOM TYPES>
}
}
