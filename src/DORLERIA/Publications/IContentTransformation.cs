using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Rewrites a file's content on its way into a publication (see <see cref="TransformationRules"/>).
    /// </summary>
    public interface IContentTransformation
    {
        /// <summary>
        /// Reads <paramref name="source"/> and writes the transformed content to <paramref name="destination"/>.
        /// </summary>
        Task Transform(ITransformationContext context, Stream source, Stream destination);
    }
}
