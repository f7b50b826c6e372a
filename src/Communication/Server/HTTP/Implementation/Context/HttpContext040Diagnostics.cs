/*
 * Adds tracing and per-request performance tracking to the HTTP context and exposes it as a server
 * session object. A performance event is opened when the state becomes ReadHeader, tagged with the
 * response status, and cleared on Completed; error translation logs only unexpected exception
 * types.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Common;
using Common.Statistics;
using Communication.Interfaces;
using Communication.Exceptions;

namespace Communication.Server.HTTP.Implementation.Context;


public abstract class HttpContext040Diagnostics : HttpContext030Errors, IServerSessionObject
{
    private PerformanceEvent? _reqperfe;
    EndPoint IServerSessionObject.ClientEndPoint => Client?.Client?.RemoteEndPoint!;

    String IServerSessionObject.ID => ID.ToString() ?? "";

    /// <summary>
    /// Reports the type of the current state object, not the state object itself.
    /// </summary>
    Object IServerSessionObject.State => State.GetType();

    protected void TraceReadHeaders()
    {
        if ((ShowHeaders || ShowIO) && !DisableTrace)
        {
            ILogMessageTemplate lm = Log.CreateDebug().WithHeader("M4645-10: [{0,5}] {1} {2}", ID, Request.HttpMethod, Request.RawUrl);

            // Header text is added only under ShowHeaders; ShowIO alone logs just the method and
            // raw URL.
            if (ShowHeaders && Reader != null)
            {
                lm.AddData(Reader.HeaderText);
            }

            lm.Submit();
        }
    }

    protected void ReportResponseStatus(Int32 status)
    {
        PerformanceEventAddKey(_reqperfe!, $"Response.{status}");
    }

    protected override void OnStateChanged(IoState sold, IoState snew)
    {
        base.OnStateChanged(sold, snew);

        if (snew is ReadHeader)
        {
            _reqperfe = CreatePerformanceEvent("Request");
        }
        else if (snew is Completed)
        {
            _reqperfe = ClearPerformanceEvent(_reqperfe!);
        }
    }

    protected override Boolean OnTranslateError(ref Exception ex)
    {
        // IO, thread-abort and terminated-context errors pass without logging; every other type
        // raises a warning, and false is returned in all cases.
        if (ex is IOException)
        {
        }
        else if (ex is ThreadAbortException)
        {
        }
        else if (ex is HttpContextTerminatedException)
        {
        }
        else
        {
            Warning(ShowWarnings, "W2075-11: HTTP error [" + ex.GetType().Name + "] in state [" + State + "]", ex);
        }

        return false;
    }
}
