/*
 * Empty marker classes naming file store trace switches; the verbose, state, events, write, read
 * and IO flags each derive from FileStoreTraceFlag.
 */
namespace DORLERIA.Diagnostics
{
    /// <summary>
    /// Base class of file store trace identifiers.
    /// </summary>
    public class FileStoreTraceFlag { }

    public class FileStoreVerboseTraceFlag : FileStoreTraceFlag { }

    public class FileStoreStateTraceFlag : FileStoreTraceFlag { }

    public class FileStoreEventsTraceFlag : FileStoreTraceFlag { }

    public class FileStoreWriteTraceFlag : FileStoreTraceFlag { }

    public class FileStoreReadTraceFlag : FileStoreTraceFlag { }

    public class FileStoreIOTraceFlag : FileStoreTraceFlag { }

}
