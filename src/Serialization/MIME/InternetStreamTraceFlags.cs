/*
 * Declares a tree of trace-flag classes that have no members, so each one differs from the others
 * only by its type and by the class it derives from. Every class derives from
 * InternetStreamTraceFlag. The read-stream and write-stream groups add a second level, where the
 * IO, events and stack variants derive from InternetReadStreamTraceFlag or
 * InternetWriteStreamTraceFlag.
 */
namespace Serialization.MIME
{
   /// <summary>
   /// InternetStream trace flags.
   /// </summary>
   public class InternetStreamTraceFlag
   {
   }

   public class InternetStreamStateTraceFlag : InternetStreamTraceFlag
   {
   }

   public class InternetStreamEventsTraceFlag : InternetStreamTraceFlag
   {
   }

   public class InternetStreamIOTraceFlag : InternetStreamTraceFlag
   {
   }

   public class InternetStreamStackTraceFlag : InternetStreamTraceFlag
   {
   }

   public class InternetStreamVerboseTraceFlag : InternetStreamTraceFlag
   {
   }

   public class InternetStreamWarningsTraceFlag : InternetStreamTraceFlag
   {
   }

   public class InternetReadStreamTraceFlag : InternetStreamTraceFlag
   {
   }

   public class InternetReadStreamIOTraceFlag : InternetReadStreamTraceFlag
   {
   }

   public class InternetWriteStreamTraceFlag : InternetStreamTraceFlag
   {
   }

   public class InternetWriteStreamIOTraceFlag : InternetWriteStreamTraceFlag
   {
   }

   public class InternetWriteStreamEventsTraceFlag : InternetWriteStreamTraceFlag
   {
   }

   public class InternetWriteStreamStackTraceFlag : InternetWriteStreamTraceFlag
   {
   }
}
