using System;

using Serialization.OBTANOR;

using DRATAVEL.Serialization;

namespace DRATAVEL.Network.Abstract
{
	/// <summary>
	/// A request of the CUBE web API whose body is one CUBE data object and whose answer is
	/// another, both in the CUBE binary coding. A request without a body stands for a default
	/// request object.
	/// </summary>
	public abstract class WebCubeTask<TReq, TResp> : WebTask
		where TReq : class, new()
		where TResp : class
	{
		protected WebCubeTask (WebCallContext cc) : base (cc)
		{
			_request = new Lazy<TReq> (ValidateRequest);
		}

		/// <summary>
		/// The request object, read from the request body on first use.
		/// </summary>
		public TReq APIRequest => _request.Value;

		/// <summary>
		/// The response object, written to the response when the task ends.
		/// </summary>
		public TResp APIResult { get; set; }

		protected ICUBEBinarySerializer Serializer => _serializer ?? (_serializer = DRATAVELFactory.GetSerializer ());

		/// <summary>
		/// Reads the request object, so that a malformed request fails before any work is done.
		/// </summary>
		protected override bool OnBegin ()
		{
			Check (null != APIRequest, "E4267-18: CUBE request missing.");
			return true;
		}

		/// <summary>
		/// Writes the response object; a task without one answers with no content.
		/// </summary>
		protected override void OnEnd ()
		{
			if (APIResult == null)
			{
				Response.StatusCode = 204;
				return;
			}

			Trace (ShowVerbose, "M4267-19: CUBE response [" + APIResult + "].");
			Response.StatusCode = 200;
			Response.ContentType = CubeContentType;
			Serializer.SerializeToStream (Response.OutputStream, APIResult);
		}

		private TReq ValidateRequest ()
		{
			var input = Request.InputStream;

			if (input == null || (input.CanSeek ? 0 == input.Length : 0 == Request.ContentLength))
			{
				return new TReq ();
			}

			var result = Serializer.DeserializeFromStream<object> (input);

			if (result is TReq request)
			{
				return request;
			}

			throw new ArgumentException ("E4267-20: CUBE request [" + result?.GetType ().Name + "] was not a " + typeof (TReq).Name + ".");
		}

		private readonly Lazy<TReq> _request;
		private ICUBEBinarySerializer _serializer;
	}
}
