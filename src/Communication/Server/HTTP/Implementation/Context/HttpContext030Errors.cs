/*
 * Turns exceptions into HTTP error responses: a status is taken from the exception's inner chain,
 * the response is started and flagged to close afterward, and a formatter writes an HTML body. If
 * that fails, a plain-text status line is written instead; both paths queue a continue event and
 * log a warning.
 */
using System;
using System.IO;
using Common;
using Communication.Interfaces;
using Communication.Exceptions;

namespace Communication.Server.HTTP.Implementation.Context;

public abstract class HttpContext030Errors : HttpContext020Timeouts
{
    // Generate an error response message.
    //
    private void GenerateErrorResponse(Int32 status, Exception error)
    {
        // Null arrives through the optional-argument overload; a generic server error replaces it
        // so the formatter and the warning always have an exception to describe.
        error = error ?? new HttpServerErrorException("E2075-04: HTTP unspecified server error.");

        try
        {
            Response.ContentType = "text/html";
            Response.StatusCode = status;
            Response.Headers.Add("Connection", "close");

            var stream = Response.OutputStream;

            if (stream == null)
            {
                throw new InvalidOperationException($"E2331-02: HTTP context [{ID}] response stream is no longer available.");
            }

            (S.ResponseFormatter ?? ObjectFactory.GetService<IHttpResponseFormatter>()).ResultToHttpResponse(stream, Response.Status, error);
            QueueEvent(new ExecuteContinueEvent());
        }
        catch (Exception e)
        {
            Warning(true, "W2075-05: HTTP in state [" + State + "] error [" + e.GetType().Name + "], generating default response:", e);

            Response.ContentType = "text/plain";
            Response.StatusCode = status;
            Response.Write(Response.Status);
            QueueEvent(new ExecuteContinueEvent());
        }

        Warning($"W2632-03: HTTP status {status} error [{error.GetType().Name}] response generated:", ObjectDebugFormatter.ToDebugString(GetContextInformation()), error);
    }

    private void EmitErrorResponse(Int32 status, Exception? error = null)
    {
        StartResponse();
        // Close-after is queued before the body is generated, so the connection ends once this
        // error is sent.
        QueueEvent(new SetCloseAfterEvent());
        GenerateErrorResponse(status, error!);
    }

    // Send a status response for an exception.
    //
    protected void EmitErrorResponse(Exception error)
    {
        int status = GetExceptionHttpStatus(error);
        EmitErrorResponse(status, error);
    }

    /// <summary>
    /// Walks inner exceptions while the status is still 500. Example: a wrapper around
    /// FileNotFoundException gives 404; an IHttpExceptionStatus reporting 500 keeps walking into
    /// its inner exception; unknown types down to null leave 500.
    /// </summary>
    protected Int32 GetExceptionHttpStatus(Exception? error)
    {
        Int32 status = 500;

        while (500 == status && error != null)
        {
            if (error is IHttpExceptionStatus code)
            {
                status = code.Status;
                error = error.InnerException;
            }
            else if (error is ServerBusyException)
            {
                status = 503;
            }
            else if (error is UriNotMappedException)
            {
                status = 404;
            }
            else if (error is FileNotFoundException || error is DirectoryNotFoundException)
            {
                status = 404;
            }
            else
            {
                error = error.InnerException;
            }
        }

        return status;
    }
}
