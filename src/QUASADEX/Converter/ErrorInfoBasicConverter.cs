using System;
using System.Collections.Generic;
using System.Linq;
using QUASADEX.Commands.Errors;

namespace QUASADEX.Converter
{
    /// <summary>
    /// Converts an exception into the error payload of a command result.
    /// </summary>
    public static class ErrorInfoBasicConverter
    {
        /// <summary>
        /// Recursive: an aggregate exception reports all its inner exceptions, any other its single
        /// inner exception; a leaf error has no Errors.
        /// </summary>
        public static ErrorInfo GetErrorInfo(Exception error)
        {
            if (error == null)
                throw new ArgumentNullException(nameof(error));

            var result = new ExceptionErrorInfo();
            result.Message = error.Message;
            result.TypeName = error.GetType().Name;
            result.StackTrace = error.StackTrace;

            IEnumerable<Exception> inners = error is AggregateException aggregate
                ? aggregate.InnerExceptions
                : new[] { error.InnerException };

            var errors = inners.OfType<Exception>().Select(GetErrorInfo).ToArray();
            if (errors.Any())
                result.Errors = errors;

            return result;
        }
    }
}
