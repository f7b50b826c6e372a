/*
 * Carries one data string with an integer origin; Handled is the only field receivers can change.
 */
namespace Common
{
	public class ProcessRunnerDataEvent
	{
		public readonly string	Data;
		public readonly int		Origin;

		public bool Handled;


		public ProcessRunnerDataEvent(string data, int origin)
		{
			this.Data = data;
			this.Origin = origin;
		}
	}
}
