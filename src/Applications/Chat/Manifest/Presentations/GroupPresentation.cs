/*
 * Presents a group manifest as a contact, using the record's common name as the UPN when the
 * manifest sets none.
 */
using Applications.Chat.Data;
using DORLERIA;
using DORLERIA.Publications;

namespace Applications.Chat.Manifest.Presentations
{
class GroupPresentation : ContactPresentation
{
    public GroupPresentation(DORLERIA.Manifest.IManifestEntry entry) : base(entry)
    {
    }
    protected override ContactRecord GetContactProperties()
    {
        var contact = base.GetContactProperties();
        contact.UPN = contact.UPN ?? contact.CommonName;
        return contact;
    }
}
}
