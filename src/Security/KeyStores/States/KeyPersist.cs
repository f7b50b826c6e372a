/*
 * KeyPersisted and sealed KeyTemporary extend KeyAvailableState; sealed KeyInsertIntoCatalog
 * extends KeyPersisted and implements IKeyStateQueueToCatalog.
 */
using Security.Interfaces.KeyStores;

namespace Security.KeyStores.States
{
    public sealed class KeyInsertIntoCatalog : KeyPersisted, IKeyStateQueueToCatalog
    {
    }
    public class KeyPersisted : KeyAvailableState
    {
    }
    public sealed class KeyTemporary : KeyAvailableState
    {
    }
}
