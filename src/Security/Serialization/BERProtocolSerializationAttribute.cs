using Common;
using Security;
using Security.Serialization;
using Serialization;
using Serialization.BER;
using System.Numerics;

namespace Security.Serialization
{
	/// <summary>
	/// Serialization attribute that tags protocol structures with a security serialization identifier.
	/// </summary>
	class BERProtocolSerializationAttribute : BERSerializationAttribute
	{
		/// <summary>
		/// Renumbering a SecuritySerializationIdentifier member changes the integer this attribute
		/// hands to its base.
		/// </summary>
		public BERProtocolSerializationAttribute(SecuritySerializationIdentifier id) : base((int)id) { }
	}
}
