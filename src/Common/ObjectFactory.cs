/*
 * Maps a requested type, usually an interface, to an ObjectClassFactory that builds its
 * implementation, and hands out instances and services through that map. Register fills the map
 * through AddTypeFactory, and every lookup goes through TryGetFactory; both lock the same object
 * around the shared dictionary. CreateInstance and GetService<T> require a registration and throw
 * without one, while TryCreateInstance also builds an unregistered concrete class through
 * Activator. ObjectFactoryAttribute carries the priority, mode, interface and tier settings placed
 * on types.
 */
using System;
using System.Collections.Generic;

using Common.Exceptions;
using Common.Implementation;

namespace Common
{
  public static class ObjectFactory
  {
    /// <summary>
    /// Guards _map, which is read and written only inside a lock on this object.
    /// </summary>
    private static readonly object _lockobj = new object();

    private static readonly Dictionary<Type, ObjectClassFactory> _map
        = new Dictionary<Type, ObjectClassFactory>();

    public static bool Verbose = false;
    public static bool ShowAssemblyLoadingErrors = false;

    public static bool ShowSelection { get { return Verbose; } }

    /// <summary>
    /// Calls vanish from non-DEBUG builds, arguments included, and in DEBUG builds output appears
    /// only while Verbose is set.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void Trace(string format, params object[] args)
    {
      if (Verbose)
      {
        Log.Debug("OFA: " + format, args);
      }
    }

    internal static void Warning(string format, params object[] args)
    {
      Log.Warning(format, args);
    }

    public static void SetVerbose()
    {
      Verbose = true;
      ShowAssemblyLoadingErrors = true;
    }

    public static void Register(Type type, string qualifiedname)
    {
      AddTypeFactory(type, new ObjectClassFactory(qualifiedname));
    }

    public static void Register(Type iftype, Type classtype)
    {
      AddTypeFactory(iftype, new ObjectClassFactory(classtype));
    }

    /// <summary>
    /// A class type is returned as it is, registered or not; an interface returns the InstanceType
    /// of its registered factory, or null when none is registered.
    /// </summary>
    public static Type TryGetInstanceType(Type keytype)
    {
      Type type = null;
      if (keytype.IsInterface == false)
      {
        type = keytype;
      }
      else
      {
        if (TryGetFactory(keytype, out ObjectClassFactory factory))
        {
          type = factory.InstanceType;
        }
      }
      return type;
    }

    /// <summary>
    /// Only registered types are found here, concrete classes included; the arguments go unchanged
    /// to the factory.
    /// </summary>
    public static T CreateInstance<T>(params object[] ctorarguments)
    {
      object service;
      if (TryGetFactory(typeof(T), out ObjectClassFactory factory))
      {
        service = factory.CreateInstance(ctorarguments);
      }
      else
      {
        throw new ObjectFactoryException("E2061-07: object factory argument [" + typeof(T).FullName + "] was not matched by a corresponding implementation.");
      }
      return (T)service;
    }

    public static void CreateInstance<T>(out T result, params object[] ctorarguments)
    {
      result = CreateInstance<T>(ctorarguments);
    }

    /// <summary>
    /// Unlike CreateInstance, this bypasses the factory and calls Activator.CreateInstance on the
    /// resolved type, so an unregistered concrete class is still built; constructor exceptions
    /// propagate instead of giving false.
    /// </summary>
    public static bool TryCreateInstance<T>(out T result, params object[] ctorarguments)
    {
      Type type;
      if ((Type)null != (type = TryGetInstanceType(typeof(T))))
      {
        result = (T)System.Activator.CreateInstance(type, ctorarguments);
      }
      else
      {
        result = default(T);
      }
      return result != null;
    }

    //------------------------------------------------------------------------------
    internal static ObjectFactoryAttribute GetFactoryAttribute(Type argtype)
    {
      // Inherited attributes are not considered (inherit: false); a type without the attribute
      // gets a default-constructed one, so callers never receive null.
      ObjectFactoryAttribute attribute = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<ObjectFactoryAttribute>(argtype, false);
      attribute = attribute ?? new ObjectFactoryAttribute();
      return attribute;
    }

