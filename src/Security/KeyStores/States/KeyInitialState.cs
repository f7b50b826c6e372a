/*
 * Declares KeyInitialState, an empty, non-sealed subclass of KeyPersistState.
 */
namespace Security.KeyStores.States
{
    public class KeyInitialState : KeyPersistState
    {
    }
}
