using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using Common;

using Communication.Client.WebSocket;

using Security.Context;
using Security.OAuth;

using Serialization.OBTANOR;

using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Exceptions;
using DRATAVEL.Security;
using DRATAVEL.Serialization;

using WebSocketMessageType = System.Net.WebSockets.WebSocketMessageType;

namespace DRATAVEL.Network
{
	/// <summary>
	/// Client of the CUBE web API a DRATAVELWebServer answers: each call is one HTTP request on the
	/// route of its API method (the first path segment under Location), its body and answer CUBE
	/// binary (CUBE4450) objects; a host error answers with an ErrorIndication. The bearer token
	/// comes from the TokenFactory, else from the AUTH exchange for the Credential's certificate.
	/// With UseWebSocket, the CUBE object requests go over one web socket to the host.
	/// </summary>
	public class CubeHttpClient : ICUBE4365Client, IDisposable
	{
		/// <summary>
		/// Content type of the CUBE binary bodies.
		/// </summary>
		public const string CubeContentType = "x-application/cube4450";

		/// <summary>
		/// Content type of a HEAD request and answer listing stream keys.
		/// </summary>
		public const string StreamKeySetContentType = "x-application/cube4296";

		public CubeHttpClient ()
		{
			// the process's server certificate check (ServicePointManager's) also decides for this
			// client's handler, the one Mono's HttpClient asks
			_http = new Lazy<HttpClient> (() => new HttpClient (new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = (m, c, ch, e) => ServicePointManager.ServerCertificateValidationCallback?.Invoke (m, c, ch, e) ?? e == System.Net.Security.SslPolicyErrors.None,
			}));
			_socketlock = new SemaphoreSlim (1, 1);
		}

		public override string ToString () => GetType ().Name + "(" + Location + ")";

		#region Properties

		public string Location { get; set; }
		public IAccessTokenFactory TokenFactory { get; set; }
		public bool UseWebSocket { get; set; }
		public object Credential { get; set; }

		protected bool ShowIO => ClassTrace.IsTraceEnabled (typeof (DRATAVELClientIOTraceFlag));

		private ICUBEBinarySerializer Serializer => _serializer ?? (_serializer = DRATAVELFactory.GetSerializer ());

		#endregion

		#region ICUBE4365Client

		public async Task<AttachResponse> Attach (byte[] anchorkey, params AttachParameters[] parameters)
		{
			var request = new AttachRequest
			{
				AnchorKey = anchorkey,
				Parameters = parameters.ToList (),
			};
			return await Transact<AttachResponse> (API.CUBE_METHOD.ATTACH, request);
		}

		public async Task<INotificationListener> CreateNotificationListener (string instance)
		{
			var socket = await ConnectWebSocket ();
			try
			{
				// The host sends the notifications of this instance's subscriptions to this socket.
				var control = new NotificationControl { Instance = instance, Enable = true };
				await SendMessage (socket, control);
			}
			catch
			{
				socket.Dispose ();
				throw;
			}

			var listener = new CubeNotificationListener (socket);
			listener.Start ();
			return listener;
		}

		public async Task<Stream> Get (byte[] streamkey, Object parameter = null)
		{
			var response = await Send (HttpMethod.Get, GetLocation (API.CUBE_METHOD.GET, streamkey), null);
			try
			{
				if (response.StatusCode == HttpStatusCode.NotFound)
				{
					throw new ContentUnavailableException ("E4365-03: CUBE content " + streamkey.To20String () + " was not available at " + Location.Quote () + ".");
				}
				await CheckResponse (API.CUBE_METHOD.GET, response);
			}
			catch
			{
				response.Dispose ();
				throw;
			}

			// The caller reads the content and disposes the stream.
			return await response.Content.ReadAsStreamAsync ();
		}

		public async Task<bool> Head (byte[] streamkey, Object parameter = null)
		{
			using (var response = await Send (HttpMethod.Get, GetLocation (API.CUBE_METHOD.HEAD, streamkey), null))
			{
				if (response.StatusCode == HttpStatusCode.NotFound)
				{
					return false;
				}
				await CheckResponse (API.CUBE_METHOD.HEAD, response);
				return true;
			}
		}

