/*
 * Installs an encoded ECIC certificate into a key store. It loads the certificate, lets it produce
 * the private key from alpha and s, validates its chain, accepts it with that key and validates it
 * again. The debug log records the certificate bytes, the received key, the chain and the
 * disposition before and after acceptance.
 */
namespace Security.Certificates
{
using System;
using Common;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Security.ECIC;

internal class KeyStoreCertificateInstaller
{
    public ICertificate InstallCertificate(IServiceProvider keystore, byte[] encodedcert, Key alpha, byte[] s)
    {
        Log.Debug("[InstallCertificate]\n{0}", HexDump.Convert(encodedcert, 16));
        IECICertificateTemplate certificate = new ECICertificateFactory().Load(encodedcert);
        Key privkey = certificate.ReceiveCertificate(keystore, alpha, s);

        Log.Debug("received key {0} ...", DigestFormatter.To20String(privkey.ID));
        Key[] keychain = certificate.Validate(keystore);

        foreach (var chainkey in keychain)
        {
            Log.Debug("- chain key {0} {1}", chainkey.ID.ToBase32(), chainkey.HasPrivate ? 1 : 0);
        }
        Log.Debug("disp : {0}", certificate.Disposition);
        certificate.Accept(keystore, privkey);
        // Validated again after Accept, and the disposition is logged on both sides of Accept so
        // the change shows in the log.
        certificate.Validate(keystore);
        Log.Debug("disp : {0}", certificate.Disposition);

        return certificate;
    }
}
}//EOF
