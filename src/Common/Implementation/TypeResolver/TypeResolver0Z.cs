/*
 * Public entry points that queue events for the resolver and, except for a non-waiting Populate,
 * block until the event completes and validates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Common.Implementation.TypeResolver {
    internal class TypeResolver0Z: TypeResolver09Diagnostics {
        public void Populate(bool wait) {
            if(wait) {
                QueueEvent(new PopulateEvent()).WaitAndValidate();
                } else {
                // The task only queues the event; the caller neither waits nor sees its outcome.
                new Task(()=>QueueEvent(new PopulateEvent())).Start();
            }
        }
        public bool TryResolve(string suffix,IEnumerable<Type> types,out Type type) {
            // A null result, including a miss after loading has finished, returns false.
            type=QueueEvent(new TryResolveEvent(suffix,types))
                .WaitAndValidate().Result;
            return null!=type;
        }
        public IEnumerable<Type> GetAllTypes() {
            // Populates synchronously first, so the list reflects either a finished load or the
            // installed cache.
            Populate(true);
            return QueueEvent(new AllTypesEvent()).WaitAndValidate().Result;
        }
    }
}
