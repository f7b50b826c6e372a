/*
 * Turns command text into an instruction object. On first use it scans this assembly once for
 * concrete IInstruction types and maps each name from their CommandNameAttribute to the type's
 * public static Parse method, keeping that map for the process. Parse splits the text into tokens,
 * looks up the lowercased first token and invokes the mapped method with the remaining tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Model;
using Common;

namespace DORLERIA.Shell.Commands
{
    /// <summary>
    /// Indexes all <see cref="IInstruction"/> type capable of storing workspace command.
    /// </summary>
    internal class CommandParser
    {
        /// <summary>
        /// Lazy builds the map once, thread-safely, on first access to CommandMap.
        /// </summary>
        private static readonly Lazy<Dictionary<string, MethodInfo>> _commandmap = new Lazy<Dictionary<string, MethodInfo>>(ValidateCommandMap);

        #region Properties

        public static IReadOnlyDictionary<string, MethodInfo> CommandMap
        {
            get => _commandmap.Value;
        }

        #endregion

        #region Methods

        private static Dictionary<string, MethodInfo> ValidateCommandMap()
        {
            Dictionary<string, MethodInfo> result = new Dictionary<string, MethodInfo>();
            List<Type> models = typeof(CommandParser).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(IInstruction).IsAssignableFrom(t)).ToList();

            foreach (Type cls in models)
            {
                var method = cls.GetMethod("Parse", BindingFlags.Static | BindingFlags.Public);
                if (method != null)
                {
                    // A type that has a Parse method but no CommandNameAttribute adds no names, so
                    // no command reaches it.
                    foreach (string name in GetCommandNames(cls))
                    {
                        // When two classes claim one name, the first one visited keeps it.
                        // GetTypes returns types in no guaranteed order.
                        if (result.ContainsKey(name))
                        {
                            Log.Warning("W4937-22: command " + name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was already assigned.");
                        }
                        else
                        {
                            result.Add(name, method);
                        }
                    }
                }
                else
                {
                    Log.Warning("W4937-21: command " + cls.Name.SQLIDQuote() + " has no static Parse method, ignored.");
                }
            }
            return result;
        }

        public static IEnumerable<string> GetCommandNames(Type type)
        {
            CommandNameAttribute attribute = type.GetCustomAttribute<CommandNameAttribute>();
            return attribute != null ? attribute.Names : new string[0];
        }

        #endregion

        #region Methods

        /// <summary>
        /// Parses an instruction text to derive the appropriate <see cref="IInstruction"/> object.
        /// </summary>
        /// <param name="text">The text to parse.</param>
        /// <returns>An <see cref="IInstruction"/> derived from parsing the instruction text.</returns>
        public IInstruction Parse(string text)
        {
            string[] tokens = new CommandTokenizer().Split(text);
            IInstruction result = Parse(tokens);
            return result;
        }

        /// <summary>
        /// Parses an instruction (specified by a collection of tokens) to derive the appropriate <see cref="IInstruction"/> object.
        /// </summary>
        /// <param name="tokens">A collection of tokens that represents the instruction for workspace.</param>
        /// <returns>An <see cref="IInstruction"/> derived from parsing the instruction.</returns>
        IInstruction Parse(IEnumerable<string> tokens)
        {
            IInstruction result;
            // FirstOrDefault gives null for empty input, which falls through to a no-op without
            // logging.
            string command = tokens.FirstOrDefault();
            // Lookup uses the lowercased first token, so LOGOUT finds the logout entry.
            command = command?.ToLower();
            // Skip is lazy, so the Parse method receives a deferred sequence of everything after
            // the command.
            tokens = tokens.Skip(1);
            if (command != null && CommandMap.TryGetValue(command, out MethodInfo method))
            {
                // A two-parameter Parse also receives the lowercased command name; any other
                // parameter count throws NotSupportedException.
                switch (method.GetParameters().Length)
                {
                    case 1:
                        // An exception thrown inside Parse arrives wrapped in
                        // TargetInvocationException. An example is the ArgumentException from
                        // UserLogoutInstruction.Parse when it is given an argument.
                        result = (IInstruction)method.Invoke(null, new object[] { tokens });
                        break;
                    case 2:
                        result = (IInstruction)method.Invoke(null, new object[] { tokens, command });
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
            else if (command != null)
            {
                Log.Create(LogSeverity.error).WithHeader("E4837-28: command " + command.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.").WithStackTrace().Submit();
                // An unknown command is logged as an error and yields a no-op instead of throwing.
                result = new NoOperationModel();
            }
            else
                result = new NoOperationModel();
            return result;
        }

        #endregion
    }
}
