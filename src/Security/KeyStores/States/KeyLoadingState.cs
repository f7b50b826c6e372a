/*
 * KeyLoadingState is an empty KeyPersistState subclass that also implements IKeyStateLoading.
 */
using Security.Interfaces.KeyStores;

namespace Security.KeyStores.States
{
    public class KeyLoadingState : KeyPersistState, IKeyStateLoading
    {
    }
}
