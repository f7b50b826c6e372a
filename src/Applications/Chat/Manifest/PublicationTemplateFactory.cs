/*
 * Builds the publication templates offered for a presentation and for a manifest kind. A
 * presentation whose manifest kind is "UserManifest" gets one user template that makes "public" a
 * reader by default. Every other presentation gets one generic publication manifest template.
 * Headers are resource keys built from the publication type name.
 */
using Applications.Chat.Data;
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using System.Collections.Generic;

namespace Applications.Chat.Manifest
{
class PublicationTemplateFactory
{
    public static IEnumerable<PublicationTemplate> GetPublicationTemplates(IPresentation presentation)
    {
        var mtemplate = presentation.ManifestKind;
        switch(mtemplate)
        {
            case "UserManifest":
                yield return CreateUserPublicationTemplate(presentation);
                break;
            default:
                yield return CreateContentPublicationTemplate(presentation);
                break;
        }
    }

    public static PublicationTemplate GetPublicationTemplate(DORLERIA.Manifest.ManifestKind kind)
    {
        PublicationTemplate template;
        // ManifestKind.None yields null. Any other kind takes its type and header from the enum
        // name, so Message gives the header "{CHAT.R.PublicationType.Message}".
        if(ManifestKind.None != kind)
        {
            template = new PublicationTemplate();
            template.PublicationType = kind.ToString();
            template.Header = "{CHAT.R.PublicationType." + kind.ToString() + "}";
        }
        else
        {
            template = null;
        }
        return template;
    }

    static PublicationTemplate CreateUserPublicationTemplate(IPresentation presentation)
    {
        var template = new PublicationTemplate();
        template.PublicationType = ManifestKind.UserManifest.ToString();
        template.Header = "{CHAT.R.PublicationType.UserManifest}";
        template.DefaultAccessControl = new AccessControlCollection().WithReader("public");
        return template;
    }
    static PublicationTemplate CreateContentPublicationTemplate(IPresentation presentation)
    {
        var template = new PublicationTemplate();
        template.PublicationType = "PublicationManifest";
        template.Header = "{CHAT.R.PublicationType.PublicationManifest}";
        return template;
    }
}
}
