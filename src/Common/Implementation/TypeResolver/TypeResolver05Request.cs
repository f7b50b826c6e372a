/*
 * Answers TryResolveEvents by trying the installed cache and then the type tree. If neither finds
 * the type before loading has finished, it starts loading and parks the request. When the state
 * becomes Ready, the parked requests are queued again, so they run through ProcessTryResolve a
 * second time against the populated tree.
 */
namespace Common.Implementation.TypeResolver {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal abstract class TypeResolver05Request: TypeResolver04Types {
        readonly Queue<TryResolveEvent> _pending=new Queue<TryResolveEvent>();

        public TypeResolver05Request() {
            AddHandler<TryResolveEvent>(this.ProcessTryResolve);
        }
        protected override void OnStateChanged(ResolverState sold,ResolverState snew) {
            base.OnStateChanged(sold,snew);
            if(snew is Ready) {
                while(this._pending.Any())
                    QueueEvent(this._pending.Dequeue());
            }
        }
        protected override void ProcessTryResolve(TryResolveEvent e) {
            System.Exception er=null;
            var wp=false;
            try {
                if(!TrySearchCache(e)) {
                    // A tree hit completes the event with its result. Once Ready, a miss completes
                    // with no result instead of waiting.
                    if(TrySearchTree(e)) {
                    } else if(State is Ready) {
                    } else {
                        StartLoading();
                        this._pending.Enqueue(e);
                        wp=true;
                    }
                }
            }
            catch(Exception ex) {
                er=ex;
            }
            // Parked events are completed only on their replay; an exception completes the event
            // with that error.
            if(!wp) {
                e.Complete(er);
            }
        }
    }
}
