/*
 * Warns once per distinct unresolved search argument. The set is updated under a lock, and an
 * argument is recorded even while ShowResolverErrors is off, so it will not warn later if the flag
 * is turned on.
 */
using System.Collections.Generic;
using static Common.LogMessageExtensions;

namespace Common.Implementation.TypeResolver {
    internal abstract class TypeResolver09Diagnostics: TypeResolver07CodeGeneration {
        readonly HashSet<string> _notfoundarguments;

        public TypeResolver09Diagnostics() {
            this._notfoundarguments=new HashSet<string>();
        }
        protected override void ReportNotFound(string searchargument) {
            bool fi;
            lock(this._notfoundarguments) fi=this._notfoundarguments.Add(searchargument);
            if(fi&&ShowResolverErrors)
                Log.CreateWarning().WithHeader($"W3346-06: PTR type resolver argument {searchargument.SQLIDQuote()} was not resolved to a runtime-type.")
                .WithStackTrace()
                .Submit();
        }
    }
}
