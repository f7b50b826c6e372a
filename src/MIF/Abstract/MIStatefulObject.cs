using Common;
using Common.Stateful;
using MIF.Diagnostics;

namespace MIF.Abstract
{
    public abstract class MIStatefulObject : StatefulObject
    {
        public MIStatefulObject()
        {
            AddHandler<ErrorEvent>(ProcessError);
        }

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(MIComponentVerboseTraceFlag));
        
        protected void Trace(string message, params object[] data) => Trace(Verbose, message, data);

        protected void Warning(string message, params object[] data)
        {
            Log.CreateWarning()
                .WithHeader($"[{this,-30}] {message}")
                .WithData(data)
                .Submit();
        }

        protected void Assert(bool condition, string message=null)
        {
#if TRACE
            if (!condition)
                Log.CreateError()
                    .WithHeader($"E4094-03: ##### ASSERTION FAILED #####{(message==null ? null : "\n"+message)}")
                    .WithStackTrace()
                    .Submit();   
#endif
        }
        
        protected override void Dispose(bool disposing)
        {
            QueueEvent(new DisposeEvent());
        }

        protected virtual void ProcessError(ErrorEvent e)
        {
            System.Exception error = e.Error;
            
            if (error != null)
            {
                this.Warning($"W4094-02: MI error [{error.GetType().Name}] in state [{State?.ToString()}]: {error.Message}",
                    error);
            }
        }

        protected class ErrorEvent : EventBase
        {
            public System.Exception Error { get; }
            public ErrorEvent(System.Exception ex)
            {
                Error = ex;
            }
        }

        protected class DisposeEvent : EventBase
        {
            public DisposeEvent()
            {
            }
        }
    }
}
