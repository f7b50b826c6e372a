namespace Tools.Build
{
    /// <summary>
    /// Base class for tool trace 'enums'.
    /// </summary>
    public class BuildToolTraceFlag
    {
    }

    /// <summary>
    /// Trace flags for project loading.
    /// </summary>
    public class ProjectLoaderTraceFlag : BuildToolTraceFlag
    {
    }

    /// <summary>
    /// When enabled, compiler output should be displayed.
    /// </summary>
    public class CompilerOutputTraceFlag : BuildToolTraceFlag
    {
    }

    /// <summary>
    /// Trace flags for library build detection.
    /// </summary>
    public class LibraryDetectorTraceFlag : BuildToolTraceFlag
    {
    }

    /// <summary>
    /// Trace flags for library building.
    /// </summary>
    public class LibraryBuilderTraceFlag : BuildToolTraceFlag
    {
    }
}
