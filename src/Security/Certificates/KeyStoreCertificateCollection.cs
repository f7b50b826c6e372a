/*
 * Exposes the certificates stored as Certificate attributes on the keys of a key store, building
 * the list on first use and caching it. RegisterCertificate writes a certificate back to the store
 * and drops the cache when the stored bytes change, so the next lookup rebuilds it. The collection
 * also serves as the service provider used to validate each loaded certificate, and it passes
 * unknown service types on to the key store.
 */
namespace Security.Certificates
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Common;
using Security.Interfaces.Certificates;
using Security.Interfaces.KeyStores;
using Security.ECIC;

public class KeyStoreCertificateCollection : IServiceProvider, ICertificateCollection, ICertificateCatalog
{
    private readonly IKeyStore _store;
    private ICertificate[] _certificates;

    public KeyStoreCertificateCollection(IKeyStore store)
    {
        if (store == null)
        {
            throw new ArgumentNullException("store");
        }
        _store = store;
    }

    public object GetService(Type stype)
    {
        // A request for any type this class implements or derives from returns the collection
        // itself.
        if (stype.IsAssignableFrom(GetType()))
        {
            return this;
        }
        return _store.GetService(stype);
    }

    public ICertificate[] LookupByCA(byte[][] ids)
    {
        Validate();
        // The ids are compared by content; a null ids array makes the HashSet constructor throw.
        HashSet<byte[]> cas = new HashSet<byte[]>(ids, new ByteArrayComparer());
        // Only ECIC certificates with at least one chain key can match, and only by the ID of
        // their first chain key.
        ICertificate[] certs = _certificates
            .OfType<IECICertificate>()
            .Where(c => c.ChainLength > 0)
            .Where(c => cas.Contains(c.GetChainKeys()[0].ID))
            .ToArray();
        return certs;
    }

    public ICertificate[] GetCertificates()
    {
        Validate();
        // Returns a copy so callers cannot change the cached array.
        return _certificates.ToArray();
    }

    public void RegisterCertificate(ICertificate certificate, object source)
    {
        // Only a certificate with no source is written to the store; any other source is ignored.
        if (source == null)
        {
            byte[] encbytes = certificate.GetBytes();
            Key key = certificate.GetPublicKey();
            byte[] curbytes = _store.GetKeyAttribute(key, KeyAttribute.Certificate);
            // Unchanged bytes skip the write and keep the cache.
            if (!new ByteArrayComparer().Equals(curbytes, encbytes))
            {
                _store.SetKeyAttribute(key, KeyAttribute.Certificate, encbytes);
                InvalidateCertificates();
            }
        }
    }

    public void InvalidateCertificates()
    {
        _certificates = null;
    }

    private void Validate()
    {
        if (_certificates == null)
        {
            Populate();
        }
    }

    private void Populate()
    {
        List<ICertificate> certificates = new List<ICertificate>();
        foreach (var key in _store.GetKeysWithAttribute(KeyAttribute.Certificate))
        {
            try
            {
                byte[] encoded = _store.GetKeyAttribute(key, KeyAttribute.Certificate);
                IECICertificateTemplate template = new ECICertificateFactory().Load(encoded);
                // Each certificate is validated with this collection as its service provider
                // before it is kept.
                template.Validate(this);
                certificates.Add(template);
            }
            catch (Exception ex)
            {
                // A certificate that fails to load or validate is logged and left out, so the rest
                // still load.
                Log.Warning("key {0} certificate load error:\n{1}",
                    key.ID.ToBase32(),
                    ex.ToSummaryString());
            }
        }
        _certificates = certificates.ToArray();
    }
}
}//EOF
