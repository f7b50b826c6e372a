/*
 * Turns an exception and its nested inner exceptions into a tree of MIErrorInfo records holding
 * message, type name and stack trace.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MIF.Data;

namespace MIF.Converters
{
    public static class MIErrorConverter
    {
        public static MIErrorInfo GetErrorInfo(Exception error)
        {
            MIErrorInfo e = new MIErrorInfo();
            e.Message = error.Message;
            e.StackTrace = error.StackTrace;
            e.TypeName = error.GetType().Name;
            
            // An AggregateException contributes all of its inner exceptions. Any other exception
            // contributes a one-element array holding its InnerException, which may be null.
            IEnumerable<Exception> inners = error is AggregateException
                ? (error as AggregateException).InnerExceptions
                : new[] {error.InnerException};
            // OfType drops null entries. An exception with no inner one therefore leaves
            // InnerErrors null rather than holding a list with a null in it.
            inners = inners.OfType<Exception>();
            if (inners.Any())
            {
                e.InnerErrors = inners.Select(GetErrorInfo).ToList();
            }
            
            return e;
        }
    }
}