		/// <summary>
		/// Returns the keys of the given ones that the host does not hold.
		/// </summary>
		public async Task<IEnumerable<byte[]>> Head (IEnumerable<byte[]> keys)
		{
			var result = await Head (new StreamKeySet ().WithStreamKeys (keys));
			return result.StreamKeys ?? new List<byte[]> ();
		}

		/// <summary>
		/// Returns the set of the given keys that the host does not hold.
		/// </summary>
		public async Task<StreamKeySet> Head (StreamKeySet argument)
		{
			var buffer = new MemoryStream ();
			StreamKeySetSerializer.Serialize (argument, buffer);

			var content = new ByteArrayContent (buffer.ToArray ());
			content.Headers.ContentType = new MediaTypeHeaderValue (StreamKeySetContentType);

			using (var response = await Send (HttpMethod.Post, GetLocation (API.CUBE_METHOD.HEAD), content))
			{
				await CheckResponse (API.CUBE_METHOD.HEAD, response);
				using (var s = await response.Content.ReadAsStreamAsync ())
				{
					return StreamKeySetSerializer.Deserialize (s, int.MaxValue);
				}
			}
		}

		public Task<ManifestResponse> Manifest (ManifestRequest request) => Transact<ManifestResponse> (API.CUBE_METHOD.MANIFEST, request);

		public Task<PullResult> Pull (PullParameters parameters) => Transact<PullResult> (API.CUBE_METHOD.PULL, parameters, false);

		public Task<PushResult> Push (PushRequest request) => Transact<PushResult> (API.CUBE_METHOD.PUSH, request, false);

		/// <summary>
		/// Sends the content; the host answers with its content key in Base32. The retention
		/// parameters go along as "r" (the action code and the policy name).
		/// </summary>
		public async Task<byte[]> Put (Stream source, PutParameters parameter = null)
		{
			var location = GetLocation (API.CUBE_METHOD.PUT);
			var retention = parameter?.Retention;
			if (retention != null && retention.Count > 0)
			{
				location += "?" + retention
					.Select (e => "r=" + Uri.EscapeDataString ((int) e.ActionCode + ":" + e.PolicyName))
					.ToSeparatorList ("&");
			}

			var content = new SourceContent (source);
			content.Headers.ContentType = new MediaTypeHeaderValue ("application/octet-stream");

			using (var response = await Send (HttpMethod.Post, location, content))
			{
				await CheckResponse (API.CUBE_METHOD.PUT, response);
				var text = (await response.Content.ReadAsStringAsync ()).Trim ();
				if (!Base32Encoding.TryGetBytes (text, out byte[] key) || 32 != key.Length)
				{
					throw new CubeClientException ("E4365-04: CUBE method PUT answer was not a content key.", null, text);
				}
				return key;
			}
		}

		public Task<QueryResponse> Query (QueryRequest request) => Transact<QueryResponse> (API.CUBE_METHOD.QUERY, request);

		public Task<RetentionResponse> Retain (RetentionRequest request) => Transact<RetentionResponse> (API.CUBE_METHOD.RETAIN, request);

		public Task<StatusResponse> Status (StatusRequest request = null) => Transact<StatusResponse> (API.CUBE_METHOD.STATUS, request ?? new StatusRequest ());

		public Task<SubscribeResponse> Subscribe (SubscribeRequest request = null) => Transact<SubscribeResponse> (API.CUBE_METHOD.SUBSCRIBE, request ?? new SubscribeRequest ());

		/// <summary>
		/// The web API has no control method: control requests go to the hosts of the contingent
		/// network (cube:// locations).
		/// </summary>
		public Task<ControlResponse> Control (ControlRequest request)
		{
			throw new NotSupportedException ("E4365-05: CUBE control request was not supported by the web API of " + Location.Quote () + ".");
		}

		#endregion

		#region Transport

