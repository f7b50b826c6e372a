using System.Threading.Tasks;
using Common;
using MIF.Diagnostics;

namespace MIF.Abstract
{
    public abstract class MISourceBase : MIStatefulObject, IMISource
    {
        public MISourceBase()
        {
        }

        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(MIComponentIOTraceFlag));

        public Task<MIResult> Query(MIQuery query)
        {
            return QueueEvent(new QueryEvent(query)).Task;
        }

        protected MIResult CreateResult(string path = null)
        {
            return new MIResult
            {
                Origin = GetType().Name,
                ContainerPath = path
            };
        }

        protected void QueryComplete(QueryEvent e, Task<MIResult> t, string cpath=null)
        {
            MIResult result;
            
            if (t.Exception == null)
            {
                if (null != t.Result)
                    result = t.Result;
                else
                {
                    result = CreateResult();
                    result.ErrorMessage = "E4318-06: MI source did not return a result.";
                }
            }
            else
            {
                result = CreateResult();
                result.ErrorMessage = t.Exception.ToSummaryString();
            }
            
            if (cpath != null)
            {
                result = CreateResult().WithNestedResult(result);
                result.ContainerPath = cpath;
            }

            QueryComplete(e, result, t.Exception);
        }
        
        protected virtual void QueryComplete(QueryEvent e, MIResult result, System.Exception error=null)
        {
            Assert(result != null);

#if TRACE            
            Trace(ShowIO, $"M4109-06: MI ====> result {result.ContainerPath.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}:",
                result.ToDebugString());
#endif
            e.Result = result;
            e.Complete(error);
        }
        
        protected class QueryEvent : WaitableEventTaskBase<MIQuery, MIResult>
        {
            public QueryEvent(MIQuery parameters) : base(parameters)
            {
            }
        }
    }
}
