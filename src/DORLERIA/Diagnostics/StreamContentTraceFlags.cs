/*
 * Stream content trace markers. The base is abstract, so only the events flag can be instantiated;
 * the key manager flag stands alone.
 */
namespace DORLERIA.Diagnostics
{
    public abstract class StreamContentTraceFlag { protected StreamContentTraceFlag(){} }
    public class StreamContentEventsTraceFlag : StreamContentTraceFlag { }

    public class StreamKeyManagerTraceFlag { }

}
