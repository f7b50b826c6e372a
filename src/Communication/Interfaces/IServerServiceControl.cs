namespace Communication.Interfaces
{
	/// <summary>
	/// A server that can be started and stopped.
	/// </summary>
	public interface IServerServiceControl
	{
		bool IsRunning { get; }

		void Start();

		void Stop();
	}
}