    /// <summary>
    /// Builds with no constructor arguments; an unregistered type yields null, while a registered
    /// factory that returns null makes ValidateServiceResult throw.
    /// </summary>
    public static object GetService(Type type)
    {
      object service;
      if (TryGetFactory(type, out ObjectClassFactory factory))
      {
        service = factory.CreateInstance();
        service = ValidateServiceResult(service, type);
      }
      else
      {
        service = null;
      }
      return service;
    }

    /// <summary>
    /// Returns false when the type is unregistered or the object is not a T; a registered factory
    /// that returns null still throws from GetService.
    /// </summary>
    public static bool TryGetService<T>(out T result) where T : class
    {
      object service = GetService(typeof(T));
      if (service is T)
      {
        result = (T)service;
        return true;
      }
      else
      {
        result = null;
        return false;
      }
    }

    public static T GetService<T>() where T : class
    {
      Type requestedtype = typeof(T);
      object service = GetService(requestedtype);
      // This turns an unregistered type into an exception as well, because GetService returned
      // null for it.
      service = ValidateServiceResult(service, requestedtype);

      if (!(service is T))
      {
        throw new ObjectFactoryException("E2061-06: object [" + service + "] does not implement [" + requestedtype.Name + "] as requested:\n- type [" + service.GetType().AssemblyQualifiedName + "]");
      }

      return (T)service;
    }

    //----------------------------------------------------------------------------

    private static bool TryGetFactory(Type iface, out ObjectClassFactory result)
    {
      bool success = false;
      lock (_lockobj)
      {
        if (_map.TryGetValue(iface, out result))
        {
          success = true;
        }
      }
      return success;
    }

    private static void AddTypeFactory(Type iftype, ObjectClassFactory factory)
    {
      lock (_lockobj)
      {
        // Example: registering a type twice with the same QualifiedName over a non-configurable
        // factory keeps the first entry and returns, while a different name replaces it after a
        // trace. If the existing entry is configurable, the new factory takes IsConfigurable as
        // true before it replaces the old one.
        if (_map.TryGetValue(iftype, out ObjectClassFactory existingfactory))
        {
          if (existingfactory.IsConfigurable == false)
          {
            if (existingfactory.QualifiedName != factory.QualifiedName)
            {
              ObjectFactory.Trace("E2079-07: type [{0}] is registered to: {1} overwriting with: {2} is now allowed.",
                iftype.Name,
                existingfactory.QualifiedName,
                factory.QualifiedName);
            }
            else
            {
              // qualified name equals, nothing to do
              return;
            }
          }

          if (existingfactory.IsConfigurable)
          {
            if (factory.IsConfigurable == false)
            {
              factory.IsConfigurable = existingfactory.IsConfigurable;
            }
          }
        }
        _map[iftype] = factory;
      }
    }

    private static object ValidateServiceResult(object result, Type type)
    {
      if (result == null)
      {
        throw new ObjectFactoryException("E2061-05: failed to create [" + type.FullName + "], not registered as a factory, are you missing an [ObjectFactory] attribute?");
      }
      return result;
    }
  }

  [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
  public class ObjectFactoryAttribute : System.Attribute
  {
    public int Priority { get; }
    public ObjectFactoryMode Mode { get; }

    /// <summary>
    /// The interface the class is built for, where the attribute names one.
    /// </summary>
    public Type InterfaceType { get; }

    /// <summary>
    /// Null unless the tier constructor was used.
    /// </summary>
    public ObjectFactoryTier? Tier { get; }

    public ObjectFactoryAttribute()
    {
    }

    /// <summary>
    /// The lowest priority wins the election among several implementations; importance counts
    /// against it, so the more important implementation wins.
    /// </summary>
    public ObjectFactoryAttribute(int priority = 0, int importance = 0)
    {
      // Example: priority 5 with importance 2 stores 3, so it wins over an implementation stored
      // with 4.
      Priority = priority - importance;
    }

    public ObjectFactoryAttribute(Type interfacetype)
    {
      InterfaceType = interfacetype;
    }

    public ObjectFactoryAttribute(ObjectFactoryTier tier)
    {
      Tier = tier;
    }

    public ObjectFactoryAttribute(ObjectFactoryMode mode, int priority = 0)
    {
      Mode = mode;
      Priority = priority;
    }
  }
}