		/// <summary>
		/// Sends one CUBE object request on the route of its method and reads the CUBE object the
		/// host answers; with UseWebSocket (and where the host serves the request over its web
		/// socket) the request goes over the client's web socket instead.
		/// </summary>
		private async Task<TResp> Transact<TResp> (API.CUBE_METHOD method, object request, bool bysocket = true)
			where TResp : class
		{
			object result;

			if (UseWebSocket && bysocket)
			{
				result = await TransactBySocket (request);
			}
			else
			{
				var content = new ByteArrayContent (Serializer.SerializeToArray (request));
				content.Headers.ContentType = new MediaTypeHeaderValue (CubeContentType);

				using (var response = await Send (HttpMethod.Post, GetLocation (method), content))
				{
					await CheckResponse (method, response);
					if (response.StatusCode == HttpStatusCode.NoContent)
					{
						return null;
					}
					using (var s = await response.Content.ReadAsStreamAsync ())
					{
						result = Serializer.DeserializeFromStream<object> (s);
					}
				}
			}

			switch (result)
			{
			case TResp answer:
				return answer;
			case ErrorIndication error:
				throw new CubeClientException ("E4365-06: CUBE method " + method + " host error: " + error.ErrorMessage, null, error.ErrorMessage);
			default:
				throw new CubeClientException ("E4365-07: CUBE method " + method + " answer [" + result + "] was not a " + typeof (TResp).Name + ".");
			}
		}

		private async Task<HttpResponseMessage> Send (HttpMethod method, string location, HttpContent content)
		{
			var request = new HttpRequestMessage (method, location) { Content = content };

			var token = await GetAccessToken ();
			if (token != null)
			{
				request.Headers.Authorization = new AuthenticationHeaderValue ("Bearer", token);
			}

			Trace (ShowIO, "M4365-08: CUBE client " + method + " " + location.Quote () + " ...");

			var response = await _http.Value.SendAsync (request, HttpCompletionOption.ResponseHeadersRead);

			Trace (ShowIO, "M4365-09: CUBE client " + method + " " + location.Quote () + " status " + (int) response.StatusCode + ".");
			return response;
		}

		/// <summary>
		/// A failed request throws: with the host's error indication where it sent one.
		/// </summary>
		private async Task CheckResponse (API.CUBE_METHOD method, HttpResponseMessage response)
		{
			if (response.IsSuccessStatusCode)
			{
				return;
			}

			string message = null;
			if (response.Content.Headers.ContentType?.MediaType == CubeContentType)
			{
				var bytes = await response.Content.ReadAsByteArrayAsync ();
				if (0 < bytes.Length && Serializer.DeserializeFromBuffer<object> (bytes) is ErrorIndication error)
				{
					message = error.ErrorMessage;
				}
			}

			switch (response.StatusCode)
			{
			case HttpStatusCode.Unauthorized:
			case HttpStatusCode.Forbidden:
				throw new CubeAuthenticationException ("E4365-10: CUBE method " + method + " was not authorized at " + Location.Quote () + (message != null ? ": " + message : "."));
			default:
				throw new CubeClientException ("E4365-11: CUBE method " + method + " failed with HTTP status " + (int) response.StatusCode + (message != null ? ": " + message : "."), null, message);
			}
		}

		/// <summary>
		/// The token of the TokenFactory; else, with a Credential, the one the access token manager
		/// obtains by the AUTH exchange; else none.
		/// </summary>
		private async Task<string> GetAccessToken ()
		{
			if (TokenFactory != null)
			{
				return await TokenFactory.GetToken ();
			}

			var credential = GetCredentialCertificates ();
			if (credential == null)
			{
				return null;
			}

			var request = new TokenRequest
			{
				URI = Location,
				UserName = (Credential as ISecurityContext)?.UserName,
			};
			var token = await AccessTokenManager.AcquireTokenAsync (request, (uri, upn) => credential);
			return token?.access_token;
		}

		private object GetCredentialCertificates ()
		{
			switch (Credential)
			{
			case null:
				return null;
			case X509Certificate2 certificate:
				return certificate;
			case X509Certificate2Collection collection:
				return collection;
			case ISecurityContext security:
				return security.GetCertificate ("x509");
			default:
				throw new NotSupportedException ("E4365-12: CUBE client credential [" + Credential + "] was not supported.");
			}
		}

