/*
 * Turns a numeric HTTP status into status-line text, using fixed phrases for known codes.
 */
using System.Collections.Generic;

namespace Communication.Server.HTTP
{
	class HttpStatusCodeMap
	{
		/// <summary>
		/// Filled once by the static constructor and only read afterwards.
		/// </summary>
		static Dictionary<int, string> _statuscodemap;

		static HttpStatusCodeMap()
		{
			_statuscodemap = new Dictionary<int, string>();

			_statuscodemap[200] = "200 OK";
			_statuscodemap[201] = "201 Created";

			_statuscodemap[204] = "204 No Content";
			_statuscodemap[207] = "207 Multi-Status";

			_statuscodemap[302] = "302 Found";
			_statuscodemap[304] = "304 Not Modified";

			_statuscodemap[400] = "400 Bad Request";
			_statuscodemap[401] = "401 Unauthorized";
			_statuscodemap[403] = "403 Not Allowed";
			_statuscodemap[404] = "404 Not Found";
			_statuscodemap[405] = "405 Method Not Allowed";
			_statuscodemap[409] = "409 Conflict";
			_statuscodemap[412] = "412 Destination Exists";
			_statuscodemap[415] = "415 Unsupported media type";
			_statuscodemap[423] = "423 Resource Locked";

			_statuscodemap[500] = "500 Server Error";
			_statuscodemap[501] = "501 Not Implemented";
			_statuscodemap[503] = "503 Service Unavailble";
		}

		public static string TranslateStatus(int status)
		{
			string text;
			if (!_statuscodemap.TryGetValue(status, out text))
				text = status.ToString("000") + " Server Error";

			return text;
		}
	}
}
