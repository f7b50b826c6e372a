/*
 * Two sealed, empty KeyPersistState subclasses; KeyDeleteFromCatalog alone also implements
 * IKeyStateQueueToCatalog.
 */
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.KeyStores.Managed;

namespace Security.KeyStores.States
{
    public sealed class KeyDeleteFromCatalog : KeyPersistState,  IKeyStateQueueToCatalog
    {
    }
    public sealed class KeyDeleted : KeyPersistState
    {
    }
}
