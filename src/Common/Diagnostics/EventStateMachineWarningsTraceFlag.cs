/*
 * Empty class with only a parameterless constructor; holds no state or behavior.
 */
namespace Common.Diagnostics
{
    public class EventStateMachineWarningsTraceFlag
    {
        public EventStateMachineWarningsTraceFlag()
        {
        }
    }
}
