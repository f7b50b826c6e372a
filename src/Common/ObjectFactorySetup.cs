/*
 * Finds interface types marked with ObjectFactoryAttribute, maps each concrete class that
 * implements them, and then has every such interface elect its implementation. LoadAssembly must
 * run for an assembly before Install: it records the assembly in a shared set and queue and
 * analyzes its interfaces at once, while Install drains the queue, maps classes and runs the
 * elections. A class found after its interface has been elected only produces a warning, so the
 * election already made stands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;

using Common.Implementation;

/*
Here we first analyze all-assemblies marking interface types that are tagged with ObjectFactoryAttribute, 
then we map all the implementation class types and do elections.
*/

namespace Common
{
  public static class ObjectFactorySetup
  {
    private static object _lockobj = new object();
    private static HashSet<Assembly> _assemblies = new HashSet<Assembly>();
    private static Dictionary<Type, ObjectFactoryInterface> _interfaces = new Dictionary<Type, ObjectFactoryInterface>();
    private static HashSet<string> _filesloaded = new HashSet<string>();

    /// <summary>
    /// Holds assemblies accepted by LoadAssembly but not yet mapped by Install; an assembly whose
    /// analysis failed stays queued here.
    /// </summary>
    private static Queue<Assembly> _pending = new Queue<Assembly>();

    public static bool Verbose = false;

    /// <summary>
    /// Compiled only into DEBUG builds, and silent unless this class's own Verbose flag is set.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void Trace(string message)
    {
      if (Verbose)
      {
        Log.Debug("OFS: {0}", message);
      }
    }

    public static void LoadAssemblies(Func<string,bool> filter = null)
    {
      PartialTypeResolver.Populate(true);
    }

    public static void LoadAssembly(Assembly a)
    {
      bool newassembly = false;
      string name = a.GetName().Name;

      lock (_lockobj)
      {
        if (IsAssemblyNameIncluded(name))
        {
          // Add returns false for an assembly already seen, so a repeated call does nothing
          // further.
          if (newassembly = _assemblies.Add(a))
          {
            _pending.Enqueue(a);
          }
        }
      }
      if (newassembly)
      {
        Type[] xtypes;
        try
        {
          xtypes = a.GetTypes();
          Analyze(xtypes);
        }
        catch (Exception x)
        {
          Log.Create(LogSeverity.none)
             .WithSeverity(ObjectFactory.Verbose ? LogSeverity.Report : LogSeverity.Info)
             .WithHeader("W2095-04: assembly {0} analysis failed:\n{1}", name.Quote(), x.ToSummaryString())
             .Submit();
        }
      }
    }

    /// <summary>
    /// The prefix includes the dot: "Microsoft.CSharp" is excluded, but an assembly named just
    /// "System" passes.
    /// </summary>
    private static bool IsAssemblyNameIncluded(string name)
    {
      return !name.StartsWith("Microsoft.") && !name.StartsWith("System.");
    }

    public static void LoadOwnAssembly()
    {
      LoadAssembly(typeof(ObjectFactorySetup).Assembly);
    }

    public static void Install()
    {
      // The lock is held through the whole drain and election, so a concurrent LoadAssembly waits
      // before it can queue.
      lock (_lockobj)
      {
        while (_pending.Any())
        {
          Assembly a = _pending.Dequeue();
          string name = a.GetName().Name;

          if (ObjectFactory.Verbose)
          {
            Log.Pimp("M2072-21: object factory setup assembly {0} ...", name.Quote());
          }

          Type[] types;
          try
          {
            types = a.GetTypes();
          }
          catch (ReflectionTypeLoadException x)
          {
            if (ObjectFactory.ShowAssemblyLoadingErrors)
            {
              ObjectFactory.Warning("W2067-09: failed to load types from {0}\n{1}", name.Quote(), x.ToSummaryString());
            }
            continue;
          }
          catch (Exception x)
          {
            if (ObjectFactory.ShowAssemblyLoadingErrors)
            {
              Log.Warning("W2067-09: failed to load types from {0} [{1}]:\n{2}", a.GetName().Name, x.GetType().Name, x.ToSummaryString());
            }
            continue;
          }

          MapImplementations(types);
        }
        RegisterFactories();
      }
    }

    private static void RegisterFactories()
    {
      // Only interfaces not yet elected take part, so a later Install elects just the newly found
      // ones.
      foreach (ObjectFactoryInterface ifo in _interfaces.Values.Where(e => !e.IsElected))
      {
        ifo.Elect();
      }
    }

    //----------------------------------------------------

    private static bool Analyze(IEnumerable<Type> types)
    {
      int identified = 0;
      foreach (Type argdecl in types.Where(t => t.IsInterface))
      {
        ObjectFactoryInterface ffit;
        IList<CustomAttributeData> attlist = argdecl.GetCustomAttributesData();
        // The attribute is matched by type name, not by type identity, so any attribute class
        // named ObjectFactoryAttribute marks the interface.
        if (attlist.Any(a => a.AttributeType.Name == "ObjectFactoryAttribute"))
        {
          if (_interfaces.TryGetValue(argdecl, out ffit) == false)
          {
            ffit = new ObjectFactoryInterface(argdecl);
            _interfaces[argdecl] = ffit;
            identified++;
          }
        }
      }

      bool result = identified > 0;

      return result;
    }

    private static void MapImplementations(IEnumerable<Type> types)
    {
      ObjectFactoryInterface ffit;
      // Abstract types, structs and private nested classes are skipped; GetInterfaces also lists
      // interfaces inherited through base types, so a subclass maps to them too.
      foreach (Type classdecl in types.Where(t => !t.IsAbstract && t.IsClass && t.IsNestedPrivate == false))
      {
        foreach (Type ifdecl in classdecl.GetInterfaces())
        {
          if (_interfaces.TryGetValue(ifdecl, out ffit))
          {
            if (!ffit.IsElected)
            {
              Trace(string.Format("I2260-16: map: {0} => {1}", ffit.Interface.FullName, classdecl.FullName));
              ffit.Add(classdecl);
            }
            else
            {
              ObjectFactory.Warning("W2072-22: interface [{0}] was already elected, ignoring [{1}].", ffit.Interface.FullName, classdecl.FullName);
            }
          }
        }
      }
    }
  }
}
