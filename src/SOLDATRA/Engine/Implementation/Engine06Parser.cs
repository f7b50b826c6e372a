using System;

using SOLDATRA.Language;
using SOLDATRA.Parser;

namespace SOLDATRA.Engine.Implementation
{
    /// <summary>
    /// The <see cref="Engine06Parser"/> class ...
    /// </summary>
    internal abstract class Engine06Parser : Engine05Schema
    {
        /// <summary>
        /// The <see cref="_parser"/> field holds a <see cref="Lazy{T}"/> instance, so
        /// that the parser is created on first use.
        /// </summary>
        private readonly Lazy<ISQLCompiler> _parser;
        protected abstract void OnEnvironmentVariableRequested(object sender, SQLParserVariableEventArgs e);

        /// <summary>
        /// <see cref="Engine06Parser.Parser"/> holds an instance of a T-SQL parser,
        /// capable of generating a dynamic code plan ...
        /// </summary>
        public sealed override ISQLCompiler Parser => _parser.Value;

        /// <summary>
        /// Constructs a new <see cref="Engine06Parser"/> instance. ...
        /// </summary>
        protected Engine06Parser()
        {
            // Creation is lazy, so the parser and its event subscription exist only after Parser
            // is first read.
            _parser = new Lazy<ISQLCompiler>(CreateParser);
        }

        /// <summary>
        /// The method <see cref="CreateParser"/> creates an <see cref="ISQLCompiler"/> instance
        /// that is bound to this engine.
        /// </summary>
        private ISQLCompiler CreateParser()
        {
            var p = new SQLCompilerFactory().CreateParser(this);

            // The subscription is made once, when the parser is created, so it is never attached
            // twice.
            p.EnvironmentVariableRequested += OnEnvironmentVariableRequested;

            return p;
        }
    }

}
