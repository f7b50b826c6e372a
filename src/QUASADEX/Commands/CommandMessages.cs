/*
 * Defines the serializable message shapes for commands. A shared base carries sender, recipient,
 * call and message identifiers, a request wraps a command object, and a result carries status
 * flags plus an item list. Each serialized field has a numeric SerializationSyntax tag. Subclasses
 * number their own fields from 16, which keeps them apart from the base tags 1 to 7. Error results
 * are built by putting the exception into Items. The request-aware constructor also copies the
 * request's CallIdentifier, so the result can be tied back to its call.
 */
using QUASADEX.Attributes;
using System;
using System.Collections.Generic;
using System.Web;

namespace QUASADEX.Commands
{
    public abstract class CommandMessage
    {
        [SerializationSyntax(1)] public BinaryIdentifier[] Senders;
        [SerializationSyntax(2)] public BinaryIdentifier[] Recipients;
        [SerializationSyntax(3)] public BinaryIdentifier CallIdentifier;
        [SerializationSyntax(4)] public BinaryIdentifier MessageIdentifier;
        [SerializationSyntax(5)] public string InterfaceTypeSetIdentifier;
        [SerializationSyntax(6)] public string ServiceIdentifier;
        [SerializationSyntax(7)] public string ResponseContext;
        [SerializationExclude] public object RCO;
    }

    [SerializationSyntax(SyntaxIdentifier.CommandRequest)]
    public sealed class CommandRequest : CommandMessage
    {
        [SerializationSyntax(16)] public object Command;
        [SerializationSyntax(17)] public string OriginalCommandText;
        [SerializationSyntax(18)] public bool IsAsync;
        [SerializationSyntax(19)] public object NotificationCallback;
        [SerializationSyntax(20)] public List<object> Capabilities;

        public CommandRequest()
        {
        }

        public CommandRequest(object command)
        {
            this.Command = command;
        }

        public override string ToString()
        {
            // For a request holding a string command this yields "CommandRequest(String)". With a
            // null Command it yields "CommandRequest()", because the null-conditional chain gives
            // null and string concatenation treats null as empty.
            return this.GetType().Name + "(" + this.Command?.GetType()?.Name + ")";
        }
    }

    [SerializationSyntax(SyntaxIdentifier.CommandResult)]
    [HtmlConverter]
    public class CommandResult : CommandMessage
    {
        [SerializationSyntax(16)] public CommandStatusCode Status;
        [SerializationSyntax(17)] public bool HasErrors;
        [SerializationSyntax(18)] public bool IsTerminated;
        [SerializationSyntax(19)] public bool HaveCommandsChanged;
        [SerializationSyntax(20)] public bool HasSecurityChanged;
        /// <summary>
        /// Initialised here so the exception constructors can add to it without a null check.
        /// </summary>
        [SerializationSyntax(22)] public List<object> Items = new List<object>();
        [SerializationSyntax(23)] public object Log;
        [SerializationSyntax(24)] public BinaryIdentifier OPID;

        public CommandResult()
        {
        }

        /// <summary>
        /// Status keeps its default value here; only the overload taking the request sets it to
        /// result.
        /// </summary>
        public CommandResult(Exception ex)
        {
            this.HasErrors = true;
            this.Items.Add(ex);
        }

        /// <summary>
        /// request must not be null, because its CallIdentifier is read without a check.
        /// </summary>
        public CommandResult(Exception ex, CommandRequest request)
        {
            this.Status = CommandStatusCode.result;
            this.HasErrors = true;
            this.Items.Add(ex);
            this.CallIdentifier = request.CallIdentifier;
        }

        public override string ToString()
        {
            return this.GetType().Name + "(" + this.Status.ToString() + ", " + (this.HasErrors ? "Failed" : "OK") + ")";
        }
    }

    /// <summary>
    /// Ties the record enumeration to T, so callers can learn the record type without looking at
    /// any record.
    /// </summary>
    public abstract class RecordSource<T> : Interfaces.IRecordSource
    {
        public abstract IEnumerable<object> GetRecords();
        public Type GetRecordType() => typeof(T);
    }
}
