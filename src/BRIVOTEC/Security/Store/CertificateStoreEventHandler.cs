/*
 * Declares the delegate for events that carry CertificateStoreEventArgs.
 */
using BRIVOTEC.Security;

namespace BRIVOTEC.Security.Store
{
    public delegate void CertificateStoreEventHandler(object sender, CertificateStoreEventArgs args);
}
