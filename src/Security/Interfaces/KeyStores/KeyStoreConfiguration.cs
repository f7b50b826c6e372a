/*
 * Base class for key store configurations. Subclasses must say whether the store is temporary. By
 * default, UniqueID is the type's full name and Name its short name. The configuration is
 * operational, uses VolatileStorage and the default implementation type, has a null version, and
 * lists only "Label" as a free parameter.
 */
using Security.Persistence;
using System;

namespace Security.Interfaces.KeyStores
{
    public abstract class KeyStoreConfiguration
    {
        public abstract bool IsTemporary { get; }
        public virtual string UniqueID => GetType().FullName;
        public virtual string Name => GetType().Name;
        public virtual bool IsOperational => true;
        public virtual Type Storage => typeof(VolatileStorage);
        public virtual Type Implementation => KeyStoreConfigurationDefaults.DefaultImplementation;
        public virtual object Version => null;
        public virtual string[] FreeParameters => new string[] { "Label" };
    }
}
