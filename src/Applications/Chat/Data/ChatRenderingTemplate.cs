/*
 * Names four rendering templates, numbered 0 to 3; ContainerListing is the default value.
 */
namespace Applications.Chat.Data
{
    public enum ChatRenderingTemplate
    {
        ContainerListing,
        ImageCollection,
        StaticHtml,
        EmbeddedPdf
    }
}
