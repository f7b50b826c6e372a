using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using BRIVOTEC.Infrastructure.Events;

namespace BRIVOTEC.Infrastructure
{
    /// <summary>
    /// Process-wide set of live components; events fire only when the set actually changes.
    /// </summary>
    public class ComponentRegistry
    {
        private readonly HashSet<object> _components;

        /// <summary>
        /// ExecutionAndPublication makes sure only one instance is ever built, even under
        /// concurrent first access.
        /// </summary>
        private static readonly Lazy<ComponentRegistry> _instance =
            new Lazy<ComponentRegistry>(
                () => new ComponentRegistry(),
                LazyThreadSafetyMode.ExecutionAndPublication);

        public static ComponentRegistry Instance => _instance.Value;

        public event ComponentRegistryEventHandler ComponentAdded;
        public event ComponentRegistryEventHandler ComponentRemoved;

        private ComponentRegistry()
        {
            _components = new HashSet<object>();
        }

        public IEnumerable<object> GetComponents()
        {
            lock (_components)
            {
                // Returns a snapshot copy so callers can enumerate while others register
                // components.
                return _components.ToList();
            }
        }

        public void Register(object component)
        {
            // The event is raised after the lock is released, so handlers may call back into the
            // registry without deadlocking.
            Action action = () => { };

            lock (_components)
            {
                // Add the component to the component-registry.
                if (_components.Add(component))
                {
                    // Collect the event handler that need to be
                    // called to notify the components about the
                    // recently added component.
                    action = () => ComponentAdded?.Invoke(
                        this,
                        new ComponentRegistryEventArgs(
                            component, ComponentRegistryEventCode.Added));
                }
            }

            // Invoke the completion routines.
            action.Invoke();
        }

        public void UnRegister(object component)
        {
            Action action = () => { };

            lock (_components)
            {
                // Remove the component from the component-registry.
                if (_components.Remove(component))
                {
                    // Collect the event handler that need to be
                    // called to notify the components about the
                    // recently removed component.
                    action = () => ComponentRemoved?.Invoke(
                        this,
                        new ComponentRegistryEventArgs(
                            component, ComponentRegistryEventCode.Removed));
                }
            }

            // Invoke the completion routines.
            action.Invoke();
        }
    }
}
