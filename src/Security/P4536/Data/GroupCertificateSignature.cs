/*
 * Holds one signature over a group certificate body and, after decoding, the result of checking
 * it; IsValid stays false if validation threw.
 */
using Common;
using Serialization.BER;
using System;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.P4536.Data
{
    public class GroupCertificateSignature 
    {
        public GroupSignerReference Signer;
        public string Algorithm;
        public byte[] VerifyData;

        public bool IsValid;
        public Exception ValidationError;
        public bool WasValidationAttempted;

    }
}
