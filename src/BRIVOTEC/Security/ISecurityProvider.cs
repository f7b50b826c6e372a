/*
 * Declares a security format selector and the provider contract that uses it. The provider encodes
 * an argument in a SecurityFormat and loads keys and certificates from untyped arguments. It
 * encrypts and decrypts with optional parameters, creates public keys, subjects and certificates,
 * and validates certificates. A protected stream is built from an IAuthenticationContext, so
 * CreateAuthenticationContext must run before CreateProtectedStream. DefaultKey can be read and
 * set.
 */
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using Common;
using System;
using System.Net.Security;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security
{
    public enum SecurityFormat
    {
        Certificate = 0,
        SubjectPublicKey = 1
    }

    [ObjectFactory]
    public interface ISecurityProvider: IServiceProvider, IDisposable {
        object DefaultKey { get; set; }

        byte[] Encode(object argument, SecurityFormat format); 
        object Load(object argument, SecurityLoadParameters parameters = null);

        byte[] Encrypt(object key, byte[] content, SecurityEncryptParameters parameters = null);
        byte[] Decrypt(object key, byte[] content, SecurityEncryptParameters parameters = null);

        Abstract.CUBEPublicKeyInfo LoadPublicKey(object argument);
        Abstract.CUBEPublicKeyInfo CreatePublicKey(string containername);

        Certificate LoadCertificate(object argument);

        Subject CreateSubject(string name, object publickey);
        /// <summary>
        /// The certificate is created as Active unless another disposition is passed.
        /// </summary>
        Certificate CreateCertificate(
            object signerkey,
            Subject subject,
            CertificateDisposition disposition = CertificateDisposition.Active);

        CertificateValidationResult ValidateCertificate(Certificate certificate);

        IAuthenticationContext CreateAuthenticationContext(bool client);
        
        Abstract.ProtectedStream CreateProtectedStream(IAuthenticationContext ac, bool inbound);


    }
}
