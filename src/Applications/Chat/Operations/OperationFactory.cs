/*
 * Turns an incoming command object into the operation that executes it. A fixed map from command
 * type to operation type is built once, on first use, and shared by all calls. Create looks up the
 * command's runtime type, prepares a context whose result starts as completed, and builds the
 * operation through a constructor that takes that context.
 */
using Applications.Chat.Data;
using Applications.Chat.Operations.Implementation;
using QUASADEX.Commands;
using QUASADEX;
using System;
using System.Collections.Generic;

namespace Applications.Chat.Operations
{
    public class OperationFactory
    {
        /// <summary>
        /// Lazy defers building the map until the first lookup and, in its default thread-safe
        /// mode, builds it only once even when first calls run concurrently.
        /// </summary>
        static private readonly Lazy<IReadOnlyDictionary<Type, Type>> _commandmap = new Lazy<IReadOnlyDictionary<Type, Type>>(ValidateCommandMap);

        protected static IReadOnlyDictionary<Type, Type> CommandMap => _commandmap.Value;

        static private IReadOnlyDictionary<Type, Type> ValidateCommandMap()
        {
            var result = new Dictionary<Type, Type>();

            result[typeof(ChatCreateCommand)] = typeof(ChatCreateOperation);
            result[typeof(ChatStatusCommand)] = typeof(ChatStatusOperation);
            result[typeof(ChatReadCommand)] = typeof(ChatReadOperation);
            result[typeof(ChatWriteCommand)] = typeof(ChatWriteOperation);
            result[typeof(ChatManifestCommand)] = typeof(ChatManifestOperation);
            result[typeof(SearchCommand)] = typeof(SearchOperation);
            result[typeof(SecurityCommand)] = typeof(ChatSecurityOperation);
            result[typeof(ChatWalletCommand)] = typeof(WalletOperation);
            result[typeof(MountCommand)] = typeof(MountOperation);
            result[typeof(RepositoryVoucherCommand)] = typeof(RepositoryVoucherOperation);
   
            return result;
        }

        static public IOperation Create(ChatServer server, object command)
        {
            var cltype = command.GetType();
            var result = new CommandResult();
            result.Status = CommandStatusCode.completed;

            var context = new OperationContext(server, result, command);

            // Lookup is by exact type, so a subclass of a mapped command is not found and reaches
            // the exception.
            if (CommandMap.TryGetValue(cltype, out var optype))
            {
                // Each mapped operation type needs a public constructor taking an
                // OperationContext; otherwise Activator throws here.
                return (IOperation) Activator.CreateInstance(optype, new [] { context });
            }
            else
            {
                throw new NotSupportedException($"E4383-10: CHAT command [{cltype.Name}] was not supported.");
            }
        }
    }
}
