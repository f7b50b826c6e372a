using Common;

namespace Communication.Interfaces
{
	/// <summary>
	/// What a request's User-Agent says about the client.
	/// </summary>
	[ObjectFactory]
	public interface IUserAgentQualifier
	{
		string OriginalString { get; }

		string Application { get; }

		string Version { get; }

		string Language { get; }

		bool IsMozilla { get; }

		bool IsMobile { get; }

		bool DisableCookies { get; }

		bool IsWindowsRedirector { get; }

		bool IsOSXRedirector { get; }

		bool IsDAVFSRedirector { get; }
	}
}
