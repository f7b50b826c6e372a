/*
 * Builds the data objects a persisting manager sends: a new session manifest, and write and lookup
 * requests for one session item. Only null values and IWebSessionSerializable values can be
 * written; for any other value CreatePersistRequest returns null instead of a request.
 */
using System;
using System.Text;
using Common;
using Communication.Interfaces;
using Communication.Server.HTTP.Messages;

namespace Communication.Server.HTTP.Implementation.Manager
{
	public abstract class WebSessionManager07Conversions : WebSessionManager04Authentication
	{
		protected SessionManifest ConvertToManifest(object context)
		{
			var m = new SessionManifest();

			// 32 bytes from the platform cryptographic generator form the manifest's UniqueRandom,
			// and the creation stamp is taken from the unique time source.
			var random = new byte[32];

			System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(random);

			m.UniqueRandom = random;

			m.CreationTimeStamp = DateTimeEncoding.EncodeU10(UniqueTimeSource.GetUniqueTime());

			var cx = context as System.Web.HttpContextBase;

			// The user agent is filled only when the context is an HttpContextBase with a request;
			// otherwise it stays unset.
			if (cx != null)
			{
				m.UserAgent = cx.Request?.UserAgent;
			}

			return m;
		}

		protected SessionManagerWriteRequest CreatePersistRequest(
			IWebBrowserSession session,
			String key,
			Object value)
		{
			var request =
				new SessionManagerWriteRequest();

			byte[] content;
			string contenttype;

			if (ExtractContent(
				value,
				out content,
				out contenttype))
			{
				request.Content = content;
				request.ContentType = contenttype;

				request.Timestamp = UniqueTimeSource.GetUniqueTime();

				request.SessionIdentifier = session.SessionIdentifier;
				request.ItemKey = key;

				var sad = value as SessionAuthenticationData;

				// SAD values also get a network clone attached alongside their serialized content.
				if (sad != null)
					request.SAD = sad.CloneForNetwork();
			}
			else
			{
				request =
					null;
			}

			return request;
		}

		protected SessionManagerLookupRequest CreateLookupRequest(
			IWebBrowserSession session,
			String key)
		{
			return new SessionManagerLookupRequest()
			{
				SessionIdentifier = session.SessionIdentifier,
				ItemKey = key
			};
		}

		private bool ExtractContent(
			object value,
			out byte[] content,
			out string contenttype)
		{
			contenttype = null;
			content = null;

			bool result;

			// A null value counts as extractable, giving a request whose Content and ContentType
			// are both null.
			if (value == null)
			{
				result = true;
			}
			else if (value is IWebSessionSerializable)
			{
				SessionDataSerializer.Serialize(
					value,
					out contenttype,
					out content);

				result = true;
			}
			else
			{
				result = false;
			}
			return result;
		}
	}
}
