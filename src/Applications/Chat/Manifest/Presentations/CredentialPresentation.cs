/*
 * Presents a contact that owns a private key by taking the contact record and marking it as
 * holding a private key with the credential icon; the security context still comes from
 * ContactPresentation's own lazy lookup.
 */
using Applications.Chat.Data;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using Security.Context;

namespace Applications.Chat.Manifest.Presentations
{
class CredentialPresentation : ContactPresentation
{
    public CredentialPresentation(IManifestEntry entry, ISecurityContext credential) : base(entry)
    {
    }
    protected override ContactRecord GetContactProperties()
    {
        var result = base.GetContactProperties();
        result.HasPrivateKey = true;
        result.IconRID = "{CHAT.R.Credential.Icon}";
        return result;
    }
}
}
