/*
 * KeyNotPersisted is an empty state deriving from KeyAvailableState that adds no members.
 */
namespace Security.KeyStores.States
{
    public class KeyNotPersisted : KeyAvailableState
    {
    }
}
