/*
 * Declares the delegate for events that carry ComponentRegistryEventArgs.
 */
namespace BRIVOTEC.Infrastructure.Events
{
    public delegate void ComponentRegistryEventHandler(object sender, ComponentRegistryEventArgs args);
}
