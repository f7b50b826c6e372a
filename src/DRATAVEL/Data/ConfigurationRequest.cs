/*
 * Carries a timestamped configuration action with an integer argument and a second argument given
 * as a string or as a key.
 */
using System;

namespace DRATAVEL.Data
{
	public class ConfigurationRequest
	{
		public DateTime Timestamp;
		public ConfigurationAction Action;
		public int Argument1;
		public string Argument2S;
		public byte[] Argument2Key;

		public ConfigurationRequest()
		{ }
	}
}
