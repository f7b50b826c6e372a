/*
 * Plain data holders for a handshake exchange, with public fields and no logic. A request carries
 * an operation, code, state, URL, service, raw bytes and two request flags. A response returns the
 * outcome, tokens, a ttl and endpoint lists.
 */
using System.Numerics;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Communication.Server.DIGID.Messages
{
	public class HandshakeServiceBinding
	{
		public string service;
		public string endpoint;
		public string token;
	}

	public class HandshakeRequest
	{
		public string op;
		public string code;
		public string state;
		public string hsurl;
		public string service;
		public byte[] data;
		public bool wanttoken;
		public bool wantsepl;
	}

	public class HandshakeResponse
	{
		public bool success;
		public string op;
		public string state;
		public byte[] data;

		public string message;
		public string token;
		public string refreshtoken;
		public string infourl;
		public string userid;
		public int ttl;
		public List<string> serviceendpoints;
		/// <summary>
		/// Alongside the plain endpoint strings, each entry here pairs a service with its endpoint
		/// and its own token.
		/// </summary>
		public List<HandshakeServiceBinding> sepl;
	}
}
