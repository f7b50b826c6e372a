/*
 * An X.509 certificate extension that carries a ServiceKind as a BER UTF8String of the enum name.
 * Building from a kind encodes it, while building from raw data or calling CopyFrom decodes it. An
 * unrecognized name decodes to unspecified instead of throwing.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Common;


using Serialization.BER;



using MIBEVIA.Data.Network;

namespace MIBEVIA.Security {


	public sealed class ServiceKindExtension:X509Extension {
		public ServiceKind ServiceKind { get; private set; }
		public ServiceKindExtension(ServiceKind serviceKind, bool critical)
		: base(new System.Security.Cryptography.Oid(OidValue, "ServiceKind"), Encode(serviceKind), critical) {
			ServiceKind = serviceKind;
		}
		public ServiceKindExtension(byte[] rawdata, bool critical)
		: base(new System.Security.Cryptography.Oid(OidValue, "ServiceKind"), rawdata, critical) {
			ServiceKind = Decode(rawdata);
		}
		static byte[] Encode(ServiceKind value) {
			return BERNode.CreateUTF8String(value.ToString()).GetOuterBytes();
		}
		static ServiceKind Decode(byte[] raw) {
			var node =BERNode.Parse(raw);
			var val = node.GetUTF8String();
			// Parsing ignores case, so names in any case map to the same kind.
			if (!Enum.TryParse(val, true, out ServiceKind tk)) tk=ServiceKind.unspecified;
			return tk;
		}
		public override void CopyFrom(System.Security.Cryptography.AsnEncodedData asnEncodedData) {
			base.CopyFrom(asnEncodedData);
			ServiceKind = Decode(asnEncodedData.RawData);
		}
		

		static readonly string OidValue = "1.3.6.1.4.1.64584.5083.2.1";
	}

}
