using System;
using System.IO;

using Common;

namespace Communication.Interfaces
{
	/// <summary>
	/// Renders an error (or a result) as the body of an HTTP response; the object factory gives the
	/// default one.
	/// </summary>
	[ObjectFactory]
	public interface IHttpResponseFormatter
	{
		void ResultToHttpResponse(Stream stream, string status, Exception error);
	}
}
