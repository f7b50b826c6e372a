/*
 * Serializable error description with message, type name, stack trace, nested errors and a reason
 * object, tagged 1 to 5. Errors lets one error hold child errors as a tree. ExceptionErrorInfo is
 * the concrete subclass under its own syntax identifier.
 */
using QUASADEX.Attributes;

namespace QUASADEX.Commands.Errors
{
    [HtmlConverter]
    [HtmlDecorator("ErrorInfoDecorationManager")]
    public abstract class ErrorInfo
    {
        [SerializationSyntax(1)] public string Message;
        [SerializationSyntax(2)] public string TypeName;
        [SerializationSyntax(3)] public string StackTrace;
        [SerializationSyntax(4)] public ErrorInfo[] Errors;
        [SerializationSyntax(5)] public object Reason;
    }

    [SerializationSyntax(SyntaxIdentifier.ExceptionErrorInfo)]
    public class ExceptionErrorInfo : ErrorInfo
    {
        public ExceptionErrorInfo()
        {
        }
    }
}
