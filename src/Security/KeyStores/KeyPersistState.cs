/*
 * Base of the key persistence states; each prints as its type name.
 */
namespace Security.KeyStores
{
    public abstract class KeyPersistState
    {
        public override string ToString()
        {
            return this.GetType().Name;
        }
    }
}
