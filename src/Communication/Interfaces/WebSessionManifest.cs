using System.Xml.Serialization;

namespace Communication.Interfaces {
	/// <summary>
	/// Serializable description of a server taking part in web sessions.
	/// </summary>
	public class ServerManifest : IWebSessionSerializable {
		public string LogicalName;
		public string PhysicalAddress;
		public string Instance;
		public string SessionSupport;
		public double Priority;
	}

	public class SessionAuthenticationData : IWebSessionSerializable, IWebSessionAuthenticationData, IWebSessionPrincipalItem {
		/// <summary>
		/// A token that is dependent on the origin (auth service) of the SAD.
		/// </summary>
		public object Origin; // not to be sent over the network!
		/// <summary>
		/// Information as to which authentication service process the SAD.
		/// </summary>
		public string Format;
		public string Realm;
		/// <summary>
		/// General UPN of the principal
		/// </summary>
		public string UPN;
		/// <summary>
		/// ID of the public key that verifies the SAD.  Not to be confused with the Fingerprint or serial number!!!
		/// </summary>
		public string KeyID;
		/// <summary>
		/// Public certificate of the SAD's origin, if applicable.
		/// </summary>
		public byte[] Certificate;
		public string HostURI;
		public string Delegate;

		public string UniqueIdentifier;
		public string DeviceCID; // challenge idenitifer
		public string ServiceName;
		
		/// <summary>
		/// Shallow copy with Origin cleared so it is never sent over the network; arrays such as
		/// Certificate stay shared with the original.
		/// </summary>
		public SessionAuthenticationData CloneForNetwork () {
			var copy = (SessionAuthenticationData)this.MemberwiseClone();
			copy.Origin = null;
			return copy;
		}

		/// <summary>
		/// Shows only the UPN so that keys and certificates stay out of logs.
		/// </summary>
		public override string ToString () => "SAD(" + this.UPN + ")";
	}

	/// <summary>
	/// Identifies a web session; the fields from ServerPhysicalAddress on are for output only.
	/// </summary>
	public class SessionManifest : IWebSessionSerializable {
		public byte[] UniqueRandom;
		public string ServerLogicalName;
		public byte[] InitialServerIdentifier;
		// fields below this point are only used for output.
		public string ServerPhysicalAddress;
		public string CreationTimeStamp;
		public string ClientAddress;
		public string UserAgent;
		public string SessionType;
	}

	/// <summary>
	/// Key material shared between two principals, named by their UPNs.
	/// </summary>
	public class SharedSessionDescriptor : IWebSessionSerializable {
		public string OwnUPN;
		public string OtherUPN;
		public byte[] SharedSessionKey;
		public byte[] SharedSecret;
		public byte[] OtherCertificate;
	}
}
