/*
 * Keeps one process-wide registry of engines, created on first use of Instance; RegisterInstance
 * and UnRegisterEngine add and remove engines under a lock on the set, and ActiveEngineCount
 * reports how many are held.
 */
using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Op.Options;

namespace SOLDATRA.Engine
{
    public class EngineManager
    {
        private readonly HashSet<IEngine> _activeengines;

        private static readonly Lazy<EngineManager> _instance = new Lazy<EngineManager>( () => new EngineManager() );

        public static EngineManager Instance
        {
            get { return _instance.Value; }
        }

        public int ActiveEngineCount { get => _activeengines.Count; }

        private EngineManager()
        {
            this._activeengines = new HashSet<IEngine>();
        }

        public void RegisterInstance(IEngine engine)
        {
            lock (this._activeengines)
            {
                // The HashSet ignores a duplicate add, so registering the same engine twice still
                // counts once, and removing an engine that is not registered does nothing.
                this._activeengines.Add(engine);
            }
        }

        public void UnRegisterEngine(IEngine engine)
        {
            lock (this._activeengines)
            {
                this._activeengines.Remove(engine);
            }
        }
    }
}
