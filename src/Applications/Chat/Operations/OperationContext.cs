/*
 * Bundles the server, the command being handled and the result that operations fill in. The
 * constructor rejects nulls, so all three are present on every instance.
 */
using DORLERIA;
using QUASADEX.Commands;
using System;
using System.Collections.Generic;

namespace Applications.Chat.Operations
{
    public class OperationContext
    {
        public object Command { get; }

        public ICollectionManager Collections => Server.Collections;

        public CommandResult Result { get; }

        public ChatServer Server { get; }

        public OperationContext(ChatServer server, CommandResult result, object command)
        {
            this.Server = server ?? throw new ArgumentNullException(nameof(server));
            this.Result = result ?? throw new ArgumentNullException(nameof(result));
            this.Command = command ?? throw new ArgumentNullException(nameof(command));
        }

        public void AddResult(object result)
        {
            // Null items are dropped here, so this path never adds an empty entry to the result.
            if (result != null)
            {
                Result.Items.Add(result);
            }
        }

        /// <summary>
        /// Unlike AddResult, this does not filter out null items.
        /// </summary>
        public void AddResults(IEnumerable<object> results) => Result.Items.AddRange(results);
    }
}
