/*
 * Turns a scheme URI into a Scheme object. Only absolute http or https URIs are accepted. The
 * resolver downloads manifest.xml relative to that URI, reads the namespace of the manifest's root
 * element and picks a driver by that namespace, handing it the original URI. Every failure
 * surfaces as an exception: a malformed or non-HTTP URI, an unsuccessful HTTP status, or an
 * unknown manifest namespace.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Xml;
using System.IO;
using Applications.Chat.Services.Wallet.VX;
using Applications.Chat.Diagnostics;
using Common;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	///  Represents a finder type for CHAT wallet schemes.
	/// </summary>
	internal class SchemeResolver
	{
		private static bool Verbose =>
			ClassTrace.IsTraceEnabled(typeof(SchemeResolver));

		private static void Trace(bool condition, String message, params Object[] data)
		{
			if (condition)
			{
				Trace(condition, LogSeverity.debug, message, data);
			}
		}

		private static void Trace(bool condition, LogSeverity severity, String message, params Object[] data)
		{
			if (condition)
			{
				Common.Log.Create(severity)
					.WithHeader("[{0,-30}] {1}", "SchemeResolver", message)
					.WithData(data)
					.Submit();
			}
		}

		public static async Task<Scheme> GetScheme(string schemeuri)
		{
			if (false == Uri.TryCreate(schemeuri, UriKind.Absolute, out var uri))
			{
				throw new ArgumentException(
					"E5066-07: scheme URI argument " 
						+ schemeuri.Quote() 
						+ " was malformed."
				);
			}

			switch (uri.Scheme)
			{
				case "http":
				case "https":
					return await GetSchemeFromWeb(uri);

				default:
					throw new NotSupportedException(
						"E5066-06: scheme URI "
							+ schemeuri.Quote()
							+ " was not supported."
					);
			}
		}

		private static async Task<Scheme> GetSchemeFromWeb(Uri uri)
		{
			Scheme result;

			using (var client = new HttpClient())
			{
				// HERE: opting for XML, rather than for more 
				// compact JSON representation. 
				var manifesturi = new Uri(uri, "manifest.xml");

				Trace(Verbose, "M5066-08: requesting scheme manifest from " + manifesturi + " ...");

				var response = await client.GetAsync(manifesturi);

				// A non-success status throws HttpRequestException before any XML is parsed.
				response.EnsureSuccessStatusCode();

				using (var s = await response.Content.ReadAsStreamAsync())
				using (var r = XmlReader.Create(s))
				{
					// Skips the declaration, comments and whitespace, so NamespaceURI is the
					// namespace of the root element.
					r.MoveToContent();

					result = GetSchemeForManifestType(r.NamespaceURI, uri.ToString());

					if (result == null)
					{
						throw new NotSupportedException(
							"E5066-08: voucher-exchange scheme driver for " + r.NamespaceURI.Quote() + " not available.");
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Maps a manifest root namespace to a driver. Unknown namespaces yield null, which the
		/// caller reports.
		/// </summary>
		private static Scheme GetSchemeForManifestType(string mnsuri, string schemeuri)
		{
			Scheme result;

			switch (mnsuri)
			{
				case "urn:mibevia.net:scheme":
					result = new MibeViaScheme(schemeuri);
					break;

				default:
					result = null;
					break;
			}

			return result;
		}
	}
}
