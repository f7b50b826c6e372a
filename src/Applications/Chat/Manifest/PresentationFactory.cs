/*
 * Chooses the presentation model and the presentation for a manifest cache entry. GetModel picks a
 * search result model for entries from the publication cache and a workspace model for other
 * sources. GetPresentation first checks whether the entry carries a manifest. If it does, the
 * manifest template decides the presentation. If not, the change kind decides, together with the
 * path for containers or the file extension for files. Each presentation names the rendering
 * templates the client uses.
 */
namespace Applications.Chat.Manifest
{
#region using

using DORLERIA;
using Common;

using System;
using System.Linq;

using System.IO;
using System.Threading.Tasks;
using DORLERIA.Changes;
using System.Collections.Generic;
using DORLERIA.Manifest;
using DORLERIA.Web.DAV;

using Security.Context;
using Presentations;

#endregion

class PresentationFactory
{
    public static PresentationModel GetModel(IManifestEntry entry)
    {
        PresentationModel model;
        // Only an entry whose source is a publication cache gets the search result model; any
        // other source gets the workspace model.
        if(entry.Source is DORLERIA.Publications.PublicationCacheManifestSource)
        {
            model = new SearchResultPresentationModel(entry);
        }
        else
        {
            model = new WorkspacePresentationModel(entry);
        }
        return model;
    }
    public static async Task<IPresentation> GetPresentation(IManifestCache cache, IEnumerable<string> path)
    {
        // The cache lookup is awaited, and the synchronous overload then makes the choice.
        var mentry = await cache.GetEntry(path);
        var presentation = GetPresentation(mentry);
        return presentation;
    }

    public static IPresentation GetPresentation(IManifestEntry mentry)
    {	
        IPresentation presentation;
        // An entry with a manifest is presented by its manifest template, whatever its change
        // kind.
        if(null != mentry.Manifest)
        {
            presentation = GetPresentationForManifest(mentry);
        }
        else
        {
            switch(mentry.Self.Kind)
            {
                case Template.root:
                case Template.directory:
                    // Containers at the contacts or accounts path get a specific listing template.
                    // ContainerPresentation appends the generic listing after it. Other containers
                    // get only that generic listing.
                    switch(mentry.Path.ToRootedPath())
                    {
                        case "/@/contacts":
                            presentation = new ContainerPresentation(mentry, "contact-listing");
                            break;
                        case "/@/accounts":
                            presentation = new ContainerPresentation(mentry, "account-listing");
                            break;
                        default:
                            presentation = new ContainerPresentation(mentry, System.Array.Empty<string>());
                            break;
                    }
                    break;
                case Template.file:
                    presentation = GetPresentationForFile(mentry);
                    break;
                default:
                    // Any other change kind has no presentation and throws.
                    throw new NotSupportedException("E4432-02: CHAT presentation for " + mentry.Self.Kind.ToString() + " unavailable.");
            }
        }
        return presentation;
    }
    static IPresentation GetPresentationForFile(IManifestEntry entry)
    {
        IPresentation presentation;
        // Only the extension of the last path segment decides.
        var name = entry.Path.LastOrDefault();
        // The extension is lowercased so "scan.PDF" gives ".pdf" and the embedded PDF viewer; an
        // extension not listed, such as ".zip", falls to the binary editor.
        var extn = System.IO.Path.GetExtension(name).ToLower();
        switch(extn)
        {
            case ".txt":
            case ".cs":
            case ".js":
                presentation = new ContentPresentation(entry, "text-editor");
                break;
            case ".xml":
            case ".html":
            case ".adf":
                presentation = new ContentPresentation(entry, "xml-editor");
                break;
            case ".pdf":
                presentation = new ContentPresentation(entry, "embedded-pdf");
                break;
            case ".png":
            case ".jpg":
            case ".jpeg":
            case ".gif":
                presentation = new ContentPresentation(entry, "image-viewer");
                break;
            default:
                presentation = new ContentPresentation(entry, "binary-editor");
                break;
        }
        return presentation;
    }


    static IPresentation GetPresentationForManifest(IManifestEntry entry)
    {
        IPresentation presentation;
        var manifest = entry.Manifest;
        switch(manifest.Template)
        {
            case ManifestKind.UserManifest:
                presentation = GetPresentationForUserManifest(entry);
                break;
            case ManifestKind.GroupManifest:
                presentation = new GroupPresentation(entry);
                break;
            case ManifestKind.Message:
                presentation = new MessagePresentation(entry);
                break;
            // Any other manifest template gets the general publication presentation.
            default:
                presentation = new PublicationPresentation(entry);
                break;
        }
        return presentation;
    }

    static IPresentation GetPresentationForUserManifest(IManifestEntry entry)
    {
        ISecurityContext credential = null;
        // A user manifest becomes a credential presentation only when all of these hold: the
        // source is a collection manager, the manifest has a UPN, the manager's certificates
        // resolve that UPN to a security context, and that context holds a private key. Otherwise
        // it is shown as a contact.
        if(entry.Source is DORLERIA.ICollectionManager cm && entry.Manifest?.GetPropertyText("UPN") is string text && (cm.Certificates.LookupContext(text, true) is ISecurityContext security) && security.HasPrivateKey)
        {
            credential = security;
        }
        IPresentation presentation = credential != null ? new CredentialPresentation(entry, credential) : new ContactPresentation(entry);
        return presentation;
    }
}
}
