/*
 * Event data naming the component added to or removed from ComponentRegistry, with a code saying
 * which.
 */
using System;

namespace BRIVOTEC.Infrastructure.Events
{
    public class ComponentRegistryEventArgs : EventArgs
    {
        public ComponentRegistryEventCode Code { get; }
        public object Component { get; }

        public ComponentRegistryEventArgs(
            object component, ComponentRegistryEventCode code)
        {
            Component = component;
            Code = code;
        }
    }
}
