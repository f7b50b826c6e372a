/*
 * Makes a WaitableEvent usable as an IAsyncResult, with its Signal as the wait handle and the
 * async state and synchronous-completion flag left settable.
 */
using System;
using System.Threading;

namespace Common.Stateful
{
    [Serializable]
    public abstract class WaitableEventAsyncResult : WaitableEvent, IAsyncResult
    {
        public WaitHandle AsyncWaitHandle => Signal;
        public object      AsyncState { get; set; }
        public bool        CompletedSynchronously { get; set; }
    }
}
