using System;
using System.Linq;

namespace DRATAVEL.Replication.Data
{
  /// <summary>
  /// A data structure that represents a collected S/MIME signature from one of the message
  /// transactions.  This record contains sufficient information to produce a certificate, 
  /// obtain public key information, and validate a digital signature.
  /// </summary>
  public class SignatureReplicationRecord : ReplicationRecord
  {
    /// <summary>
    /// Gets or sets the attach time.
    /// </summary>
    public DateTime AttachTime;

    /// <summary>
    /// Gets or sets the signature time.
    /// </summary>
    public DateTime SignatureTime;

    /// <summary>
    /// Gets or sets the signature algorithm; this is provided as an object identifier (string representation).
    /// </summary>
    public string AlgorithmOID;

    /// <summary>
    /// Gets or sets the signature method.
    /// </summary>
    public int SignatureMethod;

    /// <summary>
    /// Gets or sets the signature data.
    /// </summary>
    public byte[] SignatureData;

    /// <summary>
    /// Gets or sets the key identifier.
    /// </summary>
    public string KeyIdentifier;

    /// <summary>
    /// Gets or sets the public key info.
    /// </summary>
    public byte[] PublicKeyInfo;

    /// <summary>
    /// Gets or sets the key bit size.
    /// </summary>
    public int KeyBitSize;

    /// <summary>
    /// Gets or sets the type of the certificate.
    /// </summary>
    public string CertificateType;

    /// <summary>
    /// Gets or sets the key of the encoding the encoded certificate value associated with this signature stored using the content repository.
    /// </summary>
    public byte[] CertificateContentKey;
  }
}
