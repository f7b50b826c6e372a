using System.IO;

namespace DORLERIA.Content
{
    /// <summary>A file system that opens the content of its own (dynamic) streams.</summary>
    public interface IDynamicContentSource
    {
        /// <summary>Opens the given content for reading.</summary>
        Stream OpenContent(IStreamContent content);
    }
}
