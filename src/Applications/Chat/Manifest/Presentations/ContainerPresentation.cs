/*
 * Presents directory-like entries with the rendering templates given by the caller followed by a
 * generic "listing" template; for example "contact-listing" yields "contact-listing" then
 * "listing".
 */
namespace Applications.Chat.Manifest.Presentations
{
using Manifest.Abstract;
using System.Collections.Generic;
using System.Linq;
using DORLERIA.Manifest;

class ContainerPresentation : PresentationBase
{
    readonly string[] _renderingtemplates;
    public ContainerPresentation(IManifestEntry entry, params string[] art) : base(entry)
    {
        _renderingtemplates = art;
    }
    protected override IEnumerable<string> GetRenderingTemplates()
    {
        return this._renderingtemplates.Concat(new string[]{ "listing" });
    }
}
}
