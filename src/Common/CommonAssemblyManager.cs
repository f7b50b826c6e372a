/*
 * Keeps a set of loaded assemblies that are not system libraries and notifies registered listeners
 * when more are loaded. The first InquiryAssemblies call fills the set once under the lock. It
 * takes PredefinedAssemblies when those are set. Otherwise it loads every DLL in the directory of
 * the assembly holding ObjectFactorySetup, subscribes to AppDomain.AssemblyLoad and adds the
 * domain's assemblies that pass the filter. Later loads reach CurrentDomain_AssemblyLoad, which
 * adds each included assembly and calls a copy of the listener list outside the lock.
 * TryGetInformation always returns false, and SetInformation does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Common
{
    public class CommonAssemblyManager
    {
        public static readonly CommonAssemblyManager Instance = new CommonAssemblyManager();

        public static bool Verbose { get; set; }
        /// <summary>
        /// Must be set before the first InquiryAssemblies call to take effect; when set, no DLLs
        /// are loaded and no AssemblyLoad handler is attached, so listeners are never called.
        /// </summary>
        public Assembly[] PredefinedAssemblies { get; set; }



        private CommonAssemblyManager()
        {
            _assemblies = new HashSet<Assembly>();
            _listeners = new List<Action<Assembly>>();
            _filesloaded = new HashSet<string>();
        }



        /// <summary>
        /// Submits a debug log entry with the given data only while the static Verbose flag is set.
        /// </summary>
        private void Trace(string message, params object[] data)
        {
            if (Verbose)
            {
                Log.CreateDebug()
                    .WithHeader(message)
                    .WithData(data)
                    .Submit();
            }
        }

        public bool TryGetInformation(string qualifier, out Stream result)
        {
            result = null;
            return false;
        }

        public void SetInformation(string qualifier, Stream result)
        {

        }

        /// <summary>
        /// Processes all loaded assemblies and returns those that are not system libraries.
        /// </summary>
        /// <param name="listener">Notified about assemblies added later, may be null.</param>
        public IEnumerable<Assembly> InquiryAssemblies(Action<Assembly> listener)
        {
            Assembly[] assemblies;
            var stopwatch = new Stopwatch();

            lock (_lockobj)
            {
                if (!_populated)
                {
                    stopwatch.Start();
                    PopulateAssemblies();
                    stopwatch.Stop();
                    Trace("M2396-40: CAM assembly manager processed " + _assemblies.Count + " assemblies in " + stopwatch.Elapsed.TotalSeconds.ToString("0.000") + "s.");
                    _populated = true;
                }

                // Callers get a copy, so later loads cannot change the array they enumerate.
                assemblies = _assemblies.ToArray();

                // The listener is added under the same lock that the load handler takes for its
                // add, so any assembly that handler adds after this copy is reported to this
                // listener.
                if (null != listener)
                { _listeners.Add(listener); }
            }

            return assemblies;
        }

        private void PopulateAssemblies()
        {
            Assembly[] loaded;

            if (null != PredefinedAssemblies)
            { loaded = PredefinedAssemblies; }
            else
            { 
                LoadBinaries();
                // The handler is attached before the domain's list is taken, so an assembly loaded
                // in between is not missed; the set drops duplicates.
                AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
                loaded = AppDomain.CurrentDomain.GetAssemblies();
            }

            Trace("M4471-04: CAM loading " + loaded.Length + " assemblies ...", loaded.Select(a => a.GetName().Name).ToSeparatorList("\n"));

            foreach (var a in loaded.Where(a => ShouldBeIncluded(a)))
            { _assemblies.Add(a); }
        }

        private void LoadBinaries()
        {
            string dir;
            string file;
            string name;
            Assembly asm;
            var self = typeof(ObjectFactorySetup).Assembly;

            // Location is empty for an assembly loaded from memory or built at run time, which
            // leads to the fallback branch.
            dir = self.Location;

            // We search a location if this assembly. This could fail, if the assembly of the object factory
            // is dynamically built or loaded.
            if (!string.IsNullOrEmpty(dir))
            {
                dir = Path.GetDirectoryName(dir);

                // Load all assemblies found in the directory to ensure, type information is available.
                foreach (var path in Directory.GetFiles(dir, "*.dll"))
                {
                    // A path already recorded is not loaded again.
                    if (_filesloaded.Add(path))
                    {
                        file = Path.GetFileName(path);
                        name = Path.GetFileNameWithoutExtension(path);

                        try
                        {
                            // Loading by simple name uses the runtime's normal resolution, not the
                            // file path; a failure is logged only when
                            // ObjectFactory.ShowAssemblyLoadingErrors is set and is otherwise
                            // ignored.
                            asm = Assembly.Load(name);
                            _assemblies.Add(asm);
                        }
                        catch (Exception e)
                        {
                            if (ObjectFactory.ShowAssemblyLoadingErrors)
                            {
                                Log.CreateWarning()
                                    .WithHeader("W2095-02: CAM failed to load assembly " + name + ":")
                                    .WithData(file)
                                    .WithExceptionData(e)
                                    .Submit();
                            }
                        }
                    }
                }
            }
            else
            {
                ObjectFactory.Warning("W2933-04: object factory binaries location unavailable (" + self.GetName().FullName + ").");
                // Without a directory to scan, only the assembly holding ObjectFactorySetup is
                // added.
                _assemblies.Add(self);
            }
        }

        private void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            var assembly = args.LoadedAssembly;
            List<Action<Assembly>> collection = null;
            bool added = false;

            if (ShouldBeIncluded(assembly))
            {
                lock (_lockobj)
                {
                    added = added || _assemblies.Add(args.LoadedAssembly);

                    if (added)
                    { collection = _listeners.ToList(); }
                }
            }

            // Listeners run outside the lock, on the thread that loaded the assembly, and only
            // when the assembly was new to the set.
            if (null != collection)
            {
                foreach (var a in collection)
                { a(assembly); }
            }
        }

        /// <summary>
        /// Compares the lowercased simple name: System.Core and mscorlib are excluded, while a name
        /// such as netstandard, or System without a dot, is included.
        /// </summary>
        private bool ShouldBeIncluded(Assembly assembly)
        {
            var name = assembly.GetName().Name.ToLower();
            bool result;

            // Ignore all system libraries.
            if (name.StartsWith("system.") || "mscorlib" == name)
            { result = false; }
            else
            // Add all other assemblies.
            { result = true; }

            return result;
        }

        private readonly HashSet<Assembly> _assemblies;
        private readonly List<Action<Assembly>> _listeners;
        private readonly HashSet<string> _filesloaded;
        private bool _populated;

        private readonly object _lockobj = new object();
    }
}
