using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;

namespace DRATAVEL
{
	/// <summary>
	/// Client of a CUBE repository host (the CUBE 4265 web API): each call sends one request of
	/// the API and returns the host's response.
	/// </summary>
	public interface ICUBE4365Client : IDisposable
	{
		/// <summary>
		/// Address of the repository host.
		/// </summary>
		string Location { get; set; }

		/// <summary>
		/// Supplies the bearer token sent with each request; none where null.
		/// </summary>
		IAccessTokenFactory TokenFactory { get; set; }

		/// <summary>
		/// True where the calls go over one web socket rather than one HTTP request each.
		/// </summary>
		bool UseWebSocket { get; set; }

		/// <summary>
		/// The user's credential for the connection (a security context); none where null.
		/// </summary>
		object Credential { get; set; }

		Task<AttachResponse> Attach(byte[] anchorkey, params AttachParameters[] parameters);

		Task<INotificationListener> CreateNotificationListener(string instance);

		Task<Stream> Get(byte[] streamkey, Object parameter = null);

		Task<bool> Head(byte[] streamkey, Object parameter = null);

		Task<IEnumerable<byte[]>> Head(IEnumerable<byte[]> keys);

		Task<StreamKeySet> Head(StreamKeySet argument);

		Task<ManifestResponse> Manifest(ManifestRequest request);

		Task<PullResult> Pull(PullParameters parameters);

		Task<PushResult> Push(PushRequest request);

		Task<byte[]> Put(Stream source, PutParameters parameter = null);

		Task<QueryResponse> Query(QueryRequest request);

		Task<RetentionResponse> Retain(RetentionRequest request);

		Task<StatusResponse> Status(StatusRequest request = null);

		Task<SubscribeResponse> Subscribe(SubscribeRequest request = null);

		Task<ControlResponse> Control(ControlRequest request);
	}
}