		private string GetLocation (API.CUBE_METHOD method, byte[] streamkey = null)
		{
			var location = UriConverter.Combine (Location ?? throw new InvalidOperationException ("E4365-13: CUBE client location missing."), method.ToString ());
			return streamkey != null ? location + "?d=" + streamkey.ToBase32 () : location;
		}

		#endregion

		#region Web socket

		private async Task<ClientWebSocket> ConnectWebSocket ()
		{
			var parameters = new WebSocketConnectParameters
			{
				Location = Location,
				UserName = (Credential as ISecurityContext)?.UserName,
				// the bearer token goes with the upgrade request, as with each HTTP request
				AccessToken = await GetAccessToken (),
			};

			var socket = new ClientWebSocket (parameters);
			try
			{
				await socket.ConnectAsync ();
			}
			catch
			{
				socket.Dispose ();
				throw;
			}
			return socket;
		}

		private async Task SendMessage (ClientWebSocket socket, object message)
		{
			var bytes = Serializer.SerializeToArray (message);
			await socket.SendAsync (new ArraySegment<byte> (bytes), WebSocketMessageType.Binary, true, CancellationToken.None);
		}

		private async Task<object> ReceiveMessage (ClientWebSocket socket)
		{
			var buffer = new byte[4096];
			using (var content = new MemoryStream ())
			{
				WebSocketReceiveResult wrr;
				do
				{
					wrr = await socket.ReceiveAsync (new ArraySegment<byte> (buffer), CancellationToken.None);
					if (wrr.MessageType == WebSocketMessageType.Close)
					{
						throw new CubeClientException ("E4365-14: CUBE web socket to " + Location.Quote () + " was closed.");
					}
					content.Write (buffer, 0, wrr.Count);
				}
				while (!wrr.EndOfMessage);

				content.Position = 0;
				return Serializer.DeserializeFromStream<object> (content);
			}
		}

		/// <summary>
		/// One request at a time on the client's socket; a notification that arrives meanwhile is
		/// passed over, as this socket has no listener.
		/// </summary>
		private async Task<object> TransactBySocket (object request)
		{
			await _socketlock.WaitAsync ();
			try
			{
				if (_socket == null)
				{
					_socket = await ConnectWebSocket ();
				}

				try
				{
					await SendMessage (_socket, request);

					object result;
					do
					{
						result = await ReceiveMessage (_socket);
					}
					while (result is NotificationIndication || result is NotificationControl);

					return result;
				}
				catch
				{
					// A broken socket is left for a new one on the next request.
					_socket.Dispose ();
					_socket = null;
					throw;
				}
			}
			finally
			{
				_socketlock.Release ();
			}
		}

		#endregion

		#region IDisposable

		public void Dispose ()
		{
			_socket?.Dispose ();
			_socket = null;
			if (_http.IsValueCreated)
			{
				_http.Value.Dispose ();
			}
		}

		#endregion

		/// <summary>
		/// The body of a PUT: the caller's stream, copied as it is sent and left open (the caller
		/// owns it).
		/// </summary>
		private class SourceContent : HttpContent
		{
			public SourceContent (Stream source)
			{
				Source = source ?? throw new ArgumentNullException (nameof (source));
			}

			private Stream Source { get; }

			protected override Task SerializeToStreamAsync (Stream stream, TransportContext context) => Source.CopyToAsync (stream);

			protected override bool TryComputeLength (out long length)
			{
				length = Source.CanSeek ? Source.Length - Source.Position : -1;
				return Source.CanSeek;
			}
		}

		private void Trace (bool condition, string message, params object[] data)
		{
			if (condition)
			{
				Log.CreateDebug ().WithHeader ("[{0,-30}] {1}", this, message).WithData (data).Submit ();
			}
		}

		private readonly Lazy<HttpClient> _http;
		private readonly SemaphoreSlim _socketlock;
		private ClientWebSocket _socket;
		private ICUBEBinarySerializer _serializer;
	}
}
