/*
 * Collects object-factory interfaces and their candidate implementations as types are inserted
 * into the tree, and elects one implementation per interface when the resolver enters Applying
 * after a load. An interface counts as a factory interface when it carries an attribute whose type
 * is named ObjectFactoryAttribute. Each newly seen interface is queued once, and RegisterFactories
 * drains that queue, calling Elect on each.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Implementation.TypeResolver {
    internal abstract class TypeResolver06ObjectFactory: TypeResolver05Request {
        Dictionary<Type,ObjectFactoryInterface> _interfaces;
        Queue<ObjectFactoryInterface> _pendinginterfaces;
        Dictionary<Type,bool> _factoryinterfaces;
        int _numberoffactoryinterfaces;
        protected override int NumberOfFactoryInterfaces => this._numberoffactoryinterfaces;
        protected IReadOnlyDictionary<Type,ObjectFactoryInterface> FactoryInterfaces => this._interfaces;

        public TypeResolver06ObjectFactory() {
            this._interfaces=new Dictionary<Type,ObjectFactoryInterface>();
            this._pendinginterfaces=new Queue<ObjectFactoryInterface>();
            this._factoryinterfaces=new Dictionary<Type,bool>();
        }
        protected override void OnStateChanged(ResolverState sold,ResolverState snew) {
            base.OnStateChanged(sold,snew);
            // Complements the cache layer: after a scan this layer elects factories, and without a
            // scan the installed cache registers them.
            if(WasLoaded&&snew is Applying) {
                RegisterFactories();
                QueueEvent(new ApplyCompleteEvent());
            }
        }
        protected override void OnTypeInserted(TypeEntry entry) {
            base.OnTypeInserted(entry);
            // Concrete classes are offered to every factory interface they implement. Once an
            // interface has been elected, further candidates only produce a warning.
            if(entry.IsInterface&&IsFactoryInterface(entry.RuntimeType)) {
                var i=entry.RuntimeType;
                RegisterFactoryInterface(i);
            } else if(entry.IsClass&&!entry.IsAbstract) {
                var i=entry.RuntimeType;
                // A deferred entry whose type could not be found has a null RuntimeType and is
                // only logged.
                if(null!=i)
                    foreach(var fi in i.GetInterfaces()) {
                        if(IsFactoryInterface(fi)) {
                            var fx=RegisterFactoryInterface(fi);
                            if(!fx.IsElected) {
                                fx.Add(i);
                            } else {
                                ObjectFactory.Warning("W2072-22: interface [{0}] was already elected, ignoring [{1}].",fx.Interface.FullName,i.FullName);
                            }
                        }
                    }
                else {
                    Log.Warning("W2398-18: PTR entry failed to construct [{1}].",entry,entry.NameParts.ToSeparatorList(@"."));
                }
            }
        }
        bool IsFactoryInterface(Type type) {
            var rs=false;
            if(type?.IsInterface??false) {
                // The result is memoized per interface. Null and non-interface types return false
                // without being cached.
                if(!this._factoryinterfaces.TryGetValue(type,out rs)) {
                    // Matched by attribute type name only, so an ObjectFactoryAttribute from any
                    // namespace counts.
                    rs=type.GetCustomAttributesData().Any(a=>a.AttributeType.Name=="ObjectFactoryAttribute");
                    this._factoryinterfaces.Add(type,rs);
                }
            }
            return rs;
        }
        ObjectFactoryInterface RegisterFactoryInterface(Type type) {
            // Idempotent: a known interface returns its existing record and is not queued again.
            if(!this._interfaces.TryGetValue(type,out var rs)) {
                rs=new ObjectFactoryInterface(type);
                this._interfaces.Add(type,rs);
                ++this._numberoffactoryinterfaces;
                this._pendinginterfaces.Enqueue(rs);
            }
            return rs;
        }
        void RegisterFactories() {
            var nf=0;
            // Elects interfaces in the order they were first registered.
            while(this._pendinginterfaces.Any()) {
                this._pendinginterfaces.Dequeue().Elect();
                ++nf;
            }
        }
    }
}
