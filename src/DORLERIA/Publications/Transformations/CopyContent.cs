/*
 * Copies the source stream to the destination unchanged, asynchronously.
 */
using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Publications.Transformations
{
    public class CopyContent : Abstract.ContentTransformation
    {
        public override Task Transform(ITransformationContext context, Stream source, Stream destination)
        {
            return source.CopyToAsync(destination);
        }
    }
}
