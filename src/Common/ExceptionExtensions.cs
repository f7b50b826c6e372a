using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Common
{
    /// <summary>
    /// Unwrapping, summarizing, combining and rethrowing of exceptions.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Separates the messages of an exception chain in a summary string, outer to inner.
        /// </summary>
        public const string SummarySeparator = "\n ---> ";

        /// <summary>
        /// Strips the wrappers that carry no meaning of their own: an <see cref="AggregateException"/>
        /// holding a single exception and a <see cref="TargetInvocationException"/> give the exception
        /// inside them. An aggregate of several is returned flattened.
        /// </summary>
        public static Exception PruneToSignificant(this Exception exception)
        {
            while (true)
            {
                switch (exception)
                {
                    case AggregateException aggregate:
                        var flat = aggregate.Flatten();
                        if (1 != flat.InnerExceptions.Count)
                        {
                            return 1 < flat.InnerExceptions.Count ? flat : exception;
                        }
                        exception = flat.InnerExceptions[0];
                        break;

                    case TargetInvocationException invocation when null != invocation.InnerException:
                        exception = invocation.InnerException;
                        break;

                    default:
                        return exception;
                }
            }
        }

        /// <summary>
        /// Gives the messages of the exception and of its inner exceptions, outer to inner, joined by
        /// <see cref="SummarySeparator"/>; a message equal to the one before it is left out. The
        /// exceptions of an aggregate stand in its place. Null gives null.
        /// </summary>
        public static string ToSummaryString(this Exception exception)
        {
            if (null == exception)
            {
                return null;
            }

            var messages = new List<string>();
            CollectMessages(exception, messages);
            return string.Join(SummarySeparator, messages);
        }

        static void CollectMessages(Exception exception, List<string> messages)
        {
            if (exception is AggregateException aggregate && 0 < aggregate.InnerExceptions.Count)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    CollectMessages(inner, messages);
                }
                return;
            }

            var message = exception.Message ?? exception.GetType().Name;
            if (0 == messages.Count || messages[messages.Count - 1] != message)
            {
                messages.Add(message);
            }
            if (null != exception.InnerException)
            {
                CollectMessages(exception.InnerException, messages);
            }
        }

        /// <summary>
        /// Merges several errors into one: none gives null, one gives itself, several an
        /// <see cref="AggregateException"/> of them. Null entries are skipped.
        /// </summary>
        public static Exception CombineToOne(this IEnumerable<Exception> errors)
        {
            var list = errors?.Where(e => null != e).ToList() ?? new List<Exception>();
            switch (list.Count)
            {
                case 0: return null;
                case 1: return list[0];
                default: return new AggregateException(list);
            }
        }

        /// <summary>
        /// Rebuilds an exception chain from a summary string that <see cref="ToSummaryString"/> made
        /// (an error message received from a peer) and puts it under <paramref name="outer"/>.
        /// </summary>
        /// <param name="outer">The local exception to carry the parsed chain as its inner exception, or null.</param>
        /// <param name="summary">The summary string; null or empty gives <paramref name="outer"/> unchanged.</param>
        /// <param name="type">The type of the outermost parsed exception, <see cref="Exception"/> by default; the
        /// inner ones are plain exceptions.</param>
        /// <returns>A copy of <paramref name="outer"/> (same type and message) with the parsed chain inside,
        /// or the parsed chain itself when <paramref name="outer"/> is null.</returns>
        public static Exception ParseSummaryErrorMessage(this Exception outer, string summary, Type type = null)
        {
            if (string.IsNullOrEmpty(summary))
            {
                return outer;
            }

            var messages = summary.Split(new string[] { SummarySeparator }, StringSplitOptions.None);
            Exception parsed = null;
            for (int i = messages.Length - 1; 0 < i; i--)
            {
                parsed = new Exception(messages[i], parsed);
            }
            parsed = CreateException(type ?? typeof(Exception), messages[0], parsed);

            return null == outer ? parsed : CreateException(outer.GetType(), outer.Message, parsed);
        }

        /// <summary>
        /// Creates an exception of <paramref name="type"/> through its (message, inner) constructor;
        /// a type with a message constructor only gets the inner summary appended to its message.
        /// </summary>
        static Exception CreateException(Type type, string message, Exception inner)
        {
            if (null != type.GetConstructor(new Type[] { typeof(string), typeof(Exception) }))
            {
                return (Exception)Activator.CreateInstance(type, message, inner);
            }
            if (null != type.GetConstructor(new Type[] { typeof(string) }))
            {
                return (Exception)Activator.CreateInstance(type, null == inner ? message : message + SummarySeparator + inner.ToSummaryString());
            }
            throw new ArgumentException("E4474-12: exception type [" + type + "] has no message constructor.");
        }

        /// <summary>
        /// Keeps the stack trace the exception has gathered so far when it is thrown again, as in
        /// <c>throw x.PreserveStackTrace();</c>.
        /// </summary>
        /// <returns>The same exception.</returns>
        public static Exception PreserveStackTrace(this Exception exception)
        {
            if (null == exception)
            {
                throw new ArgumentNullException(nameof(exception), "E4474-11: exception argument required.");
            }

            if (null != _internalPreserveStackTrace)
            {
                _internalPreserveStackTrace.Invoke(exception, null);
            }
            else if (null != _remoteStackTraceString && exception.StackTrace is string trace)
            {
                // The trace gathered so far goes in front of the one of the next throw.
                _remoteStackTraceString.SetValue(exception, trace + Environment.NewLine);
            }
            return exception;
        }

        static readonly MethodInfo _internalPreserveStackTrace = typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo _remoteStackTraceString = typeof(Exception).GetField("_remoteStackTraceString", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
