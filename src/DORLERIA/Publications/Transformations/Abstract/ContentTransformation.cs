/*
 * Base for content transformations: subclasses write a transformed source stream to a destination
 * and may log warnings tagged with the instance.
 */
using Common;
using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Publications.Transformations.Abstract
{
    public abstract class ContentTransformation : IContentTransformation
    {
        public abstract Task Transform(ITransformationContext context, Stream source, Stream destination);

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition) Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            return;
        }
    }
}
