/*
 * One protection key slot per key identifier. It pairs the key header, when present, with the CPK
 * handle once the cryptogram has been opened or generated.
 */
using System;
using SOLDATRA.BlockDevices.Data;
using Security.P4363;

namespace SOLDATRA.BlockDevices.Protection
{
	internal class ProtectionEntry
	{
		public string KeyIdentifier
		{
			get;
		}
		
		public ProtectionKeyHeader Header
		{
			get;
			set;
		}

		public IDatabaseKeyHandle CPK;
		
		/// <summary>
		/// True only when a header exists and carries cryptogram bytes.
		/// </summary>
		public bool HasCryptogram
			=> (null != this.Header?.EncodedCryptogram);
		
		public string Method
		{
			get;
		}
		
		public ProtectionStatus Status;

		public ProtectionEntry(string method, string keyid)
		{
			// The method is required; the key identifier is not checked here.
			this.Method = method ?? throw new ArgumentNullException(nameof(method));
			this.KeyIdentifier = keyid;
			this.Status = ProtectionStatus.Initial;
		}

		public override string ToString()
		{
			return (this.GetType().Name + "(" + this.KeyIdentifier + ", " + this.CPK + ")");
		}
	}
}
