using System;
using System.Diagnostics;

namespace Common
{
    /// <summary>
    /// The builder of log messages: each With* call fills the template and returns it, so calls
    /// chain up to Submit.
    /// </summary>
    public static class LogMessageExtensions
    {
        /// <summary>
        /// Sets the header; with arguments the header is a format string, without it is taken as
        /// is (so braces in it need no escaping).
        /// </summary>
        public static ILogMessageTemplate WithHeader(this ILogMessageTemplate template, String format, params Object[] args)
        {
            template.Header = (args == null || args.Length == 0) ? format : String.Format(format, args);
            return template;
        }

        /// <summary>
        /// Adds each item to the body; null items and blank strings are skipped.
        /// </summary>
        public static ILogMessageTemplate WithData(this ILogMessageTemplate template, params Object[] data)
        {
            if (data != null)
            {
                foreach (var item in data)
                {
                    template.AddData(item);
                }
            }
            return template;
        }

        /// <summary>
        /// Adds the exception (summary, then full text) to the body; a null exception adds nothing.
        /// </summary>
        public static ILogMessageTemplate WithExceptionData(this ILogMessageTemplate template, Exception error)
        {
            template.AddData(error);
            return template;
        }

        /// <summary>
        /// Adds the object's members, one a line, as <see cref="ObjectDebugFormatter"/> renders
        /// them; a null object adds nothing.
        /// </summary>
        public static ILogMessageTemplate WithFormattedData(this ILogMessageTemplate template, Object data)
        {
            if (data != null)
            {
                template.AddData(data.ToDebugString());
            }
            return template;
        }

        /// <summary>
        /// Adds the stack of the caller to the body.
        /// </summary>
        public static ILogMessageTemplate WithStackTrace(this ILogMessageTemplate template)
        {
            template.AddData(new StackTrace(1, true).ToString());
            return template;
        }

        public static ILogMessageTemplate WithSeverity(this ILogMessageTemplate template, LogSeverity severity)
        {
            template.Severity = severity;
            return template;
        }

        /// <summary>
        /// Sets the event code to the type name of the object raising the event, followed by the
        /// name of the event when one is given: "TypeResolver.Compile".
        /// </summary>
        public static ILogMessageTemplate WithEventCode(this ILogMessageTemplate template, Object source, String name = null)
        {
            var code = source is Type type ? type.Name : source?.GetType().Name;
            template.EventCode = name == null ? code : (code == null ? name : code + "." + name);
            return template;
        }
    }
}
