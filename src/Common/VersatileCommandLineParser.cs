using System;
using System.Collections.Generic;
using System.Linq;

namespace Common {
    /// <summary>
    /// Parses a given commandline for out of band options, that don't directly load any program, and execute it.
    /// </summary>
    /// <remarks>The tasks of this class are: parse a command line, parse a special option set, perform given actions, and return the remaining elements.</remarks>
    public class VersatileCommandLineParser {
        /// <summary>
        /// Keys are matched exactly and case-sensitively by the default dictionary comparer. Each
        /// alias maps to its own Rule holding the same count and handler.
        /// </summary>
        private readonly Dictionary<string, Rule> _rules;
        private Func<string, bool> _nonoptionrule;

        /// <summary>
        /// Whether the parsing should stop after any non-option value is found and no non-option handler was provided.
        /// </summary>
        public bool StopAfterNonOption { get; set; }

        /// <summary>
        /// Construct a new <see cref="VersatileCommandLineParser"/> with no rules.
        /// </summary>
        public VersatileCommandLineParser() {
            _rules = new Dictionary<string, Rule>();
        }

        /// <summary>
        /// Adds an new rule with the specified command-keys.
        /// </summary>
        /// <param name="count">A count of command arguments this rule requires.</param>
        /// <param name="handler">Handling delegate for this rule's action.</param>
        /// <param name="optionkeys">Strings indicating the command options (e.g.: "-h", "--help"), where the first handler invoked is the whomever's.</param>
        public void AddOptionRule(int count, Action<string[]> handler, params string[] optionkeys) {
            // A count of 0 is a flag that takes no arguments; only negative counts are rejected.
            if (count < 0) throw new ArgumentException();

            foreach (var ch in optionkeys) {
                // A key already registered in any earlier call throws. Keys earlier in the same
                // call remain registered when a later one throws.
                if (_rules.TryGetValue(ch, out var chrule)) {
                    throw new ArgumentException($"E2061-01: option key {ch.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was already used in another option rule.");
                }
                chrule = new Rule(count, handler);
                _rules.Add(ch, chrule);
            }
        }

        /// <summary>
        /// Adds an new rule with the specified command-keys.
        /// </summary>
        /// <param name="count">A count of command arguments this rule requires.</param>
        /// <param name="optionsinone">A string containing all the command-keys, separated by vertical bars (e.g.: "-h|--help|-?").</param>
        /// <param name="handler">Handling delegate for this rule's action.</param>
        public void AddOptionRule(int count, string optionsinone, Action<string[]> handler) {
            // Split on '|' without trimming, so "-h | --help" would register keys that contain
            // spaces.
            AddOptionRule(count, handler, optionsinone.Split('|'));
        }

        /// <summary>
        /// A delegate to be invoked with any non-option argument in the command-line.
        /// </summary>
        /// <remarks>If not provided, the <see cref="Parse(string[])"/> will return the first non-option argument (and all remaining in its closest match).</remarks>
        /// <param name="handler">A delegate receiving the non-option argument, returning true when it consumed the argument.</param>
        public void AddNonOptionRule(Func<string, bool> handler) {
            // Replaces any previous handler; only one non-option handler is kept.
            _nonoptionrule = handler;
        }

        /// <summary>
        /// Build-style wrapper over <see cref="AddOptionRule"/>.
        /// </summary>
        /// <example>
        /// var argparser = (new VersatileCommandLineParser())
        /// 				.WithOptionRule(1, arg => Assert.AreEqual("2", arg), "-p", "--param")
        /// 				.WithOptionRule(0, arg => Assert.AreEqual("5", arg), "-q", "--quit");
        /// </example>
        /// <param name="count">A count of command arguments this rule requires.</param>
        /// <param name="handler">Handling delegate for this rule's action.</param>
        /// <param name="optionkeys">Strings indicating the command options (e.g.: "-h", "--help", "-?"), where the the first handler invoked is the whomever's.</param>
        public VersatileCommandLineParser WithOptionRule(int count, Action<string[]> handler, params string[] optionkeys) {
            AddOptionRule(count, handler, optionkeys);
            return this;
        }

        /// <summary>
        /// Parse the given <paramref name="commandline"/> and invokes the corresponding rules.
        /// </summary>
        /// <param name="commandline">Arguments from the command-line.</param>
        /// <returns>A string containing the command-line elements which where unclaimed by an option rule.</returns>
        public string Parse(string commandline) {
            commandline = commandline ?? string.Empty;

            var arguments = new CommandTokenizer().Split(commandline);
            var r = Parse(arguments);

            return r.ToSeparatorList(" ");
        }

        /// <summary>
        /// Parse the given <paramref name="arguments"/> and invokes the corresponding rules.
        /// </summary>
        /// <param name="arguments">Arguments from the command-line.</param>
        /// <returns>A <see cref="List{T}"/> of <see cref="string"/> containing the command-line elements which where unclaimed by an option rule.</returns>
        public IEnumerable<string> Parse(IEnumerable<string> arguments) {
            // pass is 0 while expecting an option or plain argument, -1 once all remaining tokens
            // pass through unparsed, and above 0 for the number of arguments still owed to the
            // current rule.
            var pass = 0;
            Rule rule = null;
            string key = null;
            var lst = new List<string>();
            var ctx = new List<string>();

            foreach (var s in arguments) {
                switch (pass) {
                    case 0 :
                        key = s;
                        // Tokens owed to a rule are never looked up here, so with "-p" taking one
                        // argument, "-p -q" hands "-q" to -p's handler.
                        if (!_rules.TryGetValue(s, out rule)) {
                            if (null != _nonoptionrule) {
                                // A true result consumes the token and option parsing goes on. On
                                // false, that token and every later one are returned untouched.
                                if (_nonoptionrule(s)) {
                                    continue;
                                }
                                lst.Add(s);
                                pass = -1;
                            }
                            else if (StopAfterNonOption) {
                                lst.Add(s);
                                pass = -1;
                            }
                            else {
                                // A lone "-" is kept as a plain argument, and parsing continues,
                                // so options may still follow plain arguments.
                                if (s.StartsWith("-") && (1 < s.Length)) {
                                    throw new ArgumentException($"E2061-02: command option {s.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                                }
                                lst.Add(s);
                            }
                            continue;
                        }

                        if (0 == rule.Count) {
                            // Zero-count handlers run at once with an empty array.
                            rule.Handler(new string[] { });
                        }
                        else {
                            pass = rule.Count;
                        }
                        break;

                    case -1 :
                        lst.Add(s);
                        break;

                    default :
                        ctx.Add(s);
                        // The handler runs once the last owed argument is collected. ToArray gives
                        // it its own copy, so clearing ctx for the next rule does not affect it.
                        if (0 == --pass) {
                            rule.Handler(ctx.ToArray());
                            ctx.Clear();
                        }
                        break;
                }
            }

            // Input ended while a rule still owed arguments, e.g. "-p" alone with a count of 1
            // reports 1 missing. Handlers of earlier options have already run by then.
            if (0 < pass) {
                throw new ArgumentException($"E2066-19: missing {pass} parameter(s) for option {key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
            }

            return lst.ToList();
        }

        private class Rule {
            public readonly int Count;
            public readonly Action<string[]> Handler;

            public Rule(int count, Action<string[]> handler) {
                Count = count; Handler = handler;
            }
        }
    }
}
