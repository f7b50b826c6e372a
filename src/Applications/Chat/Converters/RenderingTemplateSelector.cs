/*
 * Chooses how a collection entry is rendered by trying rules in order. An explicit main content
 * URI from the presentation wins first, then a body file among the change-set elements. Next comes
 * an image collection when every extension is an image type; otherwise the entry falls back to a
 * container listing.
 */
namespace Applications.Chat.Converters;

using System.Linq;

using DORLERIA.Changes;
using Applications.Chat.Data;
using Applications.Chat.Manifest;

class RenderingTemplateSelector
{

    public static readonly string[] BodyFileNames = [

            "body.html",
        "body.txt"];

    public static RenderingData SelectCollectionTemplate(PresentationModel entry)
    {
        var result = new RenderingData
        {
        };

        var mainContentURI = entry.Presentation?.MainContentURI;
        if (mainContentURI != null)
        {
            // RenderingTemplate is left at its default when the presentation names the main
            // content.
            result.MainContentURI = mainContentURI;
            return result;
        }
        // The first matching element in change-set order wins, not body.html over body.txt; names
        // must match exactly, including case.
        var firstOrDefault = entry.ChangeSet.Elements.Where(e => BodyFileNames.Contains(e.Name)).FirstOrDefault();
        if (null != firstOrDefault)
        {
            result.MainContentURI = firstOrDefault.Name;
            result.RenderingTemplate = ChatRenderingTemplate.StaticHtml;
            return result;
        }
        var args = entry.ChangeSet.Elements.GroupBy(e => GetExtension(e.Name));

        // All over an empty set is true, so an entry with no elements gets ImageCollection.
        if (args.All(k => ContentTypeSelector.IsImageContentType(k.Key)))
		{
			result.RenderingTemplate = ChatRenderingTemplate.ImageCollection;
			return result;
		}
        result.RenderingTemplate = ChatRenderingTemplate.ContainerListing;
        return result;
	}

	private static string GetExtension(string filename)
	{
		// Keeps the leading dot and lowercases it, so "Photo.JPG" gives ".jpg"; a name without an
		// extension gives "".
		return System.IO.Path.GetExtension(filename).ToLower();
	}


}
