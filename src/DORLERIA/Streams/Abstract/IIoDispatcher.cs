/*
 * A dispatcher that starts and completes IIoDispatcherTask instances.
 */
namespace DORLERIA.Streams.Abstract
{
    public interface IIoDispatcher
    {
        void Start(IIoDispatcherTask write); 
        void Complete(IIoDispatcherTask write);
    }
}
