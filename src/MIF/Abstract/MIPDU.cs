/*
 * Empty abstract base type with only a protected constructor; MIStatus derives from it.
 */
namespace MIF.Abstract
{
    public abstract class MIPDU
    {
        protected MIPDU()
        {
            
        }
    }
}
