/*
 * Declares KeyAvailableState, an empty abstract KeyPersistState subtype that other states extend.
 */
namespace Security.KeyStores.States
{
    public abstract class KeyAvailableState : KeyPersistState
    {
    }
}
