/*
 * Wraps a certificate chain, whose first element is the end certificate, as a credential. From
 * that end certificate it derives the user name, identifiers and trust flags, wraps and unwraps
 * database keys in CMS enveloped data, and exports the chain as a password-protected PKCS#12 blob.
 * Derived values are Lazy fields, computed on first read and then cached. Some of them read each
 * other: UserName pulls in IsTrustedName and NameInfo. A lock guards the attribute bag, and the
 * "parameters" attribute key replaces the credential parameters.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Security.Data;
using DORLERIA.Validation;
using Common;
using Security.Context;
using Security.Interfaces;
using Security.Interfaces.Passwords;
using Security.P4363;
using Security.P4363.Serialization;
using Security.X509;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security
{
    [ObjectDebugCompact()]
    public class PfxSecurityCredential : MarshalByRefObject, ISecurityContext, ICredential
    {
        private readonly X509Certificate2[] _givenchain;
        private readonly Lazy<String> _username;
        private readonly Lazy<X509Certificate2Collection> _allcertificates;
        private readonly Lazy<UserNameInfo> _nameinfo;
        private readonly Lazy<Boolean> _istrustedname;
        private readonly Lazy<Boolean> _isselfsigned;
        private readonly Lazy<String> _certid;
        /// <summary>
        /// Not readonly because SetAttribute with the key "parameters" replaces it after
        /// construction.
        /// </summary>
        private ICredentialParameters _credpar;
        private readonly Dictionary<String, Object> _attributes;

        internal X509Certificate2Collection AllCertificates { get { return _allcertificates.Value; } }

        protected X509Certificate2[] Chain { get { return _givenchain; } }

        public string CertificateIdentifier { get { return _certid.Value; } }

        public string CommonName { get { return this.NameInfo.BaseName; } }

        public string DeviceProtectionMethod { get { return "password"; } }

        public X509Certificate2 EndCertificate { get { return this.Chain[0]; } }

        public string FileName { get { return this.Parameters.FileName; } }

        /// <summary>
        /// Reflects the password captured in the constructor, not one in parameters set later
        /// through SetAttribute.
        /// </summary>
        public bool HasPassword { get { return this.Password != null; } }

        public bool HasPrivateKey { get { return this.EndCertificate.HasPrivateKey; } }

        protected int ID { get; }

        public bool IsExportable { get { return true; } }

        public bool IsSelfSigned { get { return _isselfsigned.Value; } }

        public bool IsTrustedName { get { return _istrustedname.Value; } }

        public string KeyIdentifier { get { return this.EndCertificate.GetKeyIdentifier().ToBase32(); } }

        private UserNameInfo NameInfo { get { return _nameinfo.Value; } }

        public ICredentialParameters Parameters { get { return _credpar; } }

        protected IPasswordHandle Password { get; }

        protected PfxProtectionService Service { get; }

        public string UserName { get { return _username.Value; } }

        /// <summary>
        /// Only the Lazy initializers are registered here, so no certificate is parsed until a
        /// derived property is read.
        /// </summary>
        internal PfxSecurityCredential(PfxProtectionService service, X509Certificate2[] certcol, ICredentialParameters parameters = null)
        {
            // Runs first, so a null or empty array throws before an ID is allocated; a null
            // service throws only afterwards.
            _givenchain = this.ValidateArgumentCertificates(certcol);
            _credpar = parameters;
            this.ID = ObjectIDFactory.Allocate();
            this.Service = service ?? throw new ArgumentNullException("service");
            // Taken once; null parameters leave Password null and HasPassword false.
            this.Password = parameters?.Password;
            _attributes = new Dictionary<String, Object>();
            _username = new Lazy<String>(ValidateUserName);
            _allcertificates = new Lazy<X509Certificate2Collection>(ValidateAllCertificates);
            _istrustedname = new Lazy<Boolean>(ValidateIsTrustedName);
            _isselfsigned = new Lazy<Boolean>(ValidateIsSelfSigned);
            _certid = new Lazy<String>(ValidateCertificateIdentifier);
            _nameinfo = new Lazy<UserNameInfo>(ValidateNameInfo);
        }

        protected virtual Boolean ShowVerbose => typeof(PfxSecurityCredential).IsTraceEnabled();

        protected Boolean ShowValidation => this.ShowVerbose;

        public override string ToString() => $"{this.GetType().Name}({this.ID})";

        protected void Trace(Boolean condition, string message, params object[] data) => this.Trace(condition, Common.LogSeverity.debug, message, data);

        protected void Trace(Boolean condition, Common.LogSeverity severity, string message, params object[] data)
        {
            if (condition)
                Common.Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        protected void Warning(Boolean condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.Create(Common.LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        /// <summary>
        /// Throws ApplicationException when the condition is false, using a generic message when
        /// none is given, as for the null-parameters check in ExportForTransfer.
        /// </summary>
        protected void Check(Boolean condition, string message = null)
        {
            if (!condition)
                throw new ApplicationException(message ?? "M4279-03: PFX security check error.");
        }

        private X509Certificate2[] ValidateArgumentCertificates(X509Certificate2[] certcol)
        {
            if (certcol == null) throw new ArgumentNullException(nameof(certcol));
            if (certcol.Length < 1) throw new ArgumentException("E4706-07: certificate required.");
            return certcol;
        }

        private UserNameInfo ValidateNameInfo()
        {
            string username = this.Chain[0].ExtractUserName();
            UserNameInfo info = UserNameValidator.ParseUserName(username, false);
            return info;
        }

        private string ValidateUserName()
        {
            string name = default;
            // A name from a certificate that is not self-signed stays bare. A self-signed one gets
            // "/" plus the Base32 key identifier appended, so "ops" becomes "ops/" followed by
            // that identifier.
            if (this.IsTrustedName)
                name = this.NameInfo.BaseName;
            else name = this.NameInfo.BaseName + '/' + this.EndCertificate.GetDORLERIAKeyIdentifier().ToBase32();
            this.Trace(ShowVerbose, "M4279-07: PFX security derived username " + name.Quote() + '.');
            return name;
        }

        /// <summary>
        /// Looks only at the end certificate: it counts as trusted whenever that certificate is not
        /// self-signed, whatever else the chain holds.
        /// </summary>
        private Boolean ValidateIsTrustedName() => this.EndCertificate.IsSelfSigned() == false;

        /// <summary>
        /// Needs both a one-element chain and a self-signed end certificate. A two-element chain
        /// whose end certificate is self-signed gives false here and false for IsTrustedName.
        /// </summary>
        private Boolean ValidateIsSelfSigned() => _givenchain.Length == 1 && _givenchain[0].IsSelfSigned();

        private X509Certificate2Collection ValidateAllCertificates() => new X509Certificate2Collection(this.Chain);

        private String ValidateCertificateIdentifier() => this.EndCertificate.GetCertHashString().ToLower();

        public byte[] ExportEncryptionKey(IDatabaseKeyHandle argument)
        {
            // Only handles implementing IDatabaseKeyHandleExport that yield non-default key
            // material are accepted. Any other handle reaches the NotSupportedException below.
            if (argument is IDatabaseKeyHandleExport extract && extract.GetKeyMaterial() is var keymaterial && keymaterial != default)
            {
                var plaintext = ProtectionKeySerializer.SerializeKeyMaterial(keymaterial);
                var contentinfo = new ContentInfo(plaintext);
                // Addresses the envelope to the end certificate by subject key identifier, so
                // ImportEncryptionKey on a credential holding that certificate's private key can
                // unwrap it.
                var recipient = new CmsRecipient(SubjectIdentifierType.SubjectKeyIdentifier, this.EndCertificate);
                var ecms = new EnvelopedCms(contentinfo);
                ecms.Encrypt(recipient);
                var encoded = ecms.Encode();
                this.Trace(ShowVerbose, "M4281-08: PFX @ExportEncryptionKey", HexDump.Convert(encoded, 16), BERNode.Parse(encoded).ToPrettyString());
                return encoded;
            }
            throw new NotSupportedException($"E4249-10: [{argument}] did not support extraction.");
        }

        /// <summary>
        /// Reverses ExportEncryptionKey. Decryption searches only the end certificate for the
        /// recipient, so that certificate needs its private key. The key material is then
        /// deserialized, and the service loads its encryption key into a handle.
        /// </summary>
        public IDatabaseKeyHandle ImportEncryptionKey(byte[] argument)
        {
            var collection = new X509Certificate2Collection(this.EndCertificate);
            var envelope = new EnvelopedCms();
            envelope.Decode(argument);
            envelope.Decrypt(collection);
            var material = ProtectionKeySerializer.DeserializeKeyMaterial(envelope.ContentInfo.Content);
            var handle = this.Service.LoadKey(material.EncryptionKey);
            this.Trace(ShowVerbose, "M4281-09: PFX extracted CMS protection key (" + handle.Checksum + ").");
            return handle;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. Null parameters or a missing
        /// private key throw ApplicationException before any password is read.
        /// </summary>
        public System.Threading.Tasks.Task<byte[]> ExportForTransfer(SecurityExportParameters parameters)
        {
            this.Check(parameters != null);
            this.Check(this.EndCertificate.HasPrivateKey, "E5142-13: private-key unavailable.");
            var passtext = this.ExtractPasswordText(parameters.Password);
            var result = this.ExportToPkcs12(passtext);
            return System.Threading.Tasks.Task.FromResult(result);
        }

        public Boolean CheckPassword(IPasswordHandle givenpassword)
        {
            var result = false;
            // Only IPasswordKeyHandle input is compared, against the password captured at
            // construction; other types throw rather than returning false.
            if (givenpassword is IPasswordKeyHandle keyhandle)
                result = this.Password.ComparePassword(keyhandle);
            else throw new NotSupportedException($"E4828-04: object [{givenpassword}] does not support [{nameof(IPasswordKeyHandle)}].");
            return result;
        }

        public object GetCertificate(string format)
        {
            var result = default(Object);
            // Only "x509" yields a result: the cached collection of the whole chain.
            // "rsa-private-key" always throws, and any other format leaves the result null and
            // throws below.
            switch (format)
            {
                case "x509":
                    result = this.AllCertificates;
                    break;
                case "rsa-private-key":
                    throw new NotSupportedException("E5113-10: private access not supported.");
            }
            if (result == default)
                throw new NotSupportedException($"E4911-12: certificate format {format.Quote()} was not supported.");
            return result;
        }

        public void SetAttribute(string key, object value)
        {
            // Password is not re-read from replacement parameters. Other keys must pass the
            // dashed-string validation; a null value removes the key, and any other value
            // overwrites it.
            if (key == "parameters")
            {
                if (value is ICredentialParameters argpars)
                    _credpar = argpars;
                else throw new ArgumentException("E5110-07: credential parameters required.");
            }
            else if (NameValidation.ValidateDashedString(key))
                lock (_attributes)
                    if (value == default)
                        _attributes.Remove(key);
                    else _attributes[key] = value;
            else throw new ArgumentException("E5001-20: attribute key malformed.");
        }

        public Object GetAttribute(string key)
        {
            object value;
            // Leaves value null for a key never set or since removed, since TryGetValue writes the
            // default on a miss.
            lock (_attributes)
                _attributes.TryGetValue(key, out value);
            return value;
        }

        internal byte[] ExportToPkcs12(string password)
        {
            byte[] encoded;
            // A chain that is not self-signed exports every certificate. The self-signed case is
            // by definition one certificate, so exporting the end certificate alone covers it.
            if (this.IsSelfSigned == false)
                encoded = new X509Certificate2Collection(this.Chain).Export(X509ContentType.Pfx, password);
            else encoded = this.EndCertificate.Export(X509ContentType.Pfx, password);
            return encoded;
        }

        private string ExtractPasswordText(object argument)
        {
            string result;
            // Accepts a password handle that yields plain text or a plain string. A handle without
            // text, null, and any other type each throw ArgumentException with a distinct code.
            if (argument is IPasswordHandle passhandle)
            {
                if (passhandle.GetPlainText(out result) == false)
                    throw new ArgumentException("E4680-07: password unavailable.");
            }
            else if (argument is string text)
                result = text;
            else if (argument != default)
                throw new ArgumentException("E4680-05: password argument not supported.");
            else throw new ArgumentException("E4680-06: password argument required.");
            return result;
        }
    }
}
