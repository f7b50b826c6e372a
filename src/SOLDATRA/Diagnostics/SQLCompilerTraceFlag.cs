
/*
 * Declares marker classes for SQL compiler tracing. Every subclass derives directly from
 * SQLCompilerTraceFlag, so a type test on the base matches all of them. Unlike the engine flags,
 * none of these implements ITraceFlag.
 */
namespace SOLDATRA.Diagnostics
{
    /// <summary>
    /// Concrete and public, so the base itself can also be created and used as a general compiler
    /// flag.
    /// </summary>
    public class SQLCompilerTraceFlag
    { 
        public SQLCompilerTraceFlag() {}
    }

    /// <summary>
    /// Like every class below it, this is one level under the compiler base, with no deeper
    /// nesting.
    /// </summary>
    public class ProcedureCodeGenerationTraceFlag : SQLCompilerTraceFlag
    { 
        public ProcedureCodeGenerationTraceFlag() : base() { }
    }

    public class UnsupportedWarningsTraceFlag : SQLCompilerTraceFlag
    { 
        public UnsupportedWarningsTraceFlag() : base() { } 
    }

    public class SQLCompilerVerboseTraceFlag : SQLCompilerTraceFlag
    { 
        public SQLCompilerVerboseTraceFlag() : base() {}
    }

    public class SQLCompilerListingTraceFlag : SQLCompilerTraceFlag
    {   
        public SQLCompilerListingTraceFlag() : base() {}
    }

    public class SQLCompilerLockSelectTraceFlag : SQLCompilerTraceFlag
    { 
        public SQLCompilerLockSelectTraceFlag() : base() {} 
    }

    public class SQLCompilerWarningsTraceFlag : SQLCompilerTraceFlag
    { 
        public SQLCompilerWarningsTraceFlag() : base() { }
    }

    public class StatementGeneratorTraceFlag : SQLCompilerTraceFlag
    { 
        public StatementGeneratorTraceFlag() : base() { } 
    }

    public class SQLCompilerStackTraceFlag : SQLCompilerTraceFlag
    {             
        public SQLCompilerStackTraceFlag() : base() {}
    }
}
