/*
 * Provides a single device credential and a per-principal credential cache, both built on one
 * local file key store. Every piece is created lazily on first use. Reading DeviceCertificate
 * builds the key store if needed, then the device name, then a self-signed certificate issued
 * under that name. OpenCredential wraps principals' certificates in ECICSecurityCredential objects
 * backed by the same key store and keeps them by qualified name, so later calls reuse the first
 * credential built for that name.
 */
using DORLERIA.Configuration;
using DORLERIA.Diagnostics;
using Common;
using Security;
using Security.Configuration;
using Security.Context;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Security.KeyStores;
using System;
using System.Collections.Generic;


namespace DORLERIA.Security
{
    public class DeviceCertificateManager
    {
        public static DeviceCertificateManager Instance => _instance.Value;

        public static ISecurityContext DeviceCertificate => Instance._devicecertificate.Value;

        public static string DeviceName => Instance._devicename.Value;


        private readonly Lazy<ISecurityContext> _devicecertificate;
        private readonly Lazy<string> _devicename;

        private readonly Lazy<IKeyStore> _ksm;
        /// <summary>
        /// Keyed by the principal's qualified name and guarded by a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, ECICSecurityCredential> _credentials;


        /// <summary>
        /// Instance and the static accessors share this one object, even though the public
        /// constructor allows more instances.
        /// </summary>
        private static readonly Lazy<DeviceCertificateManager> _instance = new Lazy<DeviceCertificateManager>(() => new DeviceCertificateManager());


        private IKeyStore KeyStore => _ksm.Value;

        private string SecurityDirectory => DORLERIAConfiguration.DeviceCertificateDirectory;


        /// <summary>
        /// Only Lazy wrappers are created here; no key store or certificate work happens until a
        /// property is read.
        /// </summary>
        public DeviceCertificateManager()
        {
            _ksm = new Lazy<IKeyStore>(ValidateKeyStore);

            _devicecertificate = new Lazy<ISecurityContext>(ValidateDeviceCertificate);
            _devicename = new Lazy<string>(ValidateDeviceName);

            _credentials = new Dictionary<string, ECICSecurityCredential>();
        }

        public override string ToString() => GetType().Name;

        private void Trace(string message)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }



        private IKeyStore ValidateKeyStore()
        {
            // The store label and path both come from DORLERIAConfiguration, so the device key
            // persists in the configured certificate directory.
            var kp = new KeyStoreParameters(new DefaultLocalFileKeyStoreConfiguration());

            kp.Label = DORLERIAConfiguration.DeviceCertificateKeyStoreName;
            kp.Path = SecurityDirectory;

            var result = new KeyStoreFactory().CreateKeyStore(kp);
            Trace("M4649-02: using key store [" + result + "] at " + kp.Path.Quote() + ".");

            return result;
        }

        private ISecurityContext ValidateDeviceCertificate()
        {
            // The key is requested under a fixed label, so every run that uses this store asks for
            // the same key. The certificate subject comes from DeviceName, which forces that Lazy.
            var staticKey = KeyStore.CreateStatic("dorleria:certificate:device-key");
            var cert = (IECICertificate)CertificateFactory.CreateSelfSignedECICertificate(KeyStore, staticKey, DeviceName);

            var result = new ECICSecurityCredential(KeyStore, cert);
            Trace("M4649-04: using credential [" + result + "].");

            return result;
        }

        private string ValidateDeviceName()
        {
            // The configured default name is used only when MachineName is null.
            var result = System.Environment.MachineName
                                    ?? DORLERIAConfiguration.DeviceCertificateNameDefault;

            Trace("M4649-03: using devicename " + result.Quote() + ".");
            return result;
        }


        /// <summary>
        /// Build a certificate-based 'security context' based on a principal, cached by its qualified name.
        /// </summary>
        public ECICSecurityCredential OpenCredential(ISecurityPrincipal principal)
        {
            var qname = principal.GetQualifiedName();

            ECICSecurityCredential result;

            var cert = (IECICertificate)principal.Certificate;
            // Check and insert happen under one lock, so concurrent calls for the same name get
            // the same object. A later call with a different certificate but the same qualified
            // name still returns the cached credential.
            lock (_credentials)
            {
                if (!_credentials.TryGetValue(qname, out result))
                {
                    result = new ECICSecurityCredential(KeyStore, cert);
                    _credentials.Add(qname, result);
                }
            }
            
            return result;
        }
    }
}
