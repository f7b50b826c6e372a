/*
 * An empty class whose only member is a parameterless constructor; it holds no state.
 */
namespace Applications.Chat.App;

class CubeMauiNetworkTraceFlag
{
   public CubeMauiNetworkTraceFlag()
   {
   }
}
