/*
 * Presents a file with one content rendering template chosen by the caller, always followed by
 * "file-properties", so the extension choice in PresentationFactory decides only the first
 * template.
 */
namespace Applications.Chat.Manifest.Presentations
{
using Manifest.Abstract;
using System.Collections.Generic;
using DORLERIA.Manifest;

class ContentPresentation : PresentationBase
{
    public string ContentRenderingTemplate{get;}
    public ContentPresentation(IManifestEntry entry, string renderingtemplate) : base(entry)
    {
        this.ContentRenderingTemplate = renderingtemplate;
    }

    protected override IEnumerable<string> GetRenderingTemplates()
    {
        yield return this.ContentRenderingTemplate;
        yield return "file-properties";
    }
}
}
